/*
 * Renders one frame of the 2D town, back to front. First come the tinted clear and the backdrop,
 * then the ground tiles, water and outer ground, then contact shadows. Structures, sprites and 3D
 * actors follow, interleaved in one painter order, and the frame ends with park life, the player
 * marker and the screen-space HUD. One hour value drives the day/night state, the surface tint and
 * the sun direction that shadows and the lit-sprite effect share. BuildOuterGround precomputes
 * forest bands, solid forest and exit-road frames around the area, while AddWorldQuad and
 * FlushColoured project world quads to pixels and draw them as coloured triangles.
 */
using WelneLia.Core.Diagnostics;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.Scenes;

public partial class Town2DScreen : GameScreen
{
    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        _sb = spriteBatch;
        // Sky, wind and lighting come strictly from the shared sim clock.
        double hour = CurrentHour();
        DayNightState day = DayNightCycle.Evaluate(hour);
        Vector3 tint = DayNightCycle.SurfaceTint(day);
        Vector3 sun = LightDirection(hour, day.Night);

        Viewport vp = GraphicsDevice.Viewport;
        // The base grass colour is multiplied by the surface tint, so a tint of (1,1,1) leaves it
        // unchanged and darker tints dim the background evenly.
        GraphicsDevice.Clear(new Color(new Vector3(0.49411765f, 0.7058824f, 0.38431373f) * tint));
        // Padding by 200 pixels on every side keeps objects just off-screen inside the view
        // region.
        Rectangle areaScreen = new(-200, -200, vp.Width + 400, vp.Height + 400);
        {
            Vector2 a = ScreenToArt(new Vector2(areaScreen.X, areaScreen.Y));
            Vector2 b = ScreenToArt(new Vector2(areaScreen.Right, areaScreen.Bottom));
            // RectangleF is built from two corners (X0, Y0, X1, Y1) rather than position and size,
            // as elsewhere in this code.
            _viewArt = new RectangleF(a.X, a.Y, b.X, b.Y);
        }
        using (PerfCounters.Scope("d.backdrop")) DrawBackdropGrass(tint);

        // Ground tiles.
        {
            using var gd = PerfCounters.Scope("d.ground");
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
            float scale = _tileSize / _bakeScale;                 // destination tile size: the baked tiles are at _bakeScale supersampling
            Color groundTint = new(tint.X, tint.Y, tint.Z);
            for (int j = 0; j < _rows; j++)
                for (int i = 0; i < _cols; i++)
                {
                    Vector2 p = ArtToScreenPoint(_tileOrigin + new Vector2(i * scale, j * scale));
                    float sp = scale * ArtToScreen;
                    if (p.X > vp.Width + 8 || p.Y > vp.Height + 8 || p.X + sp < -8 || p.Y + sp < -8) continue; // off-screen tiles cost nothing (most are)
                    // _tileUsed is row-major: tile (i, j) sits at j * _cols + i, e.g. column 3 of
                    // row 2 on a 10-column grid is index 23.
                    if (!_tileUsed[j * _cols + i]) continue;
                    if (Skip("ground")) continue;
                    Texture2D tile = GetTile(i, j);
                    // The origin is floored and the size rounded up plus one pixel, so
                    // neighbouring tiles overlap slightly and no seam opens at fractional zoom.
                    spriteBatch.Draw(tile,
                        new Rectangle((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y),
                                      (int)MathF.Ceiling(sp) + 1, (int)MathF.Ceiling(sp) + 1), groundTint);
                }
            spriteBatch.End();
        }

        using (PerfCounters.Scope("d.water")) { if (!Skip("water")) { DrawWater(tint); DrawOuterGround(tint); DrawCrosswalks(tint); } }

