/*
 * Turns each frame's keyboard and pointer state into pedal and handbrake inputs for a
 * DriveSession, and draws the control strip, the hint panel, the parallel-parking timing bar and
 * the event callout. Update and Draw both call Place first, so the cell rectangles follow the
 * current Layout.Width and hit tests match what is drawn. Update keeps the previous key and button
 * state for press detection, the handbrake toggle and the eased animation values that Draw reads.
 * During an unfinished parking stage, Update sends taps to session.ParkingTap, eases the pedals
 * back to rest and returns all-false inputs.
 */
using WelneLia.Core.Driving;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using MouseInput = WelneLia.Core.Input.PointerInput;

namespace WelneLia.Core.Scenes.Driving;

/// <summary>
/// Inputs the player produced this frame: pedals held, handbrake as a toggle.
/// </summary>
public readonly record struct DriveInputs(bool Gas, bool Brake, bool Handbrake);

/// <summary>
/// The driving HUD: signal buttons, speed, limit, event callout, upcoming
/// turn, and parking controls. Owns the small bit of real-time input state the
/// session shouldn't know about (the handbrake toggle and the pedal animations), and
/// reports whether the pointer is over it so the 3D world knows to ignore clicks.
/// </summary>
public sealed class DriveHud
{
    readonly Texture2D _brake, _gas;
    readonly Texture2D _signalOn, _signalOff, _signalGlow;
    readonly Texture2D _handbrakeBase, _handbrakeLever;

    /// <summary>
    /// Compared with the current state to turn held keys and buttons into one-frame presses, so
    /// both must be stored on every path through Update.
    /// </summary>
    KeyboardState _previousKeys;
    bool _previousPressed;

    // The parking brake is a true toggle — it stays on until released.
    bool _handbrake;

    // Eased 0–1 positions of the pedals and the lever (press/pull animation).
    float _brakePress, _gasPress, _handbrakePull;

    /// <summary>
    /// Recomputed by Place from Strip, so the same rectangles serve both the hit tests and the
    /// drawing.
    /// </summary>
    Rectangle _leftCell, _rightCell, _handbrakeCell, _brakeCell, _gasCell, _speedCell;

    /// <summary>
    /// Its bounds are set in both Update and DrawParking to the same spot near the bottom of
    /// ParkingPanel, so a click registers even before the panel is first drawn.
    /// </summary>
    readonly Button _parkTap = new(Rectangle.Empty, "TAP");

    public DriveHud(ContentManager content)
    {
        _brake = content.Load<Texture2D>("Textures/Driving/pedal_brake");
        _gas = content.Load<Texture2D>("Textures/Driving/pedal_gas");
        _signalOn = content.Load<Texture2D>("Textures/Driving/signal_on");
        _signalOff = content.Load<Texture2D>("Textures/Driving/signal_off");
        _signalGlow = content.Load<Texture2D>("Textures/Driving/signal_glow");
        _handbrakeBase = content.Load<Texture2D>("Textures/Driving/handbrake_base");
        _handbrakeLever = content.Load<Texture2D>("Textures/Driving/handbrake_lever");
    }

    // Layout is anchored to the view width so the controls never spill off-screen
    // (the view keeps 16:9) and clear the right-side menu and left status panels.
    static int HudWidth => System.Math.Min(780, Layout.Width - 340);
    /// <summary>
    /// Example with Layout.Width 1280: HudWidth = min(780, 940) = 780, so the strip starts at x =
    /// 250 and spans y 602 to 706.
    /// </summary>
    static Rectangle Strip => new((Layout.Width - HudWidth) / 2, 602, HudWidth, 104);
    /// <summary>
    /// The width is min(560, width - 640), so at 1280 the panel is 560 wide at x = 360, and at 1000
    /// it shrinks to 360 wide.
    /// </summary>
    static Rectangle TopPanel => new((Layout.Width - System.Math.Min(560, Layout.Width - 640)) / 2, 12, System.Math.Min(560, Layout.Width - 640), 74);
    static Rectangle ParkingPanel => new((Layout.Width - 560) / 2, 96, 560, 190);

    /// <summary>
    /// Tests the same rectangles the three panels are drawn in.
    /// </summary>
    public bool Covers(Point p) =>
        Strip.Contains(p) || TopPanel.Contains(p) || ParkingPanel.Contains(p);

