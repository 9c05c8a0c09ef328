/*
 * Draws the home scene's flat floor tiles, the bathing water surface and the furniture and decor
 * models, and renders catalog icons offscreen. CollectRenderables gathers the non-floor items and
 * hides any wall that shares a cell and side with a wall attachment, including the ghost of one
 * being placed; DrawFloors3D draws floor tiles as flat quads. DrawItem3D turns a grid cell,
 * rotation and door angle into a world matrix and hands it to DrawModel, which picks each mesh
 * part's texture from an override, a palette-matched material or the part's own. The scratch
 * buffers _billboardVerts, _renderablesScratch and _attachmentCells are reused, so each call
 * overwrites them. RenderCatalogIcon temporarily replaces _view and _projection and restores them
 * afterwards.
 */
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.Screens;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
    /// <summary>
    /// Draws one translucent horizontal quad over the interaction footprint, whose height and
    /// opacity both follow _batheWaterLevel.
    /// </summary>
    private void DrawBatheWater()
    {
        // Height interpolates from 0.05 at level 0 to 0.4 at level 1; for example, level 0.5 gives
        // 0.225.
        float y = MathHelper.Lerp(0.05f, 0.4f, _batheWaterLevel);
        // The corners of a local 0.84 by 1.8 rectangle are rotated by the interaction's turns, so
        // the min and max bounds taken below cover the footprint in any orientation.
        var offsets = new[]
        {
            RotateLocalOffset(new Vector2(-0.42f,-0.9f),_interactionRotationTurns),
            RotateLocalOffset(new Vector2(-0.42f,0.9f),_interactionRotationTurns),
            RotateLocalOffset(new Vector2(0.42f,-0.9f),_interactionRotationTurns),
            RotateLocalOffset(new Vector2(0.42f,0.9f),_interactionRotationTurns),
        };
        Vector2 c = InteractionFootprintWorldCenter();
        // The footprint centre's Y component is used as world Z, since the quad lies in the X-Z
        // plane.
        float x0 = c.X + offsets.Min(p => p.X), x1 = c.X + offsets.Max(p => p.X);
        float z0 = c.Y + offsets.Min(p => p.Y), z1 = c.Y + offsets.Max(p => p.Y);
        // Multiplying by the clamped level scales every channel, alpha included, so level 0 is
        // fully transparent and level 0.5 gives alpha 75.
        Color water = new Color(90,160,220,150)*MathHelper.Clamp(_batheWaterLevel,0,1);
        // The corner order x0z0, x0z1, x1z0, x1z1 makes a two-triangle strip covering the
        // rectangle; the texture coordinates are zero because a single flat texture colour is
        // sampled.
        _billboardVerts[0]=new VertexPositionColorTexture(new Vector3(x0,y,z0),water,Vector2.Zero);
        _billboardVerts[1]=new VertexPositionColorTexture(new Vector3(x0,y,z1),water,Vector2.Zero);
        _billboardVerts[2]=new VertexPositionColorTexture(new Vector3(x1,y,z0),water,Vector2.Zero);
        _billboardVerts[3]=new VertexPositionColorTexture(new Vector3(x1,y,z1),water,Vector2.Zero);
        _billboardEffect.World=Matrix.Identity; _billboardEffect.View=_view; _billboardEffect.Projection=_projection;
        _billboardEffect.Texture=Pixel.Get(GraphicsDevice);
        // DepthRead lets nearer geometry hide the water without the water writing depth, and
        // CullNone keeps the quad visible from either side.
        GraphicsDevice.BlendState=BlendState.AlphaBlend; GraphicsDevice.DepthStencilState=DepthStencilState.DepthRead;
        GraphicsDevice.RasterizerState=RasterizerState.CullNone; GraphicsDevice.SamplerStates[0]=SamplerState.LinearClamp;
        foreach(var pass in _billboardEffect.CurrentTechnique.Passes){pass.Apply();GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip,_billboardVerts,0,2);}
    }

    /// <summary>
    /// The returned list is the shared scratch instance, so a caller that keeps it sees it cleared
    /// and refilled on the next call.
    /// </summary>
    private List<Renderable> CollectRenderables()
    {
        var renderables = _renderablesScratch; renderables.Clear(); _attachmentCells.Clear();
        // The previewed slot of an attachment being placed is added first, so the wall it would
        // cover is hidden during the preview.
        if (GhostAttachmentSlot() is var slot and not null) _attachmentCells.Add(slot.Value);
        // Slot keys are (col, row, side), where side is true for odd rotation turns; rotation 3
        // gives side true, so an attachment hides only a wall of the same parity.
        foreach (DecorInstance d in ActiveFixedDecor) if (d.Layer == DecorLayer.WallAttachment) _attachmentCells.Add((d.Col,d.Row,d.RotationTurns%2==1));
        foreach (PlacedItem f in GameState.Instance.Save.PlacedFurniture) if (!ReferenceEquals(f,_carriedItem) && BuildCatalog.Get(f.Kind).Category==BuildCategory.WallAttachments) _attachmentCells.Add((f.Col,f.Row,f.RotationTurns%2==1));
        // Floor decor is left to DrawFloors3D, and wall decor is dropped when an attachment
        // occupies its cell and side.
        foreach (DecorInstance d in ActiveFixedDecor) if (d.Layer != DecorLayer.Floor && !(d.Layer == DecorLayer.Wall && _attachmentCells.Contains((d.Col,d.Row,d.RotationTurns%2==1)))) renderables.Add(BuildRenderable(d));
        foreach (PlacedItem f in GameState.Instance.Save.PlacedFurniture)
        {
            // The carried item is skipped here and in DrawFloors3D.
            if (ReferenceEquals(f, _carriedItem)) continue;
            // Ceiling items are shown only while build mode is open.
            if (!_buildModeOpen && ModelCatalog.IsCeiling(f.Kind)) continue;
            var category = BuildCatalog.Get(f.Kind).Category;
            if (category == BuildCategory.Floors) continue;
            if (category == BuildCategory.Walls && _attachmentCells.Contains((f.Col,f.Row,f.RotationTurns%2==1))) continue;
            renderables.Add(BuildRenderable(f));
        }
        return renderables;
    }
    /// <summary>
    /// Returns the cell and side of a wall attachment currently being previewed, or null when there
    /// is none.
    /// </summary>
    private (int Col,int Row,bool Side)? GhostAttachmentSlot()
    {
        if(!_buildModeOpen) return null;
        // While a wall attachment is being dragged, the hover cell and that item's own rotation
        // define the slot.
        if(_dragCarry && _carriedItem is{}carried && BuildCatalog.Get(carried.Kind).Category==BuildCategory.WallAttachments) return(_carryHoverCell.X,_carryHoverCell.Y,carried.RotationTurns%2==1);
        if(_selectedObject is null || BuildCatalog.Get(_selectedObject).Category!=BuildCategory.WallAttachments) return null;
        // A pending placement cell takes priority over the pointer position.
        if(_pendingPlacementCell is{}pending) return(pending.X,pending.Y,_rotationTurns%2==1);
        var pointer=PointerInput.GetState().Position;
        // No pointer-based preview is made in touch mode, over build UI, or outside the game area.
        if(PointerInput.IsTouchMode || IsBuildChrome(pointer) || !IsPointerInGame(pointer)) return null;
        Point target=PendingCellAt(_selectedObject,pointer);
        return(target.X,target.Y,_rotationTurns%2==1);
    }

    /// <summary>
    /// Tints each tile with the lit or base surface colour according to whether its room is lit.
    /// </summary>
    private void DrawFloors3D()
    {
        foreach (DecorInstance d in ActiveFixedDecor)
        {
            if (d.Layer != DecorLayer.Floor)
                continue;
            Texture2D? tex = ResolveFloorTexture(d.Key);
            if (tex == null)
                continue;
            _billboardEffect.DiffuseColor = IsRoomLit(d.Col, d.Row)
                ? _litSurfaceTint
                : _baseSurfaceTint;
            DrawFloorTile(tex, d.Col, d.Row);
        }
        foreach (PlacedItem item in GameState.Instance.Save.PlacedFurniture)
        {
            if (ReferenceEquals(item, _carriedItem)) continue;
            if (BuildCatalog.Get(item.Kind).Category != BuildCategory.Floors)
                continue;
            Texture2D? tex = ResolveFloorTexture(item.Kind);
            if (tex == null)
                continue;
            _billboardEffect.DiffuseColor = IsRoomLit(item.Col, item.Row)
                ? _litSurfaceTint
                : _baseSurfaceTint;
            DrawFloorTile(tex, item.Col, item.Row);
        }
        // Resets the diffuse colour so later draws with the same effect do not inherit the last
        // tile's lit tint.
        _billboardEffect.DiffuseColor = _baseSurfaceTint;
    }

    /// <summary>
    /// Maps a floor key to a texture path and then to a loaded texture; if either lookup fails it
    /// returns null and the caller skips that tile.
    /// </summary>
    private Texture2D? ResolveFloorTexture(string key)
    {
        return FloorMaterialTexturePaths.TryGetValue(key, out string? path)
            ? _modelTextureOverrides.GetValueOrDefault(path)
            : null;
    }

    /// <summary>
    /// Draws a unit quad centred on a grid cell.
    /// </summary>
    private void DrawFloorTile(
        Texture2D texture,
        int col,
        int row,
        Color? overrideColor = null,
        float alpha = 1f)
    {
        const float Ts = 1f;
        // For example, cell (3, 2) spans x 2.5 to 3.5 and z 1.5 to 2.5.
        float x0 = ((float)col - 0.5f) * Ts;
        float x1 = ((float)col + 0.5f) * Ts;
        float z0 = ((float)row - 0.5f) * Ts;
        float z1 = ((float)row + 0.5f) * Ts;
        Color c = overrideColor ?? Color.White;
        // Alpha scales only the alpha byte; white with alpha 0.5 gives 127, because 127.5 is
        // truncated.
        var tinted = new Color(c.R, c.G, c.B, (byte)(c.A * alpha));
        const float fy = 0.001f;
        _billboardVerts[0] = new VertexPositionColorTexture(
            new Vector3(x0, fy, z0),
            tinted,
            new Vector2(0f, 0f));
        _billboardVerts[1] = new VertexPositionColorTexture(
            new Vector3(x0, fy, z1),
            tinted,
            new Vector2(0f, 1f));
        _billboardVerts[2] = new VertexPositionColorTexture(
            new Vector3(x1, fy, z0),
            tinted,
            new Vector2(1f, 0f));
        _billboardVerts[3] = new VertexPositionColorTexture(
            new Vector3(x1, fy, z1),
            tinted,
            new Vector2(1f, 1f));

        _billboardEffect.World = Matrix.Identity;
        _billboardEffect.View = _view;
        _billboardEffect.Projection = _projection;
        _billboardEffect.Texture = texture;
        // Only tiles with alpha below 1 are blended; full-alpha tiles draw opaque with depth
        // writes.
        GraphicsDevice.BlendState = alpha < 1f
            ? BlendState.AlphaBlend
            : BlendState.Opaque;
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        GraphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
        foreach (EffectPass pass in _billboardEffect.CurrentTechnique.Passes)
        {
            pass.Apply();
            GraphicsDevice.DrawUserPrimitives(
                PrimitiveType.TriangleStrip,
                _billboardVerts,
                0,
                2);
        }
    }
    /// <summary>
    /// Draws an item as a catalog model when one is loaded, and falls back to a billboard sprite
    /// otherwise.
    /// </summary>
    private void DrawItem3D(string key, int col, int row, int rotationTurns, float alpha = 1f, Color? overrideColor = null)
    {
        // The render offset is added to the column and row before they are converted to world
        // space.
        Vector2 ro = ComputeFootprintRenderOffset(key, rotationTurns);
        Vector3 p = ToWorld3D(GridToWorld(col + ro.X, row + ro.Y));
        // Tabletop items are raised by the surface height at their cell.
        if (ModelCatalog.IsTabletop(key)) p.Y += SurfaceHeightAt(col, row);
        SetRoomLight(IsRoomLit(col, row));

        // Each turn is a quarter rotation about Y.
        Matrix rot = Matrix.CreateRotationY(rotationTurns * MathF.PI / 2f);

        // Door angles are looked up by cell, and a missing entry yields 0, which keeps the plain
        // rotation.
        float angle = IsDoorKey(key) ? _doorOpenAngleRadians.GetValueOrDefault(new Point(col, row)) : 0f;
        // The hinge is -0.4 scaled by the model's X scale; a scale of 1.5 gives -0.6.
        float hingeX = -0.4f * (ModelCatalog.TryGet(key, out ModelCatalog.Entry hingeEntry) ? hingeEntry.EffectiveScale.X : 1f);
        // The door swing rotates about the local point (-hingeX, 0, -0.5), for example (0.4, 0,
        // -0.5) at unit scale, and is applied before the facing rotation.
        Matrix orientation = angle == 0f
            ? rot
            : Matrix.CreateTranslation(hingeX, 0f, 0.5f)
                * Matrix.CreateRotationY(angle)
                * Matrix.CreateTranslation(-hingeX, 0f, -0.5f)
                * rot;

        if (ModelCatalog.TryGet(key, out ModelCatalog.Entry entry))
        {
            Color tint = overrideColor ?? entry.Tint;
            Texture2D? textureOverride = ResolveTextureOverride(key, entry);

            IReadOnlyList<ModelCatalog.Part>? parts = entry.Parts;
            if (parts != null)
            {
                // Multi-part mode: render each part with its own vertical offset
                foreach (ModelCatalog.Part part in parts)
                {
                    if (!_decorModels.TryGetValue(part.ModelPath, out Model? partModel))
                        continue;
                    // Parts ignore BaseMatrix and are built from the part offset, the entry scale,
                    // the orientation and the position; parts whose model is not loaded are
                    // skipped.
                    Matrix constituent = Matrix.CreateTranslation(0, part.YOffset, 0)
                        * Matrix.CreateScale(entry.EffectiveScale)
                        * orientation
                        * Matrix.CreateTranslation(p);
                    DrawModel(partModel, constituent, tint, alpha, textureOverride, null);
                }
                return;
            }
            // A single model uses the entry's BaseMatrix, plus a per-mesh override when a fridge
            // door is open.
            if (entry.ModelPath is { } singlePath && _decorModels.TryGetValue(singlePath, out Model? model))
            {
                Matrix world = entry.BaseMatrix * orientation * Matrix.CreateTranslation(p);
                DrawModel(
                    model,
                    world,
                    tint,
                    alpha,
                    textureOverride,
                    BuildFridgeDoorMeshOverride(key, col, row, entry, rot, p, world));
                return;
            }
        }
        // When no model is drawn and no sprite is loaded, nothing appears for this item.
        if (_decorTextures.TryGetValue(key, out Texture2D? tex))
        {
            DrawBillboard(tex, p, overrideColor ?? Color.White, alpha);
        }
    }
    /// <summary>Animate only meshes Blender named as the fridge door panels.</summary>
    private Func<ModelMesh, Matrix>? BuildFridgeDoorMeshOverride(string key, int col, int row, ModelCatalog.Entry entry, Matrix baseRotation, Vector3 position, Matrix closedWorld)
    {
        // Only the door-panel meshes (object1/object3) rotate about their own pivot.
        if (key != "Fridge_classic" || !_fridgeDoorOpenAngleRadians.TryGetValue(new Point(col, row), out float angle) || angle == 0f) return null;
        // The door swings about the local point (-0.45, 0, 0.35) by the negated angle, before the
        // facing rotation.
        Matrix orientation = Matrix.CreateTranslation(0.45f, 0f, -0.35f) * Matrix.CreateRotationY(-angle) * Matrix.CreateTranslation(-0.45f, 0f, 0.35f) * baseRotation;
        // The door matrix is rebuilt from the entry's offset and scale rather than from
        // BaseMatrix, which the other meshes keep through closedWorld.
        Matrix doorWorld = Matrix.CreateTranslation(0, entry.YOffset, 0) * Matrix.CreateScale(entry.EffectiveScale) * orientation * Matrix.CreateTranslation(position);
        return mesh => mesh.Name is "object1" or "object3" ? doorWorld : closedWorld;
    }
    /// <summary>
    /// An explicit texture path takes precedence; otherwise the catalog sprite is used only when
    /// the entry asks for it.
    /// </summary>
    private Texture2D? ResolveTextureOverride(string key, ModelCatalog.Entry entry)
    {
        if (entry.TexturePath != null) return _modelTextureOverrides.GetValueOrDefault(entry.TexturePath);
        return entry.UseCatalogSprite ? _decorTextures.GetValueOrDefault(key) : null;
    }

    /// <summary>
    /// Finds the palette colour nearest the part's diffuse colour and returns that material's
    /// texture with the diffuse unchanged. Parts that already have a texture, or that have no
    /// BasicEffect, get nulls.
    /// </summary>
    private (Texture2D? texture, Vector3? diffuseColor) ResolvePartMaterialTexture(BasicEffect? basicEffect)
    {
        if (basicEffect == null || basicEffect.Texture != null) return (null, null);
        Vector3 diffuse = basicEffect.DiffuseColor;
        float bestDistanceSquared = float.MaxValue;
        string? bestMaterialName = null;
        foreach ((string materialName, Vector3 paletteColor) in ModelCatalog.MaterialColorPalette)
        {
            float distanceSquared = Vector3.DistanceSquared(diffuse, paletteColor);
            // On equal distances the earlier palette entry wins.
            if (distanceSquared >= bestDistanceSquared) continue;
            bestDistanceSquared = distanceSquared;
            bestMaterialName = materialName;
        }

        // A squared distance above 0.0012, about 0.035 in straight distance, counts as no match.
        if (bestMaterialName == null || bestDistanceSquared > 0.0012f
            || !ModelCatalog.MaterialTexturePaths.TryGetValue(bestMaterialName, out string? path)) return (null, null);
        return (_modelTextureOverrides.GetValueOrDefault(path), diffuse);
    }

    /// <summary>
    /// Renders the model offscreen, viewed along the (1, 1, 1) diagonal, and stores the render
    /// target in _modelIconTextures, replacing any earlier icon for the key. Entries without a
    /// loaded model get no icon.
    /// </summary>
    private void RenderCatalogIcon(string key, ModelCatalog.Entry entry)
    {
        if (entry.ModelPath == null || !_decorModels.TryGetValue(entry.ModelPath, out Model? model)) return;
        var rt = new RenderTarget2D(GraphicsDevice, CatalogIconSize, CatalogIconSize, false,
            SurfaceFormat.Color, DepthFormat.Depth24);
        RenderTargetBinding[] prior = GraphicsDevice.GetRenderTargets();
        Matrix oldView = _view, oldProj = _projection;
        Color iconBG = new Color(40, 40, 55);
        Vector3 lightDir = Vector3.Normalize(new Vector3(1f, 1f, 1f));
        // The camera looks back along lightDir, so the eye sits 10 units out along (1, 1, 1) from
        // the target.
        Vector3 toCamera = -lightDir;
        Vector3 right = Vector3.Normalize(Vector3.Cross(toCamera, Vector3.Up));
        Vector3 screenUp = Vector3.Cross(right, toCamera);
        Matrix world = entry.BaseMatrix;
        Texture2D? textureOverride = ResolveTextureOverride(key, entry);
        const float elevation = 0.9f;
        Vector3 target = new(0,elevation,0);
        float EnclosingDiameter = 3.2f;
        Color[] pixels = new Color[CatalogIconSize * CatalogIconSize];
        // Up to three renders: the first two are read back to recentre and resize the orthographic
        // frame, and the last render stays in rt. If a pass finds no content, the loop stops and
        // that render is kept.
        for (int pass=0;pass<3;pass++)
        {
            GraphicsDevice.SetRenderTarget(rt);
            GraphicsDevice.Clear(ClearOptions.Target|ClearOptions.DepthBuffer, iconBG, 1f, 0);
            Vector3 eye = target+lightDir*10f;
            _view = Matrix.CreateLookAt(eye, target, Vector3.Up);
            _projection = Matrix.CreateOrthographic(EnclosingDiameter,EnclosingDiameter,0.1f,30);
            DrawModel(model, world, entry.Tint, 1f, textureOverride);
            // Restores the earlier targets, unbinding rt before its pixels are read back.
            GraphicsDevice.SetRenderTargets(prior);
            if (pass==2) break;
            rt.GetData(pixels);
            if (!TryFindContentBounds(pixels, CatalogIconSize, iconBG, out Rectangle bounds)) break;
            float scale = EnclosingDiameter/CatalogIconSize;
            // Offsets of the content centre from the frame centre, in pixels, are converted to
            // world units; the screen Y axis points down, so its term is subtracted.
            float pixelX = bounds.Center.X-CatalogIconSize/2f;
            float pixelY = bounds.Center.Y-CatalogIconSize/2f;
            target += right*(pixelX*scale)-screenUp*(pixelY*scale);
            // Content touching an edge may be clipped, so the frame grows by half instead of
            // fitting; 3.2 becomes 4.8.
            bool croppedByFrame = bounds.Left<=0 || bounds.Top<=0 || bounds.Right>=CatalogIconSize || bounds.Bottom>=CatalogIconSize;
            float contentDiameter = Math.Max(bounds.Width,bounds.Height)*scale;
            // Dividing by 0.88 lets the content fill about 88% of the frame. Example: content 2.2
            // units wide gives 2.2 / 0.88 = 2.5, kept within 0.6..8.
            EnclosingDiameter = croppedByFrame ? EnclosingDiameter*1.5f : Math.Clamp(contentDiameter/0.88f,0.6f,8);
        }
        GraphicsDevice.SetRenderTargets(prior);
        _view = oldView;
        _projection = oldProj;
        _modelIconTextures[key] = rt;
    }

    /// <summary>
    /// Returns the bounding box of pixels that differ from the background by more than 8 in any
    /// channel, or false if no pixel does. For example, hits only at (5, 7) and (10, 9) give x 5, y
    /// 7, width 6 and height 3.
    /// </summary>
    private static bool TryFindContentBounds(Color[] pixels, int size, Color background, out Rectangle bounds)
    {
        int l=size,t=size,r=-1,b=-1;
        for (int y=0;y<size;y++) for (int x=0;x<size;x++)
        {
            Color p = pixels[y*size+x];
            bool hit = System.Math.Abs(p.R-background.R)>8||System.Math.Abs(p.G-background.G)>8||System.Math.Abs(p.B-background.B)>8;
            if (!hit) continue;
            if (x<l) l=x; if (y<t) t=y; if (x>r) r=x; if (y>b) b=y;
        }
        if (r<0) { bounds=Rectangle.Empty; return false; }
        bounds=new Rectangle(l,t,r-l+1,b-t+1);
        return true;
    }

    /// <summary>
    /// Draws every mesh part with _litEffect, using the per-mesh world matrix when one is supplied.
    /// </summary>
    private void DrawModel(
        Model model,
        Matrix world,
        Color tint,
        float alpha,
        Texture2D? textureOverride = null,
        Func<ModelMesh, Matrix>? worldForMesh = null)
    {
        // Alpha of 0.999 or more counts as opaque; below that, meshes blend and read depth without
        // writing it.
        bool opaqueBlend = alpha >= 0.999f;
        GraphicsDevice.BlendState = opaqueBlend ? BlendState.Opaque : BlendState.AlphaBlend;
        GraphicsDevice.DepthStencilState = opaqueBlend ? DepthStencilState.Default : DepthStencilState.DepthRead;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;

        _litEffect.Parameters["View"]!.SetValue(_view);
        _litEffect.Parameters["Projection"]!.SetValue(_projection);
        _litEffect.Parameters["Alpha"]!.SetValue(alpha);
        foreach (ModelMesh mesh in model.Meshes)
        {
            _litEffect.Parameters["World"]!.SetValue(worldForMesh != null ? worldForMesh(mesh) : world);
            foreach (ModelMeshPart part in mesh.MeshParts)
            {
                // Parts with no primitives are skipped before any state is set.
                if (part.PrimitiveCount == 0)
                    continue;
                BasicEffect? basicEffect = part.Effect as BasicEffect;
                Texture2D texture;
                Vector3 diffuse;
                // The texture is chosen in this order: the caller's override, then a
                // palette-matched material texture, then the part's own texture, then the
                // single-pixel texture.
                if (textureOverride != null)
                {
                    texture = textureOverride;
                    diffuse = Vector3.One;
                }
                else
                {
                    (Texture2D? materialTexture, Vector3? materialDiffuse) = ResolvePartMaterialTexture(basicEffect);
                    if (materialTexture != null)
                    {
                        texture = materialTexture;
                        diffuse = materialDiffuse ?? Vector3.One;
                    }
                    else
                    {
                        texture = basicEffect?.Texture ?? Pixel.Get(GraphicsDevice);
                        diffuse = basicEffect?.DiffuseColor ?? Vector3.One;
                    }
                }
                _litEffect.Parameters["Texture"]!.SetValue(texture);
                // The final colour is the diffuse times the tint; for example, diffuse (1, 0.5,
                // 0.5) times tint (0.8, 0.8, 0.8) gives (0.8, 0.4, 0.4).
                _litEffect.Parameters["TintColor"]!.SetValue(diffuse * tint.ToVector3());

                GraphicsDevice.SetVertexBuffer(part.VertexBuffer);
                GraphicsDevice.Indices = part.IndexBuffer;

                foreach (EffectPass pass in _litEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    GraphicsDevice.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        part.VertexOffset,
                        part.StartIndex,
                        part.PrimitiveCount);
                }
            }
        }
    }
}
