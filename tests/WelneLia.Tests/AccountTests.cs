using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core;
using WelneLia.Core.Input;
using WelneLia.Core.Net;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// Accounts against the stand-in server. Sign-in, the wrong password and the unpaid gate go through
/// the real Login, Store and OutOfXp screens on the test game's screen manager: clicks through the
/// pointer, typing through the soft keyboard, frames run until the screen's task has answered.
/// </summary>
[Collection(GameFixture.Collection)]
public class AccountTests : IClassFixture<AccountServer>, IDisposable
{
    readonly AccountServer _server;
    readonly GameFixture _game;
    readonly bool _softKeyboard = PlatformBridge.UsesSoftKeyboard;
    SpriteBatch? _batch;
    static int _accounts;

    public AccountTests(AccountServer server, GameFixture game)
    {
        _server = server;
        _game = game;
        // The screens' text inputs choose their source when they are made.
        PlatformBridge.UsesSoftKeyboard = true;
    }

    static TelnelinSession Session => TelnelinSession.Instance;

    /// <summary>Later tests meet a signed-out player, a town with nowhere pending and no text
    /// inputs of these screens left listening.</summary>
    public void Dispose()
    {
        _game.Run(() =>
        {
            _game.Screens.Register("PlayerHome", () => new Place("PlayerHome"));
            _game.Screens.NavigateToNow("PlayerHome");
            _batch?.Dispose();
        });
        PlatformBridge.UsesSoftKeyboard = _softKeyboard;
        Session.SignOut();
        Town2DScreen.NextArea = null;
        Town2DScreen.NextResume = null;
    }

    static string NextEmail() => $"player{Interlocked.Increment(ref _accounts)}@example.org";

    /// <summary>A new account, signed in as the sign-in screen leaves it.</summary>
    static async Task<string> NewAccount()
    {
        string email = NextEmail();
        Assert.True((await Session.RegisterAsync("Sam", email, "secret-pass", null)).Success);
        return email;
    }

    GameScreen Current => _game.Screens.Current;

