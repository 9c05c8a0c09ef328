using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace WelneLia.Tests;

/// <summary>
/// The account stand-in (stubs/TelnelinServer) hosted in the test process on a free loopback port;
/// the game finds it through TELNELIN_API. A test sets an account's fields in its store directly.
/// </summary>
public sealed class AccountServer : IDisposable
{
    readonly Db _db = new();
    readonly WebApplication _app;
    public string Url { get; }

    public AccountServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        _app = AccountApp.Build(["--urls", Url], _db);
        _app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("TELNELIN_API", Url);
    }

    /// <summary>Sets an account's tier, XP or subscription in the stand-in's store.</summary>
    public void SetAccount(string email, Action<Account> set)
    {
        lock (_db) set(_db.Accounts[email]);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELNELIN_API", null);
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