        // Contact shadows under buildings, trees, cars, walkers and the avatar.
        float shadowFall = MathHelper.Clamp(day.LightColor.X / 0.75f, 0f, 1f);
        // shadowFall is the light's red channel relative to 0.75, clamped to 0..1; with
        // LightColor.X = 0.75 and Night = 0 the alpha is 0.34, and with no light at full night it
        // is 0.08.
        float shadowAlpha = 0.34f * shadowFall + 0.08f * day.Night;
        // Cached shadows are rebuilt when missing, or when the sun has moved a step and this frame's rebuild budget allows.
        var shSw = PerfCounters.Scope("d.shadowbuild");
        _shadowVertices.Clear();
        int castStep = (int)(hour * 4);         // 4 steps an in-game hour
        int castBudget = 8;                     // rebuilds per frame
        foreach (var p in _structures)
        {
            // Only structures at least 1.8 tall, in a ready region and overlapping the view get
            // shadows; Overlaps receives the cached ArtBox and HasBox by reference.
            if (p.Height < 1.8f || !_regions[p.Region].Ready || !Overlaps(ref p.ArtBox, ref p.HasBox, p.Rect, p.Height)) continue;
            var sc = p.Shadow ??= new();
            // The && short-circuits, so the budget is spent only on stale caches, while an empty
            // cache is built even after the budget runs out. Example: at hour 13.6 castStep is 54,
            // and a shadow cached at 53 is rebuilt only if fewer than 8 rebuilds happened earlier
            // this frame.
            if (sc.Polys.Count == 0 || (sc.Key != castStep && castBudget-- > 0)) BuildBoxShadowArt(sc, p.Rect, p.Height, sun, castStep);
            EmitShadow(sc, shadowAlpha);
        }
        // Trees cast a blob shadow.
        foreach (var sp in _sprites)
        {
            if (!sp.IsTree || sp.Hidden || !_regions[sp.Region].InArea || !Overlaps(ref sp.ArtBox, ref sp.HasBox, sp.Rect, 4f)) continue;
            var tc = sp.Shadow ??= new();
            // Trees draw on the same per-frame budget as structures, so many stale buildings can
            // leave tree shadows at the previous step for a frame.
            if (tc.Polys.Count == 0 || (tc.Key != castStep && castBudget-- > 0))
                BuildBlobShadowArt(tc, sp.World, 0.55f * sp.Size, 0.55f * sp.Size, 3f * sp.Size, sun, 2.2f, castStep);
            EmitShadow(tc, shadowAlpha * 0.9f);
        }
        for (int ci = 0; ci < _traffic.ActiveCars; ci++)
        {
            Traveller t = _traffic.Cars[ci];
            if (!OnScreen(t.Position)) continue;
            // Car shadows are not cached; each frame they are rebuilt from position and heading,
            // with half the car length as the long extent.
            AddBlobShadow(t.Position, t.HeadingDegrees, t.Length * 0.5f, 0.7f, 0.75f, sun, shadowAlpha * 0.9f, 0.9f);
        }
        // The avatar casts its own shadow only on foot.
        if (!_riding && !_driving)
            AddBlobShadow(_player.Position, 0f, 0.24f, 0.2f, 0.8f, sun, shadowAlpha, 0.5f); // the avatar's own shadow
        for (int wi = 0; wi < _traffic.ActiveWalkers; wi++)
        {
            if (!OnScreen(_traffic.Walkers[wi].Position)) continue;
            AddBlobShadow(_traffic.Walkers[wi].Position, 0f, 0.24f, 0.2f, 0.8f, sun, shadowAlpha, 0.5f);
        }
        // The build scope is closed by hand so that flushing is timed under its own counter.
        shSw.Dispose();
        using (PerfCounters.Scope("d.shadows")) { if (!Skip("shadow")) FlushShadows(); }

        // The noon state feeds the Ref* parameters below, while the Sun* parameters carry the
        // current light.
        var lit = DayNightCycle.Evaluate(12);
        _litSprite.Parameters["SunDirection"].SetValue(sun);
        _litSprite.Parameters["SunColor"].SetValue(day.LightColor);
        _litSprite.Parameters["AmbientColor"].SetValue(day.Ambient);
        // The reference light is frozen at noon.
        _litSprite.Parameters["RefSunDirection"].SetValue(Vector3.Normalize(new Vector3(0f, 0.45f, 0.9f)));
        _litSprite.Parameters["RefSunColor"].SetValue(lit.LightColor);
        _litSprite.Parameters["RefAmbientColor"].SetValue(lit.Ambient);
        _litSprite.Parameters["Night"].SetValue(day.Night);
        _litSprite.Parameters["EmissiveStrength"].SetValue(0.8f);
        _litSprite.Parameters["DebugView"].SetValue(0f);
        float textureScale = TownFiles.TextureScale;

