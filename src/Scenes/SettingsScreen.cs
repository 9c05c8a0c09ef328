/*
 * Settings panel built from retained Button and Slider objects: LoadContent creates them, Update
 * repositions and polls them each frame, and Draw renders them. The audio sliders write straight
 * into AudioService.Settings. Colour-blind and units choices go to UiPreferences, while school
 * level, app tips and tutorial restart change the save and write it through
 * GameState.Instance.SaveToDisk. Fullscreen is only requested through a flag on WindowMode.
 * LoadContent must run before Update or Draw, since every control field starts out null.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.School;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

public class SettingsScreen : GameScreen
{
    private SpriteFont _font = null!;
    private Button _backButton = null!;
    private Button _colorBlindButton = null!;
    private Button _fullscreenButton = null!;
    private Button _difficultyButton = null!;
    private Button _tipsButton = null!;
    private Button _unitsButton = null!;
    private Button _tourButton = null!;
    private Slider _master = null!, _music = null!, _sfx = null!;
    private Button _testButton = null!;

    /// <summary>
    /// Computed anew on every access, so each reader sees the rectangle Layout gives at that
    /// moment.
    /// </summary>
    private static Rectangle PanelBounds => Layout.CenterH(680, 600, 100);

    public override void LoadContent()
    {
        _font = this.Content.Load<SpriteFont>("Fonts/DebugFont");
        var audio = AudioService.Settings;
        // The sliders start at the current audio settings. PlaceControls replaces these rectangles
        // every frame.
        _master = new Slider(new Rectangle(PanelBounds.X + 250, PanelBounds.Y + 130, 330, 24), audio.Master);
        _music = new Slider(new Rectangle(PanelBounds.X + 250, PanelBounds.Y + 190, 330, 24), audio.Music);
        _sfx = new Slider(new Rectangle(PanelBounds.X + 250, PanelBounds.Y + 250, 330, 24), audio.Sfx);
        _testButton = new Button(new Rectangle(PanelBounds.X + 250, PanelBounds.Y + 300, 200, 38), "Test sound", ButtonStyle.Secondary);
        // The empty labels are filled in by Update each frame from current state.
        _colorBlindButton = new Button(new Rectangle(PanelBounds.X + 40, PanelBounds.Y + 380, 400, 40), "", ButtonStyle.Secondary);
        _fullscreenButton = new Button(new Rectangle(PanelBounds.X + 40, PanelBounds.Y + 430, 400, 40), "", ButtonStyle.Secondary);
        _difficultyButton = new Button(new Rectangle(PanelBounds.X + 40, PanelBounds.Y + 510, 400, 40), "", ButtonStyle.Secondary);
        _tipsButton = new Button(new Rectangle(PanelBounds.X + 450, PanelBounds.Y + 510, 190, 40), "", ButtonStyle.Secondary);
        _unitsButton = new Button(new Rectangle(PanelBounds.X + 450, PanelBounds.Y + 466, 190, 40), "", ButtonStyle.Secondary);
        _tourButton = new Button(new Rectangle(PanelBounds.X + 450, PanelBounds.Y + 380, 190, 40), "Replay tutorial", ButtonStyle.Secondary);
        _backButton = new Button(new Rectangle(PanelBounds.Right - 160, PanelBounds.Bottom - 48, 120, 40), "Back");
    }

    public override void Update(GameTime gameTime)
    {
        // Controls are repositioned before any of them is polled, so hit tests match the current
        // panel.
        PlaceControls();

        var audio = AudioService.Settings;
        // A value is copied into the settings only when that slider's Update returns true. The
        // three moved flags are ORed and passed to ApplySettings every frame.
        if (_master.Update(out bool masterMoved)) { audio.Master = _master.Value; }
        if (_music.Update(out bool musicMoved)) { audio.Music = _music.Value; }
        if (_sfx.Update(out bool sfxMoved)) { audio.Sfx = _sfx.Value; }
        AudioService.ApplySettings(masterMoved | musicMoved | sfxMoved);

        if (_testButton.UpdateAndCheckClicked())
            AudioService.PlaySfx("success");

        _colorBlindButton.Text = Theme.ColorBlindMode ? "Colour-blind colours: ON" : "Colour-blind colours: OFF";
        // The label was set from the state before the click, so the new state shows from the next
        // frame. The preferences are loaded and only the colour-blind flag is changed before
        // saving.
        if (_colorBlindButton.UpdateAndCheckClicked())
        {
            Theme.ColorBlindMode = !Theme.ColorBlindMode;
            var prefs = UiPreferences.Load();
            prefs.ColorBlindMode = Theme.ColorBlindMode;
            prefs.Save();
        }

        _fullscreenButton.Text = WindowMode.IsFullscreen ? "Fullscreen: ON  (F11)" : "Fullscreen: OFF  (F11)";
        // When toggling isn't possible the button is disabled, and Draw also leaves it out. A
        // click only raises ToggleRequested; something else carries out the switch.
        _fullscreenButton.Enabled = WindowMode.CanToggle;
        if (_fullscreenButton.UpdateAndCheckClicked())
            WindowMode.ToggleRequested = true;

        SchoolState school = GameState.Instance.Save.School;
        _difficultyButton.Text = "School level: " + Difficulty.Name(school.Difficulty);
        if (_difficultyButton.UpdateAndCheckClicked())
        {
            // Cycles through four settings by their integer value, so value 3 becomes (3 + 1) % 4
            // = 0. The save is written at once.
            school.Difficulty = (DifficultySetting)(((int)school.Difficulty + 1) % 4);
            GameState.Instance.SaveToDisk();
        }
        if (_tourButton.UpdateAndCheckClicked())
        {
            // Restarting the tutorial saves and closes this screen. The return skips the remaining
            // controls for this frame.
            TourEngine.Restart(GameState.Instance.Save);
            GameState.Instance.SaveToDisk();
            Screens.Pop();
            return;
        }
        // Preferences are loaded each frame, so the units label follows the stored value. A click
        // cycles through three settings (2 becomes 0), saves them and calls RaiseChanged so
        // listeners can react.
        UiPreferences prefs2 = UiPreferences.Load();
        _unitsButton.Text = "Units: " + Units.SettingName(prefs2.Units);
        if (_unitsButton.UpdateAndCheckClicked())
        {
            prefs2.Units = (UnitsSetting)(((int)prefs2.Units + 1) % 3);
            prefs2.Save();
            Units.RaiseChanged();
        }
        _tipsButton.Text = "App tips: " + (school.ShowAppTips ? "ON" : "OFF");
        if (_tipsButton.UpdateAndCheckClicked())
        {
            // The same flag controls the "Get help" button for failing classes on the report card.
            school.ShowAppTips = !school.ShowAppTips;
            GameState.Instance.SaveToDisk();
        }
        if (_backButton.UpdateAndCheckClicked())
        {
            // The settings are applied with the changed flag set before the screen is popped.
            AudioService.ApplySettings(true);
            Screens.Pop();
        }
    }

    /// <summary>
    /// Uses the same offsets as LoadContent, measured from the current panel.
    /// </summary>
    private void PlaceControls()
    {
        Rectangle panel = PanelBounds;
        _master.Bounds = new Rectangle(panel.X + 250, panel.Y + 130, 330, 24);
        _music.Bounds = new Rectangle(panel.X + 250, panel.Y + 190, 330, 24);
        _sfx.Bounds = new Rectangle(panel.X + 250, panel.Y + 250, 330, 24);
        _testButton.Bounds = new Rectangle(panel.X + 250, panel.Y + 300, 200, 38);
        _colorBlindButton.Bounds = new Rectangle(panel.X + 40, panel.Y + 380, 400, 40);
        _fullscreenButton.Bounds = new Rectangle(panel.X + 40, panel.Y + 430, 400, 40);
        _difficultyButton.Bounds = new Rectangle(panel.X + 40, panel.Y + 510, 400, 40);
        _tipsButton.Bounds = new Rectangle(panel.X + 450, panel.Y + 510, 190, 40);
        _unitsButton.Bounds = new Rectangle(panel.X + 450, panel.Y + 466, 190, 40);
        _tourButton.Bounds = new Rectangle(panel.X + 450, panel.Y + 380, 190, 40);
        _backButton.Bounds = new Rectangle(panel.Right - 160, panel.Bottom - 48, 120, 40);
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();

        Rectangle panel = PanelBounds;
        UiSkin.DrawPanel(spriteBatch, panel, "panel_soft", Theme.Surface);
        spriteBatch.DrawString(_font, "Settings", new Vector2(panel.X + 40, panel.Y + 30), Theme.Text);

        spriteBatch.DrawString(_font, "Sound", new Vector2(panel.X + 40, panel.Y + 90), Theme.Accent);
        DrawSliderRow(spriteBatch, "Master volume", _master, panel.Y + 130);
        DrawSliderRow(spriteBatch, "Music", _music, panel.Y + 190);
        DrawSliderRow(spriteBatch, "Sound effects", _sfx, panel.Y + 250);
        _testButton.Draw(spriteBatch, _font);

        spriteBatch.DrawString(_font, "Display", new Vector2(panel.X + 40, panel.Y + 345), Theme.Accent);
        _colorBlindButton.Draw(spriteBatch, _font);
        // Hidden when fullscreen can't be toggled, which matches the disabled state set in Update.
        if (WindowMode.CanToggle)
            _fullscreenButton.Draw(spriteBatch, _font);

        spriteBatch.DrawString(_font, "School", new Vector2(panel.X + 40, panel.Y + 475), Theme.Accent);
        _difficultyButton.Draw(spriteBatch, _font);
        _tipsButton.Draw(spriteBatch, _font);
        _unitsButton.Draw(spriteBatch, _font);
        _tourButton.Draw(spriteBatch, _font);
        // A fixed note placed under the school level button.
        spriteBatch.DrawString(_font, "Automatic: start at level 1, move up by passing.", new Vector2(panel.X + 40, panel.Y + 555), Theme.TextMuted);
        _backButton.Draw(spriteBatch, _font);
        spriteBatch.End();
    }

    private void DrawSliderRow(SpriteBatch spriteBatch, string label, Slider slider, int y)
    {
        spriteBatch.DrawString(_font, label, new Vector2(PanelBounds.X + 40, y + 2), Theme.Text);
        slider.Draw(spriteBatch);
        // The slider value is scaled to a whole percentage, so 0.756 becomes Round(75.6) = 76 and
        // shows as "76%".
        string value = $"{(int)System.Math.Round(slider.Value * 100)}%";
        spriteBatch.DrawString(_font, value, new Vector2(slider.Bounds.Right + 16, y + 2), Theme.TextMuted);
    }
}
