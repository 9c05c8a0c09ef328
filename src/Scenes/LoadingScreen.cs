using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>
/// A loading screen shown for a few frames before navigating to the target scene, so the load happens
/// behind a visible screen rather than a blank one.
/// </summary>
public sealed class LoadingScreen : GameScreen
{
    /// <summary>
    /// This is a static field, so callers set it before showing this screen and it keeps that value
    /// afterwards.
    /// </summary>
    public static string Target = "Town2D";

    private SpriteFont? _font;
    private int _frames;

    public override void LoadContent() => _font = Content.Load<SpriteFont>("Fonts/DebugFont");

    public override void Update(GameTime gameTime)
    {
        _frames++;
        // Navigation fires exactly once, on the third update, so the loading text has a chance to
        // be drawn before the load blocks.
        if (_frames == 3) Screens.NavigateToNow(Target);
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();

        // Measured, so the text sits centred horizontally at any aspect.
        var text = Target == "PlayerHome" ? "Going home..." : "Loading the town...";
        var size = _font!.MeasureString(text);
        spriteBatch.DrawString(_font!, text,
            new Vector2(Layout.CenterX - size.X / 2f, 360f - size.Y / 2f), Theme.Text);

        var hint = "Just a few seconds";
        var hs = _font.MeasureString(hint);
        spriteBatch.DrawString(_font!, hint, new Vector2(Layout.CenterX - hs.X / 2f, 382f), Theme.TextMuted);

        spriteBatch.End();
    }
}
