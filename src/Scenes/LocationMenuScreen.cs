/*
 * Runs the menu for one of the town's smaller places. A static Open call stores the place key,
 * title and return area before the screen loads, and LoadContent uses them to look the place up in
 * LocationCatalog, load its picture and start its soundscape. Each Update advances the game clock
 * and rebuilds the action rows when a due shift appears or changes, then either advances a timed
 * action or lets the player pick a row or leave. A picked row either hands off to another screen
 * or runs for a few real seconds, after which Finish applies it to the save. Draw uses the same
 * row offsets that Update gives the buttons.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.Jobs;
using WelneLia.Core.Rendering;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Finance;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;

/// <summary>
/// The common menu screen for the small town's smaller places. Each place's
/// actions, hours and blurb come from its location data.
/// </summary>
public sealed class LocationMenuScreen : GameScreen
{
    /// <summary>
    /// Static so that Open can fill them in before the screen instance exists; LoadContent and
    /// Leave read them later.
    /// </summary>
    private static string _key = "";
    private static string _title = "";
    private static string _returnArea = "";

    public static string ReturnArea => _returnArea;

    /// <summary>
    /// Call this before navigating to the screen, because LoadContent reads the stored key when it
    /// loads.
    /// </summary>
    public static void Open(string key, string title, string returnArea)
    {
        _key = key;
        _title = title;
        _returnArea = returnArea;
    }

    private SpriteFont _font = null!;
    private Texture2D _white = null!;
    private Texture2D? _backdrop;
    private bool _backdropFill;
    private LocationDef? _def;
    private readonly List<(PlaceAction Action, Button Button)> _rows = new();
    private Button _leaveButton = null!;
    private readonly NeedsSystem _needs = new();
    private readonly AutoSaveTimer _autoSave = new();
    private string _message = "";

    // A timed action in progress.
    private PlaceAction? _running;
    private float _runTime;
    private float _runDuration;
    private float _autoTime;
    private string _shiftRowId = "";
    private string _shiftSlotId = "";
    private SpotScheduler? _spots;

    internal static readonly HashSet<string> PanelScreens = new()
    {
        "ReportCard", "Enrol", "Health", "Clinic", "Grocery", "Dmv", "SchoolDay", "Telnelin"
    };

    // Actions this screen knows by name. Anything else with a GoToScreen is
    // opened by its name.
    internal static readonly HashSet<string> HandledSpecially = new()
    { "Car", "Tuition", "Credit", "Tax", "Shift", "Jobs", "Fuel", "Scam", "Banking" };

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        _white = new Texture2D(GraphicsDevice, 1, 1);
        _white.SetData(new[] { Color.White });

        // Walking into a door carries just the place key - look the rest up.
        if (_key.Length == 0)
        {
            // Only consulted when no key was stored, so a place opened normally is never
            // overridden by the variable.
            string? dbgLoc = Environment.GetEnvironmentVariable("TELNELIN_LOCATION");
            if (dbgLoc != null && dbgLoc.Length > 0)
            {
                _key = dbgLoc;
                _title = dbgLoc;
                // The return area is set only when the location comes from the TELNELIN_LOCATION
                // environment variable.
                _returnArea = "upper";
            }
        }
        // The TryGet result is not checked: an unknown key leaves _def null, which makes IsOpen
        // false and shows "Nothing to do here."
        LocationCatalog.TryGet(_key, out LocationDef? def);
        _def = def;
        LoadBackdrop();
        StartSound();
        _leaveButton = new Button(new Rectangle(0, 0, 150, 44), "Leave", ButtonStyle.Secondary);

        SyncRows();
    }

    /// <summary>
    /// Called from LoadContent and again on every Update, so a shift that becomes due while the
    /// player is inside adds its row without reopening the screen.
    /// </summary>
    private void SyncRows()
    {
        SaveModel save = GameState.Instance.Save;
        ShiftSlot? shift = ShiftService.Due(save, _key);
        // If the same shift id (or no shift on both calls) is already showing, the rows are kept.
        // When the list is empty, it is built again on the next call.
        if (_shiftRowId == shift?.Id && _rows.Count > 0) return; // already showing this
        _shiftRowId = shift?.Id;
        _rows.Clear();
        if (shift != null)
        {
            JobCatalog.Get(shift.JobId);
            bool late = ShiftService.IsLate(save, shift);
            // Begin routes an action whose screen is "Shift" to the shift screen, passing
            // _shiftSlotId, which is stored just below. Because this row is added first, it sits
            // above the place's own actions.
            var row = new PlaceAction(
                $"Start your shift ({ShiftService.Describe(shift.StartMinute, shift.Hours)})",
                late ? "You are late. Your manager will notice." : "Clock in and get to work.",
                5, 0, 0, 0, 0, 0, SpendKind.None, null, "", "Shift");
            _rows.Add((row, new Button(new Rectangle(0, 0, 400, 50), row.Label)));
            _shiftSlotId = shift.Id;
        }
        if (_def != null)
            foreach (PlaceAction action in _def.Actions)
                _rows.Add((action, new Button(new Rectangle(0, 0, 400, 50), action.Label)));
    }

    /// <summary>A picture of the place from the data folder, if there is one;
    /// otherwise the picture of its interior style.</summary>
    private void LoadBackdrop()
    {
        // Any failure while finding, decoding or uploading the picture ends in the catch, which
        // leaves _backdrop null so that Draw shows only the panel.
        try
        {
            string dir = Town2DScreen.FindDataDirectory();
            // The place's own picture is tried first; the interior style's picture is only a
            // fallback. With neither file present, the method returns with no backdrop.
            string file = $"interior_{LocationCatalog.PictureNameOf(_key)}.png";
            if (!TownFiles.Exists(dir, file))
            {
                string? style = LocationCatalog.InteriorStyleOf(_key);
                if (style == null) return;
                file = $"interior_{style}.png";
                if (!TownFiles.Exists(dir, file)) return;
            }
            using var stream = TownFiles.Open(dir, file);
            var (w, h, rgba) = PngDecoder.Decode(stream);
            _backdrop = TexturePool.Rent(GraphicsDevice, w, h);
            _backdrop.SetData(rgba);
            // Compare the corners: a picture whose corners differ has a made
            // background and fills the area from edge to edge; one over a
            // solid colour is fitted inside it instead.
            Color Corner(int x, int y)
            {
                // The decoded pixels are RGBA, four bytes each, row by row: in a 100-wide image,
                // (2,2) starts at byte (2*100+2)*4 = 808.
                int i = (y * w + x) * 4;
                return new Color(rgba[i], rgba[i + 1], rgba[i + 2]);
            }
            // The corners are sampled 2 to 3 pixels in from each edge, so a one-pixel border does
            // not count.
            Color c0 = Corner(2, 2);
            // Two colours count as the same when the sum of their channel differences is under 24:
            // (200,200,200) against (210,205,200) differs by 15, so it matches.
            bool Same(Color c) => Math.Abs(c.R - c0.R) + Math.Abs(c.G - c0.G) + Math.Abs(c.B - c0.B) < 24;
            // One differing corner is enough to switch to edge-to-edge fill.
            _backdropFill = !Same(Corner(w - 3, 2)) || !Same(Corner(2, h - 3)) || !Same(Corner(w - 3, h - 3));
        }
        catch (Exception) { _backdrop = null; } // no picture - the menu minds the panel on its own
    }

    /// <summary>Each place plays its own soundscape, and the door as you
    /// come in.</summary>
    private void StartSound()
    {
        // A place whose style has no soundscape keeps the current audio scene, plays no door sound
        // and leaves _spots null.
        Soundscape? scape = Soundscapes.ForStyle(LocationCatalog.InteriorStyleOf(_key));
        if (scape == null) return;
        GameClock shownClock = GameState.Instance.Clock;
        // The night flag comes from the hour with its minutes as a fraction: 18:30 is evaluated as
        // 18.5.
        AudioService.SetScene(scape, DayNightCycle.Evaluate(shownClock.Hour + shownClock.Minute / 60.0).Night);
        _spots = new SpotScheduler(scape.Spots, 0); // fresh per visit
        AudioService.PlaySfx("door", 0.5f);
    }

    public override void UnloadContent()
    {
        // The pooled texture goes back to TexturePool here, so _backdrop must not be drawn after
        // unloading.
        TexturePool.Return(_backdrop);
        _backdrop = null;
    }

    // ---- what the place decodes -------------------------------------------

    private double Hour => GameState.Instance.Clock.Hour + GameState.Instance.Clock.Minute / 60.0;
    /// <summary>
    /// A weekday not found in DaysOfWeek gives -1, which is clamped to 0 so that Hours always gets
    /// a valid index.
    /// </summary>
    private int DayIndex => Math.Max(0, Array.IndexOf(SaveModel.DaysOfWeek, GameState.Instance.Clock.Weekday));
    private bool IsOpen => _def != null && _def.Hours.IsOpen(DayIndex, Hour);

    /// <summary>
    /// Fixed 500 by 680 at (20,20). Update and Draw both derive row, result and button positions
    /// from it.
    /// </summary>
    private Rectangle Panel => new Rectangle(20, 20, 500, 680);

    /// <summary>The part of the screen NOT covered by the panel - where the
    /// place's picture goes, if it has one.</summary>
    private Rectangle PictureArea => new Rectangle(Panel.Right + 20, 20, Layout.Width - Panel.Right - 40, 680);

    /// <summary>
    /// Order matters: the clock and rows are updated before the row buttons are laid out and
    /// checked, so a click acts on the current hours and the current shift.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        _autoSave.Update(gameTime);
        if (_spots != null)
            foreach (SpotScheduler.Play play in _spots.Update((float)gameTime.ElapsedGameTime.TotalSeconds))
                AudioService.PlaySfx(play.Name, play.Volume, 0.05f, play.Pan);
        GameState.Instance.Clock.Update(gameTime);
        SaveModel save = GameState.Instance.Save;
        SyncRows();

        _leaveButton.Bounds = new Rectangle(Panel.X + 20, Panel.Bottom - 64, 150, 44);

        // Test hook: when set to 1, after one second with no message it starts the first row; once
        // a message is showing and eight seconds have passed in total, it leaves. _autoTime is
        // never reset.
        if (Environment.GetEnvironmentVariable("TELNELIN_AUTOACT") == "1")
        {
            _autoTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_running == null && _message.Length == 0 && _autoTime > 1f && _rows.Count > 0)
                Begin(_rows[0].Action);
            else if (_running == null && _message.Length > 0 && _autoTime > 8f)
                Leave();
        }

        // While an action runs, the early return skips the rows, the Leave button and Escape, so
        // the player cannot start a second action or walk out mid-run.
        if (_running != null)
        {
            _runTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (_runTime >= _runDuration) Finish(save);
            return;
        }

        // The first row starts 210 px below the panel top, and rows are 96 px apart. The 44 px
        // button leaves room for the two text lines that Draw puts at +48 and +68.
        int y = Panel.Y + 210;
        foreach ((PlaceAction action, Button button) in _rows)
        {
            button.Bounds = new Rectangle(Panel.X + 20, y, Panel.Width - 40, 44);
            // A closed place blocks every row with "Closed"; otherwise the action's own Blocker
            // decides, given the save and the fractional hour.
            string? blocker = IsOpen ? action.Blocker(save, Hour) : "Closed";
            button.Enabled = blocker == null;
            if (button.UpdateAndCheckClicked() && blocker == null) Begin(action);
            y += 96;
        }
        // Escape is read from the raw key state, so holding it leaves on the first frame that
        // reaches this line.
        if (_leaveButton.UpdateAndCheckClicked() || Keyboard.GetState().IsKeyDown(Keys.Escape)) Leave();
    }

    /// <summary>
    /// The checks run in order, and the first match wins. Car and Tuition share the purchase
    /// screen, and the rest push their screens directly. A GoToScreen name that matches none of
    /// them goes through NavigateTo. Only an action with no GoToScreen starts a timed run.
    /// </summary>
    private void Begin(PlaceAction action)
    {
        if (action.GoToScreen == "Car" || action.GoToScreen == "Tuition")
        {
            PurchaseScreen.NextKind = action.GoToScreen == "Car" ? PurchaseKind.Car : PurchaseKind.Tuition;
            Screens.Push("Purchase");
            return;
        }
        if (action.GoToScreen == "Credit" || action.GoToScreen == "Tax")
        {
            Screens.Push(action.GoToScreen);
            return;
        }
        if (action.GoToScreen == "Shift")
        {
            ShiftScreen.NextSlotId = _shiftSlotId;
            Screens.Push("Shift");
            return;
        }
        if (action.GoToScreen is { } gymPlace && gymPlace.StartsWith("Workout:", System.StringComparison.Ordinal))
        {
            // The slice drops the 8-character "Workout:" prefix: "Workout:pool" passes "pool" to
            // the workout screen.
            Health.WorkoutScreen.NextPlace = gymPlace[8..];
            Screens.Push("Workout");
            return;
        }
        // Panels this place hangs off its own JSON - pushed by name.
        if (action.GoToScreen is { } open && PanelScreens.Contains(open))
        {
            Screens.Push(action.GoToScreen);
            return;
        }
        if (action.GoToScreen == "Jobs")
        {
            JobsScreen.NextTab = 0;
            Screens.Push("Jobs");
            return;
        }
        if (action.GoToScreen == "Fuel")
        {
            SaveModel save = GameState.Instance.Save;
            // Fuel is settled here and not as a timed action. The service's message becomes the
            // result text, and the save is written either way.
            _message = Core.Driving.FuelService.Fill(save);
            // No petrol, no time - you don't sit at a pump to be told off.
            if (_message.StartsWith("You put in", System.StringComparison.Ordinal))
                GameState.Instance.Clock.AdvanceGameMinutes(action.Minutes);
            GameState.Instance.SaveToDisk();
            return;
        }
        if (action.GoToScreen == "Scam")
        {
            Screens.Push("Scam");
            return;
        }
        if (action.GoToScreen == "Banking")
        {
            // The quest event is reported before the banking screen opens, because this path never
            // reaches Finish, where timed actions report theirs.
            if (action.QuestEvent != null)
                Quests.QuestService.Instance.Report(action.QuestEvent);
            BankingScreen.NextMode = BankingMode.Branch;
            Screens.Push("Banking");
            return;
        }
        // Any other screen this action names is navigated to by name.
        if (action.GoToScreen != null) { Screens.NavigateTo(action.GoToScreen); return; }
        _running = action;
        _runTime = 0;
        // The run lasts one real second per 12 game minutes, clamped between 1.2 and 4 seconds: 30
        // minutes takes 2.5 s, 10 minutes is raised to 1.2 s, and 120 minutes is capped at 4 s.
        _runDuration = (float)Math.Clamp(action.Minutes / 12.0, 1.2, 4.0);
        // Clearing the message lets Draw show the progress bar, and it keeps the auto-act hook
        // from leaving during the run.
        _message = "";
    }

    private void Finish(SaveModel save)
    {
        // _running is cleared first, so the next Update treats the screen as idle again.
        PlaceAction action = _running!;
        _running = null;
        // Apply runs before the clock and needs advance, and any text it returns is put in front
        // of the result message below.
        string result = action.Apply(save);
        GameState.Instance.Clock.AdvanceGameMinutes(action.Minutes);
        _needs.Tick(save, action.Minutes);
        if (action.QuestEvent != null)
            Quests.QuestService.Instance.Report(action.QuestEvent);
        // {wallet} is replaced with the balance after Apply, formatted with two decimals whatever
        // the system culture.
        _message = action.Result.Replace("{wallet}", save.Wallet.ToString("0.00", CultureInfo.InvariantCulture), StringComparison.Ordinal);
        // The effective cost is worked out from the save after Apply.
        double paid = action.EffectiveCost(save);
        if (paid > 0)
            _message = FormattableString.Invariant($"-${paid:0.##}") + (paid < action.Cost ? " (your copay). " : ". ")
                       + (result.Length > 0 ? result + " " : "") + _message;
    }

    private void Leave()
    {
        // An empty return area is passed on as null. The place's key is handed over as the door
        // lot, so the town puts the player at this place's own door.
        Town2DScreen.NextArea = _returnArea.Length > 0 ? _returnArea : null;
        // Come out the place's own door.
        Town2DScreen.NextDoorLot = _key;
        Screens.NavigateTo("Town2D");
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();

        SaveModel save = GameState.Instance.Save;
        GameClock clock = GameState.Instance.Clock;
        Rectangle panel = Panel;

        // The place's own picture, if it has one, to the right of the panel.
        if (_backdrop != null)
        {
            Rectangle area = PictureArea;
            // _backdropFill was set in LoadBackdrop from the corner test.
            if (_backdropFill)
            {
                // Cover the frame (crop, don't stretch) and trim its edges
                // with the panel colour.
                float cover = Math.Max(area.Width / (float)_backdrop.Width,
                                       area.Height / (float)_backdrop.Height);
                // The cover scale is the larger of the two ratios, so one side fits exactly and
                // the other is cropped. A 1024x768 picture in a 720x680 area scales by about
                // 0.885, and about 813x768 of it is taken, starting roughly 105 px in from the
                // left.
                int wide = (int)(area.Width / cover), high = (int)(area.Height / cover);
                var src = new Rectangle((_backdrop.Width - wide) / 2,
                                       (_backdrop.Height - high) / 2, wide, high);
                spriteBatch.Draw(_backdrop, area, src, Color.White);
                // Four 3-pixel strips in the panel colour frame the picture, one on each side.
                spriteBatch.Draw(_white, new Rectangle(area.X - 3, area.Y - 3, area.Width + 6, 3), Theme.Surface);
                spriteBatch.Draw(_white, new Rectangle(area.X - 3, area.Bottom, area.Width + 6, 3), Theme.Surface);
                spriteBatch.Draw(_white, new Rectangle(area.X - 3, area.Y, 3, area.Height), Theme.Surface);
                spriteBatch.Draw(_white, new Rectangle(area.Right, area.Y, 3, area.Height), Theme.Surface);
            }
            else
            {
                // The smaller ratio fits the whole picture inside the area, and it is centred,
                // which leaves bars on the short sides.
                float scale = Math.Min(area.Width / (float)_backdrop.Width, area.Height / (float)_backdrop.Height);
                var size = new Vector2(_backdrop.Width * scale, _backdrop.Height * scale);
                spriteBatch.Draw(_backdrop,
                    new Rectangle((int)(area.X + (area.Width - size.X) / 2), (int)(area.Y + (area.Height - size.Y) / 2),
                                  (int)size.X, (int)size.Y),
                    Color.White);
            }
        }

        // Panel body, nearly opaque.
        UiSkin.DrawSliced(spriteBatch, "panel_soft", panel,
            Theme.WithAlpha(Theme.Surface, 0.97f));
        // The title falls back to the raw key, as when a place is opened from the environment
        // variable without a title.
        spriteBatch.DrawString(_font, _title.Length > 0 ? _title : _key,
            new Vector2(panel.X + 20, panel.Y + 18), Theme.Text, 0f,
            Vector2.Zero, 1.5f, SpriteEffects.None, 0f);

        bool open = IsOpen;
        string status = _def?.Hours.Status(DayIndex, Hour) ?? "";
        spriteBatch.DrawString(_font, status, new Vector2(panel.X + 20, panel.Y + 56), open ? Theme.Success : Theme.Danger);
        // The wrapped line count of the hours summary is not capped at four, unlike its drawing;
        // it pushes the blurb down 22 px per line.
        int statusLines = _def != null
            ? TextWrap.Lines(_font, _def.Hours.Summary(), 460).Count : 0;
        if (_def != null)
            TextWrap.Draw(spriteBatch, _font, _def.Hours.Summary(),
                panel.X + 20, panel.Y + 86, 460, Theme.TextMuted, maxLines: 4);
        if (_def != null)
            TextWrap.Draw(spriteBatch, _font, _def.Blurb, panel.X + 20,
                panel.Y + 94 + statusLines * 22, 460, Theme.Text, maxLines: 4);

        // Status box
        var box = new Rectangle(Layout.Width - 300, 528, 272, 164);
        UiSkin.DrawSliced(spriteBatch, "panel_soft", box, Theme.WithAlpha(Theme.Surface, 0.9f));
        int bx = box.X + 14;
        spriteBatch.DrawString(_font, $"{clock.Weekday} {clock.Hour:00}:{clock.Minute:00}", new Vector2(bx, box.Y + 10), Theme.Text);
        spriteBatch.DrawString(_font, FormattableString.Invariant($"${save.Wallet:0.00}"), new Vector2(bx + 130, box.Y + 10), Theme.Success);
        NeedBar(spriteBatch, "Hunger", save.Hunger, bx, box.Y + 42, new Color(236, 160, 50));
        NeedBar(spriteBatch, "Sleep", save.Sleep, bx, box.Y + 70, new Color(90, 130, 230));
        NeedBar(spriteBatch, "Hygiene", save.Hygiene, bx, box.Y + 98, new Color(70, 190, 150));
        NeedBar(spriteBatch, "Mood", save.Mood, bx, box.Y + 126, new Color(230, 190, 70));

        // These offsets must match those in Update, which set the button bounds that button.Draw
        // uses here.
        int rowY = panel.Y + 210;
        foreach ((PlaceAction action, Button button) in _rows)
        {
            button.Draw(spriteBatch, _font);
            string? blocker = open ? action.Blocker(save, Hour) : "Closed";
            double costs = action.EffectiveCost(GameState.Instance.Save);
            // The cost is shown only when positive. The duration is shown in hours from 60 minutes
            // up and in minutes below that: 45 shows as "45 min".
            string meta = (costs > 0 ? "$" + costs.ToString("0.##", CultureInfo.InvariantCulture) + "   " : "")
                          + (action.Minutes >= 60 ? (action.Minutes / 60).ToString("0.#", CultureInfo.InvariantCulture) + " h" : action.Minutes.ToString("0", CultureInfo.InvariantCulture) + " min");
            spriteBatch.DrawString(_font, meta, new Vector2(panel.X + 24, rowY + 48), Theme.Text);
            string effects = action.EffectsText();
            // A blocker replaces the detail line, in the warning colour. Otherwise the effects
            // text is shown, or the description when there are no effects.
            spriteBatch.DrawString(_font, blocker ?? (effects.Length > 0 ? effects : action.Description),
                new Vector2(panel.X + 24, rowY + 68), blocker == null ? Theme.TextMuted : Theme.Warning);
            rowY += 96;
        }

        // The result area starts 160 px above the panel bottom, above the Leave button at Bottom -
        // 64. The bar fills in proportion to elapsed run time, clamped to full.
        int resultY = panel.Bottom - 160;
        if (_running != null)
        {
            spriteBatch.DrawString(_font, _running.Label + "...", new Vector2(panel.X + 20, resultY), Theme.Text);
            var bar = new Rectangle(panel.X + 20, resultY + 30, 460, 16);
            spriteBatch.Draw(_white, bar, new Color(10, 14, 24));
            spriteBatch.Draw(_white, new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp(_runTime / _runDuration, 0, 1)), bar.Height), Theme.Primary);
        }
        else if (_message.Length > 0)
        {
            // A long message is cut off after four wrapped lines.
            TextWrap.Draw(spriteBatch, _font, _message, panel.X + 20, resultY, 460, Theme.Text, maxLines: 4);
        }
        else if (_def == null)
        {
            // Shown only when no action is running and there is no message.
            spriteBatch.DrawString(_font, "Nothing to do here.", new Vector2(panel.X + 20, resultY), Theme.TextMuted);
        }

        _leaveButton.Draw(spriteBatch, _font);
        spriteBatch.End();
    }

    /// <summary>
    /// Needs run from 0 to 100 across a 160 px bar: 75 fills 120 px, and values outside the range
    /// are clamped to empty or full.
    /// </summary>
    private void NeedBar(SpriteBatch spriteBatch, string name, double value, int x, int y, Color colour)
    {
        spriteBatch.DrawString(_font, name, new Vector2(x, y - 2), Theme.TextMuted);
        var bar = new Rectangle(x + 90, y + 2, 160, 12);
        spriteBatch.Draw(_white, bar, new Color(10, 14, 24));
        spriteBatch.Draw(_white, new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp(value / 100.0, 0, 1)), bar.Height), colour);
    }
}
