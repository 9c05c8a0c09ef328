/*
 * Drives the real host game frame by frame: it checks that the game opens on Login, that every
 * screen the host registered can be opened, and that closing the game saves where the player is so
 * the next start reopens there. Private members (_factories, OnExiting) are reached by reflection.
 * All work runs inside _game.Run on the shared GameState and TelnelinSession singletons. Each test
 * sets up a signed-out player with PlayerInTheWorld first.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using WelneLia.Core;
using WelneLia.Core.Net;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

[Collection(GameFixture.Collection)]
public class StartTests
{
    readonly GameFixture _game;

    public StartTests(GameFixture game) => _game = game;

    void Frames(int count)
    {
        // Each RunOneFrame is one full host update, so a Loading hand-off needs real frames.
        for (int i = 0; i < count; i++) _game.Game.RunOneFrame();
    }

    /// <summary>The window closing: the host's exit hook, which saves.</summary>
    void CloseTheGame() => typeof(WelneLiaHost).GetMethod("OnExiting", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(_game.Game, new object[] { _game.Game, new ExitingEventArgs() });

    /// <summary>A signed-out player past the gate: a save in the world, nothing on the XP meter to stop play.</summary>
    static void PlayerInTheWorld()
    {
        TelnelinSession.Instance.SignOut();
        GameState.Instance.ResetToNewGame();
        GameState.Instance.Save.LastPlace = "PlayerHome";
    }

    [Fact]
    public void TheGameOpensOnLoginAndEveryRegisteredScreenRuns()
    {
        _game.Run(() =>
        {
            Assert.IsType<LoginScreen>(_game.FirstScreen);

            PlayerInTheWorld();
            // The host's private factory table is read so the test covers every registered name,
            // not a list kept by hand.
            var factories = (IDictionary<string, Func<GameScreen>>)typeof(ScreenManager)
                .GetField("_factories", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_game.HostScreens)!;
            foreach (var (name, factory) in factories)
            {
                // Slow screens open through Loading, which goes on to them on its third frame.
                _game.HostScreens.NavigateTo(name);
                // Loading itself is skipped here; any other screen that lands on Loading is given
                // three frames to reach its target.
                if (name != "Loading" && _game.HostScreens.Current is LoadingScreen) Frames(3);
                // The type a fresh factory call builds is the type that must now be on top.
                Assert.IsType(factory().GetType(), _game.HostScreens.Current);
                // Five frames run the opened screen's updates before the next name.
                Frames(5);
            }
        });
    }

    [Fact]
    public void ClosingSavesAndTheNextStartResumesInTown()
    {
        _game.Run(() =>
        {
            PlayerInTheWorld();
            _game.HostScreens.NavigateTo("Town2D");
            // Six frames let the town run before TownArea is checked as set.
            Frames(6);
            var town = Assert.IsType<Town2DScreen>(_game.HostScreens.Current);
            SaveModel save = GameState.Instance.Save;
            save.LastPlace = "Town2D";
            Assert.NotEqual("", save.TownArea);

            CloseTheGame();
            (string area, float x, float y) = (save.TownArea, save.TownX, save.TownY);

            // A new start: the save comes back from disk and, with nothing left on the stack, the town reopens there.
            GameState.Instance.ResetToNewGame();
            Assert.True(GameState.Instance.LoadFromDisk());
            Assert.Equal("Town2D", GameState.Instance.Save.LastPlace);
            // Inbox is opened and popped so the stack is empty; what opens next comes from the
            // loaded LastPlace.
            _game.HostScreens.NavigateTo("Inbox");
            _game.HostScreens.Pop();
            Frames(6);
            Assert.IsType<Town2DScreen>(_game.HostScreens.Current);
            Assert.Equal(area, GameState.Instance.Save.TownArea);
            Assert.Equal(new Vector2(x, y), new Vector2(GameState.Instance.Save.TownX, GameState.Instance.Save.TownY));
        });
    }

    [Fact]
    public void GoingHomeFromTownIsRememberedAndTheNextStartOpensAtHome()
    {
        _game.Run(() =>
        {
            PlayerInTheWorld();
            _game.HostScreens.NavigateTo("Town2D");
            Frames(6);
            // Just entering the town records it as LastPlace.
            Assert.Equal("Town2D", GameState.Instance.Save.LastPlace);
            _game.HostScreens.NavigateTo("PlayerHome");
            // The home may open through Loading, which needs three frames to hand over.
            if (_game.HostScreens.Current is LoadingScreen) Frames(3);
            Assert.IsType<PlayerHomeScreen>(_game.HostScreens.Current);
            CloseTheGame();

            GameState.Instance.ResetToNewGame();
            Assert.True(GameState.Instance.LoadFromDisk());
            _game.HostScreens.NavigateTo("Inbox");
            _game.HostScreens.Pop();
            if (_game.HostScreens.Current is LoadingScreen) Frames(3);
            Assert.IsType<PlayerHomeScreen>(_game.HostScreens.Current);
        });
    }
}
