/*
 * Draws the town's road furniture (a stop sign and crosswalk markings), prepares device state for
 * a depth-tested actor, and builds and draws ground shadows, alongside the field declarations that
 * back the town screen. Shadows are built in one of two ways. BuildBoxShadowArt and
 * BuildBlobShadowArt store art-space polygons in a ShadowCache, which EmitShadow later maps to
 * screen triangles. AddBoxShadow and AddBlobShadow work in screen space and go through AddPolygon.
 * Every shadow path appends to the shared _shadowVertices list, which FlushShadows draws in one
 * orthographic pass, so shadows must be added before the flush. ConvexHull turns each scattered
 * outline into the convex ring these paths fan into triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.World;
using WelneLia.Core.State;
using WelneLia.Core.Audio;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text.Json;
namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// The town drawn flat and top-down from the art map.
    /// </summary>
    public partial class Town2DScreen : GameScreen
    {
        /// <summary>
        /// Read once when the type initializes, and true only when the named environment variable
        /// is exactly "1"; any other value or an unset variable gives false.
        /// </summary>
        private static readonly bool BusDebug = Environment.GetEnvironmentVariable("TELNELIN_BUSDEBUG") == "1";
        /// <summary>
        /// One pickup per student: the plan it follows, the ground spot to walk to, the actor, two
        /// progress flags and the Waited amount.
        /// </summary>
        private sealed class Pickup { public BusPickup Plan; public Vector2 Spot; public SceneActor Student; public bool Walking, Boarded; public float Waited; }
        // Pickups: students walk to their stop, the bus comes, they board and go.
        private readonly System.Collections.Generic.List<Town2DScreen.Pickup> _pickups = new();
        /// <summary>
        /// Every field has its own initializer, so the constructor does nothing more.
        /// </summary>
        public Town2DScreen() { }

        private void DrawStopSign(Vector2 foot)
        {
            // Every size below is a multiple of UnitPx, so the sign keeps its proportions at any
            // scale.
            float unit = UnitPx;
            // The pole width never falls below 0.7 pixel.
            DrawPole(foot, 1.2f, MathF.Max(0.7f, 0.03f * unit));
            // The sign face is centred on the point projected 1.38 above the foot, then mapped to
            // screen pixels.
            Vector2 centre = ArtToScreenPoint(ProjectArt(foot, 1.38f));
            var rim = new List<Vector2>();
            var face = new List<Vector2>();
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset puts the corners at 22.5, 67.5 degrees and so on, which
                // gives flat edges facing up, down and sideways, as on a stop sign, instead of a
                // point at the top.
                float angle = MathHelper.TwoPi * (i + 0.5f) / 8f;
                var direction = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // The white rim has radius 0.2 units and the red face 0.155, leaving a 0.045-unit
                // border; at UnitPx 40 that is 8, 6.2 and 1.8 pixels.
                rim.Add(centre + direction * 0.2f * unit);
                face.Add(centre + direction * 0.155f * unit);
            }
            // White is filled first so the red face drawn next covers all but the border.
            FillScreenPolygon(rim, new Color(246, 246, 240));
            FillScreenPolygon(face, new Color(206, 40, 40));
            // A small white bar is drawn last, on top of the red face at its centre.
            FillRect(centre, 0.09f * unit, 0.025f * unit, new Color(246, 246, 240));
        }

        // Zebra stripes and a stop line on every approach of a controlled junction.
        private void DrawCrosswalks(Vector3 tint)
        {
            // Off-white scaled per channel by the light tint, with alpha kept at 1.
            var colour = new Color(0.94f * tint.X, 0.93f * tint.Y, 0.89f * tint.Z, 1f);
            var vertices = new List<VertexPositionColor>();

            // Projects four ground-level art corners to screen and adds them as triangles
            // (p0,p1,p2) and (p0,p2,p3), so the corners must be passed in perimeter order.
            void Quad(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
            {
                Vector2 s0 = ArtToScreenPoint(ProjectArt(p0, 0f));
                Vector2 s1 = ArtToScreenPoint(ProjectArt(p1, 0f));
                Vector2 s2 = ArtToScreenPoint(ProjectArt(p2, 0f));
                Vector2 s3 = ArtToScreenPoint(ProjectArt(p3, 0f));
                vertices.Add(new VertexPositionColor(new Vector3(s0, 0f), colour));
                vertices.Add(new VertexPositionColor(new Vector3(s1, 0f), colour));
                vertices.Add(new VertexPositionColor(new Vector3(s2, 0f), colour));
                vertices.Add(new VertexPositionColor(new Vector3(s0, 0f), colour));
                vertices.Add(new VertexPositionColor(new Vector3(s2, 0f), colour));
                vertices.Add(new VertexPositionColor(new Vector3(s3, 0f), colour));
            }

            // Junctions with no control and junctions off screen get no markings.
            foreach (Junction junction in _traffic.Junctions)
            {
                if (junction.Control == JunctionControl.None || !OnScreen(junction.Position))
                    continue;
                foreach (Approach approach in junction.Approaches)
                {
                    Vector2 along = approach.Direction;
                    // across is along turned a quarter turn, so stripes are laid out sideways to
                    // the approach; all offsets scale with the length of approach.Direction.
                    Vector2 across = new Vector2(-along.Y, along.X);
                    // The crosswalk is centred 2.7 units back from the junction centre, against
                    // the approach direction.
                    Vector2 stripes = junction.Position - along * 2.7f;
                    // Five stripes at k = -2..2, spaced 0.72 apart, each 1.1 long and 0.4 wide; k
                    // = 2 is centred 1.44 to the side, so its outer edge is at 1.64.
                    for (int k = -2; k <= 2; k++)
                    {
                        Vector2 stripe = stripes + across * (k * 0.72f);
                        Quad(stripe - along * 0.55f - across * 0.2f, stripe - along * 0.55f + across * 0.2f,
                             stripe + along * 0.55f + across * 0.2f, stripe + along * 0.55f - across * 0.2f);
                    }
                    // The stop line is 0.24 thick and runs from 0.1 to 1.9 on the +across side
                    // only, so it covers just one side of the approach.
                    Vector2 stopLine = junction.Position - along * TownTraffic.StopLine;
                    Quad(stopLine - along * 0.12f + across * 0.1f, stopLine - along * 0.12f + across * 1.9f,
                         stopLine + along * 0.12f + across * 1.9f, stopLine + along * 0.12f + across * 0.1f);
                }
            }
            // With no visible controlled junction, return before any device state is changed.
            if (vertices.Count == 0)
                return;

            Viewport viewport = GraphicsDevice.Viewport;
            _flat.World = Matrix.Identity;
            _flat.View = Matrix.Identity;
            // Top 0 and bottom Height make y grow downward, so the pixel coordinates from
            // ArtToScreenPoint are used as they are; every vertex sits at z 0, inside the 0..1
            // depth range.
            _flat.Projection = Matrix.CreateOrthographicOffCenter(0f, viewport.Width, viewport.Height, 0f, 0f, 1f);
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            // Culling is off, so the winding order of the quads does not matter.
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            VertexPositionColor[] verts = vertices.ToArray();
            foreach (var pass in _flat.CurrentTechnique.Passes)
            {
                pass.Apply();
                // Each Quad adds six vertices, so the count divided by 3 is always a whole number
                // of triangles.
                GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verts, 0, verts.Length / 3);
            }
        }

        private void DrawActor3D(ActorDraw actor, DayNightState state, Vector3 toLight)
        {
            // Only depth is cleared, so the colour already drawn stays while the actor gets a
            // fresh depth test of its own.
            GraphicsDevice.Clear(ClearOptions.DepthBuffer, Color.Black, 1f, 0);
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            // The actor is drawn with the matrix IsoProjection builds for its position.
            actor.Draw(IsoProjection(actor.Position));
        }

        // Box shadow in art space: a faint 1.07x halo at 0.4 and the core hull at 0.7.
        private void BuildBoxShadowArt(ShadowCache cache, RectangleF rect, float height, Vector3 toLight, int key)
        {
            // The cache is rebuilt from scratch, and the key is stored so a caller can compare it
            // with the current one and skip a rebuild.
            cache.Polys.Clear();
            cache.Key = key;
            var points = new List<Vector2>(16);
            // Each of the four corners adds its ground point and the tip of its shadow, giving
            // eight points whose hull covers both the base and the cast shadow.
            foreach ((float x, float y) in new[] { (rect.X0, rect.Y0), (rect.X1, rect.Y0), (rect.X1, rect.Y1), (rect.X0, rect.Y1) })
            {
                Vector2 tip = ShadowOnGround(new Vector3(x, y, height), toLight);
                points.Add(ProjectArt(new Vector2(x, y), 0f));
                points.Add(ProjectArt(tip, 0f));
            }
            Vector2 centre = points.Aggregate(Vector2.Zero, (acc, q) => acc + q) / points.Count;
            // Points stay in art space and only reach the screen in EmitShadow, so the stored
            // rings do not depend on ArtToScreenPoint; the weights 0.4 and 0.7 are multiplied by
            // alpha there.
            cache.Polys.Add((ConvexHull(points.Select(q => centre + (q - centre) * 1.07f).ToList()).ToArray(), 0.4f));
            cache.Polys.Add((ConvexHull(points).ToArray(), 0.7f));
        }

        private void BuildBlobShadowArt(ShadowCache cache, Vector2 position, float halfLength, float halfWidth, float height, Vector3 toLight, float tipScale, int key)
        {
            cache.Polys.Clear();
            cache.Key = key;
            Vector2 offset = ShadowOnGround(new Vector3(0f, 0f, height), toLight);
            // Shadow length is capped at 1.6 times height but never below 0.5: height 2 gives at
            // most 3.2, height 0.2 gives 0.5. The cap is never below 0.5, so Normalize never sees
            // a zero vector.
            float maxLength = MathF.Max(0.5f, height * 1.6f);
            if (offset.Length() > maxLength)
                offset = Vector2.Normalize(offset) * maxLength;
            var points = new List<Vector2>(32);
            // Fourteen points on the base ellipse and fourteen on the shrunk ellipse at the shadow
            // tip; their hull is a smooth stretched blob. The ellipse here stays axis-aligned with
            // no heading.
            for (int i = 0; i < 14; i++)
            {
                float angle = MathHelper.TwoPi * i / 14f;
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                points.Add(ProjectArt(position + new Vector2(cos * halfLength, sin * halfWidth), 0f));
                points.Add(ProjectArt(position + offset + new Vector2(cos * halfLength * tipScale, sin * halfWidth * tipScale), 0f));
            }
            cache.Polys.Add((ConvexHull(points).ToArray(), 1f));
        }

        private void EmitShadow(ShadowCache cache, float alpha)
        {
            foreach ((Vector2[] ring, float weight) in cache.Polys)
            {
                float opacity = alpha * weight;
                // Rings with fewer than three points and layers at 0.01 opacity or less are
                // skipped.
                if (ring.Length < 3 || opacity <= 0.01f)
                    continue;
                Color colour = Color.Black * opacity;
                // Fan triangulation from ring[0], which is valid because the rings are convex
                // hulls; a ring of n points gives n - 2 triangles, and each point is mapped to
                // screen once.
                Vector2 first = ArtToScreenPoint(ring[0]);
                Vector2 previous = ArtToScreenPoint(ring[1]);
                for (int i = 1; i < ring.Length - 1; i++)
                {
                    Vector2 next = ArtToScreenPoint(ring[i + 1]);
                    _shadowVertices.Add(new VertexPositionColor(new Vector3(first, 0f), colour));
                    _shadowVertices.Add(new VertexPositionColor(new Vector3(previous, 0f), colour));
                    _shadowVertices.Add(new VertexPositionColor(new Vector3(next, 0f), colour));
                    previous = next;
                }
            }
        }

        // Screen-space box shadow: a faint 1.07x halo at 0.4 and the core hull at 0.7.
        private void AddBoxShadow(RectangleF rect, float height, Vector3 toLight, float alpha)
        {
            // Same shape as BuildBoxShadowArt, but the points are mapped to screen first, so the
            // hull is taken in pixel space and nothing is cached.
            var points = new List<Vector2>(16);
            foreach ((float x, float y) in new[] { (rect.X0, rect.Y0), (rect.X1, rect.Y0), (rect.X1, rect.Y1), (rect.X0, rect.Y1) })
            {
                Vector2 tip = ShadowOnGround(new Vector3(x, y, height), toLight);
                points.Add(ArtToScreenPoint(ProjectArt(new Vector2(x, y), 0f)));
                points.Add(ArtToScreenPoint(ProjectArt(tip, 0f)));
            }
            Vector2 centre = points.Aggregate(Vector2.Zero, (acc, q) => acc + q) / points.Count;
            AddPolygon(ConvexHull(points.Select(q => centre + (q - centre) * 1.07f).ToList()), alpha * 0.4f);
            AddPolygon(ConvexHull(points), alpha * 0.7f);
        }

        private void AddBlobShadow(Vector2 position, float headingDegrees, float halfLength, float halfWidth, float height, Vector3 toLight, float alpha, float tipScale = 0.55f)
        {
            // Same shadow offset and length cap as BuildBlobShadowArt.
            Vector2 offset = ShadowOnGround(new Vector3(0f, 0f, height), toLight);
            float maxLength = MathF.Max(0.5f, height * 1.6f);
            if (offset.Length() > maxLength)
                offset = Vector2.Normalize(offset) * maxLength;
            // Heading in degrees turns the ellipse axes, so halfLength lies along the heading.
            float cos = MathF.Cos(MathHelper.ToRadians(headingDegrees));
            float sin = MathF.Sin(MathHelper.ToRadians(headingDegrees));
            var points = new List<Vector2>(32);
            for (int i = 0; i < 14; i++)
            {
                float angle = MathHelper.TwoPi * i / 14f;
                var unit = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // For each angle there are two points: the base ellipse at full size with no
                // shift, and the tip ellipse shrunk by tipScale (0.55 unless given) and moved by
                // the shadow offset.
                foreach ((Vector2 shift, float scale) in new[] { (Vector2.Zero, 1f), (offset, tipScale) })
                {
                    var local = new Vector2(unit.X * halfLength * scale, unit.Y * halfWidth * scale);
                    // The local point is rotated by the heading before the shift is added, so the
                    // offset itself is not rotated.
                    Vector2 art = position + shift + new Vector2(local.X * cos - local.Y * sin, local.X * sin + local.Y * cos);
                    points.Add(ArtToScreenPoint(ProjectArt(art, 0f)));
                }
            }
            AddPolygon(ConvexHull(points), alpha);
        }

        private void AddPolygon(IReadOnlyList<Vector2> ring, float alpha)
        {
            // Like EmitShadow, this skips a degenerate ring or an alpha too faint to see, then
            // fans triangles from ring[0].
            if (ring.Count < 3 || alpha <= 0.01f)
                return;
            Color colour = Color.Black * alpha;
            for (int i = 1; i < ring.Count - 1; i++)
            {
                _shadowVertices.Add(new VertexPositionColor(new Vector3(ring[0], 0f), colour));
                _shadowVertices.Add(new VertexPositionColor(new Vector3(ring[i], 0f), colour));
                _shadowVertices.Add(new VertexPositionColor(new Vector3(ring[i + 1], 0f), colour));
            }
        }

        private void FlushShadows()
        {
            // Fewer than three vertices cannot form a triangle, so nothing is drawn.
            if (_shadowVertices.Count < 3)
                return;
            Viewport viewport = GraphicsDevice.Viewport;
            _flat.World = Matrix.Identity;
            _flat.View = Matrix.Identity;
            // Same screen-space setup as DrawCrosswalks: y points down, there is no depth test,
            // and alpha blending lets overlapping shadows darken each other.
            _flat.Projection = Matrix.CreateOrthographicOffCenter(0f, viewport.Width, viewport.Height, 0f, 0f, 1f);
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Microsoft.Xna.Framework.Graphics.VertexPositionColor[] verts =
                _shadowVertices.ToArray();
            foreach (var pass in _flat.CurrentTechnique.Passes)
            {
                pass.Apply();
                GraphicsDevice.DrawUserPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList,
                    verts, 0, verts.Length / 3);
            }
        }

        // A convex hull with collinear points dropped.
        private static List<Vector2> ConvexHull(List<Vector2> points)
        {
            // Monotone-chain hull: Distinct drops exact duplicate points, and the sort runs by X
            // and then by Y.
            List<Vector2> sorted = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

            static float Cross(Vector2 o, Vector2 a, Vector2 b) =>
                (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

            // With zero, one or two distinct points, they are returned as they are.
            if (sorted.Count < 3)
                return sorted;

            var lower = new List<Vector2>();
            foreach (Vector2 p in sorted)
            {
                // Any turn that is not strictly left (cross <= 0) pops the last point, which is
                // what removes collinear points. Example: for (0,0),(0,1),(0.5,0),(1,0),(1,1), the
                // point (0,1) is popped, then (0.5,0) gives cross 0 and is popped too, so the
                // lower chain ends as (0,0),(1,0),(1,1).
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0f)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            var upper = new List<Vector2>();
            // The upper chain is built the same way over the points in reverse order.
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                Vector2 p = sorted[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0f)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }
            // The last point of each chain is the first point of the other, so it is removed
            // before the chains are joined, to avoid a repeat.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        private readonly WelneLia.Core.State.AutoSaveTimer _autoSave = new WelneLia.Core.State.AutoSaveTimer();
        private readonly WelneLia.Core.UI.ReminderPopup _reminder = new WelneLia.Core.UI.ReminderPopup();
        private readonly WelneLia.Core.UI.PromoCard _promo = new WelneLia.Core.UI.PromoCard();

        private string _dir = "";
        private Microsoft.Xna.Framework.Graphics.Texture2D[] _tiles = System.Array.Empty<Microsoft.Xna.Framework.Graphics.Texture2D>();
        private readonly System.Collections.Generic.List<AreaDef> _areas = new();
        private readonly System.Collections.Generic.List<Gate> _gates = new();
        private readonly System.Collections.Generic.Dictionary<string, (Rectangle Src, Vector2 Anchor)> _atlasLookup = new();
        private readonly System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> _allRoads = new();
        private bool[] _tileUsed = System.Array.Empty<bool>();
        private float _fade = 1f;
        private readonly System.Collections.Generic.List<CarSound> _carSounds = new();
        private string _driveLot = "";
        private string _toast = "";
        // World.
        private readonly System.Collections.Generic.List<Region> _regions = new();
        private readonly System.Collections.Generic.List<Structure> _structures = new();
        private readonly System.Collections.Generic.List<SpriteInstance> _sprites = new();
        private int[] _order = System.Array.Empty<int>();
        private byte[] _walk = System.Array.Empty<byte>();
        private readonly System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> _roads = new();
        private readonly System.Collections.Generic.List<SceneActor> _people = new();
        private readonly NeedsSystem _needs = new();
        private readonly HudInfoPopup _hudInfo = new();
        private readonly ProgressBar _hungerBar = new() { FillColor = new Color(220, 150, 40) };
        private readonly ProgressBar _sleepBar = new() { FillColor = new Color(90, 120, 220) };
        private readonly ProgressBar _hygieneBar = new() { FillColor = new Color(90, 200, 140) };
        private readonly ProgressBar _moodBar = new();
        private readonly System.Collections.Generic.List<System.Collections.Generic.List<Vector2>> _waterShapes = new();
        private float _worldW = 1000f, _worldH = 1000f;
        private readonly System.Collections.Generic.List<Vector2> _parkSpots = new();
        private readonly System.Collections.Generic.List<(Vector2 Centre, float Inner, int Count)> _gatherSpots = new();
        private readonly System.Collections.Generic.List<Gatherer> _gatherers = new();
        private readonly System.Collections.Generic.Dictionary<string, StaticMesh> _vehicleMeshes = new();
        private float _zoom = 1.1f;
        private bool _follow = true;
        private double _debugHour = -1;
        /// <summary>
        /// Shared triangle list for shadows: EmitShadow, AddBoxShadow, AddBlobShadow and AddPolygon
        /// append to it, and FlushShadows draws it.
        /// </summary>
        private readonly System.Collections.Generic.List<Microsoft.Xna.Framework.Graphics.VertexPositionColor> _shadowVertices = new();
        private readonly System.Collections.Generic.HashSet<Texture2D> _contentOwned = new();
        private int _batchPage = -1;
        private readonly System.Collections.Generic.List<RectangleF> _outerMasks = new();
        private readonly System.Collections.Generic.List<Vector2[]> _forestSolid = new();
        private readonly System.Collections.Generic.List<(Vector2 P0, Vector2 P1, Vector2 P2, Vector2 P3)> _forestBands = new();
        private readonly System.Collections.Generic.List<(Vector2 A, Vector2 Dir, Vector2 Perp)> _exitRoads = new();
        private readonly System.Collections.Generic.List<SpriteInstance> _tipWalls = new();
        private readonly System.Collections.Generic.List<SpriteInstance> _indoorWalls = new();
        /// <summary>
        /// Holds art-space shadow rings so they can be built once and emitted many times.
        /// </summary>
        private sealed class ShadowCache {
            /// <summary>
            /// int.MinValue until the first build; each builder overwrites it with the key it was
            /// given.
            /// </summary>
            public int Key = int.MinValue;
            /// <summary>
            /// Each ring has a weight that EmitShadow multiplies by the draw alpha: 0.4 and 0.7 for
            /// box layers, 1 for a blob.
            /// </summary>
            public readonly System.Collections.Generic.List<(Vector2[] Ring, float Weight)> Polys = new();
        }
        /// <summary>
        /// A building piece with its own shadow cache, plus a Rect and Height of the kind the
        /// box-shadow builders take.
        /// </summary>
        private sealed class Structure {
            public ShadowCache Shadow;
            public int Region, Page;
            public Microsoft.Xna.Framework.Rectangle Source;
            public Microsoft.Xna.Framework.Vector2 ArtTopLeft;
            public RectangleF Rect; public float Height;
            public RectangleF ArtBox;
            public bool HasBox;
        }
        /// <summary>
        /// A placed sprite; like Structure, it carries its own shadow cache with a Rect and Height.
        /// </summary>
        private sealed class SpriteInstance {
            public ShadowCache Shadow;
            public Rectangle Source;
            public Vector2 Anchor;
            public Vector2 World;
            public float Size;
            public RectangleF Rect; public float Height;
            public RectangleF ArtBox;
            public bool HasBox;
            public bool IsTree;
            public bool Hidden;
            public int Region;
        }
        private readonly partial record struct RectangleF(float X0, float Y0, float X1, float Y1);
    }
}
