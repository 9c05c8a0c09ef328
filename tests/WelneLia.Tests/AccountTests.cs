using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Net;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

[Collection(GameFixture.Collection)]
public class AccountTests : IClassFixture<AccountServer>, IDisposable
{
    readonly AccountServer _server;
    readonly GameFixture _game;
    static int _accounts;

    public AccountTests(AccountServer server, GameFixture game)
    {
        _server = server;
        _game = game;
    }

    static TelnelinSession Session => TelnelinSession.Instance;

    /// <summary>Later tests meet a signed-out player and a town with nowhere pending.</summary>
    public void Dispose()
    {
        Session.SignOut();
        Town2DScreen.NextArea = null;
        Town2DScreen.NextResume = null;
    }

    /// <summary>A new account, signed in as the sign-in screen leaves it.</summary>
    static async Task<string> NewAccount()
    {
        string email = $"player{Interlocked.Increment(ref _accounts)}@example.org";
        Assert.True((await Session.RegisterAsync("Sam", email, "secret-pass", null)).Success);
        return email;
    }

    [Fact]
    public async Task RegisterThenSignInAndAWrongPasswordIsRefused()
    {
        string email = await NewAccount();
        Session.SignOut();

        AuthResult wrong = await Session.SignInAsync(email, "not-the-password");
        Assert.False(wrong.Success);
        Assert.False(string.IsNullOrEmpty(wrong.Error));
        Assert.False(Session.IsSignedIn);

        Assert.True((await Session.SignInAsync(email, "secret-pass")).Success);
        Assert.True(Session.IsSignedIn);
    }

    [Fact]
    public async Task TheNextStartRestoresTheSessionUntilSignOut()
    {
        await NewAccount();
        string user = Session.UserId!;
        // The next start: a new session that only has what the last one stored.
        var next = (TelnelinSession)Activator.CreateInstance(typeof(TelnelinSession), nonPublic: true)!;
        Assert.True(await next.TryRestoreAsync());
        Assert.Equal(user, next.UserId);

        Session.SignOut();
        next = (TelnelinSession)Activator.CreateInstance(typeof(TelnelinSession), nonPublic: true)!;
        Assert.False(await next.TryRestoreAsync());
    }

    [Fact]
    public async Task AnUnpaidAccountIsStoppedAtTheGateAndCheckoutIsRefused()
    {
        await NewAccount();
        Entitlement entitlement = (await AccountService.LoadAccountAsync(claimMonthly: true))!;
        Assert.Equal(MemberTier.Free, entitlement.Tier);
        Assert.Equal(0, entitlement.Xp);

        var meter = new XpMeter();
        meter.Reset(entitlement);
        Assert.False(meter.IsPlayable);
        Assert.True(meter.NeedsSubscription);
        Assert.Contains("Subscribe to keep playing", entitlement.PlanText);

        Assert.Equal(GameCatalog.Subscriptions, entitlement.Offered);
        Assert.NotEmpty(entitlement.Offered);
        CheckoutResult checkout = await StoreService.StartCheckoutAsync(entitlement.Offered[0]);
        Assert.Null(checkout.Url);
        Assert.False(string.IsNullOrEmpty(checkout.Error));
    }

    static async Task RunUntil(XpMeter meter, Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { meter.Tick(0); await Task.Delay(20); }
        Assert.True(done());
    }

    [Fact]
    public async Task PlayTimeSpendsXpUntilItRunsOut()
    {
        string email = await NewAccount();
        _server.SetAccount(email, new { xp = 12, sub_status = "active" });
        var meter = new XpMeter();
        meter.Reset((await AccountService.LoadAccountAsync(claimMonthly: false))!);
        Assert.True(meter.IsPlayable);

        meter.Tick(60);
        await RunUntil(meter, () => meter.ServerBalance == 8);
        Assert.True(meter.IsPlayable);

        // Three more minutes cost 12 XP, more than the 8 left: the server refuses and play stops.
        meter.Tick(180);
        await RunUntil(meter, () => meter.ServerBalance == 0);
        Assert.True(meter.OutOfXp);
        Assert.False(meter.IsPlayable);
    }