    /// <summary>
    /// Signals are packed from the left, the gas, brake and handbrake cells from the right, and the
    /// speed cell takes whatever width is left between them. Example with the 780-wide strip at x
    /// 250: cells are 88 high at y 610, left 258–336, right 340–418, gas 930–1022, brake 796–924,
    /// handbrake 694–790, and speed runs from 426 with width 694 - 8 - 426 = 260.
    /// </summary>
    void Place()
    {
        Rectangle strip = Strip;
        int cellH = strip.Height - 16;
        int cellY = strip.Y + 8;

        int x = strip.X + 8;
        _leftCell = new Rectangle(x, cellY, 78, cellH);
        _rightCell = new Rectangle(x + 78 + 4, cellY, 78, cellH);
        int right = strip.Right - 8;
        _gasCell = new Rectangle(right - 92, cellY, 92, cellH);
        _brakeCell = new Rectangle(_gasCell.X - 6 - 128, cellY, 128, cellH);
        _handbrakeCell = new Rectangle(_brakeCell.X - 6 - 96, cellY, 96, cellH);
        _speedCell = new Rectangle(_rightCell.Right + 8, cellY, _handbrakeCell.X - 8 - (_rightCell.Right + 8), cellH);
    }

    public DriveInputs Update(DriveSession session, float dt)
    {
        Place();
        MouseState mouse = MouseInput.GetState();
        bool pressedNow = mouse.LeftButton == ButtonState.Pressed;
        // True only on the frame the left button goes down, so holding it over a cell does not
        // repeat the toggle or the signal.
        bool click = pressedNow && _previousPressed == false;
        _previousPressed = pressedNow;

        KeyboardState keys = Keyboard.GetState();
        // A rising edge: down now and up in the stored previous state.
        bool KeyPressed(Keys k) => keys.IsKeyDown(k) && _previousKeys.IsKeyUp(k);
        Point p = mouse.Position;

        // While parking is running, this branch is the only input handling. The handbrake field is
        // left as is, but the returned default has every flag false.
        if (session.Phase == DrivePhase.Parking && session.Parking is { Done: false })
        {
            Rectangle panel = ParkingPanel;
            // Set here as well as in DrawParking, so the tap target exists before the panel has
            // been drawn.
            _parkTap.Bounds = new Rectangle(panel.Center.X - 90, panel.Bottom - 62, 180, 48);
            bool tapped = (click && _parkTap.Bounds.Contains(p))
                          || KeyPressed(Keys.Space) || KeyPressed(Keys.Enter);
            // Stored before the early return. Otherwise a Space held through the last tap would
            // read as a fresh press after parking ends and flip the handbrake.
            _previousKeys = keys;
            if (tapped)
                session.ParkingTap();
            Ease(ref _gasPress, 0, dt);
            Ease(ref _brakePress, 0, dt);
            return default;
        }

        // Gas and brake are held states, not presses, so both can be true on the same frame.
        bool gas = keys.IsKeyDown(Keys.Up) || keys.IsKeyDown(Keys.W)
                   || (pressedNow && _gasCell.Contains(p));
        bool brake = keys.IsKeyDown(Keys.Down) || keys.IsKeyDown(Keys.S)
                     || (pressedNow && _brakeCell.Contains(p));
        // Space toggles the handbrake only outside parking; in the parking branch the same key
        // counts as a tap.
        if (KeyPressed(Keys.Space) || (click && _handbrakeCell.Contains(p)))
            _handbrake = !_handbrake;
        // With automatic signalling, manual signal keys and clicks are ignored entirely.
        if (!session.AutoSignal)
        {
            // Left is -1 and right is +1, matching how Draw reads Indicator (below zero lights the
            // left arrow).
            if (KeyPressed(Keys.Left) || KeyPressed(Keys.A) || (click && _leftCell.Contains(p)))
                session.SetIndicator(-1);
            if (KeyPressed(Keys.Right) || KeyPressed(Keys.D) || (click && _rightCell.Contains(p)))
                session.SetIndicator(+1);
        }
        _previousKeys = keys;

        // With the handbrake on, the throttle shows as closed.
        Ease(ref _gasPress, gas && !_handbrake ? 1 : 0, dt);
        Ease(ref _brakePress, brake ? 1 : 0, dt);
        // The lever eases at 0.6 of the pedal rate, so it moves visibly slower.
        Ease(ref _handbrakePull, _handbrake ? 1 : 0, dt * 0.6f);
        return new DriveInputs(gas, brake, _handbrake);
    }

