/*
 * Draws the town screen's scenery and its on-screen overlays. The scenery is ground outside the
 * play area, exit roads, forests, park birds and leaves, and gate signposts. The overlays are the
 * hover tip, the journey banner, the gate cards and the gate prompt. World points reach pixels
 * through ProjectArt and then ArtToScreenPoint. The grass backdrop goes the other way, through
 * ScreenToArt and UnprojectArt, so its texture stays fixed to the world. Textured ground is drawn
 * with _waterEffect directly in pixel space, while coloured geometry is collected into lists and
 * sent in one FlushColoured call per layer. Tint scales the scenery colours, and night controls
 * the park-life cutoff and the sign glow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Input;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes
{
    public partial class Town2DScreen : GameScreen
    {
        /// <summary>
        /// Draws three layers in order: the ground over the outer masks, then the exit roads, then
        /// the forests. Each layer is flushed before the next starts, so later layers cover earlier
        /// ones.
        /// </summary>
        private void DrawOuterGround(Vector3 tint)
        {
            Viewport viewport = GraphicsDevice.Viewport;
            // The textured path uses the tint itself as a multiply colour over the grass texture.
            // The flat fallback further down bakes a green into the colour instead.
            Color ground = new Color(tint.X, tint.Y, tint.Z, 1f);
            if (_grassTexture != null)
            {
                List<VertexPositionColorTexture> verts = new List<VertexPositionColorTexture>();
                RectangleF view = _areaBounds;
                foreach (RectangleF r in _outerMasks)
                {
                    // Each mask is clipped to the area bounds grown by 220 units on every side, so
                    // huge masks add only the part near the area. For example, a mask spanning X
                    // -1000 to 50, with the area starting at X 0, is cut to -220 to 50.
                    float x0 = Math.Max(r.X0, view.X0 - 220f), y0 = Math.Max(r.Y0, view.Y0 - 220f);
                    float x1 = Math.Min(r.X1, view.X1 + 220f), y1 = Math.Min(r.Y1, view.Y1 + 220f);
                    // A mask lying wholly beyond that margin ends up with zero or negative size
                    // and is skipped.
                    if (x1 <= x0 || y1 <= y0) continue;
                    Vector2[] f = new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
                    // Only the corner positions are projected to the screen. The texture
                    // coordinates are taken from the unprojected world corners, so the grass
                    // pattern stays anchored to the world.
                    Vector2[] sp = f.Select(c => ArtToScreenPoint(ProjectArt(c))).ToArray();
                    // Each quad becomes two triangles (corners 0,1,2 and 0,2,3). The UV is the
                    // world position times 1/9.846, so one texture repeat covers 9.846 world
                    // units, and the wrap sampler set below tiles it.
                    foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                        verts.Add(new VertexPositionColorTexture(new Vector3(sp[i], 0f), ground, f[i] * (1f / 9.846f)));
                }
                // Vertices arrive in groups of six, so the count is either 0, when every mask was
                // clipped away, or enough for at least one quad.
                if (verts.Count >= 3)
                {
                    _waterEffect.World = Matrix.Identity; _waterEffect.View = Matrix.Identity;
                    // Positions are already in pixels, so World and View are identity. This
                    // projection maps pixels straight to clip space, with Y flipped so that 0 is
                    // the top edge.
                    _waterEffect.Projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0f, 1f);
                    _waterEffect.Texture = _grassTexture;
                    GraphicsDevice.BlendState = BlendState.Opaque;
                    GraphicsDevice.DepthStencilState = DepthStencilState.None;
                    // Culling is off so the triangles draw whatever winding the projection leaves
                    // them with.
                    GraphicsDevice.RasterizerState = RasterizerState.CullNone;
                    GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
                    VertexPositionColorTexture[] arr = verts.ToArray();
                    foreach (EffectPass pass in _waterEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        // Each triangle uses three vertices, so the primitive count is the array
                        // length divided by 3.
                        GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, arr, 0, arr.Length / 3);
                    }
                }
            }
            else
            {
                List<VertexPositionColor> flat = new List<VertexPositionColor>();
                // Without a grass texture, the masks are filled with a flat tinted green.
                // AddWorldQuad takes world corners, so no clipping or projection happens here.
                Color grass = new Color(0.49f * tint.X, 0.70f * tint.Y, 0.38f * tint.Z, 1f);
                foreach (RectangleF r in _outerMasks)
                    AddWorldQuad(flat, new Vector2(r.X0, r.Y0), new Vector2(r.X1, r.Y0), new Vector2(r.X1, r.Y1), new Vector2(r.X0, r.Y1), grass, grass, grass, grass);
                FlushColoured(flat);
            }

            List<VertexPositionColor> geom = new List<VertexPositionColor>();
            // Road colours are byte channel values scaled by the tint, so the roads take on the
            // same lighting as the ground.
            Color sidewalk = new Color((int)(214 * tint.X), (int)(210 * tint.Y), (int)(200 * tint.Z));
            Color asphalt = new Color((int)(84 * tint.X), (int)(88 * tint.Y), (int)(98 * tint.Z));
            Color line = new Color((int)(240 * tint.X), (int)(238 * tint.Y), (int)(228 * tint.Z));
            foreach (var def in _exitRoads)
            {
                Vector2 a = def.A, dir = def.Dir, perp = def.Perp;
                // The road starts 0.7 units behind the gate point and runs 60 units outward.
                // The sidewalk (half-width 2.9) draws first, and the asphalt (half-width 1.9) is
                // laid on top, which leaves a 1-unit kerb on each side.
                Vector2 s = a - dir * 0.7f, e = a + dir * 60f;
                AddWorldQuad(geom, s + perp * 2.9f, e + perp * 2.9f, e - perp * 2.9f, s - perp * 2.9f, sidewalk, sidewalk, sidewalk, sidewalk);
                AddWorldQuad(geom, s + perp * 1.9f, e + perp * 1.9f, e - perp * 1.9f, s - perp * 1.9f, asphalt, asphalt, asphalt, asphalt);
                // The centre dashes are 1.6 units long and 0.16 wide, placed every 4 units from
                // 1.2 out. Starts run 1.2, 5.2, … 57.2, which gives 15 dashes, and the last one
                // ends at 58.8, inside the 60-unit road.
                for (float d = 1.2f; d < 58f; d += 4f)
                    AddWorldQuad(geom, a + dir * d + perp * 0.08f, a + dir * (d + 1.6f) + perp * 0.08f, a + dir * (d + 1.6f) - perp * 0.08f, a + dir * d - perp * 0.08f, line, line, line, line);
            }
            FlushColoured(geom);

            // The forest colour is built from floats with alpha 1. Scaling it by a float further
            // down scales alpha as well as RGB.
            Color greenDk = new Color(0.13f * tint.X, 0.25f * tint.Y, 0.17f * tint.Z, 1f);
            List<VertexPositionColor> forestGeom = new List<VertexPositionColor>();
            // Each solid forest block is a four-corner world polygon drawn at full forest colour.
            foreach (Vector2[] wf in _forestSolid) AddWorldQuad(forestGeom, wf[0], wf[1], wf[2], wf[3], greenDk, greenDk, greenDk, greenDk);
            foreach (var b in _forestBands)
            {
                Vector2 p0 = b.P0, p1 = b.P1, p2 = b.P2, p3 = b.P3;
                // Each band is cut into 8 strips running from edge P0–P1 to edge P3–P2. The strip
                // colour at each end is the forest colour scaled by Smooth of that end's position,
                // so the band shades from Smooth(0) to Smooth(1).
                const int steps = 8;
                for (int i = 0; i < steps; i++)
                {
                    float t0 = i / (float)steps, t1 = (i + 1) / (float)steps;
                    Color ca = greenDk * Smooth(t0), cb = greenDk * Smooth(t1);
                    // The corner order (t0, t0, t1, t1) pairs each strip edge with its own colour.
                    // For example, strip 3 runs from t 0.375 to 0.5.
                    AddWorldQuad(forestGeom, Vector2.Lerp(p0, p3, t0), Vector2.Lerp(p1, p2, t0), Vector2.Lerp(p1, p2, t1), Vector2.Lerp(p0, p3, t1), ca, ca, cb, cb);
                }
            }
            FlushColoured(forestGeom);
        }

        // Birds circling and leaves drifting over each park, fading out as night falls.
        private void DrawParkLife(float night)
        {
            // No parks or a night value above 0.6 draws nothing. Below that cutoff the birds stay
            // fully dark, while the leaves fade by (1 - night).
            if (_parkSpots.Count == 0 || night > 0.6f) return;
            // _waterTime serves as the shared animation clock, and UnitPx turns the sizes into
            // pixels.
            float t = _waterTime, p = UnitPx;
            foreach (Vector2 origin in _parkSpots)
            {
                // A park is skipped whole when its origin point is off screen.
                if (!OnScreen(origin)) continue;
                // Tiny silhouette birds circling lazily above each park
                for (int i = 0; i < 5; i++)
                {
                    // Birds are offset in phase by 1.37 each. Their X and Y radii grow with the
                    // index, so bird 2 sweeps 10 by 16 units. The different X and Y speeds keep
                    // the paths from closing into a simple ellipse.
                    float ph = i * 1.37f;
                    Vector2 gp = origin + new Vector2((float)Math.Cos(t * 0.22f + ph) * (8f + i), (float)Math.Sin(t * 0.17f + ph * 1.3f) * (12f + i * 2f));
                    // The height passed to ProjectArt bobs between 4.3 and 6.7.
                    Vector2 at = ArtToScreenPoint(ProjectArt(gp, 5.5f + 1.2f * (float)Math.Sin(t * 0.5f + ph)));
                    // The wing value runs from -1 to 1, so the wingtips swing up and down by half
                    // of s.
                    float wing = (float)Math.Sin(t * 9f + ph * 3f);
                    float s = 0.2f * p;
                    Color c = new Color(44, 46, 58);
                    // Each bird is a pair of triangles, one per wing, meeting at a short vertical
                    // bar at the body point.
                    FillScreenPolygon(new[] { at + new Vector2(-s, -s * 0.5f * wing), at + new Vector2(0, s * 0.12f), at + new Vector2(0, -s * 0.12f) }, c);
                    FillScreenPolygon(new[] { at + new Vector2(s, -s * 0.5f * wing), at + new Vector2(0, s * 0.12f), at + new Vector2(0, -s * 0.12f) }, c);
                }
                for (int i = 0; i < 7; i++)
                {
                    // ph is each leaf's 0–1 life phase. It repeats about every 8.3 seconds
                    // (1/0.12), and each leaf is offset by 0.31 of a cycle.
                    float ph = (t * 0.12f + i * 0.31f) % 1f;
                    // Each leaf gets a fixed scatter point within ±16 by ±14 units of the park,
                    // taken from sin and cos of its index.
                    Vector2 gp = origin + new Vector2((float)Math.Sin(i * 12.9f) * 16f, (float)Math.Cos(i * 7.7f) * 14f);
                    // The drift is a wobble plus a steady push of up to 1.6 units in +X over the
                    // cycle. Meanwhile the height falls from 4.2 to 0, then jumps back.
                    Vector2 drift = new Vector2((float)Math.Sin(ph * 9f + i) * 0.8f + ph * 1.6f, (float)Math.Cos(ph * 7f + i) * 0.5f);
                    Vector2 at = ArtToScreenPoint(ProjectArt(gp + drift, 4.2f * (1f - ph)));
                    // Leaf colours cycle by index: red is 196, 166 or 136 and green is 150 or 110.
                    FillRect(at, 0.045f * p, 0.03f * p, new Color(196 - (i % 3) * 30, 150 - (i % 2) * 40, 54) * (1f - night));
                }
            }
        }

        // A green sign on two posts at each gate, with an arrow pointing outward and a title
        // that glows faintly at night.
        private void DrawGateSign(Vector2 foot, string text, Vector2 outward, float night)
        {
            // Everything scales with the backdrop
            float s = UnitPx / 20f;
            // At a UnitPx of 20, s is 1, so the plate is 120 by 40.8 pixels.
            float plateWidth = 120f * s;            // plate width
            float tall = plateWidth * 0.34f;        // plate height
            Vector2 footScreen = ArtToScreenPoint(ProjectArt(foot));
            // The plate's bottom edge sits 52·s pixels above the foot's screen point, leaving room
            // for the posts.
            Vector2 plateCentre = footScreen - new Vector2(0, 52f * s + tall / 2f);
            float plateLeft = plateCentre.X - plateWidth / 2f;

            // Supports: two skinny posts dropping to the ground
            foreach (float off in new[] { -0.32f, 0.32f })
                FillScreenPolygon(new Vector2[] {
                    new Vector2(plateCentre.X + off * plateWidth - 3 * s, plateCentre.Y + tall * 0.4f),
                    new Vector2(plateCentre.X + off * plateWidth + 3 * s, plateCentre.Y + tall * 0.4f),
                    new Vector2(plateCentre.X + off * plateWidth + 3 * s, footScreen.Y),
                    new Vector2(plateCentre.X + off * plateWidth - 3 * s, footScreen.Y) }, new Color(96, 100, 110));

            // Plate shadow
            FillScreenPolygon(new Vector2[] { footScreen + new Vector2(-plateWidth * 0.34f, 2f), footScreen + new Vector2(plateWidth * 0.4f, -tall * 0.12f), footScreen + new Vector2(plateWidth * 0.42f, tall * 0.05f), footScreen + new Vector2(-plateWidth * 0.32f, tall * 0.2f) }, new Color(0, 0, 0, 40));

            // Plate: a green panel edged in near-white.
            Rectangle band = new Rectangle((int)plateLeft, (int)(plateCentre.Y - tall / 2f), (int)plateWidth, (int)tall);
            SpriteBatch spriteBatch = _sb;
            // The sign is three nested rectangles: a near-white border 4·s outside the band, the
            // dark green band, and a lighter panel inset by 5·s.
            FillScreenPolygon(new Vector2[] { new Vector2(band.X - 4 * s, band.Y - 4 * s), new Vector2(band.Right + 4 * s, band.Y - 4 * s), new Vector2(band.Right + 4 * s, band.Bottom + 4 * s), new Vector2(band.X - 4 * s, band.Bottom + 4 * s) }, new Color(246, 246, 240));
            FillScreenPolygon(new Vector2[] { new Vector2(band.X, band.Y), new Vector2(band.Right, band.Y), new Vector2(band.Right, band.Bottom), new Vector2(band.X, band.Bottom) }, new Color(22, 112, 70));
            FillScreenPolygon(new Vector2[] { new Vector2(band.X + 5 * s, band.Y + 5 * s), new Vector2(band.Right - 5 * s, band.Y + 5 * s), new Vector2(band.Right - 5 * s, band.Bottom - 5 * s), new Vector2(band.X + 5 * s, band.Bottom - 5 * s) }, new Color(30, 128, 82));

            // Arrow at the right end of the plate, pointing along the outward direction on screen.
            Vector2 outwardScreen = ArtToScreenPoint(ProjectArt(foot));
            // The on-screen outward direction comes from projecting the foot and a point 2 units
            // outward, then taking the difference.
            Vector2 dirRaw = ArtToScreenPoint(ProjectArt(foot + outward * 2f)) - outwardScreen;
            // If the outward direction projects to almost nothing, the arrow points right.
            // Normalising a near-zero vector would give an unusable direction.
            if (dirRaw.LengthSquared() < 0.001f) dirRaw = Vector2.UnitX;
            dirRaw.Normalize();
            // cross is dir turned 90 degrees and sets the arrow's thickness.
            Vector2 dir = dirRaw, cross = new Vector2(-dir.Y, dir.X);
            Vector2 chevronCenter = new Vector2(band.Right - tall * 0.55f, plateCentre.Y);
            float span = tall * 0.3f, halfBar = tall * 0.07f;
            // The shaft runs from -span to 0.25·span along dir and is 2·halfBar thick. The head
            // triangle starts at 0.2·span, so the two pieces overlap and join.
            FillScreenPolygon(new Vector2[] { chevronCenter - dir * span + cross * halfBar, chevronCenter + dir * span * 0.25f + cross * halfBar, chevronCenter + dir * span * 0.25f - cross * halfBar, chevronCenter - dir * span - cross * halfBar }, Color.White);
            FillScreenPolygon(new Vector2[] { chevronCenter + dir * span * 0.2f + cross * halfBar * 3, chevronCenter + dir * span, chevronCenter + dir * span * 0.2f - cross * halfBar * 3 }, Color.White);

            // Night glow, then the title, shrunk to fit beside the arrow
            if (night > 0.25f)
                FillScreenPolygon(new Vector2[] { new Vector2(band.X, band.Y), new Vector2(band.Right, band.Y), new Vector2(band.Right, band.Bottom), new Vector2(band.X, band.Bottom) }, new Color(120, 255, 190) * (0.1f * night));
            float scale = tall * 0.4f / _font.LineSpacing;
            Vector2 size = _font.MeasureString(text) * scale;
            float availableTextWidth = plateWidth - tall * 1.55f;
            // The text is measured again after shrinking so the vertical centring uses the new
            // height.
            if (size.X > availableTextWidth) { scale *= availableTextWidth / size.X; size = _font.MeasureString(text) * scale; }
            // This method opens and closes its own batch, so it must not be called while _sb is
            // already begun.
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
            spriteBatch.DrawString(_font, text, new Vector2(band.X + tall * 0.28f, plateCentre.Y - size.Y / 2f), Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
            spriteBatch.End();
        }

        // Tiles the grass texture over the whole viewport, mapped back into world space so it stays put as the view moves.
        private void DrawBackdropGrass(Vector3 tint)
        {
            // Unlike DrawOuterGround, there is no flat fallback here: without a texture, nothing
            // is drawn.
            if (_grassTexture == null) return;
            Viewport viewport = GraphicsDevice.Viewport;
            Color ground = new Color(tint.X, tint.Y, tint.Z, 1f);
            Vector2[] corners = new[] { new Vector2(0, 0), new Vector2(viewport.Width, 0), new Vector2(viewport.Width, viewport.Height), new Vector2(0, viewport.Height) };
            List<VertexPositionColorTexture> verts = new List<VertexPositionColorTexture>();
            // Screen corners are mapped back to world points, and the UV uses the same 9.846
            // divisor as DrawOuterGround, so both grass layers tile at one scale.
            Vector2[] world = corners.Select(c => UnprojectArt(ScreenToArt(c))).ToArray();
            foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                verts.Add(new VertexPositionColorTexture(new Vector3(corners[i], 0f), ground, world[i] / 9.846f));
            _waterEffect.World = Matrix.Identity; _waterEffect.View = Matrix.Identity;
            _waterEffect.Projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0f, 1f);
            _waterEffect.Texture = _grassTexture;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            VertexPositionColorTexture[] arr = verts.ToArray();
            foreach (EffectPass pass in _waterEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, arr, 0, arr.Length / 3);
            }
        }

        // Hover tooltip for the map lot under the cursor, offset off the pointer so it never covers the
        // lot itself. Hidden while the map is open or a trip is under way.
        private void DrawHoverTip(SpriteBatch spriteBatch)
        {
            // Nothing is drawn when no lot is hovered, when the map is open, or while a journey is
            // active.
            if (_hoverLot == null || _map?.IsOpen == true || TownTravel.Journey.Active) return;
            GameClock clock = GameState.Instance.Clock;
            string hours = "";
            // Only catalogued lots show hours. Array.IndexOf returns -1 for a weekday missing from
            // DaysOfWeek, and Max turns that into 0. The hour is fractional, so 14:30 is passed as
            // 14.5.
            if (LocationCatalog.TryGet(_hoverLot.Name, out LocationDef def))
                hours = def.Hours.Status(Math.Max(0, Array.IndexOf(SaveModel.DaysOfWeek, clock.Weekday)), clock.Hour + clock.Minute / 60.0)
                    + (def.ClickToEnter ? "  -  click to go in" : "  -  open the map to go there");
            Point mouse = PointerInput.GetState().Position;
            Vector2 titleSize = _font.MeasureString(_hoverLot.Title);
            Vector2 hoursSize = _font.MeasureString(hours);
            int width = (int)Math.Max(titleSize.X, hoursSize.X) + 20;
            // The tip sits 16 pixels right of and 18 below the pointer. It is pulled left so its
            // right edge stays 6 pixels inside Layout.Width, and it is 48 pixels tall when an
            // hours line is shown, otherwise 28.
            Rectangle tip = new Rectangle(Math.Min(mouse.X + 16, Layout.Width - width - 6), mouse.Y + 18, width, hours.Length > 0 ? 48 : 28);
            spriteBatch.Draw(_white, tip, new Color(18, 22, 34, 235));
            spriteBatch.DrawString(_font, _hoverLot.Title, new Vector2(tip.X + 10, tip.Y + 4), Color.White);
            if (hours.Length > 0)
                spriteBatch.DrawString(_font, hours, new Vector2(tip.X + 10, tip.Y + 25), hours.Contains("Closed") ? new Color(240, 130, 120) : new Color(150, 220, 160));
        }

        // Journey status banner: riding vs waiting vs on foot, with a way to cancel before the door opens.
        private void DrawJourneyBanner(SpriteBatch spriteBatch)
        {
            string label = null;
            if (TownTravel.Journey.Active)
            {
                // The map's lot title is preferred. When the map is null or the lot is not found,
                // the raw target lot name is shown instead.
                string destination = _map?.FindLot(TownTravel.Journey.TargetLot)?.Title ?? TownTravel.Journey.TargetLot;
                // Every non-bus mode reads as walking. For the bus, _riding decides between riding
                // and waiting.
                label = TownTravel.Journey.Mode != TravelMode.Bus ? "Walking to " + destination + "..."
                    : _riding ? "On the bus to " + destination + "..." : "Waiting for the bus to " + destination + "...";
            }
            else if (_toastTime > 0f && _toast.Length > 0)
                label = _toast;
            if (label == null) return;
            Vector2 size = _font.MeasureString(label);
            // The banner is centred on Layout.CenterX, 14 pixels from the top, with 18 pixels of
            // padding on each side of the text.
            Rectangle bar = new Rectangle((int)(Layout.CenterX - size.X / 2f) - 18, 14, (int)size.X + 36, 40);
            UiSkin.DrawSliced(spriteBatch, "btn_small", bar, Theme.SurfaceRaised);
            spriteBatch.DrawString(_font, label, new Vector2(bar.X + 18, bar.Y + (bar.Height - size.Y) / 2f), Theme.Text);
            if (TownTravel.Journey.Active)
            {
                // The cancel button is placed each frame just right of the banner, so it follows
                // the banner's width as the label changes.
                _cancelTripButton.Bounds = new Rectangle(bar.Right + 10, 17, 110, 34);
                _cancelTripButton.Draw(spriteBatch, _font);
            }
        }

        // A "To <Area>" card at each gate so the next stop never needs a legend lookup.
        private void DrawGateLabels(SpriteBatch spriteBatch)
        {
            foreach (Gate g in _gates)
            {
                // Gates with a negative OtherArea lead nowhere and get no card, and gates off
                // screen are skipped.
                if (g.OtherArea < 0 || !OnScreen(g.Point)) continue;
                string text = "To " + _areas[g.OtherArea].Name;
                Vector2 size = _font.MeasureString(text);
                // The card is centred on the gate point raised 2.4 units, with 10 pixels of
                // padding across and 5 down.
                Vector2 at = ArtToScreenPoint(ProjectArt(g.Point, 2.4f));
                Rectangle card = new Rectangle((int)(at.X - size.X / 2f - 10), (int)(at.Y - size.Y / 2f - 5), (int)size.X + 20, (int)size.Y + 10);
                spriteBatch.Draw(_white, card, new Color(20, 30, 50, 190));
                spriteBatch.DrawString(_font, text, new Vector2(card.X + 10, card.Y + 5), new Color(255, 236, 160));
            }
        }

        // A pill at the bottom of the screen: walk on through, or stay.
        private void DrawPrompt(SpriteBatch spriteBatch)
        {
            Rectangle card = PromptBounds;
            UiSkin.DrawSliced(spriteBatch, "panel_soft", card, Theme.WithAlpha(Theme.Surface, 0.96f));
            // _gatePrompt is used without a null check, so this method must only run while a gate
            // prompt is set with a valid OtherArea.
            string line1 = "Head on to " + _areas[_gatePrompt.OtherArea].Name + "?";
            Vector2 size1 = _font.MeasureString(line1);
            spriteBatch.DrawString(_font, line1, new Vector2(card.Center.X - size1.X / 2f, card.Y + 34), Theme.Text);
            string line2 = "This road leads out of the district.";
            Vector2 size2 = _font.MeasureString(line2);
            spriteBatch.DrawString(_font, line2, new Vector2(card.Center.X - size2.X / 2f, card.Y + 70), Theme.TextMuted);
            // The Go and Stay buttons draw at whatever bounds they already hold; this method does
            // not position them.
            _goButton.Draw(spriteBatch, _font);
            _stayButton.Draw(spriteBatch, _font);
        }
    }
}