        // Buildings, sprites and actors in one painter order.
        var sceneLoop = PerfCounters.Scope("d.loop");
        List<ActorDraw> scene;
        using (PerfCounters.Scope("d.actorlist")) { scene = BuildActorList(day, sun); }
        int qi = 0;
        _batch = BatchKind.None;
        // The loop runs one step past the last entry, so actors with Insert equal to _order.Length
        // draw after every structure and sprite. The while loop expects scene in ascending Insert
        // order, because it stops at the first entry beyond k.
        for (int k = 0; k <= _order.Length; k++)
        {
            while (qi < scene.Count && scene[qi].Insert <= k)
            { EndBatch(); if (!Skip("actors")) { if (scene[qi].Flat) scene[qi].Draw(Matrix.Identity); else { scene[qi].Pre?.Invoke(); using (PerfCounters.Scope("d.actor3d")) DrawActor3D(scene[qi], day, sun); scene[qi].Post?.Invoke(); } } qi++; }
            if (k == _order.Length) break;
            // _order indexes structures first, then sprites offset by _structures.Count; with 40
            // structures, e = 42 is sprite 2.
            int e = _order[k];
            if (e < _structures.Count)
            {
                if (Skip("struct")) continue;
                var s = _structures[e];
                Vector2 o = ArtToScreenPoint(s.ArtTopLeft);
                // Culling uses the source size scaled by _zoom / textureScale, the same scale
                // passed to Draw below.
                if (o.X > vp.Width || o.Y > vp.Height || o.X + s.Source.Width * _zoom / textureScale < 0
                    || o.Y + s.Source.Height * _zoom / textureScale < 0) continue;
                var rg = _regions[s.Region];
                if (rg.Ready)
                {
                    // The region and page select which albedo texture the structure batch draws
                    // from.
                    EnsureBatch(BatchKind.Structures, s.Region, s.Page);
                    spriteBatch.Draw(rg.Albedo[s.Page], o, s.Source, Color.White, 0f, Vector2.Zero, _zoom / textureScale, SpriteEffects.None, 0f);
                }
            }
            else
            {
                var sp = _sprites[e - _structures.Count];
                if (sp.Hidden || !_regions[sp.Region].InArea) continue;
                if (Skip("spr")) continue;
                Vector2 o = ArtToScreenPoint(ProjectArt(sp.World));
                float size = ArtToScreen * sp.Size * (sp.IsTree ? 1f : CarScale);
                // Subtracting Anchor * size puts the sprite's anchor point on its projected world
                // position; non-tree sprites are also scaled by CarScale.
                Vector2 top = o - sp.Anchor * size;
                if (top.X > vp.Width || top.Y > vp.Height || top.X + sp.Source.Width * size / textureScale < 0
                    || top.Y + sp.Source.Height * size / textureScale < 0) continue;
                EnsureBatch(BatchKind.Sprites, 0, 0);
                spriteBatch.Draw(_spriteAtlas, top, sp.Source, Color.White, 0f, Vector2.Zero, size / textureScale, SpriteEffects.None, 0f);
            }
        }
        EndBatch();
        sceneLoop.Dispose();

        // Depth, blend and rasterizer state are set again here, after the 3D actors have drawn,
        // before the flat overlays.
        GraphicsDevice.DepthStencilState = DepthStencilState.None;
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;

        using (PerfCounters.Scope("d.parklife")) { if (!Skip("park")) DrawParkLife(day.Night); }
        if (!_riding) DrawPlayerMarker(gameTime);