    /// <summary>
    /// Exponential approach that does not depend on frame rate. At dt = 1/60 the factor is 1 -
    /// e^(-0.267) ≈ 0.234, so a pedal goes from 0 to about 0.23 in one frame. A negative dt is
    /// clamped to 0 and leaves the value unchanged, and a large dt jumps nearly to the target.
    /// </summary>
    static void Ease(ref float value, float target, float dt) =>
        value += (target - value) * (1f - System.MathF.Exp(-16f * System.Math.Max(0, dt)));

    public void Draw(SpriteBatch sb, SpriteFont font, DriveSession s, string title)
    {
        // Recomputed here too, so the drawing matches the layout even if the view width changed
        // after Update.
        Place();
        var px = Pixel.Get(sb.GraphicsDevice);
        Rectangle strip = Strip;
        DrawPanel(sb, px, strip);

        bool parking = s.Phase == DrivePhase.Parking;
        // A 700 ms cycle, lit for the first 400 ms.
        bool blinkOn = System.Environment.TickCount64 % 700 < 400;

        DrawIndicator(sb, px, _leftCell, s.Indicator < 0, blinkOn, flip: true, s.AutoSignal);
        DrawIndicator(sb, px, _rightCell, s.Indicator > 0, blinkOn, flip: false, s.AutoSignal);

        // Speedometer — biggest number on screen.
        int mph = (int)System.Math.Round(s.SpeedMph);
        // Compares the unrounded speed. With a 30 limit, 35.0 mph is drawn normally, while 35.1
        // shows as "35" but is already coloured as speeding.
        bool speeding = s.SpeedMph > s.LimitMph + 5;
        string mphText = mph.ToString();
        // Measured at the 2.4 scale it is drawn with, so "mph" can be placed just after the
        // digits.
        Vector2 mphSize = font.MeasureString(mphText) * 2.4f;
        Rectangle spd = _speedCell;
        sb.DrawString(font, mphText,
            new Vector2(spd.X + 4, spd.Y + (spd.Height - mphSize.Y) / 2f - 4), speeding ? Theme.Danger : Theme.Text,
            0, Vector2.Zero, 2.4f, SpriteEffects.None, 0);
        sb.DrawString(font, "mph",
            new Vector2(spd.X + 4 + mphSize.X + 4, spd.Y + spd.Height - font.LineSpacing - 6), Theme.TextMuted);
        // Posted limit, road sign style.
        Rectangle lim = new(spd.Right - 62, spd.Y + 4, 60, spd.Height - 8);
        // Three nested fills give a white border, a 3 px dark ring and a white face inset by 5 px.
        sb.Draw(px, lim, Color.White);
        sb.Draw(px, new Rectangle(lim.X + 3, lim.Y + 3, lim.Width - 6, lim.Height - 6), new Color(20, 20, 20));
        sb.Draw(px, new Rectangle(lim.X + 5, lim.Y + 5, lim.Width - 10, lim.Height - 10), Color.White);
        CenterText(sb, font, "LIMIT", lim.X, lim.Width, lim.Y + 8, Color.Black, 0.7f);
        // The cast truncates, so a fractional limit shows rounded down.
        CenterText(sb, font, ((int)s.LimitMph).ToString(), lim.X, lim.Width, lim.Y + 8 + font.LineSpacing * 0.7f + 2, Color.Black, 1.6f);

        DrawHandbrake(sb, px, font);
        DrawPedal(sb, px, font, _brakeCell, _brake, _brakePress, "BRAKE", disabled: parking);
        DrawPedal(sb, px, font, _gasCell, _gas, _gasPress, "GAS", disabled: parking);

        // Upcoming turn + the ground rules, above the strip.
        Rectangle panel = TopPanel;
        DrawPanel(sb, px, panel);
        var (upcoming, at) = s.Upcoming();
        // Rounds and snaps to a multiple of 10 after scaling by 6/10: at = 47 gives 28.2, which
        // rounds to 28 and becomes 280 ft.
        int feet = ((int)System.Math.Round(at * 6f / 10f)) * 10;
        string modeTag = s.Mode == DriveMode.RoadTest && s.Sheet != null ? $"Road test  -  score {s.Sheet.Score}" : title;
        string hint;
        bool signallingNow = false;
        // Only read by the free-turns branch below.
        float sAhead = s.JunctionAhead();
        // The first matching case sets the hint: pull-over, then parking, then waiting for a turn,
        // then a free-turn junction, then a planned turn, then the default reminder.
        if (s.Phase == DrivePhase.PullOver)
            hint = "Pull over on the right, away from the junction, and stop.";
        else if (s.Phase == DrivePhase.Parking)
            hint = "Park the car: tap when the marker is in the green.";
        else if (s.WaitingForTurn)
        {
            hint = "Which way? Signal left or right to go on.";
            signallingNow = true;
        }
        else if (s.FreeTurns && sAhead < 70f)
        {
            hint = s.Indicator != 0
                ? $"Signalling {(s.Indicator < 0 ? "left" : "right")}: turning {(s.Indicator < 0 ? "left" : "right")} at the next junction."
                : "Junction ahead: signal left or right to turn, or go straight on.";
        }
        else if (upcoming != TurnKind.None && at < 70f)
        {
            string dir = upcoming == TurnKind.Left ? "left" : "right";
            bool already = (upcoming == TurnKind.Left && s.Indicator < 0) ||
                           (upcoming == TurnKind.Right && s.Indicator > 0);
            // The "signal now" suffix, and the warning colour through signallingNow, are dropped
            // when the driver already signals the right way or signalling is automatic.
            hint = $"Turn {dir} ahead in {feet} ft" + (already || s.AutoSignal ? "" : ": signal now");
            signallingNow = !already && !s.AutoSignal;
        }
        else
            hint = "Keep to your lane and obey signs and signals.";
        sb.DrawString(font, modeTag, new Vector2(panel.X + 12, panel.Y + 8), Theme.TextMuted);
        // Thresholds: below 0.15 is red with a "Low fuel!" label, and below 0.3 is amber. Example:
        // share 0.2 fills 20 of the 100 px in amber. The clamp keeps an out-of-range share inside
        // the gauge.
        if (s.Mode == DriveMode.Trip)
        {
            // Fuel gauge for trips.
            float share = (float)s.FuelShare;
            Rectangle gauge = new(panel.Right - 120, panel.Y + 12, 100, 12);
            sb.Draw(px, gauge, new Color(30, 34, 46));
            sb.Draw(px, new Rectangle(gauge.X, gauge.Y, (int)(gauge.Width * System.Math.Clamp(share, 0f, 1f)), gauge.Height),
                share < 0.15f ? Theme.Danger : share < 0.3f ? Theme.Warning : Theme.Success);
            string gaugeLabel = share < 0.15f ? "Low fuel!" : "Fuel";
            sb.DrawString(font, gaugeLabel, new Vector2(gauge.X - font.MeasureString(gaugeLabel).X - 8, panel.Y + 8),
                share < 0.15f ? Theme.Danger : Theme.TextMuted);
        }
        TextWrap.Draw(sb, font, hint, panel.X + 12, panel.Y + 8 + font.LineSpacing + 4,
            panel.Width - 24, signallingNow ? Theme.Warning : Theme.Text, 4);

        // Drawn after the top panel, so it sits on top of anything already drawn there.
        DrawParking(sb, font, s, px);

        // Callout for the latest driving event, shown for five seconds.
        DriveEvent? evt = s.LastEvent;
        // The height covers the label and cost lines plus the wrapped rule lines. Example: with
        // LineSpacing 20 and three wrapped lines, 40 + 18 + 3 × 22 = 124 px, placed 6 px below the
        // top panel.
        if (evt != null && s.LastEventAge < 5f)
        {
            string detail = evt.Rule;
            System.Collections.Generic.List<string> lines = TextWrap.Lines(font, detail, panel.Width - 24);
            int callHeight = font.LineSpacing * 2 + 18 + lines.Count * (font.LineSpacing + 2);
            Rectangle callout = new(panel.X, panel.Bottom + 6, panel.Width, callHeight);
            sb.Draw(px, callout, new Color(90, 20, 20) * 0.92f);
            sb.Draw(px, new Rectangle(callout.X, callout.Y, callout.Width, 3), Theme.Danger);
            sb.DrawString(font, evt.Label + (evt.AutoFail && s.Mode == DriveMode.RoadTest ? "  (automatic fail)" : ""),
                new Vector2(callout.X + 12, callout.Y + 8), Color.White);
            sb.DrawString(font, evt.Cost, new Vector2(callout.X + 12, callout.Y + 8 + font.LineSpacing + 2), Theme.Warning);
            TextWrap.Draw(sb, font, detail, callout.X + 12, callout.Y + 12 + font.LineSpacing * 2 + 2, callout.Width - 24, new Color(230, 220, 220), 4);
        }
    }

