/*
 * Checks ScreenManager's stack rules with Probe screens that write each load, unload and update
 * call to a shared log. The assertions read the order of those calls and the stack depth after
 * push, pop, NavigateTo and the empty-stack fallback.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Screens;
using Xunit;

namespace WelneLia.Tests;

public class ScreenManagerTests
{
    /// <summary>
    /// Records its lifecycle calls under its name; Draw is left empty.
    /// </summary>
    sealed class Probe : GameScreen
    {
        public readonly string Name;
        public readonly List<string> Log;
        public Probe(string name, List<string> log) { Name = name; Log = log; }
        public override void LoadContent() => Log.Add("load " + Name);
        public override void UnloadContent() => Log.Add("unload " + Name);
        public override void Update(GameTime gameTime) => Log.Add("update " + Name);
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    static ScreenManager Manager(List<string> log, params string[] names)
    {
        // The probes use none of the three constructor arguments, so they are passed as null.
        var screens = new ScreenManager(null!, null!, null!);
        foreach (string name in names) screens.Register(name, () => new Probe(name, log));
        return screens;
    }

    [Fact]
    public void PushPopAndNavigateKeepTheStackAndUnloadTopFirst()
    {
        var log = new List<string>();
        var screens = Manager(log, "A", "B", "C");
        screens.NavigateTo("A");
        screens.Push("B");
        screens.Push("C");
        Assert.Equal(3, screens.Depth);
        screens.Update(new GameTime());
        // Update reached only the top screen, C.
        Assert.Equal("update C", log[^1]);

        screens.Pop();
        Assert.Equal("B", ((Probe)screens.Current).Name);

        log.Clear();
        screens.NavigateTo("C");
        // NavigateTo unloads the whole stack from the top down and then loads its target, leaving
        // a depth of 1.
        Assert.Equal(new[] { "unload B", "unload A", "load C" }, log);
        Assert.Equal(1, screens.Depth);
        // Pushing an unregistered name throws and leaves the stack as it was.
        Assert.Throws<InvalidOperationException>(() => screens.Push("Nope"));
        Assert.Equal(1, screens.Depth);
    }

    [Fact]
    public void PoppingTheLastScreenGoesToTheFallbackOnlyWhenItIsRegistered()
    {
        var log = new List<string>();
        var screens = Manager(log, "A", "Home");
        screens.NavigateTo("A");
        screens.EmptyStackFallback = () => "Home";
        // Popping the last screen asks EmptyStackFallback for a name; a registered name opens,
        // while an unregistered one leaves the stack empty and Current null.
        screens.Pop();
        Assert.Equal("Home", ((Probe)screens.Current).Name);

        screens.EmptyStackFallback = () => "Unregistered";
        screens.Pop();
        Assert.Equal(0, screens.Depth);
        Assert.Null(screens.Current);
    }

    [Fact]
    public void SlowScreensOpenThroughLoading()
    {
        var log = new List<string>();
        var screens = Manager(log, "Loading", "Town2D");
        // Navigating to Town2D shows Loading first and records Town2D as its Target.
        screens.NavigateTo("Town2D");
        Assert.Equal("Loading", ((Probe)screens.Current).Name);
        Assert.Equal("Town2D", WelneLia.Core.Scenes.LoadingScreen.Target);
    }
}
