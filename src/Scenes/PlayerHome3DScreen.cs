/*
 * Loads every converted model, lays them out on a grid, and renders them with a lit shader under
 * an orbiting orthographic camera, with a name label over each model. Each Update advances a
 * click-to-move actor, eases the camera center toward it, applies right-drag orbit and wheel zoom,
 * and then rebuilds the view and projection before picking the ground point, so clicks are
 * resolved with the current frame's matrices. `_previousMouse` is shared by the orbit, zoom and
 * click handlers for edge and delta detection, so it is stored only after all of them run. Draw
 * paints a ground quad, then the models, then 2D labels and the back button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core;
using WelneLia.Core.Input;
using WelneLia.Core.Movement;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes
{
    public class PlayerHome3DScreen : GameScreen
    {
        private SpriteFont _font;

        /// <summary>
        /// Keyed by converted model key; `_placed` and Draw reuse that same string to look up
        /// `_adjustByPath` and `_blanketTextureByPath`, so catalog ModelPath values only take
        /// effect when they equal a converted key.
        /// </summary>
        private readonly Dictionary<string, Model> _models = new();
        private readonly List<(string ModelPath, Vector2 Position)> _placed = new();
        private readonly Dictionary<string, (Vector3 Scale, float YOffset)> _adjustByPath = new();
        /// <summary>
        /// Keyed by texture path rather than material, so materials naming the same path share one
        /// texture.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _modelTextureOverrides = new();
        /// <summary>
        /// When a model has an entry here, it replaces the texture of every part of that model.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _blanketTextureByPath = new();

        private const int Columns = 12;
        /// <summary>
        /// Distance in world units between grid cells; DrawGround also uses it to size the ground
        /// quad.
        /// </summary>
        private const float ItemSpacing = 2.5f;

        private Vector2 _cameraCenter;
        private const float CameraFollowSpeed = 4f;

        private const float OrbitDistance = 30f;
        private const float MinPitchDegrees = 5f;
        private const float MaxPitchDegrees = 85f;
        private const float OrbitDegreesPerPixel = 0.25f;
        private const float MinOrthoHeight = 2f;
        private const float MaxOrthoHeight = 40f;
        private const float ZoomPerScrollClick = 1.2f;

        private float _orbitYawDegrees = 45f;
        private float _orbitPitchDegrees = 35.264f;
        /// <summary>
        /// Visible world height of the orthographic view; smaller values zoom in.
        /// </summary>
        private float _orthoHeight = 16f;

        private Matrix _view;
        private Matrix _projection;

        private BasicEffect _billboardEffect;
        private Effect _litEffect;

        private Button _backButton;
        private MouseState _previousMouse;

        private readonly ClickToMoveActor _cameraTarget = new();

        /// <summary>
        /// Sorts keys by the part after the first '/'; with no '/', IndexOf gives -1 and the whole
        /// key is used. The checks are case-sensitive and run in order, so "Set/DoorWindow" ranks
        /// 1, not 2.
        /// </summary>
        private static int GroupRank(string key)
        {
            var path = key[(key.IndexOf('/') + 1)..];
            if (path.Contains("Wall")) return 0;
            if (path.Contains("Door")) return 1;
            if (path.Contains("Window")) return 2;
            return 3;
        }

        public override void LoadContent()
        {
            _font = Content.Load<SpriteFont>("Fonts/DebugFont");

            foreach (var key in AllConvertedModels.Keys)
            {
                _models[key] = Content.Load<Model>("Models/" + key);
            }

            foreach (var entry in ModelCatalog.ByKey.Values)
            {
                // Entries without a model path have nothing to scale or texture and are skipped.
                if (entry.ModelPath == null)
                {
                    continue;
                }

                // If several entries share a ModelPath, the last one enumerated wins.
                _adjustByPath[entry.ModelPath] = (entry.EffectiveScale, entry.YOffset);

                if (entry.TexturePath != null)
                {
                    var blanket = Content.Load<Texture2D>("Models/" + entry.TexturePath);
                    _blanketTextureByPath[entry.ModelPath] = blanket;
                }
            }

            foreach (var texturePath in ModelCatalog.MaterialTexturePaths.Values)
            {
                // TryAdd keeps the first texture stored for a path that several materials list.
                _modelTextureOverrides.TryAdd(texturePath, Content.Load<Texture2D>("Models/" + texturePath));
            }

            // Walls, doors and windows come first, then everything else, each group in ordinal key
            // order.
            var orderedKeys = AllConvertedModels.Keys.OrderBy(GroupRank).ThenBy(k => k).ToList();

            for (var i = 0; i < orderedKeys.Count; i++)
            {
                // Fills rows left to right; for example, i = 13 gives col 1 and row 1, so the
                // position is (2.5, 2.5).
                var col = i % Columns;
                var row = i / Columns;
                var position = new Vector2(col * ItemSpacing, row * ItemSpacing);
                _placed.Add((orderedKeys[i], position));
            }

            // Used only by DrawGround, which colors the ground through vertex colors.
            _billboardEffect = new BasicEffect(GraphicsDevice)
            {
                TextureEnabled = false,
                VertexColorEnabled = true,
                World = Matrix.Identity,
                LightingEnabled = false,
            };

            _litEffect = Content.Load<Effect>("Effects/DoubleSidedLit");
            _litEffect.Parameters["LightDirection"].SetValue(new Vector3(0.5f, -0.7f, 0.5f));
            _litEffect.Parameters["AmbientColor"].SetValue(new Vector3(0.4f, 0.4f, 0.4f));
            _litEffect.Parameters["DiffuseLightColor"].SetValue(new Vector3(0.75f, 0.75f, 0.75f));

            // The actor's targets come from ScreenToWorld, so this speed is applied in world
            // units.
            _cameraTarget.SpeedPixelsPerSecond = 3f;
            var initialCameraPosition = new Vector2(15f, -3f);
            _cameraTarget.Position = initialCameraPosition;
            // The camera starts exactly on the target, so there is no easing on the first frame.
            _cameraCenter = initialCameraPosition;

            _backButton = new Button(new Rectangle(1080, 20, 180, 40), "Back to Login");
        }

        public override void Update(GameTime gameTime)
        {
            var dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _cameraTarget.Update(gameTime);
            // Exponential smoothing that does not depend on frame rate: at 60 fps, followT is
            // about 0.064, and after one second about e^-4 ≈ 1.8% of the gap is left.
            var followT = 1f - MathF.Exp(-CameraFollowSpeed * dt);
            _cameraCenter = Vector2.Lerp(_cameraCenter, _cameraTarget.Position, followT);

            var mouse = PointerInput.GetState();

            // Orbit and zoom must run before the matrices are rebuilt, and the matrices before
            // click picking, because ScreenToWorld reads `_view` and `_projection`.
            UpdateOrbitAndZoom(mouse);
            UpdateViewProjection();

            UpdateWorldClicks(mouse);

            _previousMouse = mouse;

            if (_backButton.UpdateAndCheckClicked())
            {
                Screens.NavigateTo("Login");
            }
        }

        private void UpdateOrbitAndZoom(MouseState mouse)
        {
            // Requires the button held on both frames, so the frame of the initial press does not
            // rotate the view.
            if (mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Pressed)
            {
                var dx = mouse.Position.X - _previousMouse.Position.X;
                var dy = mouse.Position.Y - _previousMouse.Position.Y;

                // Dragging 40 px right turns yaw by -10°. Pitch stays between 5° and 85°, so the
                // look direction never becomes parallel to Vector3.Up and the ground ray in
                // ScreenToWorld never runs flat.
                _orbitYawDegrees -= dx * OrbitDegreesPerPixel;
                _orbitPitchDegrees = MathHelper.Clamp(
                    _orbitPitchDegrees + dy * OrbitDegreesPerPixel,
                    MinPitchDegrees,
                    MaxPitchDegrees);
            }

            var scrollDelta = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;

            if (scrollDelta != 0)
            {
                // Treats 120 wheel units as one notch; one notch up lowers the height by 1.2 (zoom
                // in), clamped to 2..40.
                var clicks = scrollDelta / 120f;
                _orthoHeight = MathHelper.Clamp(
                    _orthoHeight - clicks * ZoomPerScrollClick,
                    MinOrthoHeight,
                    MaxOrthoHeight);
            }
        }

        private void UpdateWorldClicks(MouseState mouse)
        {
            // Acts only on a fresh left press; clicks at x ≥ 1070 are ignored so the back button
            // strip starting at x 1080 does not also move the camera.
            var leftJustPressed = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;

            if (!leftJustPressed || mouse.Position.X >= 1070)
            {
                return;
            }

            var worldPosition = ScreenToWorld(mouse.Position);
            _cameraTarget.MoveTo(worldPosition);
        }

        /// <summary>
        /// The flat Y coordinate becomes world Z on the ground plane y = 0.
        /// </summary>
        private static Vector3 ToWorld3D(Vector2 flat) => new(flat.X, 0f, flat.Y);

        private void UpdateViewProjection()
        {
            var viewport = GraphicsDevice.Viewport;

            var yawRadians = MathHelper.ToRadians(_orbitYawDegrees);
            var pitchRadians = MathHelper.ToRadians(_orbitPitchDegrees);

            // Unit vector from the target toward the eye, built from yaw around the vertical axis
            // and pitch above the ground.
            var direction = new Vector3(
                MathF.Cos(pitchRadians) * MathF.Cos(yawRadians),
                MathF.Sin(pitchRadians),
                MathF.Cos(pitchRadians) * MathF.Sin(yawRadians));

            // Aims one unit above the ground point rather than at the ground itself.
            var target = ToWorld3D(_cameraCenter) + new Vector3(0f, 1f, 0f);
            var eye = target + direction * OrbitDistance;

            _view = Matrix.CreateLookAt(eye, target, Vector3.Up);

            // Max guards against a zero-height viewport.
            var aspect = (float)viewport.Width / MathHelper.Max(viewport.Height, 1);
            var fieldTopWidth = _orthoHeight * aspect;

            // Width follows the aspect ratio; for example, a height of 16 on a 1280x720 viewport
            // gives a width of about 28.4. Near and far planes of 0.1..90 bracket the eye placed
            // 30 units out.
            _projection = Matrix.CreateOrthographic(fieldTopWidth, _orthoHeight, 0.1f, 90f);
        }

        private Vector2 ScreenToWorld(Point screenPoint)
        {
            var viewport = GraphicsDevice.Viewport;

            // Unprojecting the same pixel at depths 0 and 1 gives two points on the ray through
            // that pixel.
            var near3D = viewport.Unproject(
                new Vector3(screenPoint.X, screenPoint.Y, 0f),
                _projection, _view, Matrix.Identity);

            var far3D = viewport.Unproject(
                new Vector3(screenPoint.X, screenPoint.Y, 1f),
                _projection, _view, Matrix.Identity);

            var ray = far3D - near3D;
            // Solves near.Y + t·ray.Y = 0 to find where the ray meets the ground plane; the pitch
            // clamp keeps ray.Y from being zero.
            var intersectionT = -near3D.Y / ray.Y;
            var worldPoint3D = near3D + ray * intersectionT;

            return new Vector2(worldPoint3D.X, worldPoint3D.Z);
        }

        private Vector2 WorldToScreen3D(Vector3 world)
        {
            // Project returns pixel X and Y plus a depth; the depth is dropped.
            var projected = GraphicsDevice.Viewport.Project(world, _projection, _view, Matrix.Identity);
            return new Vector2(projected.X, projected.Y);
        }

        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            GraphicsDevice.Clear(new Color(60, 100, 70));

            // These states are set again on every frame because SpriteBatch changes them for the
            // 2D pass at the end of Draw.
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;

            DrawGround();

            foreach (var (modelPath, position) in _placed)
            {
                // Models with no catalog entry draw at unit scale with no vertical offset.
                var (adjScale, yOffsetLocal) = _adjustByPath.TryGetValue(modelPath, out var adj) ? adj : (Vector3.One, 0f);

                // With row-vector order, the offset is applied before scaling, so an offset of 0.5
                // at scale 2 raises the model by 1 unit.
                var world =
                    Matrix.CreateTranslation(0f, yOffsetLocal, 0f) *
                    Matrix.CreateScale(adjScale) *
                    Matrix.CreateTranslation(ToWorld3D(position));

                // Null when there is no blanket texture, so DrawModel picks a texture for each
                // part instead.
                var overrideToApply = _blanketTextureByPath.GetValueOrDefault(modelPath);

                DrawModel(_models[modelPath], world, overrideToApply);
            }

            spriteBatch.Begin();

            spriteBatch.DrawString(_font, "PlayerHome3D viewer - Click to pan. Right-drag to rotate. Scroll to zoom.",
                new Vector2(20, 16), Color.White);
            spriteBatch.DrawString(_font, $"{_placed.Count} models placed.",
                new Vector2(20, 40), Color.White);

            _backButton.Draw(spriteBatch, _font);

            foreach (var (modelPath, position) in _placed)
            {
                // Labels hang 1.3 units above each cell's ground point.
                var labelAnchor = ToWorld3D(position) + Vector3.Up * 1.3f;
                var screen = WorldToScreen3D(labelAnchor);

                // Culls only horizontally, with a 100 px margin; labels off the top or bottom are
                // still drawn.
                if (screen.X < -100 || screen.X > GraphicsDevice.Viewport.Width + 100)
                    continue;

                var name = modelPath[(modelPath.IndexOf('/') + 1)..];
                // Measured at the same 0.6 scale used to draw the label, so the centering matches.
                var size = _font.MeasureString(name) * 0.6f;
                spriteBatch.DrawString(_font, name,
                    new Vector2(screen.X - size.X / 2f, screen.Y),
                    Color.White, 0f, Vector2.Zero, 0.6f, SpriteEffects.None, 0f);
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Only untextured BasicEffect parts are matched. The diffuse color is compared with each
        /// palette color by squared distance, and the nearest one is kept. It returns that
        /// material's loaded texture plus the original diffuse color for tinting, or nulls when
        /// there is no match.
        /// </summary>
        private (Texture2D Texture, Vector3? DiffuseColor) ResolvePartMaterialTexture(BasicEffect basicEffect)
        {
            if (basicEffect == null || basicEffect.Texture != null)
            {
                return (null, null);
            }

            var observedColor = basicEffect.DiffuseColor;
            var bestDistance = float.MaxValue;
            string bestMaterialName = null;

            foreach (var (materialName, paletteColor) in ModelCatalog.MaterialColorPalette)
            {
                var distance = Vector3.DistanceSquared(observedColor, paletteColor);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestMaterialName = materialName;
                }
            }

            // The match must be within a squared distance of 1.2e-3, which is about 0.035 in RGB,
            // and the material must have a texture path.
            if (bestMaterialName == null || bestDistance > 1.2e-3f || !ModelCatalog.MaterialTexturePaths.TryGetValue(bestMaterialName, out var texturePath))
            {
                return (null, null);
            }

            return (_modelTextureOverrides.GetValueOrDefault(texturePath), observedColor);
        }

        /// <summary>
        /// World, view and projection are set once per model; texture and tint are set again for
        /// each mesh part before its draw.
        /// </summary>
        private void DrawModel(Model model, Matrix world, Texture2D blanketOverride = null)
        {
            _litEffect.Parameters["World"].SetValue(world);
            _litEffect.Parameters["View"].SetValue(_view);
            _litEffect.Parameters["Projection"].SetValue(_projection);
            _litEffect.Parameters["Alpha"].SetValue(1.0f);

            foreach (var mesh in model.Meshes)
            {
                foreach (var meshPart in mesh.MeshParts)
                {
                    // Parts with no triangles are skipped, so no draw call is issued for them.
                    if (meshPart.PrimitiveCount == 0) continue;

                    Texture2D texture;
                    Vector3 tint;

                    if (blanketOverride != null)
                    {
                        texture = blanketOverride;
                        tint = Vector3.One;
                    }
                    else
                    {
                        var basicEffect = meshPart.Effect as BasicEffect;
                        var (overrideTexture, observedColor) = ResolvePartMaterialTexture(basicEffect);

                        // Tries the palette texture first, then the part's own texture, then the
                        // result of Pixel.Get.
                        texture = overrideTexture ?? basicEffect?.Texture ?? Pixel.Get(GraphicsDevice);
                        // A palette texture keeps the observed diffuse color as tint; otherwise
                        // the part's diffuse color is used, or white.
                        tint = overrideTexture != null ? observedColor ?? Vector3.One : basicEffect?.DiffuseColor ?? Vector3.One;
                    }

                    _litEffect.Parameters["Texture"].SetValue(texture);
                    _litEffect.Parameters["TintColor"].SetValue(tint);
                    // Buffers are bound per part because each part carries its own vertex and
                    // index buffers and offsets.
                    GraphicsDevice.SetVertexBuffer(meshPart.VertexBuffer);
                    GraphicsDevice.Indices = meshPart.IndexBuffer;

                    foreach (var pass in _litEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        GraphicsDevice.DrawIndexedPrimitives(
                            PrimitiveType.TriangleList,
                            meshPart.VertexOffset,
                            meshPart.StartIndex,
                            meshPart.PrimitiveCount);
                    }
                }
            }
        }

        private void DrawGround()
        {
            var minX = -6f;
            var minZ = -6f;
            // The quad spans the grid plus a 6-unit margin; for example, 30 models give 3 rows, so
            // maxX = 36 and maxZ = 13.5.
            var maxX = Columns * ItemSpacing + 6f;
            var rows = (int)Math.Ceiling(AllConvertedModels.Keys.Length / (float)Columns);
            var maxZ = rows * ItemSpacing + 6f;

            var groundColor = new Color(70, 110, 80);

            VertexPositionColorTexture V(float x, float z) => new(new Vector3(x, 0f, z), groundColor, Vector2.Zero);

            // In strip order these four corners form two triangles; culling is off, so their
            // winding does not matter.
            var vertices = new[]
            {
                V(minX, minZ), V(minX, maxZ), V(maxX, minZ), V(maxX, maxZ),
            };

            _billboardEffect.World = Matrix.Identity;
            _billboardEffect.View = _view;
            _billboardEffect.Projection = _projection;

            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;

            foreach (var pass in _billboardEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, vertices, 0, 2);
            }
        }
    }
}