    /// <summary>
    /// Tries the sliced skin first and falls back to a flat fill when DrawSliced reports false. An
    /// active cell is brightened by a factor of 1.5.
    /// </summary>
    static void Cell(SpriteBatch sb, Texture2D px, Rectangle r, bool active)
    {
        Color tint = active ? Theme.Multiply(Theme.SurfaceRaised, 1.5f) : Theme.SurfaceRaised;
        if (!UiSkin.DrawSliced(sb, "btn_small", r, tint))
            sb.Draw(px, r, tint);
    }

    /// <summary>Arrow that lights up with a pulsing glow while the indicator blinks.</summary>
    void DrawIndicator(SpriteBatch sb, Texture2D px, Rectangle cell, bool on, bool blinkOn, bool flip, bool auto)
    {
        Cell(sb, px, cell, on);
        SpriteEffects fx = flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None;
        // Both arrow states are fitted using the off texture's proportions, so the on and off
        // images land in the same rectangle.
        Rectangle fit = Fit(_signalOff, new Rectangle(cell.X + 6, cell.Y + 10, cell.Width - 12, cell.Height - 20));
        bool blaze = on && blinkOn;
        if (blaze)
        {
            // Scales the glow between 0.92 and 1.08, with the sine advancing one radian every 90
            // ms.
            float pulse = 1f + 0.08f * System.MathF.Sin(System.Environment.TickCount64 / 90f);
            Rectangle glow = Fit(_signalGlow, new Rectangle(cell.X - 8, cell.Y - 4, cell.Width + 16, cell.Height + 8));
            Point c = glow.Center;
            int w = (int)(glow.Width * pulse); int h = (int)(glow.Height * pulse);
            sb.Draw(_signalGlow, new Rectangle(c.X - w / 2, c.Y - h / 2, w, h), Color.White);
        }
        sb.Draw(blaze ? _signalOn : _signalOff, fit, null,
            (auto && !on) ? Color.White * 0.6f : Color.White, 0f, Vector2.Zero, fx, 0f);
    }