    void Frame() => _game.Run(() =>
    {
        var time = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));
        _game.Screens.Update(time);
        _game.Screens.Draw(time, _batch ??= new SpriteBatch(_game.GraphicsDevice));
    });

    /// <summary>A press and a release at one point, one frame each.</summary>
    void Click(Point p)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        Frame();
        PointerInput.SetStateForTests(p.X, p.Y, false);
        Frame();
    }

    /// <summary>Focuses the field at p and replaces what it holds with text.</summary>
    void Type(Point p, string text)
    {
        Click(p);
        foreach (char c in new string('\b', 40) + text) PlatformBridge.CharacterInput!(c);
    }

    void Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until) { Frame(); Thread.Sleep(20); }
        Assert.True(done());
    }

    static T Field<T>(object screen, Type type, string name) =>
        (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!;

    /// <summary>A point of LoginScreen's 300-wide column, at the height its Relayout gives.</summary>
    static Point Login(int y) => new(Layout.CenterX, y);

    string LoginStatus => Field<string>(Current, typeof(LoginScreen), "_statusMessage");

    /// <summary>Opens Login signed out and waits for its form.</summary>
    void OpenLogin()
    {
        Session.SignOut();
        _game.Run(() =>
        {
            _game.Screens.Register("Login", () => new LoginScreen());
            _game.Screens.Register("GameStart", () => new Place("GameStart"));
            _game.Screens.Register("Store", () => new StoreScreen());
            _game.Screens.Register("OutOfXp", () => new OutOfXpScreen());
            _game.Screens.Register("PlayerHome", () => new Place("PlayerHome"));
            _game.Screens.NavigateToNow("Login");
        });
        Until(() => LoginStatus == "");
    }

    void SignIn(string email, string password)
    {
        Type(Login(242), email);
        Type(Login(322), password);
        Click(Login(384));                                  // Log In
        Until(() => Current is not LoginScreen || LoginStatus != "Logging in...");
    }

    [Fact]
    public void RegisterThenSignInAndAWrongPasswordIsRefused()
    {
        string email = NextEmail();
        OpenLogin();
        Click(Login(432));                                  // New here? Create an account
        Type(Login(206), "Sam");
        Type(Login(268), email);
        Type(Login(330), "secret-pass");
        Click(Login(498));                                  // Create Account
        Until(() => LoginStatus != "Creating your account...");
        Assert.True(Session.IsSignedIn);
        Click(Login(318));                                  // Log out
        Assert.False(Session.IsSignedIn);

        SignIn(email, "not-the-password");
        Assert.IsType<LoginScreen>(Current);
        Assert.NotEmpty(LoginStatus);
        Assert.False(Session.IsSignedIn);

        // With a subscription the sign-in goes on to play.
        _server.SetAccount(email, a => { a.Xp = 100; a.SubStatus = "active"; });
        SignIn(email, "secret-pass");
        Assert.Equal("GameStart", Assert.IsType<Place>(Current).Name);
        Assert.Equal(Session.UserId, GameState.Instance.Save.UserId);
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

    string StoreMessage(StoreScreen store) => Field<string>(store, typeof(ImmediateScreen), "Message");

    [Fact]
    public async Task AnUnpaidAccountIsStoppedAtTheGateAndCheckoutIsRefused()
    {
        string email = await NewAccount();
        OpenLogin();
        SignIn(email, "secret-pass");
        // Held at "Subscribe to keep playing", whose button opens the store.
        Assert.IsType<LoginScreen>(Current);
        Assert.True(Session.IsSignedIn);
        Assert.True(XpMeter.Instance.NeedsSubscription);
        Click(Login(270));                                  // See subscriptions
        var store = Assert.IsType<StoreScreen>(Current);

        // Each subscription offered has its card, and paying for it is refused.
        var panel = Layout.Panel(1040, 640);
        int x = panel.X + 30, cardW = (panel.Width - 72) / 2;
        var confirm = new Rectangle(x + 100, panel.Y + 86, panel.Width - 260, 530);
        int offers = StoreService.Current!.Offered.Count(p => p.Kind == ProductKind.Subscription);
        Assert.NotEqual(0, offers);
        for (int i = 0; i < offers; i++)
        {
            Click(new Point(x + i * (cardW + 12) + cardW / 2, panel.Y + 178 + 110));   // Subscribe
            Frame();
            if (i == 0) Type(Field<TextInput>(store, typeof(StoreScreen), "_dobInput").Bounds.Center, "01/15/1990");
            Click(new Point(confirm.X + 24 + 150, confirm.Bottom - 62 + 23));          // Pay with Stripe
            Assert.Equal("Opening checkout...", StoreMessage(store));
            Until(() => StoreMessage(store) != "Opening checkout...");
            Assert.False(Field<bool>(store, typeof(ImmediateScreen), "MessageGood"));
            Assert.NotEmpty(StoreMessage(store));
        }

        // A signed-in unpaid player on a charged screen is sent to the gate, and kept there.
        _game.Run(() => { _game.Screens.NavigateToNow("PlayerHome"); XpGate.Frame(1, _game.Screens); });
        Assert.IsType<OutOfXpScreen>(Current);
        Frame();
        Assert.IsType<OutOfXpScreen>(Current);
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
        _server.SetAccount(email, a => { a.Xp = 12; a.SubStatus = "active"; });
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
    public async Task AMeterThatCannotReachTheServerKeepsItsMinutesAndRetries()
    {
        string email = await NewAccount();
        _server.SetAccount(email, a => { a.Xp = 40; a.SubStatus = "active"; });
        var now = DateTime.UtcNow;
        var spends = new List<(Guid Session, Task<SpendResult> Result)>();
        var meter = new XpMeter((minutes, session, known) =>
        {
            var spend = AccountService.SpendMinutesAsync(minutes, session, known);
            spends.Add((session, spend));
            return spend;
        }, null, () => now);
        meter.Reset((await AccountService.LoadAccountAsync(claimMonthly: false))!);

        Environment.SetEnvironmentVariable("TELNELIN_API", "http://127.0.0.1:9");
        try
        {
            meter.Tick(60);
            Assert.Equal(SpendOutcome.Offline, (await spends[0].Result).Outcome);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TELNELIN_API", _server.Url);
        }

        // The minute stays owed, and is sent again, as the same batch, once the retry is due.
        meter.Tick(0);
        Assert.Equal((40, 36), (meter.ServerBalance, meter.DisplayBalance));
        Assert.Single(spends);
        now = now.AddSeconds(16);
        await RunUntil(meter, () => meter.ServerBalance == 36);
        Assert.Equal(spends[0].Session, spends[1].Session);
    }

    [Fact]
    public async Task AMeterRefusedForWantOfXpWaitsBeforeItAsksAgain()
    {
        string email = await NewAccount();
        _server.SetAccount(email, a => { a.Xp = 4; a.SubStatus = "active"; });
        var now = DateTime.UtcNow;
        var spends = new List<Task<SpendResult>>();
        var meter = new XpMeter((minutes, session, known) =>
        {
            var spend = AccountService.SpendMinutesAsync(minutes, session, known);
            spends.Add(spend);
            return spend;
        }, null, () => now);
        meter.Reset((await AccountService.LoadAccountAsync(claimMonthly: false))!);

        // Two minutes cost 8 XP, more than the 4 there: the server refuses, and no spend is sent
        // again before the retry is due.
        meter.Tick(120);
        Assert.Equal(SpendOutcome.InsufficientXp, (await spends[0]).Outcome);
        for (int i = 0; i < 3; i++) { meter.Tick(0); await Task.Delay(20); }
        Assert.Single(spends);

        // Once the balance is refilled, the owed minutes go through when the retry is due.
        _server.SetAccount(email, a => a.Xp = 100);
        now = now.AddSeconds(16);
        await RunUntil(meter, () => meter.ServerBalance == 92);
        Assert.True(meter.IsPlayable);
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
