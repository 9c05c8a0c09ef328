using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Reflection;
using WelneLia.Core;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.UI;
using WelneLia.DesktopGL;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The real game (Game1, started as Program starts it) for the tests that need a GraphicsDevice,
/// the built content or screens (run under `xvfb-run -a` where there is no display). OpenGL
/// answers only on the thread that made the device, so the game lives on a thread of its own: do
/// all work through Run. <see cref="Screens"/> is a screen manager of the tests' own on the game's
/// device and content; <see cref="HostScreens"/> is the one the game runs.
/// Use it with [Collection(GameFixture.Collection)].
/// </summary>
public sealed class GameFixture : IDisposable
{
    public const string Collection = "Game";

    readonly BlockingCollection<Action> _work = new();
    Game1 _game = null!;

    public Game1 Game => _game;
    public ScreenManager HostScreens { get; private set; } = null!;
    /// <summary>The screen the game opened on, as its first frame left it.</summary>
    public GameScreen? FirstScreen { get; private set; }

    public GraphicsDevice GraphicsDevice => _game.GraphicsDevice;
    /// <summary>RootDirectory "Content": the game's built content, copied beside the tests.</summary>
    public ContentManager Content => _game.Content;
    public ScreenManager Screens { get; private set; } = null!;

    public GameFixture()
    {
        new Thread(() => { foreach (var action in _work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        Run(() =>
        {
            _game = new Game1();
            _game.RunOneFrame();
            HostScreens = (ScreenManager)typeof(WelneLiaHost).GetField("_screens", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_game)!;
            FirstScreen = HostScreens.Current;
            Screens = new ScreenManager(_game.GraphicsDevice, _game.Content, _game.Window);
        });
    }

    /// <summary>Runs the action on the game's thread and rethrows what it throws.</summary>
    public void Run(Action action)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        _work.Add(() =>
        {
            try { action(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    static readonly GameTime Tick = new(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 30.0));
    SpriteBatch? _batch;

    /// <summary>One 1/30 s frame of the tests' own <see cref="Screens"/>: Update, then Draw.</summary>
    public void Frame() => Run(() =>
    {
        Screens.Update(Tick);
        Screens.Draw(Tick, _batch ??= new SpriteBatch(GraphicsDevice));
    });

    /// <summary>A press and a release at <paramref name="p"/>, then a frame for the screen to lay out
    /// what the click changed.</summary>
    public void Click(Point p)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        Frame();
        PointerInput.SetStateForTests(p.X, p.Y, false);
        Frame();
        Frame();
    }

    /// <summary>The button an ImmediateScreen laid out under this id: its buttons sit under text
    /// the screen wraps itself, so tests read where they are rather than work it out.</summary>
    public static Button ButtonOf(GameScreen screen, string id) => ((Dictionary<string, Button>)typeof(ImmediateScreen)
        .GetField("_buttons", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!)[id];

    public void Dispose()
    {
        Run(() => { _batch?.Dispose(); _game.Dispose(); });
        _work.CompleteAdding();
    }
}

[CollectionDefinition(GameFixture.Collection)]
public class GameCollection : ICollectionFixture<GameFixture> { }