    /// <summary>Square-graphic pedal that visibly depresses (shrinks, shifts) when held.</summary>
    void DrawPedal(SpriteBatch sb, Texture2D px, SpriteFont font, Rectangle cell, Texture2D tex,
        float press, string label, bool disabled)
    {
        // The cell highlights once the eased press passes the halfway point.
        Cell(sb, px, cell, press > 0.5f);
        Rectangle area = new(cell.X + 8, cell.Y + 6, cell.Width - 16, cell.Height - 12 - (int)(font.LineSpacing * 0.62f));
        Rectangle fit = Fit(tex, area);
        // At full press the pedal is 84% of its fitted height and 95% of its width,
        // bottom-anchored and pushed down 5 px. The area above leaves room for the label at 0.62
        // scale.
        float squash = 1f - 0.16f * press;
        int h = (int)(fit.Height * squash);
        int w = (int)(fit.Width * (1f - 0.05f * press));
        Rectangle drawn = new(fit.Center.X - w / 2, fit.Bottom - h + (int)(5 * press), w, h);
        Color tint = Color.Lerp(Color.White, new Color(160, 165, 180), press);
        if (disabled)
            tint *= 0.5f;
        sb.Draw(tex, drawn, tint);
        CenterText(sb, font, label, cell.X, cell.Width, cell.Bottom - font.LineSpacing * 0.62f - 2,
            Theme.TextMuted, 0.62f);
    }

    /// <summary>Lever pivots upright from its base as it's pulled; a blinking P shows while it's on.</summary>
    void DrawHandbrake(SpriteBatch sb, Texture2D px, SpriteFont font)
    {
        Rectangle cell = _handbrakeCell;
        Cell(sb, px, cell, _handbrake);
        Rectangle area = new(cell.X + 6, cell.Y + 4, cell.Width - 12, cell.Height - 8 - (int)(font.LineSpacing * 0.62f));
        Rectangle baseFit = Fit(_handbrakeBase, new Rectangle(area.X, area.Y + area.Height / 2, area.Width, area.Height / 2 + 2));
        // The lever is scaled to fill the area height. It rotates about a point 40% down the base,
        // from 1.30 rad when released to upright at full pull.
        float scale = (float)(area.Height - 2) / _handbrakeLever.Height;
        Vector2 origin = new(baseFit.Center.X, baseFit.Y + baseFit.Height * 0.40f);
        float rot = MathHelper.Lerp(1.30f, 0.0f, _handbrakePull);
        sb.Draw(_handbrakeBase, baseFit, Color.White);
        sb.Draw(_handbrakeLever, origin, null, Color.White, rot, new Vector2(32, 108), scale, SpriteEffects.None, 0);

        if (_handbrake)
        {
            Rectangle led = new(cell.Right - 26, cell.Y + 6, 20, 20);
            // The P indicator blinks on a 900 ms cycle, bright for 600 ms.
            bool blink = System.Environment.TickCount64 % 900 < 600;
            sb.Draw(px, led, blink ? Theme.Danger : new Color(90, 30, 30));
            CenterText(sb, font, "P", led.X, led.Width, led.Y + 1, Color.White, 0.7f);
        }
        CenterText(sb, font, "HANDBRAKE", cell.X, cell.Width, cell.Bottom - font.LineSpacing * 0.62f - 2,
            Theme.TextMuted, 0.62f);
    }

