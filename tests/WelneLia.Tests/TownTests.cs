using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using Xunit;

namespace WelneLia.Tests;

[Collection(GameFixture.Collection)]
public class TownTests
{
    readonly GameFixture _game;
    TimeSpan _clock;
    SpriteBatch? _batch;

    public TownTests(GameFixture game)
    {
        _game = game;
        GameState.Instance.ResetToNewGame();
        TownTravel.Journey.Clear();
        TimeControl.Set(TimeSpeed.Normal);
        PointerInput.SetStateForTests(640, 360, false);
        _game.Run(() =>
        {
            _game.Screens.Register("Town2D", () => new Town2DScreen());
            _game.Screens.Register("Location", () => new LocationMenuScreen());
        });
    }

    void Frames(int count, double seconds = 1 / 30.0, bool draw = false)
    {
        _game.Run(() =>
        {
            _batch ??= new SpriteBatch(_game.GraphicsDevice);
            for (int i = 0; i < count; i++)
            {
                _clock += TimeSpan.FromSeconds(seconds);
                var time = new GameTime(_clock, TimeSpan.FromSeconds(seconds));
                _game.Screens.Update(time);
                if (draw) _game.Screens.Draw(time, _batch);
            }
        });
    }

    [Fact]
    public void TownSmoke()
    {
        _game.Run(() => _game.Screens.NavigateToNow("Town2D"));
        Frames(30, draw: true);
        Assert.IsType<Town2DScreen>(_game.Screens.Current);
        var save = GameState.Instance.Save;
        Assert.Equal("upper", save.TownArea);
    }
}