        using (PerfCounters.Scope("d.hud"))
        {
            // HUD
            spriteBatch.Begin();
            DrawHud(spriteBatch);
            if (_gatePrompt != null) DrawPrompt(spriteBatch);
            DrawJourneyBanner(spriteBatch);
            DrawHoverTip(spriteBatch);
            _map?.Draw(spriteBatch, _player.Position, Area.Id, GameState.Instance.Save.Wallet);
            if (_fade > 0.001f) spriteBatch.Draw(_white, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * _fade);
            spriteBatch.End();
        }
    }

    // Dark overlay over each of the area's mask rects.
    void DrawAreaMasks(Vector3 tint)
    {
        Color col = new(0.13f * tint.X, 0.25f * tint.Y, 0.17f * tint.Z, 1f);
        foreach (var r in Area.Masks)
        {
            Vector2[] quad = [new Vector2(r.X0, r.Y0), new Vector2(r.X1, r.Y0), new Vector2(r.X1, r.Y1), new Vector2(r.X0, r.Y1)];
            // Each corner is projected separately, so on screen the mask is a general polygon
            // rather than an axis-aligned rectangle.
            FillScreenPolygon(quad.Select(c => ArtToScreenPoint(ProjectArt(c))).ToList(), col);
        }
    }

    /// <summary>
    /// Edges count as touching within 0.02 units, which absorbs float error between mask and clip
    /// coordinates.
    /// </summary>
    static bool Near(float a, float b) => MathF.Abs(a - b) < 0.02f;

    // Outside strips: each area mask (bordered by the area's clips) plus four strips around the world (bordered by the clipped floors).
    // Within the probe around the area, a ForestDepth-deep band runs along every edge a neighbour touches; the rest is solid forest.
    void BuildOuterGround()
    {
        // All three outputs are rebuilt from scratch, so a second call replaces the earlier outer
        // ground.
        _forestSolid.Clear(); _forestBands.Clear(); _exitRoads.Clear();
        RectangleF v = _areaBounds;
        // The probe extends the area bounds by 220 units on every side; no bands or solid forest
        // are generated outside it.
        var probe = new RectangleF(v.X0 - 220f, v.Y0 - 220f, v.X1 + 220f, v.Y1 + 220f);
        RectangleF world = new(0, 0, _worldW, _worldH);
        // Clips are clamped to the world and any that become empty are dropped, so the world-edge
        // strips only see neighbours inside the world.
        var floors = Area.Clips.Select(c => new RectangleF(MathF.Max(c.X0, world.X0), MathF.Max(c.Y0, world.Y0),
            MathF.Min(c.X1, world.X1), MathF.Min(c.Y1, world.Y1))).Where(c => c.X1 > c.X0 && c.Y1 > c.Y0).ToList();
        List<(RectangleF Rect, IReadOnlyList<RectangleF> Neighbours)> strips =
            Area.Masks.Select(m => (m, (IReadOnlyList<RectangleF>)Area.Clips.ToList())).ToList();
        // The top and bottom strips span the full 600-unit margin in x and so cover the corners;
        // the left and right strips span only 0 to _worldH, so no corner is covered twice.
        strips.Add((new RectangleF(-600f, -600f, _worldW + 600f, 0f), floors));
        strips.Add((new RectangleF(-600f, _worldH, _worldW + 600f, _worldH + 600f), floors));
        strips.Add((new RectangleF(-600f, 0f, 0f, _worldH), floors));
        strips.Add((new RectangleF(_worldW, 0f, _worldW + 600f, _worldH), floors));
        _outerMasks.Clear();
        foreach (var (m, neighbours) in strips)
        {
            // Every strip is recorded as an outer mask, even one lying wholly outside the probe.
            _outerMasks.Add(m);
            float x0 = MathF.Max(m.X0, probe.X0), y0 = MathF.Max(m.Y0, probe.Y0);
            float x1 = MathF.Min(m.X1, probe.X1), y1 = MathF.Min(m.Y1, probe.Y1);
            if (x1 <= x0 || y1 <= y0) continue;
            float sx0 = x0, sy0 = y0, sx1 = x1, sy1 = y1;
            foreach (var r in neighbours)
            {
                // A neighbour touching the strip's top edge and overlapping it in x gets a band
                // ForestDepth deep over the shared span; the next three tests mirror this for the
                // bottom, left and right edges.
                if (Near(r.Y1, m.Y0) && r.X1 > x0 && r.X0 < x1)
                {
                    float a = MathF.Max(r.X0, x0), b = MathF.Min(r.X1, x1);
                    _forestBands.Add((new(a, y0), new(b, y0), new(b, y0 + ForestDepth), new(a, y0 + ForestDepth)));
                    // The solid rectangle gives up ForestDepth along this whole side, not just the
                    // neighbour's span, so solid fill never lies under a band.
                    sy0 = MathF.Max(sy0, y0 + ForestDepth);
                }
                if (Near(r.Y0, m.Y1) && r.X1 > x0 && r.X0 < x1)
                {
                    float a = MathF.Max(r.X0, x0), b = MathF.Min(r.X1, x1);
                    _forestBands.Add((new(a, y1), new(b, y1), new(b, y1 - ForestDepth), new(a, y1 - ForestDepth)));
                    sy1 = MathF.Min(sy1, y1 - ForestDepth);
                }
                if (Near(r.X1, m.X0) && r.Y1 > y0 && r.Y0 < y1)
                {
                    float a = MathF.Max(r.Y0, y0), b = MathF.Min(r.Y1, y1);
                    _forestBands.Add((new(x0, a), new(x0, b), new(x0 + ForestDepth, b), new(x0 + ForestDepth, a)));
                    sx0 = MathF.Max(sx0, x0 + ForestDepth);
                }
                if (Near(r.X0, m.X1) && r.Y1 > y0 && r.Y0 < y1)
                {
                    float a = MathF.Max(r.Y0, y0), b = MathF.Min(r.Y1, y1);
                    _forestBands.Add((new(x1, a), new(x1, b), new(x1 - ForestDepth, b), new(x1 - ForestDepth, a)));
                    sx1 = MathF.Min(sx1, x1 - ForestDepth);
                }
            }
            // When bands on opposite sides meet or cross, the strip gets no solid forest.
            if (sx1 > sx0 && sy1 > sy0)
                _forestSolid.Add([new(sx0, sy0), new(sx1, sy0), new(sx1, sy1), new(sx0, sy1)]);
        }
        // Exit roads: gate world point, outward dir, lateral dir.
        foreach (var g in _gates)
        {
            Vector2 outward = -g.Inward;
            // Lateral is outward rotated by 90 degrees: an outward of (1, 0) gives (0, 1).
            _exitRoads.Add((g.Point, outward, new Vector2(-outward.Y, outward.X)));
        }
    }

    void FlushColoured(List<VertexPositionColor> vertices)
    {
        // Fewer than three vertices cannot form a triangle, so nothing is drawn.
        if (vertices.Count < 3) return;
        Viewport vp = GraphicsDevice.Viewport;
        _flat.World = Matrix.Identity;
        _flat.View = Matrix.Identity;
        // With top 0 and bottom vp.Height, the projection takes pixel coordinates directly, with y
        // growing downward like the ArtToScreenPoint output.
        _flat.Projection = Matrix.CreateOrthographicOffCenter(0, vp.Width, vp.Height, 0, 0, 1);
        GraphicsDevice.BlendState = BlendState.AlphaBlend;
        GraphicsDevice.DepthStencilState = DepthStencilState.None;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        var vs = vertices.ToArray();
        foreach (var pass in _flat.CurrentTechnique.Passes)
        {
            pass.Apply();
            // The primitive count is Length / 3, so any leftover vertices past the last whole
            // triangle are dropped; the list is not cleared here, so the caller resets it.
            GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vs, 0, vs.Length / 3);
        }
    }

    void AddWorldQuad(List<VertexPositionColor> into, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color ca, Color cb, Color cc, Color cd)
    {
        var pa = new Vector3(ArtToScreenPoint(ProjectArt(a)), 0);
        var pb = new Vector3(ArtToScreenPoint(ProjectArt(b)), 0);
        var pc = new Vector3(ArtToScreenPoint(ProjectArt(c)), 0);
        var pd = new Vector3(ArtToScreenPoint(ProjectArt(d)), 0);
        // Two triangles a-b-c and a-c-d share the a-c diagonal, so corners must be given in order
        // around the quad; per-corner colours blend across it.
        into.Add(new(pa, ca)); into.Add(new(pb, cb)); into.Add(new(pc, cc));
        into.Add(new(pa, ca)); into.Add(new(pc, cc)); into.Add(new(pd, cd));
    }

    /// <summary>
    /// Smoothstep: eases 0..1 with zero slope at both ends, e.g. t = 0.25 gives 0.15625 and t = 0.5
    /// gives 0.5; input outside 0..1 is not clamped.
    /// </summary>
    static float Smooth(float t) => t * t * (3f - 2f * t);
}
