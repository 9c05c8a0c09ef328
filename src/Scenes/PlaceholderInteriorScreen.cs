using WelneLia.Core.Audio;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>Shared screen for interiors not built yet (friend's house, school,
/// library, shops, ...): shows the location's name and a Leave button. Each
/// still-placeholder space gets its own instance with its own display name.</summary>
public class PlaceholderInteriorScreen : GameScreen
{
    private readonly string _displayName;
    private SpriteFont _font;
    private Button _leaveButton;
    /// <summary>
    /// The clock keeps running and autosaving in here, so time spent in a placeholder counts like
    /// any other place.
    /// </summary>
    private readonly AutoSaveTimer _autoSave = new();

    public PlaceholderInteriorScreen(string displayName) => _displayName = displayName;

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        _leaveButton = new Button(new Rectangle(20, 20, 160, 40), "Leave");
    }

    public override void Update(GameTime gameTime)
    {
        // Placeholder interiors share the town sound bed.
        AudioService.SetLocationFromClock("town");
        _autoSave.Update(gameTime);
        // Game time advances even though there is nothing to do here.
        GameState.Instance.Clock.Update(gameTime, advanceTime: true);
        if (_leaveButton.UpdateAndCheckClicked())
            Screens.NavigateTo("TownView");
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(new Color(35, 38, 45));
        spriteBatch.Begin();

        // Large heading in the middle.
        string heading = _displayName;
        // The heading is drawn at 2.5x scale, so its measured size is scaled the same way to
        // centre it.
        var headingSize = _font.MeasureString(heading) * 2.5f;
        var viewport = GraphicsDevice.Viewport;
        spriteBatch.DrawString(_font, heading,
            new Vector2((viewport.Width - headingSize.X) / 2f, (viewport.Height - headingSize.Y) / 2f),
            Color.White, 0f, Vector2.Zero, 2.5f, SpriteEffects.None, 0f);

        string subtitle = "Coming soon - nothing to do here yet.";
        var subSize = _font.MeasureString(subtitle);
        spriteBatch.DrawString(_font, subtitle,
            new Vector2((viewport.Width - subSize.X) / 2f, viewport.Height / 2f + 40f),
            new Color(180, 180, 190));

        _leaveButton.Draw(spriteBatch, _font);
        spriteBatch.End();
    }
}
