using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace WelneLia.Tests;

/// <summary>
/// The account stand-in server (stubs/TelnelinServer) started for the tests on a free loopback
/// port, with its test-only account endpoint on; the game finds it through TELNELIN_API.
/// </summary>
public sealed class AccountServer : IDisposable
{
    readonly Process _process;
    public string Url { get; }

    public AccountServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";

        string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", ".."));
        var start = new ProcessStartInfo("dotnet", $"run --project \"{Path.Combine(root, "stubs", "TelnelinServer")}\" -- --urls {Url}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["TELNELIN_STUB_TEST"] = "1";
        _process = Process.Start(start)!;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        var until = DateTime.UtcNow.AddMinutes(3);
        while (true)
        {
            try
            {
                http.GetAsync(Url + "/rest/v1/profiles").GetAwaiter().GetResult();
                break;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < until && !_process.HasExited)
            {
                Thread.Sleep(250);
            }
        }
        Environment.SetEnvironmentVariable("TELNELIN_API", Url);
    }

    static string SourceFile([CallerFilePath] string path = "") => path;

    /// <summary>Sets an account's tier, XP or subscription through the test-only endpoint.</summary>
    public void SetAccount(string email, object fields)
    {
        using var http = new HttpClient();
        http.PostAsJsonAsync($"{Url}/test/accounts/{email}", fields).GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELNELIN_API", null);
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
