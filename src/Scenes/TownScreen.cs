/*
 * Builds and runs a free-roaming town scene. LoadContent caches meshes and calls BuildWorld, which
 * places buildings, trees, lamps and vehicles and fills a set of blocked grid cells; that set
 * becomes the walk obstacle map. Each Update advances the clock and autosave, handles the home
 * button and the camera, moves the player, and turns a fresh left click into a walk. Clicking a
 * lot with a destination walks the player to its door and navigates there once walking stops; any
 * other click walks toward the point, clamped to the map. Draw rebuilds day-night lighting from
 * the game clock, then draws the ground, forest, props, lots, player, lamp glows and HUD in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// The town: a free-roaming street map of lots, trees, street lamps and parked vehicles,
    /// lit by the day-night cycle. Clicking a lot with an interior walks the player to its door
    /// and enters it.
    /// </summary>
    public class TownScreen : GameScreen
    {
        /// <summary>
        /// Index 2 (DefaultZoomIndex) selects 1.2 as the starting zoom from this table.
        /// </summary>
        static readonly float[] ZoomLevels = { 0.5f, 0.75f, 1.2f, 1.8f, 2.8f };
        const int DefaultZoomIndex = 2;
        const float CameraFollowSpeed = 4f;
        /// <summary>
        /// Assigned to the player's SpeedPixelsPerSecond in LoadContent.
        /// </summary>
        const float WalkSpeed = 5f;

        SpriteFont _font;
        Effect _litEffect;
        BasicEffect _groundEffect;
        Texture2D _white;
        VertexPositionColor[] _ground;
        IsoCameraController _camera;
        readonly AutoSaveTimer _autoSave = new AutoSaveTimer();
        SceneActor _player;
        readonly Dictionary<string, StaticMesh> _meshes = new Dictionary<string, StaticMesh>();
        readonly List<PlacedLot> _lots = new List<PlacedLot>();
        readonly List<Prop> _props = new List<Prop>();   // trees, lamps, vehicles
        readonly List<Prop> _forest = new List<Prop>();  // the backdrop outside the map
        readonly List<GlowLight> _lampLights = new List<GlowLight>();
        FootprintObstacleMap _obstacleMap;
        /// <summary>
        /// Integer grid cells the player cannot walk through. BuildWorld fills it from lot
        /// footprints, the pond and blocking trees. The obstacle map tests cells through this set's
        /// Contains, so it always reads the set's current contents.
        /// </summary>
        readonly HashSet<Point> _blocked = new HashSet<Point>();
        UI.Button _homeButton;

        /// <summary>
        /// Starts at noon so the field holds a value before the first Draw; Draw replaces it every
        /// frame.
        /// </summary>
        DayNightState _dayNight = DayNightCycle.Evaluate(12.0);

        PlacedLot _hovered;
        /// <summary>
        /// Name of the screen to open once the current walk ends. A click on an enterable lot sets
        /// it, and a plain click clears it. The free-mode pan callback also clears it and stops the
        /// player.
        /// </summary>
        string _enterDestination;

        MouseState _previousMouse;
        /// <summary>
        /// Copied from TownMap.Bounds and passed as the search area to every WalkTo call.
        /// </summary>
        Rectangle _searchBounds;

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");
            var partLitEffect = Content.Load<Effect>("Effects/PartRecolorLit");
            // The player is built from the saved appearance and placed at the map's start point.
            _player = new SceneActor(Content, partLitEffect, GameState.Instance.Save.Appearance);
            _player.SetPosition(TownMap.PlayerStart);
            _player.Movement.SpeedPixelsPerSecond = WalkSpeed;
            _litEffect = Content.Load<Effect>("Effects/DoubleSidedLit");
            // Alpha is set once to fully opaque; no other code here changes it.
            _litEffect.Parameters["Alpha"].SetValue(1f);
            _groundEffect = new BasicEffect(GraphicsDevice) { VertexColorEnabled = true, LightingEnabled = false };
            _ground = TownGround.Build();
            // A 1x1 white texture, passed to every mesh draw.
            _white = new Texture2D(GraphicsDevice, 1, 1);
            _white.SetData(new[] { Color.White });
            _camera = new IsoCameraController(GraphicsDevice, ZoomLevels, DefaultZoomIndex)
            {
                Center = TownMap.PlayerStart,
                CameraDistance = 140f,
                BaseOrthoHeight = 36f
            };
            _searchBounds = TownMap.Bounds;
            // Fills _lots, _props, _forest, _lampLights and _blocked, which Update and Draw read.
            BuildWorld();
            // The blocked footprint cells are the walk obstacles.
            _obstacleMap = new FootprintObstacleMap(_blocked.Contains);
            // The rectangle is only a starting size; Update re-anchors the button to the right
            // edge every frame.
            _homeButton = new UI.Button(new Rectangle(0, 0, 150, 40), "Go Home", ButtonStyle.Secondary);
        }

        /// <summary>
        /// Loads a mesh once and caches it by key; its textures come from the "Textures" folder
        /// beside it.
        /// </summary>
        StaticMesh Mesh(string key)
        {
            if (_meshes.TryGetValue(key, out var mesh))
            {
                return mesh;
            }

            // Each key has the form "folder/name", and the folder is the text before the first
            // slash. For example, "nature/Pine_1" loads "Meshes/nature/Pine_1" with textures from
            // "Meshes/nature/Textures". Every key used in this class contains a slash.
            var slash = key.IndexOf('/');
            var folder = key.Substring(0, slash);
            mesh = StaticMesh.Load(GraphicsDevice, Content,
                                   "Meshes/" + key, "Meshes/" + folder + "/Textures");
            _meshes[key] = mesh;
            return mesh;
        }

        /// <summary>Plants a mesh on the ground at POSITION, yawed and scaled uniformly so it
        /// stands TARGETHEIGHT tall.</summary>
        static Matrix PropWorld(StaticMesh mesh, Vector2 position, float yawDegrees, float targetHeight)
        {
            // Uniform scale that brings the mesh's height to targetHeight; the 0.001 floor avoids
            // dividing by a zero height. Example: a mesh 2 units tall with target 6.5 gets scale
            // 3.25.
            var scale = targetHeight / MathF.Max(mesh.Size.Y, 0.001f);
            var centre = (mesh.Bounds.Min + mesh.Bounds.Max) / 2f;
            // Order matters. The mesh is first moved so its base centre sits at the origin, then
            // scaled, then yawed about that base, and finally moved to the ground spot. The 2D
            // position's Y becomes world Z.
            return Matrix.CreateTranslation(-centre.X, -mesh.Bounds.Min.Y, -centre.Z)
                 * Matrix.CreateScale(scale)
                 * Matrix.CreateRotationY(MathHelper.ToRadians(yawDegrees))
                 * Matrix.CreateTranslation(position.X, 0f, position.Y);
        }

        /// <summary>A deterministic hash of a position - no save state, stable per spot.</summary>
        static uint Hash(float x, float z)
        {
            // Each coordinate is scaled by 131 and offset before the integer cast, then multiplied
            // by a different large odd constant, so nearby spots give unrelated values. The result
            // depends only on the position, so the same layout is rebuilt every time.
            uint h = ((uint)((x * 131f) + 10000f) * 2654435761u) ^ ((uint)((z * 131f) + 10000f) * 2246822519u);
            // Xor-shift and multiply steps mix high bits into low bits, because callers take small
            // moduli of the result.
            h = (h ^ (h >> 15)) * 2246822519u;
            return h ^ (h >> 13);
        }

        /// <summary>
        /// Runs once from LoadContent. It places every building, blocked cell, tree, lamp and
        /// vehicle from TownMap data.
        /// </summary>
        void BuildWorld()
        {
            foreach (var lot in TownMap.Lots)
            {
                var mesh = Mesh(lot.Mesh);
                // The smallest of the three ratios wins, so the building fits the lot's width,
                // depth and height limits together. Example: a mesh sized 10 (X) by 6 (Y) by 8
                // (Z), with TargetWidth 12, MaxDepth 9 and MaxHeight 10, gives 1.2, 1.125 and
                // 1.667, so scale 1.125.
                var scale = MathF.Min(
                    lot.TargetWidth / MathF.Max(mesh.Size.X, 0.001f),
                    MathF.Min(lot.MaxDepth / MathF.Max(mesh.Size.Z, 0.001f),
                              lot.MaxHeight / MathF.Max(mesh.Size.Y, 0.001f)));
                var width = mesh.Size.X * scale;
                var depth = mesh.Size.Z * scale;

                // The building's front edge sits on the lot's Front point.
                var front = TownMap.FrontDirection(lot.Facing);
                // Steps back from the Front point by half the planted depth against the facing
                // direction. Example: depth 8 with front direction (0,1) puts the centre at Front
                // minus (0,4).
                var plant = front * (depth / 2f);
                var centre = lot.Front - plant;
                var meshCentre = (mesh.Bounds.Min + mesh.Bounds.Max) / 2f;
                var world = Matrix.CreateTranslation(-meshCentre.X, -mesh.Bounds.Min.Y, -meshCentre.Z)
                          * Matrix.CreateScale(scale)
                          * Matrix.CreateRotationY(MathHelper.ToRadians(TownMap.YawDegrees(lot.Facing)))
                          * Matrix.CreateTranslation(centre.X, 0f, centre.Y);

                // Footprint for collision and hover, by planted extent; the door point stands
                // 1.5 in front of the lot's front.
                var alongX = lot.Facing == Facing.South || lot.Facing == Facing.North;
                // A lot facing north or south keeps its width along X; east or west facings are
                // turned 90 degrees, so width and depth swap axes.
                var halfWidth = (alongX ? width : depth) / 2f;
                var halfDepth = (alongX ? depth : width) / 2f;
                // The corners are rounded to whole cells, and the +1 below makes both rounded ends
                // inclusive. Example: centre X 10 with half width 3.4 rounds to 7 and 13, giving 7
                // columns, 7 to 13, which the loop below blocks.
                var footprintMin = new Point((int)MathF.Round(centre.X - halfWidth),
                                             (int)MathF.Round(centre.Y - halfDepth));
                var footprintMax = new Point((int)MathF.Round(centre.X + halfWidth),
                                             (int)MathF.Round(centre.Y + halfDepth));
                var footprint = new Rectangle(footprintMin.X, footprintMin.Y,
                                              footprintMax.X - footprintMin.X + 1,
                                              footprintMax.Y - footprintMin.Y + 1);
                for (var x = footprint.Left; x < footprint.Right; x++)
                {
                    for (var z = footprint.Top; z < footprint.Bottom; z++)
                    {
                        _blocked.Add(new Point(x, z));
                    }
                }

                // Records the planted height, used for the hover label, and the door point 1.5
                // units in front of the lot's Front.
                _lots.Add(new PlacedLot(lot, mesh, world, footprint, centre,
                    mesh.Size.Y * scale, lot.Front + front * 1.5f));
            }

            // The pond: blocked ground.
            var (pondX, pondZ, pondMaxX, pondMaxZ) = TownMap.Pond;
            // Floor and Ceiling make the range inclusive, so every cell the pond rectangle
            // touches, even partly, is blocked.
            for (var x = (int)MathF.Floor(pondX); x <= (int)MathF.Ceiling(pondMaxX); x++)
            {
                for (var z = (int)MathF.Floor(pondZ); z <= (int)MathF.Ceiling(pondMaxZ); z++)
                {
                    _blocked.Add(new Point(x, z));
                }
            }

            // Trees, picked, turned and sized by a hash of their position.
            var treeNames = new[] { "nature/CommonTree_1", "nature/CommonTree_2", "nature/CommonTree_3",
                                    "nature/Pine_1", "nature/Pine_2", "nature/CommonTree_4" };
            // The lot's footprint is widened by the margin on all sides, using strict comparisons.
            // Right and Bottom are one past the last blocked cell.
            bool NearBuilding(Vector2 t, float margin)
                => _lots.Any(l => t.X > l.Footprint.Left - margin && t.X < l.Footprint.Right + margin
                                && t.Y > l.Footprint.Top - margin && t.Y < l.Footprint.Bottom + margin);

            void AddTree(Vector2 position, float height, bool blocks)
            {
                var h = Hash(position.X, position.Y);
                // The hash picks one of the six meshes and the yaw (h mod 360 degrees). Bits from
                // 8 up set a height factor from 0.85 to 1.14. Example: height 6.5 becomes between
                // about 5.5 and 7.4.
                var mesh = Mesh(treeNames[h % (uint)treeNames.Length]);
                var tree = new Prop(mesh, PropWorld(mesh, position, h % 360u,
                                    height * (0.85f + ((h >> 8) % 30u) / 100f)), position);
                _props.Add(tree);
                if (blocks)
                {
                    // Only the single cell under the trunk is blocked, not the whole canopy.
                    _blocked.Add(IsoGrid.WorldToCell(position));
                }
            }

            // Trees along the edges of each block, clear of buildings; the centre block stays open.
            for (var bx = 0; bx < 3; bx++)
            {
                for (var bz = 0; bz < 3; bz++)
                {
                    var (x0, z0, x1, z1) = TownMap.Block(bx, bz);
                    // Along each block's X extent, trees start 3 in from x0, every 9 units,
                    // stopping 2 short of x1. Each one sits on both rows 0.8 inside the block's
                    // near and far Z edges. The loop after this one does the same along Z on the
                    // two X edges.
                    for (var x = x0 + 3f; x <= x1 - 2f; x += 9f)
                    {
                        foreach (var z in new[] { z0 + 0.8f, z1 - 0.8f })
                        {
                            var t = new Vector2(x, z);
                            // The centre block (1,1) gets no edge trees, and no tree comes within
                            // 2.5 of a building footprint.
                            if (NearBuilding(t, 2.5f) || (bx == 1 && bz == 1))
                            {
                                continue;
                            }

                            AddTree(t, 6.5f, true);
                        }
                    }

                    for (var z = z0 + 3f; z <= z1 - 2f; z += 9f)
                    {
                        foreach (var x in new[] { x0 + 0.8f, x1 - 0.8f })
                        {
                            var t = new Vector2(x, z);
                            if (NearBuilding(t, 2.5f) || (bx == 1 && bz == 1))
                            {
                                continue;
                            }

                            AddTree(t, 6.5f, true);
                        }
                    }
                }
            }

            // A loose scatter near the centre, clear of the two axes, the pond and the buildings.
            for (var x = -10f; x <= 10f; x += 4.3f)
            {
                for (var z = -8f; z <= 8f; z += 4.1f)
                {
                    // The hash nudges each grid spot by 0 to 1.2 in steps of 0.2 on each axis, so
                    // the scatter is not a regular grid.
                    var jitter = Hash(x, z);
                    var at = new Vector2(x + (jitter % 7u) * 0.2f, z + ((jitter >> 4) % 7u) * 0.2f);
                    // Spots within 2 units of either axis are skipped, keeping the two central
                    // lanes clear.
                    if (Math.Abs(at.X) < 2f || Math.Abs(at.Y) < 2f)
                    {
                        continue;
                    }

                    var pond = TownMap.Pond;
                    // The pond rectangle widened by 1.5 on every side also stays tree-free.
                    if (at.X > pond.Item1 - 1.5f && at.X < pond.Item3 + 1.5f
                     && at.Y > pond.Item2 - 1.5f && at.Y < pond.Item4 + 1.5f)
                    {
                        continue;
                    }

                    if (NearBuilding(at, 3f))
                    {
                        continue;
                    }

                    // About a third of the remaining spots (hash divisible by 3) are left as open
                    // ground.
                    if (jitter % 3u == 0u)
                    {
                        continue; // open ground
                    }

                    AddTree(at, 7f, true);
                }
            }

            // The forest backdrop outside the map: drawn only, never blocking.
            for (var fx = -88f; fx <= 88f; fx += 8f)
            {
                for (var fz = -78f; fz <= 78f; fz += 8f)
                {
                    // Only the ring outside the rectangle with |x| under 66 and |z| under 56 gets
                    // trees; the 8-unit grid is offset by up to 4.9 per axis from the hash.
                    if (Math.Abs(fx) < 66f && Math.Abs(fz) < 56f)
                    {
                        continue;
                    }

                    var h = Hash(fx, fz);
                    var at = new Vector2(fx + (h % 50u) / 10f, fz + ((h >> 6) % 50u) / 10f);
                    var mesh = Mesh(treeNames[h % (uint)treeNames.Length]);
                    // Heights run from 7 to 10.9. Forest trees go in _forest and never into
                    // _blocked.
                    _forest.Add(new Prop(mesh, PropWorld(mesh, at, h % 360u, 7f + ((h >> 10) % 40u) / 10f), at));
                }
            }

            // Street lamps, each with a glow light for the night.
            var lampMesh = Mesh("roads/lamp_1");
            foreach (var (at, facing) in TownMap.StreetLamps())
            {
                // Each lamp is planted 5.2 tall and yawed to its facing.
                _props.Add(new Prop(lampMesh, PropWorld(lampMesh, at, TownMap.YawDegrees(facing), 5.2f), at));
                // The glow sits 5 units up and 0.9 units out along the lamp's facing direction.
                _lampLights.Add(new GlowLight(
                    new Vector3(at.X, 5.0f, at.Y)
                        + new Vector3(TownMap.FrontDirection(facing).X * 0.9f, 0f, TownMap.FrontDirection(facing).Y * 0.9f),
                    new Color(255, 205, 130) * 0.6f, 4.0f));
            }

            // Parked vehicles, each scaled to the same larger horizontal extent.
            (string mesh, float x, float z, float yaw)[] park =
            {
                ("vehicles/Classic Car_9", -14.8f, -30f, 0f),
                ("vehicles/Hatchback Car_15", -19.2f, 6f, 180f),
                ("vehicles/N Van_10", 14.8f, 28f, 0f),
                ("vehicles/Pick Up_11", 19.2f, -6f, 180f),
                ("vehicles/N_Muscle Car_10", -48.8f, 24f, 0f),
                ("vehicles/Sport Car_39", 53.2f, -28f, 180f),
                ("vehicles/Police Car N_4", 5f, -12.2f, 90f),
                ("vehicles/Classic Car_9", -30f, 17.8f, 270f),
            };
            // Each vehicle is scaled so its larger horizontal side is 4.4. Example: a mesh 2 units
            // long gets scale 2.2. Vehicles and the bus add no cells to _blocked.
            foreach (var (vehicle, x, z, yaw) in park)
            {
                var mesh = Mesh(vehicle);
                var diameter = MathF.Max(mesh.Size.X, mesh.Size.Z);
                var scale = 4.4f / diameter;
                var centre = (mesh.Bounds.Min + mesh.Bounds.Max) / 2f;
                var world = Matrix.CreateTranslation(-centre.X, -mesh.Bounds.Min.Y, -centre.Z)
                          * Matrix.CreateScale(scale)
                          * Matrix.CreateRotationY(MathHelper.ToRadians(yaw))
                          * Matrix.CreateTranslation(x, 0f, z);
                _props.Add(new Prop(mesh, world, new Vector2(x, z)));
            }

            // The schoolbus, yawed 90 degrees.
            var bus = Mesh("schoolbus/schoolbus");
            var busCentre = (bus.Bounds.Min + bus.Bounds.Max) / 2f;
            var busWidth = MathF.Max(bus.Size.X, bus.Size.Z);
            // The bus's larger horizontal side is scaled to 9 units.
            var busScale = 9f / busWidth;
            var busWorld = Matrix.CreateTranslation(-busCentre.X, -bus.Bounds.Min.Y, -busCentre.Z)
                         * Matrix.CreateScale(busScale)
                         * Matrix.CreateRotationY(MathHelper.ToRadians(90f))
                         * Matrix.CreateTranslation(14.5f, 0f, 20f);
            _props.Add(new Prop(bus, busWorld, new Vector2(14.5f, 20f)));
        }

        public override void Update(GameTime gameTime)
        {
            Audio.AudioService.SetLocationFromClock("town");

            var seconds = gameTime.ElapsedGameTime.TotalSeconds;
            _autoSave.Update(gameTime);
            // The clock advances with real elapsed time here. The player's update gets its own
            // copy of the elapsed time, multiplied by TimeControl.Scale. Example: with scale 2, a
            // 16 ms frame becomes 32 ms for the player.
            GameState.Instance.Clock.Update(gameTime, advanceTime: true);
            var timedGameTime = new GameTime(gameTime.TotalGameTime, TimeSpan.FromTicks((long)(gameTime.ElapsedGameTime.Ticks * TimeControl.Scale)));

            // Re-anchored every frame, so the button keeps its place if the viewport size changes.
            _homeButton.Bounds = Layout.AnchorRight(150, 40, 12);
            if (_homeButton.UpdateAndCheckClicked())
            {
                Screens.NavigateTo("PlayerHome");
                // Returns at once, so nothing else runs on the frame the scene is left.
                return;
            }

            _camera.UpdateZoomLerp(seconds);
            _camera.UpdateMouseRotation();
            _camera.UpdateKeyboardPan(seconds, TownMap.Bounds, 12f, 24f);
            _camera.UpdateScrollZoom(IsPointerOverUi);
            _camera.UpdateTouchControls(TownMap.Bounds, IsPointerOverUi);
            // The callback stops the player and drops any pending door entry when a free-mode pan
            // starts.
            _camera.UpdateFreeModePan(seconds, TownMap.Bounds, IsPointerOverUi, () =>
            { _player.Stop(); _enterDestination = null; });
            // A detached camera stays where the user left it; a click re-attaches it in
            // UpdateWorldClicks.
            if (!_camera.IsDetached)
            {
                _camera.Follow(seconds, _player.Position, CameraFollowSpeed);
            }

            // Must run after all camera changes, so that ScreenToWorld in UpdateWorldClicks and
            // the draw matrices use this frame's view.
            _camera.RefreshViewProjection();
            _player.Update(timedGameTime);

            // The pending destination is cleared before navigating, so the navigation fires only
            // once.
            if (_enterDestination != null && !_player.IsMoving)
            {
                var next = _enterDestination;
                _enterDestination = null;
                Screens.NavigateTo(next);
                return;
            }

            UpdateWorldClicks();
        }

        /// <summary>
        /// Only the home button counts as UI for blocking camera input, hover and clicks.
        /// </summary>
        bool IsPointerOverUi(Point screenPoint) => _homeButton.Bounds.Contains(screenPoint);

        /// <summary>
        /// Returns the first lot whose footprint contains the cell, or null when no lot does.
        /// </summary>
        PlacedLot LotAt(Point cell) => _lots.FirstOrDefault(l => l.Footprint.Contains(cell));

        void UpdateWorldClicks()
        {
            var mouse = PointerInput.GetState();
            // A click is a press this frame after a release last frame. _previousMouse is updated
            // before any early return, so the next frame compares against the right state.
            var clicked = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
            _previousMouse = mouse;

            var world = _camera.ScreenToWorld(mouse.Position);
            // Hover is refreshed every frame, even without a click, because Draw uses it for the
            // tint and the label.
            _hovered = IsPointerOverUi(mouse.Position) ? null : LotAt(IsoGrid.WorldToCell(world));

            // A press that ended a camera drag, or one over the button, walks nowhere.
            if (!clicked || _camera.DraggedThisPress || IsPointerOverUi(mouse.Position))
            {
                return;
            }

            _camera.IsDetached = false;

            // A lot with an interior: walk to its door and enter; otherwise walk toward the
            // clicked point, clamped to the map.
            if (_hovered is { Lot.Destination: { } destination })
            {
                _enterDestination = destination;
                _player.WalkTo(_hovered.Door, _obstacleMap, _searchBounds);
                return;
            }

            _enterDestination = null;
            var open = TownMap.Bounds;
            // The target is clamped inside TownMap.Bounds; the obstacle map and search bounds then
            // shape the path.
            var toward = new Vector2(MathHelper.Clamp(world.X, open.Left, open.Right),
                                     MathHelper.Clamp(world.Y, open.Top, open.Bottom));
            _player.WalkTo(toward, _obstacleMap, _searchBounds);
        }

        bool Visible(Vector2 position, float margin)
        {
            // Treats the view as a circle. Its radius is the visible ortho height (BaseOrthoHeight
            // divided by zoom) times 1.35, plus a per-object margin. Example: 36 / 1.2 × 1.35 + 8
            // = 48.5.
            var half = _camera.BaseOrthoHeight / _camera.Zoom * 1.35f + margin;
            return Vector2.DistanceSquared(position, _camera.Center) < half * half;
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            // Lighting is recomputed from the game clock every frame, and the same values feed the
            // lit effect, the ground tint and the player's renderer.
            _dayNight = DayNightCycle.Evaluate(DayNightCycle.HourOfDay(GameState.Instance.Clock.GameTimeSeconds));
            _litEffect.Parameters["LightDirection"].SetValue(_dayNight.LightDirection);
            _litEffect.Parameters["AmbientColor"].SetValue(_dayNight.Ambient);
            _litEffect.Parameters["DiffuseLightColor"].SetValue(_dayNight.LightColor);
            _litEffect.Parameters["View"].SetValue(_camera.View);
            _litEffect.Parameters["Projection"].SetValue(_camera.Projection);

            GraphicsDevice.Clear(_dayNight.Sky);
            // The 3D pass draws opaque with depth testing, no culling and wrapping texture
            // sampling.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            _groundEffect.World = Matrix.Identity;
            _groundEffect.View = _camera.View;
            _groundEffect.Projection = _camera.Projection;
            _groundEffect.DiffuseColor = DayNightCycle.SurfaceTint(_dayNight);
            foreach (var pass in _groundEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // The ground is a plain triangle list, so the triangle count is the vertex count
                // divided by 3.
                GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, _ground, 0, _ground.Length / 3);
            }

            foreach (var prop in _forest)   // the world outside the map
            {
                if (Visible(prop.Position, 8f))
                {
                    prop.Mesh.Draw(GraphicsDevice, _litEffect, prop.World, _white);
                }
            }

            foreach (var prop in _props)
            {
                if (Visible(prop.Position, 8f))
                {
                    prop.Mesh.Draw(GraphicsDevice, _litEffect, prop.World, _white);
                }
            }

            foreach (var lot in _lots)
            {
                if (!Visible(lot.Centre, 20f))
                {
                    continue;
                }

                // Only an enterable hovered lot is brightened; a hovered lot without a destination
                // still gets its label.
                var tint = (lot == _hovered && lot.Lot.Destination != null)
                         ? new Vector3(1.18f, 1.18f, 1.05f) : Vector3.One;
                lot.Mesh.Draw(GraphicsDevice, _litEffect, lot.World, _white, tint);
            }

            // The player's yaw is turned into a world rotation as 90 minus yaw degrees, then moved
            // to the player's 3D position.
            var facing = Matrix.CreateRotationY(MathHelper.ToRadians(90f - _player.FacingYawDegrees));
            _player.Renderer.AmbientColor = _dayNight.Ambient;
            _player.Renderer.LightDirection = _dayNight.LightDirection;
            _player.Renderer.DiffuseLightColor = _dayNight.LightColor;
            _player.Renderer.Draw(facing * Matrix.CreateTranslation(IsoGrid.ToWorld3D(_player.Position)), _camera.View, _camera.Projection);

            // Night glow over the lamp lights.
            var pixelsPerWorldUnit = GraphicsDevice.Viewport.Height
                / (_camera.BaseOrthoHeight / Math.Max(_camera.Zoom, 0.01f));
            // Only lamps within view (margin 10) are passed. The glow strength comes from the
            // day-night Night value.
            NightGlows.Draw(spriteBatch,
                _lampLights.Where(l => Visible(new Vector2(l.Position.X, l.Position.Z), 10f)),
                _camera.WorldToScreen3D, pixelsPerWorldUnit, _dayNight.Night);

            // The HUD and label are drawn in one sprite batch after all 3D drawing, so they sit on
            // top.
            spriteBatch.Begin();
            DrawHud(spriteBatch);
            DrawHoverLabel(spriteBatch);
            spriteBatch.End();
        }

        void DrawHoverLabel(SpriteBatch spriteBatch)
        {
            if (_hovered is null)
            {
                return;
            }

            var anchor = _camera.WorldToScreen3D(new Vector3(_hovered.Centre.X,
                _hovered.Height + 0.5f, _hovered.Centre.Y));
            var label = _hovered.Lot.DisplayName;
            var size = _font.MeasureString(label);
            // The box is centred on the anchor, with 12 pixels of padding each side, and sits 34
            // pixels above the projected point over the roof.
            var box = new Rectangle((int)(anchor.X - size.X / 2f) - 12,
                                     (int)anchor.Y - 34, (int)size.X + 24, 30);
            // Falls back to a flat fill when the sliced skin is not drawn.
            if (!UiSkin.DrawSliced(spriteBatch, "btn_small", box, Theme.SurfaceRaised))
            {
                spriteBatch.Draw(Pixel.Get(GraphicsDevice), box, Theme.SurfaceRaised);
            }

            spriteBatch.DrawString(_font, label,
                new Vector2(box.X + 12, box.Y + ((box.Height - size.Y) / 2f)), Theme.Text);
        }

        void DrawHud(SpriteBatch spriteBatch)
        {
            var clock = GameState.Instance.Clock;
            // Hour and minute are zero-padded; for example 9:05 shows as "09:05" after the
            // weekday.
            var clockLabel = $"{clock.Weekday}  {clock.Hour:00}:{clock.Minute:00}";
            var clockSize = _font.MeasureString(clockLabel);
            var clockBox = new Rectangle(14, 12, (int)clockSize.X + 28, 34);
            if (!UiSkin.DrawSliced(spriteBatch, "btn_small", clockBox, Theme.SurfaceRaised))
            {
                spriteBatch.Draw(Pixel.Get(GraphicsDevice), clockBox, Theme.SurfaceRaised);
            }

            spriteBatch.DrawString(_font, clockLabel, new Vector2(clockBox.X + 14,
                clockBox.Y + ((clockBox.Height - clockSize.Y) / 2f)), Theme.Text);

            _homeButton.Draw(spriteBatch, _font);
        }

        /// <summary>
        /// A building as placed: the planted transform, its inclusive cell footprint, ground
        /// centre, planted height and door point.
        /// </summary>
        sealed record PlacedLot(TownLot Lot, StaticMesh Mesh, Matrix World, Rectangle Footprint,
                                Vector2 Centre, float Height, Vector2 Door);

        /// <summary>
        /// A drawn-only object, with the ground position used for visibility tests.
        /// </summary>
        sealed record Prop(StaticMesh Mesh, Matrix World, Vector2 Position);
    }
}