    /// <summary>
    /// Uniform scale that keeps the aspect ratio, centred in the area. Example: a 64×128 texture in
    /// a 100×100 area gets s = min(1.5625, 0.78125) = 0.78125, giving 50×100 at an x offset of 25.
    /// </summary>
    static Rectangle Fit(Texture2D tex, Rectangle area)
    {
        float s = System.Math.Min((float)area.Width / tex.Width, (float)area.Height / tex.Height);
        int w = (int)(tex.Width * s), h = (int)(tex.Height * s);
        return new Rectangle(area.Center.X - w / 2, area.Center.Y - h / 2, w, h);
    }

    void DrawParking(SpriteBatch sb, SpriteFont font, DriveSession s, Texture2D px)
    {
        ParallelParking? p = s.Parking;
        // Uses the same not-done condition as Update, so the panel only shows while taps are being
        // routed to the session.
        if (p == null || p.Done) return;
        Rectangle panel = ParkingPanel;
        DrawPanel(sb, px, panel);
        string step = "Parallel parking: " + ParallelParking.Steps[p.Step];
        sb.DrawString(font, step, new Vector2(panel.X + 16, panel.Y + 12), Theme.Text);

        // QTE bar: the green target window and the marker sweeping across it.
        Rectangle track = new(panel.X + 30, panel.Y + 62, panel.Width - 60, 34);
        sb.Draw(px, track, new Color(30, 34, 46));
        // TargetHalfWidth and Marker are fractions of the track width. Example: a 500 px track
        // with half-width 0.1 gives a 100 px green window centred on the track.
        int w = (int)(track.Width * p.TargetHalfWidth);
        Rectangle goodZone = new(track.Center.X - w, track.Y, w * 2, track.Height);
        sb.Draw(px, goodZone, new Color(60, 160, 90));
        int mx = track.X + (int)(track.Width * p.Marker);
        sb.Draw(px, new Rectangle(mx - 4, track.Y - 6, 8, track.Height + 12), Color.White);

        // Past stages' results.
        for (int i = 0; i < ParallelParking.Steps.Length; i++)
        {
            // Finished stages show success or failure colours in order, and pending stages are
            // muted, on a 30 px pitch.
            Color c = i < p.Results.Count ? (p.Results[i] ? Theme.Success : Theme.Danger)
                                          : Theme.TextMuted;
            sb.Draw(px, new Rectangle(panel.X + 30 + i * 30, panel.Y + 112, 22, 22), c);
        }
        _parkTap.Bounds = new Rectangle(panel.Center.X - 90, panel.Bottom - 62, 180, 48);
        _parkTap.Draw(sb, font);
        sb.DrawString(font, "or press Space", new Vector2(panel.Right - 16 - font.MeasureString("or press Space").X, panel.Bottom - 50),
            Theme.TextMuted);
    }

    /// <summary>
    /// Uses the same skin-or-flat fallback as Cell, at 90% surface brightness.
    /// </summary>
    static void DrawPanel(SpriteBatch sb, Texture2D px, Rectangle r)
    {
        if (!UiSkin.DrawSliced(sb, "btn_small", r, Theme.Multiply(Theme.Surface, 0.9f)))
            sb.Draw(px, r, Theme.Surface * 0.9f);
    }

    /// <summary>
    /// Centres horizontally within the given width, measuring at the draw scale. The y is used as
    /// given, not centred.
    /// </summary>
    static void CenterText(SpriteBatch sb, SpriteFont font, string text, int x, int width, float y,
        Color color, float scale)
    {
        Vector2 size = font.MeasureString(text) * scale;
        sb.DrawString(font, text, new Vector2(x + (width - size.X) / 2, y), color, 0, Vector2.Zero, scale,
            SpriteEffects.None, 0);
    }
}
