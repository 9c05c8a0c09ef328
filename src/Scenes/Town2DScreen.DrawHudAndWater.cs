/*
 * Draws the town screen's heads-up display, the animated water surface and the ordered list of
 * actors for the frame, along with the visibility tests and flat screen-space fills those draws
 * use. The HUD reads the shared game state and time control every frame, and it restyles its
 * buttons before drawing them. Water and filled polygons are built as triangle fans in screen
 * pixels. They are drawn through effects whose orthographic projection matches the viewport.
 * BuildActorList culls walkers, cars, signals and gate signs to the screen. It then uses a grid
 * over the structure draw order, kept by EnsureOrderGrid, to choose the slot where each actor goes
 * between structures, and sorts by that slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Net;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

public partial class Town2DScreen : GameScreen

{
    private void DrawHud(SpriteBatch spriteBatch)
    {
        // Save and Clock are read from the GameState singleton on every call, so the HUD always
        // shows the current values with nothing cached.
        var save = GameState.Instance.Save;
        var clock = GameState.Instance.Clock;
        var hudCard = HudCardBounds;
        UiSkin.DrawSliced(spriteBatch, "panel_soft", hudCard,
            Theme.WithAlpha(Theme.Surface, 0.9f));
        // Hour and minute are zero-padded, so 9:05 shows as "09:05" after the weekday.
        String timeText = clock.Weekday + "  " + clock.Hour.ToString("00") + ":" + clock.Minute.ToString("00");
        spriteBatch.DrawString(_font, timeText, new Vector2(24, 16), Theme.Text);
        string dayText = "Day " + save.Days;
        // The day text is right-aligned: its measured width is subtracted from the card's right
        // edge, less a 16-pixel margin.
        spriteBatch.DrawString(_font, dayText, new Vector2(hudCard.Right - 16 - _font.MeasureString(dayText).X, 16), Theme.TextMuted);
        // The wallet is truncated to a long and formatted with invariant group separators, so
        // 12345.9 shows as "$12,345". The bank total is appended only when at least one account
        // exists.
        spriteBatch.DrawString(_font,
            "$" + ((long)save.Wallet).ToString("N0", CultureInfo.InvariantCulture)
            + (save.Finance.Accounts.Count > 0 ? "   Bank " + Money.Format(save.Finance.TotalBalance) : ""),
            new Vector2(24, 42), Theme.Success);
        // The four need bars are 24 pixels apart vertically, starting at y 106. DrawBar puts each
        // bar 78 pixels to the right of its label.
        DrawBar(spriteBatch, _hungerBar, "Hunger", save.Hunger, new Color(220, 150, 40), 24, 106);
        DrawBar(spriteBatch, _sleepBar, "Sleep", save.Sleep, new Color(90, 120, 220), 24, 130);
        DrawBar(spriteBatch, _hygieneBar, "Hygiene", save.Hygiene, new Color(90, 200, 140), 24, 154);
        DrawBar(spriteBatch, _moodBar, "Mood", save.Mood, Theme.AccentFor(UiArea.Jobs), 24, 178);
        _backButton.Draw(spriteBatch, _font);
        if (DriveAvailable)
        {
            _driveButton.Draw(spriteBatch, _font);
        }
        // The drive HUD is drawn only while both the drive and its HUD object exist.
        if (_drive != null && _driveHud != null)
        {
            _driveHud.Draw(spriteBatch, _font, _drive, DriveTitle);
        }
        if (IsMobile)
        {
            DrawZoomControls(spriteBatch);
        }
        _phone.Draw(spriteBatch, _font, GameState.Instance.Clock.Hour.ToString("00") + ":" + GameState.Instance.Clock.Minute.ToString("00"));
        _reminder.Draw(spriteBatch, _font);
        _promo.Draw(spriteBatch, _font);
        // The store button shows the XP count. It turns Danger style when XP is 40 or less and the
        // session is signed in; otherwise it is Ghost.
        _storeButton.Text = "XP " + GameState.Instance.Save.UsersXp.ToString("N0", CultureInfo.InvariantCulture);
        _storeButton.Style = (GameState.Instance.Save.UsersXp <= 40 && TelnelinSession.Instance.IsSignedIn) ? ButtonStyle.Danger : ButtonStyle.Ghost;
        _storeButton.Draw(spriteBatch, _font);
        _settingsButton.Draw(spriteBatch, _font);
        _hudInfo.Draw(spriteBatch, _font);
        UiSkin.DrawSliced(spriteBatch, "panel_soft", TimeDockBounds,
            Theme.WithAlpha(Theme.Surface, 0.9f));
        // The button matching the current TimeSpeed is highlighted: Danger for pause, Primary for
        // play and fast. The other two stay Ghost.
        _pauseButton.Style = TimeControl.Speed == TimeSpeed.Paused ? ButtonStyle.Danger : ButtonStyle.Ghost;
        _playButton.Style = TimeControl.Speed == TimeSpeed.Normal ? ButtonStyle.Primary : ButtonStyle.Ghost;
        _fastButton.Style = TimeControl.Speed == TimeSpeed.Fast ? ButtonStyle.Primary : ButtonStyle.Ghost;
        _pauseButton.Draw(spriteBatch, _font);
        _playButton.Draw(spriteBatch, _font);
        _fastButton.Draw(spriteBatch, _font);
        _closeButton.Draw(spriteBatch, _font);
        if (TimeControl.IsPaused)
        {
            var wide = _font.MeasureString("PAUSED");
            // The PAUSED badge is centred on Layout.CenterX, with 16 pixels of padding on each
            // side and a fixed height of 32. The text is centred vertically inside it.
            var badge = new Rectangle((int)(Layout.CenterX - wide.X / 2) - 16, 12, (int)wide.X + 32, 32);
            UiSkin.DrawSliced(spriteBatch, "btn_small", badge, Theme.SurfaceRaised);
            spriteBatch.DrawString(_font, "PAUSED", new Vector2(badge.X + 16, badge.Y + (badge.Height - wide.Y) / 2), Theme.Danger);
        }
        // The tour overlay is drawn last, so it sits above every other HUD element.
        _tour.Draw(spriteBatch, GraphicsDevice, _font);
    }
    /// <summary>
    /// Sets the bar's bounds to a 150 by 14 pixel strip, pushes the value and colour into it, then
    /// draws it.
    /// </summary>
    private void DrawBar(SpriteBatch spriteBatch, ProgressBar bar, string label,
                       double value, Color normalColor, int x, int y)
    {
        spriteBatch.DrawString(_font, label, new Vector2(x, y - 3), Theme.TextMuted);
        bar.Bounds = new Rectangle(x + 78, y, 150, 14);
        bar.Value = (float)value;
        // Any value under 25 switches the fill to the theme's danger colour whatever the bar's own
        // colour is. For example, Hunger at 24 no longer shows orange.
        bar.FillColor = value < 25 ? Theme.Danger : normalColor;
        bar.Draw(spriteBatch);
    }
    /// <summary>
    /// Draws every water ring as two textured, drifting layers in a single batch. Rings lying
    /// wholly off one side of the screen are culled.
    /// </summary>
    private void DrawWater(Vector3 tint)
    {
        if (_waterTexture == null || _waterShapes.Count == 0) return;
        var viewport = GraphicsDevice.Viewport;
        var vertices = new List<VertexPositionColorTexture>();
        // fieldScale turns art coordinates into texture coordinates. With wrap sampling, the
        // texture repeats about every 5.33 art units (1 / 0.1875).
        const float fieldScale = 0.1875f;
        // The two drift vectors move in different directions at different speeds as _waterTime
        // grows, so the layers slide against each other.
        var primary = new Vector2(_waterTime * 0.02f, _waterTime * 0.012f);
        var secondary = new Vector2(-_waterTime * 0.013f, _waterTime * 0.017f);
        foreach (var ring in _waterShapes)
        {
            var polygon = ring.Select(p => ArtToScreenPoint(ProjectArt(p))).ToList();
            // A ring is skipped only when every point is past the same edge, 50 pixels beyond the
            // viewport.
            if (polygon.All(p => p.X < -50f) || polygon.All(p => p.X > viewport.Width + 50)
                || polygon.All(p => p.Y < -50f) || polygon.All(p => p.Y > viewport.Height + 50))
            {
                continue;
            }
            for (var layer = 0; layer < 2; layer++)
            {
                Vector2 drift = layer == 0 ? primary : secondary;
                // Layer 0 is opaque tint. Layer 1 is scaled by 0.38 plus 0.30 times (1 minus the
                // mean channel), so darker tints give a stronger overlay. A tint of (0.2, 0.2,
                // 0.2) gives 0.38 + 0.24 = 0.62.
                var colour = layer == 0
                    ? new Color(tint.X, tint.Y, tint.Z, 1f)
                    : new Color(tint.X, tint.Y, tint.Z) * (0.38f + 0.30f * Math.Clamp(1f - (tint.X + tint.Y + tint.Z) / 3f, 0f, 1f));
                // Each ring is fanned from point 0, so a ring of n points gives n − 2 triangles
                // per layer. Rings with fewer than three points add nothing.
                for (var point = 1; point < ring.Count - 1; point++)
                {
                    foreach (var index in new[] { 0, point, point + 1 })
                    {
                        // Texture coordinates come from the unprojected art point, not the screen
                        // point, so the pattern stays fixed to the ground as the camera moves.
                        // Only the drift animates it. Layer 1 also uses a 1.37 times finer scale.
                        var textureCoordinate = ring[index] * (layer == 0 ? fieldScale : fieldScale * 1.37f) + drift;
                        vertices.Add(new VertexPositionColorTexture(
                            new Vector3(polygon[index], 0),
                            colour,
                            textureCoordinate));
                    }
                }
            }
        }
        // When every ring was culled or too small, nothing is submitted.
        if (vertices.Count < 3) return;
        _waterEffect.World = Matrix.Identity;
        _waterEffect.View = Matrix.Identity;
        // The projection maps pixel coordinates directly, with y growing downward (top 0, bottom
        // Height), to match the screen positions stored in the vertices.
        _waterEffect.Projection = Matrix.CreateOrthographicOffCenter(
            0, viewport.Width, viewport.Height, 0, 0, 1);
        _waterEffect.Texture = _waterTexture;
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        GraphicsDevice.DepthStencilState = DepthStencilState.None;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        // Wrap sampling lets texture coordinates repeat beyond 0..1. The drift depends on this,
        // since it grows without bound.
        GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
        var batch = vertices.ToArray();
        foreach (var pass in _waterEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, batch, 0, batch.Length / 3);
        }
    }
    /// <summary>
    /// Tiles are stored row-major, with _cols per row. Each is loaded on first request and then
    /// kept in _tiles. For example, column 3, row 2 with 10 columns is index 23.
    /// </summary>
    private Texture2D GetTile(int c, int r)
    {
        int index = r * _cols + c;
        return _tiles[index] ?? (_tiles[index] = LoadTexture($"ground_{c}_{r}.png"));
    }
    /// <summary>
    /// On the first call, finds the art-space bounding box of the rectangle's four corners
    /// projected both at ground level and at the given height. It stores the box through the ref
    /// parameters and sets hasBox. Later calls only test the stored box against _viewArt.
    /// </summary>
    private bool Overlaps(ref RectangleF box, ref bool hasBox, RectangleF rect, float height)
    {
        if (!hasBox)
        {
            var x0 = float.MaxValue; var y0 = float.MaxValue;
            var x1 = float.MinValue; var y1 = float.MinValue;
            void Add(float x, float y)
            {
                var down = ProjectArt(new Vector2(x, y));
                var up = ProjectArt(new Vector2(x, y), height);
                x0 = MathF.Min(x0, MathF.Min(down.X, up.X));
                x1 = MathF.Max(x1, MathF.Max(down.X, up.X));
                y0 = MathF.Min(y0, MathF.Min(down.Y, up.Y));
                y1 = MathF.Max(y1, MathF.Max(down.Y, up.Y));
            }
            Add(rect.X0, rect.Y0); Add(rect.X1, rect.Y0); Add(rect.X1, rect.Y1); Add(rect.X0, rect.Y1);
            box = new RectangleF(x0, y0, x1, y1);
            hasBox = true;
        }
        // The test is inclusive on every edge, so a box touching the view border counts as
        // overlapping.
        return box.X1 >= _viewArt.X0 && box.X0 <= _viewArt.X1 && box.Y1 >= _viewArt.Y0 && box.Y0 <= _viewArt.Y1;
    }
    // A mesh's top and base can project in opposite directions; either placing it on screen counts.
    private bool CornerVisible(float x, float y, float height, Rectangle view)
    {
        // The ground point is tested first, so the raised projection is computed only when the
        // ground point is outside the view.
        var down = ArtToScreenPoint(ProjectArt(new Vector2(x, y)));
        if (view.Contains((int)down.X, (int)down.Y)) return true;
        var up = ArtToScreenPoint(ProjectArt(new Vector2(x, y), height));
        return view.Contains((int)up.X, (int)up.Y);
    }
    private bool RectVisible(RectangleF rect, float height, Rectangle view)
    {
        // Each corner counts if either its ground point or its raised point falls inside the view.
        if (CornerVisible(rect.X0, rect.Y0, height, view) || CornerVisible(rect.X1, rect.Y0, height, view)
            || CornerVisible(rect.X1, rect.Y1, height, view) || CornerVisible(rect.X0, rect.Y1, height, view))
        {
            return true;
        }
        // A rectangle wider than the screen can have no corner inside it, so its centre is checked too.
        return view.Contains(ArtToScreenPoint(ProjectArt(new Vector2((rect.X0 + rect.X1) / 2, (rect.Y0 + rect.Y1) / 2))).ToPoint());
    }
    /// <summary>
    /// The margins are 150 pixels to the left, right and bottom, and 200 pixels at the top, so
    /// actors slightly off screen are still kept.
    /// </summary>
    private bool OnScreen(Vector2 world)
    {
        var foot = ArtToScreenPoint(ProjectArt(world));
        var viewport = GraphicsDevice.Viewport;
        return foot.X > -150 && foot.X < viewport.Width + 150 && foot.Y > -200 && foot.Y < viewport.Height + 150;
    }
    /// <summary>
    /// Builds a grid of GridCell-sized cells over every rectangle in _order, each cell listing the
    /// order positions that touch it. The check compares array references, so the grid is rebuilt
    /// when _order is replaced by another array, but not when the same array's entries change.
    /// </summary>
    private void EnsureOrderGrid()
    {
        // Order entries below _structures.Count are structures; higher ones are sprites offset by
        // that count. With 40 structures, entry 43 is sprite 3.
        RectangleF RectOf(int position) => _order[position] < _structures.Count ? _structures[_order[position]].Rect : _sprites[_order[position] - _structures.Count].Rect;
        if (_gridFor == _order && _orderGrid != null)
        {
            return;
        }
        _gridFor = _order;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (var position = 0; position < _order.Length; position++)
        {
            var rect = RectOf(position);
            minX = MathF.Min(minX, rect.X0);
            minY = MathF.Min(minY, rect.Y0);
            maxX = MathF.Max(maxX, rect.X1);
            maxY = MathF.Max(maxY, rect.Y1);
        }
        // An empty order leaves min above max, so a unit extent from 0 to 1 is used instead to
        // keep the grid valid.
        if (minX > maxX)
        {
            minX = minY = 0;
            maxX = maxY = 1;
        }
        _gridX0 = minX;
        _gridY0 = minY;
        // One cell is added beyond the ceiling, so an edge lying exactly at the maximum still
        // falls in range. An extent of 100 with GridCell 32 gives ceil(3.125) + 1 = 5 columns.
        _gridW = Math.Max(1, (int)MathF.Ceiling((maxX - minX) / GridCell) + 1);
        _gridH = Math.Max(1, (int)MathF.Ceiling((maxY - minY) / GridCell) + 1);
        _orderGrid = new List<int>[_gridW * _gridH];
        for (var position = 0; position < _order.Length; position++)
        {
            var rect = RectOf(position);
            // A rectangle spanning several cells is added to each of them, so one position can
            // appear in many buckets.
            var i0 = Math.Clamp((int)MathF.Floor((rect.X0 - minX) / GridCell), 0, _gridW - 1);
            var i1 = Math.Clamp((int)MathF.Floor((rect.X1 - minX) / GridCell), 0, _gridW - 1);
            var j0 = Math.Clamp((int)MathF.Floor((rect.Y0 - minY) / GridCell), 0, _gridH - 1);
            var j1 = Math.Clamp((int)MathF.Floor((rect.Y1 - minY) / GridCell), 0, _gridH - 1);
            for (var j = j0; j <= j1; j++)
            {
                for (var i = i0; i <= i1; i++)
                {
                    (_orderGrid[j * _gridW + i] ??= new List<int>()).Add(position);
                }
            }
        }
    }
    // Everything visible right now, as a list of drawables rather than calls.
    private List<ActorDraw> BuildActorList(DayNightState state, Vector3 toLight)
    {
        var list = _drawList = new List<ActorDraw>();
        // The light vector has its Y and Z swapped and is then negated. The result is passed to
        // DrawOutlineMesh for car bodies.
        var travel = -new Vector3(toLight.X, toLight.Z, toLight.Y);
        // The player's on-foot body is not drawn while riding or driving.
        if (!_riding && !_driving) Visible(_player);
        foreach (var pickup in _pickups)
            if (!pickup.Boarded && OnScreen(pickup.Student.Position)) Visible(pickup.Student);
        // Only the first ActiveWalkers entries are live. Each walker's Tag holds its SceneActor.
        for (var i = 0; i < _traffic.ActiveWalkers; i++)
            if (OnScreen(_traffic.Walkers[i].Position)) Visible((SceneActor)_traffic.Walkers[i].Tag);
        foreach (var gatherer in _gatherers)
            if (OnScreen(gatherer.Actor.Position)) Visible(gatherer.Actor);
        for (var i = 0; i < _traffic.ActiveCars; i++)
        {
            var car = _traffic.Cars[i];
            if (!OnScreen(car.Position)) continue;
            var model = (CarModel)car.Tag;
            var carCopy = car;
            list.Add(new ActorDraw
            {
                Position = car.Position,
                Pre = state.Night > 0.25f ? () => DrawHeadlightPool(carCopy, state.Night) : null,
                Post = state.Night > 0.25f ? () => DrawCarLamps(carCopy, model, state.Night) : null,
                Draw = world => DrawOutlineMesh(model.Mesh,
                    Matrix.CreateScale(model.Length / Math.Max(model.Mesh.Size.X, model.Mesh.Size.Z))
                    * Matrix.CreateRotationY(model.Turns - MathHelper.ToRadians(carCopy.HeadingDegrees))
                    * Matrix.CreateTranslation(carCopy.Position.X, 0f, carCopy.Position.Y) * world, model.Body, travel),
            });
        }
        // One column per signalised approach.
        foreach (var junction in _traffic.Junctions)
        {
            if (junction.Control == Junction.Unsignalised) continue;
            foreach (var approach in junction.Approaches)
            {
                var forward = approach.Direction;
                var left = new Vector2(-forward.Y, forward.X);
                // The pole stands 3 units back from the junction along the approach and 2.7 units
                // to its left.
                var pole = junction.Position - forward * 3f + left * 2.7f;
                if (!OnScreen(pole)) continue;
                list.Add(new ActorDraw { Position = pole, Flat = true,
                    Draw = world => DrawSignalHead(pole, junction.ArrowState(approach), state.Night) });
            }
        }
        foreach (var gate in _gates)
        {
            // Gates with a negative OtherArea get no sign.
            if (gate.OtherArea < 0) continue;
            var inward = gate.Inward;
            // The sign stands 6.5 units inward from the gate and 4.4 units to the side. Its Reach
            // of 22 widens the search for structures to order against.
            var foot = gate.Point + inward * 6.5f + new Vector2(-inward.Y, inward.X) * 4.4f;
            if (!OnScreen(foot)) continue;
            var text = _areas[gate.OtherArea].Name;
            var outward = -inward;
            list.Add(new ActorDraw { Position = foot, Flat = true, Reach = 22f,
                Draw = world => DrawSign(foot, outward, text, world) });
        }
        EnsureOrderGrid();
        foreach (var draw in list)
        {
            var before = -1;   // last structure behind it
            var after = int.MaxValue;   // first structure in front of it
            // The actor's position, widened by Reach on every side, is mapped to a range of grid
            // cells, and only those buckets are scanned.
            var i0 = Math.Clamp((int)MathF.Floor((draw.Position.X - draw.Reach - _gridX0) / GridCell), 0, _gridW - 1);
            var i1 = Math.Clamp((int)MathF.Floor((draw.Position.X + draw.Reach - _gridX0) / GridCell), 0, _gridW - 1);
            var j0 = Math.Clamp((int)MathF.Floor((draw.Position.Y - draw.Reach - _gridY0) / GridCell), 0, _gridH - 1);
            var j1 = Math.Clamp((int)MathF.Floor((draw.Position.Y + draw.Reach - _gridY0) / GridCell), 0, _gridH - 1);
            for (var j = j0; j <= j1; j++)
            {
                for (var i = i0; i <= i1; i++)
                {
                    var bucket = _orderGrid[j * _gridW + i];
                    if (bucket == null) continue;
                    foreach (var position in bucket)
                    {
                        var rect = _order[position] < _structures.Count ? _structures[_order[position]].Rect : _sprites[_order[position] - _structures.Count].Rect;
                        // Rectangles that do not contain the actor's position once grown by Reach
                        // are ignored.
                        if (rect.X0 - draw.Reach > draw.Position.X || rect.X1 + draw.Reach < draw.Position.X
                            || rect.Y0 - draw.Reach > draw.Position.Y || rect.Y1 + draw.Reach < draw.Position.Y) continue;
                        // A rectangle whose far X or far Y edge is at or below the actor's
                        // position is behind it. Otherwise, one whose near X or near Y edge is at
                        // or past the position is in front. Since positions follow draw order, the
                        // actor goes after the latest one behind and no later than the earliest
                        // one in front.
                        if (rect.X1 <= draw.Position.X || rect.Y1 <= draw.Position.Y) before = Math.Max(before, position);
                        else if (draw.Position.X <= rect.X0 || draw.Position.Y <= rect.Y0)
                            after = Math.Min(after, position);
                    }
                }
            }
            // Insert is the slot just after the last structure behind. If that would pass the
            // first structure in front, the front wins: behind 7 and front 5 gives Insert 5.
            draw.Insert = before + 1;
            if (after != int.MaxValue && draw.Insert > after) draw.Insert = after;
        }
        // Actors sharing a slot are drawn in increasing X + Y.
        list.Sort((a, b) => a.Insert == b.Insert ? (a.Position.X + a.Position.Y).CompareTo(b.Position.X + b.Position.Y)
            : a.Insert.CompareTo(b.Insert));
        return list;
    }
    // Before the vehicle, so the bodywork is drawn over the beams. A fan of alpha-blended
    // triangles at ground level.
    private void DrawHeadlightPool(Traveller car, float night)
    {
        var forward = car.Direction;
        var right = new Vector2(-forward.Y, forward.X);
        var shining = car.Position + forward * (car.Length * 0.5f);
        var strength = MathHelper.Clamp(night, 0f, 1f) * 0.3f;
        var ring = new List<Vector2>();
        for (var i = 0; i < 16; i++)
        {
            var a = 2f * MathF.PI * i / 16f;
            // At angle 0 the ring reaches 6.4 units forward with a half-width of 1.5. At π it sits
            // 0.4 units behind the front with a half-width of 0.35. This makes the pool widen away
            // from the car.
            var reach = new Vector2(MathF.Cos(a) * 3.4f + 3f, MathF.Sin(a) * (0.35f + 1.15f * (MathF.Cos(a) * 0.5f + 0.5f)));
            ring.Add(ArtToScreenPoint(ProjectArt(shining + forward * reach.X + right * reach.Y)));
        }
        FillScreenPolygon(ring, new Color(255, 236, 160) * strength);
    }
    // Alpha-blended lamps drawn after the vehicle, at its front and back.
    private void DrawCarLamps(Traveller car, CarModel model, float night)
    {
        var forward = car.Direction;
        // A car with a near-zero direction gets no lamps, which also keeps the normalisation from
        // dividing by almost zero.
        if (forward.LengthSquared() < 0.0001f) return;
        forward.Normalize();
        // Headlights show when the car heads toward the viewer, tail lights when it heads away.
        var lit = Vector2.Dot(forward, new Vector2(0.7071f, 0.7071f));
        var headlit = MathHelper.Clamp((lit - 0.12f) / 0.35f, 0f, 1f);
        var taillit = MathHelper.Clamp((-lit - 0.12f) / 0.35f, 0f, 1f);
        if (headlit <= 0 && taillit <= 0) return;
        var right = new Vector2(-forward.Y, forward.X);
        var pixel = UnitPx;
        // Lamps reach full intensity once night is about 0.714 (1 / 1.4).
        var intensity = MathHelper.Clamp(night * 1.4f, 0f, 1f);
        var size = model.Mesh.Size;
        var scale = model.Length / Math.Max(size.X, size.Z);
        // The full scaled short side.
        var width = Math.Min(size.X, size.Z) * scale;
        var height = size.Y * scale;
        var halfLength = model.Length * 0.5f;
        // Lamps sit 0.34 of the car's width either side of the centreline. Headlights are at 26%
        // of its height and tail lights at 34%.
        var reach = width * 0.34f;
        foreach (var side in new[] { -reach, reach })
        {
            if (headlit > 0)
            {
                var point = ArtToScreenPoint(ProjectArt(car.Position + forward * halfLength + right * side, height * 0.26f));
                FillRect(point, 0.075f * width * pixel, 0.055f * width * pixel,
                    new Color(255, 248, 210) * (intensity * headlit));
            }
            if (taillit > 0)
            {
                var point = ArtToScreenPoint(ProjectArt(car.Position - forward * halfLength + right * side, height * 0.34f));
                FillRect(point, 0.06f * width * pixel, 0.045f * width * pixel,
                    new Color(255, 40, 30) * (intensity * taillit));
            }
        }
    }
    /// <summary>
    /// Fans the ring from point 0 into triangles in screen pixels and draws them untextured through
    /// _flat with alpha blending, using the same pixel projection as the water.
    /// </summary>
    private void FillScreenPolygon(IReadOnlyList<Vector2> ring, Color colour)
    {
        var triangles = new VertexPositionColor[(ring.Count - 2) * 3];
        for (var i = 1; i < ring.Count - 1; i++)
        {
            var o = (i - 1) * 3;
            triangles[o] = new VertexPositionColor(new Vector3(ring[0], 0f), colour);
            triangles[o + 1] = new VertexPositionColor(new Vector3(ring[i], 0f), colour);
            triangles[o + 2] = new VertexPositionColor(new Vector3(ring[i + 1], 0f), colour);
        }
        var viewport = GraphicsDevice.Viewport;
        _flat.World = Matrix.Identity;
        _flat.View = Matrix.Identity;
        _flat.Projection = Matrix.CreateOrthographicOffCenter(0f, viewport.Width, viewport.Height, 0f, 0f, 1f);
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        GraphicsDevice.DepthStencilState = DepthStencilState.None;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        foreach (var pass in _flat.CurrentTechnique.Passes)
        {
            pass.Apply();
            GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, triangles, 0, triangles.Length / 3);
        }
    }
    private static Color Premultiplied(Color c) => c;
    // A filled screen rectangle.
    private void FillRect(Vector2 centre, float halfW, float halfH, Color colour)
        => FillScreenPolygon(new[]
        {
            centre + new Vector2(-halfW, -halfH), centre + new Vector2(halfW, -halfH),
            centre + new Vector2(halfW, halfH), centre + new Vector2(-halfW, halfH),
        }, colour);
    /// <summary>
    /// UnitPx is the number of pixels per art unit: 34 times ArtToScreen.
    /// </summary>
    private float UnitPx => 34f * ArtToScreen;

    private void DrawPole(Vector2 foot, float height, float thickness)
    {
        var bottom = ArtToScreenPoint(ProjectArt(foot));
        var top = ArtToScreenPoint(ProjectArt(foot, height));
        // The pole is a rectangle spanning the projected ground and top points, with thickness as
        // its half-width.
        FillRect((bottom + top) * 0.5f, thickness, Math.Abs(bottom.Y - top.Y) * 0.5f, new Color(70, 74, 84));
    }
    private void DrawSignalHead(Vector2 foot, LightState state, float night = 0f)
    {
        var pixel = UnitPx;
        // The pole's half-width never drops below 0.7 pixels.
        DrawPole(foot, 1.55f, MathF.Max(0.7f, 0.035f * pixel));
        var head = ArtToScreenPoint(ProjectArt(foot, 1.78f));
        FillRect(head, 0.12f * pixel, 0.30f * pixel, new Color(34, 36, 42));
        // Red, yellow and green lamps sit at −0.19, 0 and +0.19 units from the centre of the head.
        // Unlit lamps are blended 82% toward the housing colour.
        foreach (var (light, colour, offsetY) in new[]
        {
            (LightState.Red, new Color(236, 64, 52), -0.19f), (LightState.Yellow, new Color(244, 204, 64), 0f),
            (LightState.Green, new Color(72, 214, 96), 0.19f)
        })
        {
            FillRect(head + new Vector2(0, offsetY * pixel), 0.075f * pixel, 0.075f * pixel,
                light == state ? colour
                : Color.Lerp(colour, new Color(34, 36, 42), 0.82f));
            if (light == state && night > 0.2f)
            {
                // When night exceeds 0.2, the lit lamp gets three widening halos, each 0.07 units
                // larger and fainter by 1 / pass. At night 1 their alphas are 0.16, 0.08 and about
                // 0.053.
                for (var pass = 1; pass <= 3; pass++)
                {
                    FillRect(head + new Vector2(0, offsetY * pixel), (0.075f + 0.07f * pass) * pixel,
                        (0.075f + 0.07f * pass) * pixel, colour * (0.16f * night / pass));
                }
            }
        }
    }
}