    [Fact]
    public async Task ASpendWithNoServerIsOffline()
    {
        await NewAccount();
        Environment.SetEnvironmentVariable("TELNELIN_API", "http://127.0.0.1:9");
        try
        {
            SpendResult result = await AccountService.SpendMinutesAsync(1, Guid.NewGuid(), 40);
            Assert.Equal(SpendOutcome.Offline, result.Outcome);
            Assert.Equal(40, result.XpBalance);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELNELIN_API", _server.Url);
        }
    }

    [Fact]
    public async Task ACloudSaveIsUploadedAndRestoredAndANewerLocalSaveWins()
    {
        await NewAccount();
        GameState.Instance.ResetToNewGame();
        GameState.Instance.Save.LastPlace = "PlayerHome";
        GameState.Instance.Save.Wallet = 1234;
        SaveService.MarkDirty();
        SaveService.FlushBlocking(TimeSpan.FromSeconds(10));

        // A new device: nothing local, so the cloud copy is loaded.
        File.Delete(GameState.GetSaveFilePath());
        GameState.Instance.ResetToNewGame();
        Assert.Equal(SaveSource.Cloud, await SaveService.LoadBestAsync());
        Assert.Equal(1234, GameState.Instance.Save.Wallet);

        // A local save written after the cloud copy is the one kept.
        GameState.Instance.Save.Wallet = 99;
        GameState.Instance.SaveToDisk();
        File.SetLastWriteTimeUtc(GameState.GetSaveFilePath(), DateTime.UtcNow.AddMinutes(5));
        GameState.Instance.ResetToNewGame();
        Assert.Equal(SaveSource.Local, await SaveService.LoadBestAsync());
        Assert.Equal(99, GameState.Instance.Save.Wallet);
    }

    sealed class Place(string name) : GameScreen
    {
        public readonly string Name = name;
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    /// <summary>Opens GameStart and waits for it to choose: the name of the screen it went on to.</summary>
    string Start()
    {
        string next = "";
        _game.Run(() =>
        {
            foreach (string name in new[] { "PlayerHome", "CharactorRoom", "Town2D" })
                _game.Screens.Register(name, () => new Place(name));
            _game.Screens.Register("GameStart", () => new GameStartScreen());
            _game.Screens.NavigateTo("GameStart");
            var until = DateTime.UtcNow.AddSeconds(20);
            while (_game.Screens.Current is GameStartScreen && DateTime.UtcNow < until)
            {
                _game.Screens.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
                Thread.Sleep(20);
            }
            next = (_game.Screens.Current as Place)?.Name ?? _game.Screens.Current.GetType().Name;
        });
        return next;
    }

    [Fact]
    public async Task GameStartTakesTheCloudSaveOrStartsANewCharacter()
    {
        await NewAccount();
        GameState.Instance.ResetToNewGame();
        GameState.Instance.Save.LastPlace = "Town2D";
        GameState.Instance.Save.TownArea = "central";
        GameState.Instance.Save.TownX = 12;
        SaveService.MarkDirty();
        SaveService.FlushBlocking(TimeSpan.FromSeconds(10));
        File.Delete(GameState.GetSaveFilePath());
        GameState.Instance.ResetToNewGame();

        Assert.Equal("Town2D", Start());
        Assert.Equal(("Town2D", 12f), (GameState.Instance.Save.LastPlace, GameState.Instance.Save.TownX));
        Assert.Equal("central", Town2DScreen.NextArea);

        // A player with no account and nothing on this device makes a character first.
        Session.SignOut();
        File.Delete(GameState.GetSaveFilePath());
        GameState.Instance.ResetToNewGame();
        Assert.Equal("CharactorRoom", Start());
    }
}
