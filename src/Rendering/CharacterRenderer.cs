/*
 * Builds a layered character from an appearance description and draws it with one recoloring,
 * skinned-lighting effect. ApplyAppearance builds a shared rig from the body and face, then
 * appends hair, clothing, shoes and accessories as parts, each with its own tints, bone matrices
 * and optional per-sub-mesh overrides. Update advances the idle or walk clock and calls
 * RefreshPose, which samples a clip into one shared pose and writes bone matrices for skinned
 * parts or an attachment transform for rigid ones. Draw uploads each part's packed bone columns
 * and tints, drawing opaque meshes before translucent ones. RenderPartIcon reuses the same effect
 * to bake one part into a square texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Liru3D.Models;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Rendering
{
    /// <summary>
    /// Each instance owns its parts list, model and texture caches, animation clocks and current
    /// rest corrections, while the loaded clips are static and shared by every instance.
    /// </summary>
    public class CharacterRenderer
    {
        private static readonly Color GlassLensTint = new(210, 225, 235);

        /// <summary>
        /// Used for every model and texture load. Paths get a "Models/" or "Textures/" prefix
        /// first.
        /// </summary>
        private readonly ContentManager _content;
        /// <summary>
        /// One effect serves every part, sub-mesh and icon, so each draw overwrites the parameters
        /// the previous draw set.
        /// </summary>
        private readonly Effect _effect;
        /// <summary>
        /// Keyed by the catalog path without its "Models/" prefix, so a model shared by several
        /// parts or repeated appearance changes loads once per renderer.
        /// </summary>
        private readonly Dictionary<string, SkinnedModel> _modelCache = new();
        /// <summary>
        /// Keyed by the catalog path without its "Textures/" prefix. The head overrides reuse the
        /// eye map for several sub-meshes through this cache.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _textureCache = new();
        /// <summary>
        /// Insertion order from ApplyAppearance is the draw order within the opaque pass: body,
        /// face, hair, clothing, shoes, hat, glasses, scarf.
        /// </summary>
        private readonly List<CharacterPart> _equippedParts = new();
        /// <summary>
        /// 0.25 is below the 0.999 cutoff Draw uses, so the lens sub-mesh always lands in the
        /// translucent second pass.
        /// </summary>
        private const float GlassLensAlpha = 0.25f;
        /// <summary>
        /// Rig bone that hats, glasses and hair follow rigidly; if the rig has no bone of this
        /// name, ComputeAttachmentTransform returns identity and those parts stay at their model
        /// origin.
        /// </summary>
        private const string HeadAttachBone = "CC_Base_Head";
        /// <summary>
        /// AddPart throws for any model above this count. Packed columns are three Vector4 per
        /// bone, so a 72-bone part uploads 216 vectors.
        /// </summary>
        private const int MaxBones = 72;

        /// <summary>
        /// When false, every bone stays at the bind pose (skips the Idle animation).
        /// </summary>
        public bool AnimateIdle { get; set; } = true;

        public Vector3 LightDirection { get; set; } = new Vector3(0.5f, -0.7f, 0.5f);
        public Vector3 AmbientColor { get; set; } = new Vector3(0.4f, 0.4f, 0.4f);
        public Vector3 DiffuseLightColor { get; set; } = new Vector3(0.75f, 0.75f, 0.75f);

        /// <summary>
        /// A single dictionary that RefreshPose has the active clip sample into every frame, keyed
        /// by bone name.
        /// </summary>
        private readonly Dictionary<string, Matrix> _sampledPose = new();
        /// <summary>
        /// Advances only while not walking, so returning from a walk resumes the idle loop where it
        /// stopped.
        /// </summary>
        private float _idleAnimationTime;
        /// <summary>
        /// Advances by distance rather than time and keeps its value while idle, so the next walk
        /// continues from the same point in the cycle.
        /// </summary>
        private float _walkAnimationTime;
        /// <summary>
        /// World distance that maps to one full walk clip. With a 1.0 s clip, moving 0.07 in a
        /// frame advances walk time by 0.07 / 1.4 * 1.0 = 0.05 s.
        /// </summary>
        private const float WalkStrideLength = 1.4f;
        /// <summary>
        /// Pose with no entries, so PoseFor falls through to identity for every bone; used at part
        /// creation and when no clip is active.
        /// </summary>
        private static readonly Dictionary<string, Matrix> EmptyPose = new();
        private static AnimationClip _idleClip;
        private static bool _idleClipLoadAttempted;
        private static AnimationClip _walkClip;
        private static bool _walkClipLoadAttempted;
        /// <summary>
        /// Loads the clip on first access only; a failed load is swallowed and leaves null, and the
        /// attempted flag keeps it from being tried again for the life of the process.
        /// </summary>
        private static AnimationClip IdleClip
        {
            get
            {
                if (!_idleClipLoadAttempted)
                {
                    _idleClipLoadAttempted = true;
                    try { _idleClip = AnimationClip.Load("Content/Animations/Idle_Loop.json"); }
                    catch (Exception) { }
                }
                return _idleClip;
            }
        }

        /// <summary>
        /// Same once-only lazy load as IdleClip; a null result makes walking fall back to the idle
        /// clip and idle clock.
        /// </summary>
        private static AnimationClip WalkClip
        {
            get
            {
                if (!_walkClipLoadAttempted)
                {
                    _walkClipLoadAttempted = true;
                    try { _walkClip = AnimationClip.Load("Content/Animations/Walk_Loop.json"); }
                    catch (Exception) { }
                }
                return _walkClip;
            }
        }

        // Per-preset rest-pose correction quaternions
        // (QX, QY, QZ, QW, TX, TY, TZ). Apply between pose.Matrix and the
        // pose-recolor shader's boneColumns: M_i_out = C_i * M_fk_i. Identity
        // when neither a bone nor any of its ancestors has an entry.
        private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, Matrix>> RestPoseCorrectionsByBodyType =
            new Dictionary<string, IReadOnlyDictionary<string, Matrix>>
            {
                ["TypeA"] = new Dictionary<string, Matrix>
                {
                    ["CC_BaseUpperarm.L"] = FromQuaternionTranslation(0.007606f, 0.0f, -0.278903f, 0.960289f, -0.651142f, 0.268222f, -0.017758f),
                    ["CC_BaseUpperarm.R"] = FromQuaternionTranslation(0.007606f, 0.0f,  0.278903f, 0.960289f,  0.651142f, 0.268222f, -0.017758f),
                },
                ["TypeB"] = new Dictionary<string, Matrix>
                {
                    ["CC_BaseUpperarm.L"] = FromQuaternionTranslation(0.006457f, 0.0f, -0.236766f, 0.971545f, -0.565518f, 0.194211f, -0.015422f),
                    ["CC_BaseUpperarm.R"] = FromQuaternionTranslation(0.006457f, 0.0f,  0.236765f, 0.971545f,  0.565517f, 0.194210f, -0.015422f),
                },
            };

        /// <summary>
        /// TypeA's table is the default until ApplyAppearance selects one, and also its fallback
        /// for body types without an entry.
        /// </summary>
        private IReadOnlyDictionary<string, Matrix> _restPoseCorrections = RestPoseCorrectionsByBodyType["TypeA"];

        public CharacterRig Rig { get; private set; }

        /// <summary>
        /// True while the character is walking. Switches the idle-clip sampling
        /// (time advances at a fixed clock rate) to walk-cycle sampling (time
        /// derived from distance covered, so feet stay planted while the body
        /// moves).
        /// </summary>
        public bool IsWalking { get; set; }

        /// <summary>
        /// Horizontal world-space distance the character travels this frame.
        /// Pair with <see cref="IsWalking"/>; only advances walk-cycle time.
        /// </summary>
        public float WalkDistanceThisFrame { get; set; }

        public CharacterRenderer(ContentManager content, Effect partRecolorEffect)
        {
            _content = content;
            _effect = partRecolorEffect;
        }

        /// <summary>
        /// Rebuilds every part from scratch: the list is cleared first, so calling this again
        /// replaces the previous look rather than adding to it.
        /// </summary>
        public void ApplyAppearance(CharacterAppearance appearance)
        {
            _equippedParts.Clear();
            // Unknown body types keep TypeA's corrections instead of failing here.
            _restPoseCorrections = RestPoseCorrectionsByBodyType.TryGetValue(appearance.BodyType, out var c)
                ? c
                : RestPoseCorrectionsByBodyType["TypeA"];

            var bodyEntry = CharacterCatalog.BodyTypes[appearance.BodyType];
            SkinnedModel bodyModel = LoadModel(bodyEntry.ModelPath);
            // The rig must exist before any AddPart with an attach bone, because
            // ComputeAttachmentTransform looks the anchor up in Rig.BonesByName.
            Rig = new CharacterRig(bodyModel);

            // The body and the head take the player's skin tone in every tint region.
            Color skin = HexColor.Parse(appearance.SkinToneHex);
            AddPart(bodyEntry.ModelPath, bodyEntry.RgbMapTexturePath, skin, skin, skin);

            var faceEntry = CharacterCatalog.FaceShapesByBodyType[appearance.BodyType][appearance.FaceShape];
            SkinnedModel faceModel = LoadModel(faceEntry.ModelPath);
            // Face bones join the body's lookup; a face bone whose name the body already has is
            // ignored, so the body's bone stays the anchor.
            Rig.MergeBones(faceModel);
            Color hairColor = HexColor.Parse(appearance.HairColorHex);

            // Eyes and mouth get fixed colors; eyebrows and eyelashes follow
            // the hair color.
            AddPart(
                faceEntry.ModelPath, faceEntry.RgbMapTexturePath,
                skin, skin, skin,
                subMeshOverrides: BuildHeadSubMeshOverrides(hairColor));

            // Hair and clothing may add zero, one or two parts each, depending on catalog hits.
            AddHair(appearance);
            AddClothing(appearance);
            AddPart(
                CharacterCatalog.Shoes[appearance.ShoesKey].ModelPath,
                CharacterCatalog.Shoes[appearance.ShoesKey].RgbMapTexturePath,
                appearance.ShoesColors);
            // A hat key not in the catalog adds no hat, but AddHair still sees a non-null HatKey
            // and may pick the hat-compatible hair.
            if (appearance.HatKey != null && CharacterCatalog.Hats.TryGetValue(appearance.HatKey, out var hat))
                AddPart(hat.ModelPath, hat.RgbMapTexturePath, appearance.HatColors, HeadAttachBone);
            if (appearance.GlassesKey != null && CharacterCatalog.Glasses.TryGetValue(appearance.GlassesKey, out var glasses))
            {
                // The round glasses' lens sub-mesh is drawn with a fixed,
                // translucent tint; the rest of the glasses keep black tints.
                Dictionary<string, SubMeshOverride> glassesOverrides = null;
                // Only the "Round" glasses get the lens override; any other glasses draw every
                // sub-mesh opaque in black tints.
                if (appearance.GlassesKey == "Round")
                {
                    glassesOverrides = new Dictionary<string, SubMeshOverride>
                    {
                        ["detail_glasses"] = new(LoadTexture(glasses.RgbMapTexturePath))
                        {
                            TintA = GlassLensTint, TintB = GlassLensTint, TintC = GlassLensTint,
                            UnmaskedColor = GlassLensTint,
                            Alpha = GlassLensAlpha,
                        },
                    };
                }
                AddPart(glasses.ModelPath, glasses.RgbMapTexturePath,
                    Color.Black, Color.Black, Color.Black,
                    attachBoneName: HeadAttachBone, subMeshOverrides: glassesOverrides);
            }
            if (appearance.ScarfEquipped)
                AddPart(CharacterCatalog.Scarf.ModelPath, CharacterCatalog.Scarf.RgbMapTexturePath,
                    appearance.ScarfColors);

            // Computes bone matrices and attachment transforms right away, so a Draw before the
            // first Update shows the current pose rather than identity matrices.
            RefreshPose();
        }

        private void AddHair(CharacterAppearance appearance)
        {
            // A hairstyle missing from the catalog adds no hair part at all.
            if (!CharacterCatalog.Hairstyles.TryGetValue(appearance.HairStyle, out var hairStyle)) return;
            Color hairColor = HexColor.Parse(appearance.HairColorHex);

            // With a hat on, the hair group's hat-compatible mesh replaces the
            // hairstyle when the catalog has one.
            if (appearance.HatKey != null && CharacterCatalog.HatHairstyleOverrides.TryGetValue(hairStyle.Group, out var hatBaseModelPath))
            {
                // The hat variant still uses the style's own RGB map, and no base hair is drawn
                // alongside it.
                AddPart(hatBaseModelPath, hairStyle.RgbMapTexturePath, hairColor, hairColor, hairColor, HeadAttachBone);
            }
            else
            {
                // Styles with a base hair draw that base first, then the style itself.
                if (hairStyle.BaseHairKey != null && CharacterCatalog.Hairstyles.TryGetValue(hairStyle.BaseHairKey, out var baseHair))
                    AddPart(baseHair.ModelPath, baseHair.RgbMapTexturePath, hairColor, hairColor, hairColor, HeadAttachBone);

                AddPart(hairStyle.ModelPath, hairStyle.RgbMapTexturePath, hairColor, hairColor, hairColor, HeadAttachBone);
            }
        }

        private void AddClothing(CharacterAppearance appearance)
        {
            // Any body type other than "TypeA" takes the TypeB model paths.
            bool isTypeA = appearance.BodyType == "TypeA";
            // An outfit replaces both top and bottom; the early return skips them even when keys
            // are set.
            if (appearance.OutfitKey != null && CharacterCatalog.Outfits.TryGetValue(appearance.OutfitKey, out var outfit))
            {
                string outfitModelPath = isTypeA ? outfit.ModelPathTypeA : outfit.ModelPathTypeB;
                AddPart(outfitModelPath, outfit.RgbMapTexturePath, appearance.OutfitColors);
                return;
            }

            if (appearance.TopKey != null && CharacterCatalog.Tops.TryGetValue(appearance.TopKey, out var top))
            {
                string topModelPath = isTypeA ? top.ModelPathTypeA : top.ModelPathTypeB;
                AddPart(topModelPath, top.RgbMapTexturePath, appearance.TopColors);
            }

            if (appearance.BottomKey != null && CharacterCatalog.Bottoms.TryGetValue(appearance.BottomKey, out var bottom))
            {
                string bottomModelPath = isTypeA ? bottom.ModelPathTypeA : bottom.ModelPathTypeB;
                AddPart(bottomModelPath, bottom.RgbMapTexturePath, appearance.BottomColors);
            }
        }

        /// <summary>
        /// Adds a part tinted by a color triple. With an attach bone name the
        /// part follows that rig bone rigidly (e.g. hats on
        /// <see cref="HeadAttachBone"/>) instead of being vertex-skinned.
        /// </summary>
        private void AddPart(string modelPath, string rgbMapTexturePath, ColorTriple colors, string attachBoneName = null)
        {
            // Parses each region's hex string into a tint, then delegates; sub-mesh overrides are
            // never set through this overload.
            AddPart(modelPath, rgbMapTexturePath,
                HexColor.Parse(colors.RegionA), HexColor.Parse(colors.RegionB), HexColor.Parse(colors.RegionC),
                attachBoneName);
        }

        private void AddPart(string modelPath, string rgbMapTexturePath, Color tintA, Color tintB, Color tintC, string attachBoneName = null, IReadOnlyDictionary<string, SubMeshOverride> subMeshOverrides = null)
        {
            // The bone-count check runs after the load and before anything is added, so a failing
            // part leaves the list as it was.
            SkinnedModel model = LoadModel(modelPath);
            if (model.BoneCount > MaxBones)
                throw new InvalidOperationException(
                    $"{modelPath} has {model.BoneCount} bones, more than PartRecolorLit.fx's MAX_BONES ({MaxBones}). "
                    + "Either prune the rig further in tools/blender/prepare_character_fbx.py or raise MAX_BONES in the shader and re-check its constant-register budget.");

            // Attached parts are created with the attachment computed against EmptyPose and
            // identity bone matrices; RefreshPose later replaces the attachment with the sampled
            // pose, while their bone matrices stay identity.
            var part = new CharacterPart(model, LoadTexture(rgbMapTexturePath))
            {
                TintA = tintA, TintB = tintB, TintC = tintC,
                AttachBoneName = attachBoneName,
                AttachmentTransform = attachBoneName != null ? ComputeAttachmentTransform(model, attachBoneName, EmptyPose) : Matrix.Identity,
                SubMeshOverrides = subMeshOverrides,
                NeedsPerVertexSkinning = attachBoneName == null,
                BoneMatrices = IdentityBoneMatrices(model.BoneCount),
                PackedBoneColumns = new Vector4[model.BoneCount * 3],
            };
            _equippedParts.Add(part);
        }

        /// <summary>
        /// Sub-mesh overrides for the head: fixed eye and mouth colors, an
        /// untinted white eye highlight, and eyebrows/eyelashes in the
        /// player's hair color.
        /// </summary>
        private IReadOnlyDictionary<string, SubMeshOverride> BuildHeadSubMeshOverrides(Color hairTint)
        {
            // Both maps come through LoadTexture, so repeated appearance changes reuse the cached
            // textures.
            var eyeMap = LoadTexture("Character/body/mat_eye_RGBMap.1001");
            var mouthMap = LoadTexture("Character/body/mat_mouth_RGBMap.1001");
            // Eyebrows and eyelashes are tinted from the eye's RGB map, not a map of their own.
            var eyebrowMap = eyeMap;
            // White sclera, brown iris.
            var eyeColors = new SubMeshOverride(eyeMap)
            {
                TintA = new Color(245, 245, 245),
                TintB = new Color(70, 40, 18),
                TintC = new Color(70, 40, 18),
                UnmaskedColor = new Color(245, 245, 245),
            };
            // Lip, teeth and dark mouth interior.
            var mouth = new SubMeshOverride(mouthMap)
            {
                TintA = new Color(170, 65, 65),
                TintB = new Color(245, 240, 230),
                TintC = new Color(90, 30, 35),
                UnmaskedColor = new Color(60, 20, 20),
            };
            // One override instance serves both eyebrows and eyelashes, so both always get the
            // same hair tint.
            var browLashHair = new SubMeshOverride(eyebrowMap)
            {
                TintA = hairTint, TintB = hairTint, TintC = hairTint,
                UnmaskedColor = hairTint,
            };
            return new Dictionary<string, SubMeshOverride>
            {
                ["detail_mat_eye"] = eyeColors,
                ["detail_mat_eye_highlight"] = new SubMeshOverride(eyeMap)
                {
                    TintA = Color.White, TintB = Color.White, TintC = Color.White,
                    UnmaskedColor = Color.White,
                },
                ["detail_mat_mouth"] = mouth,
                ["detail_mat_eyebrows"] = browLashHair,
                ["detail_mat_eyelashes"] = browLashHair,
            };
        }

        /// <summary>
        /// Places a rigidly attached part on a rig bone; returns identity when there is no rig, the
        /// anchor name is absent or the part has no root bone.
        /// </summary>
        private Matrix ComputeAttachmentTransform(SkinnedModel partModel, string rigAnchorBoneName, IReadOnlyDictionary<string, Matrix> pose)
        {
            if (Rig == null || !Rig.BonesByName.TryGetValue(rigAnchorBoneName, out Bone rigAnchor)) return Matrix.Identity;
            // The first bone without a parent is taken as the part's root.
            Bone partRoot = partModel.Bones.FirstOrDefault(b => !b.HasParent);
            if (partRoot == null) return Matrix.Identity;
            // Part root offset, back through the anchor's inverse rest offset,
            // then through the anchor bone's current pose.
            return partRoot.Offset * Matrix.Invert(rigAnchor.Offset) * PoseFor(rigAnchor, pose);
        }

        /// <summary>
        /// Loads a model through the content manager on first request and reuses it afterwards.
        /// </summary>
        private SkinnedModel LoadModel(string path)
        {
            if (!_modelCache.TryGetValue(path, out var model))
            {
                model = _content.Load<SkinnedModel>("Models/" + path);
                _modelCache[path] = model;
            }
            return model;
        }

        /// <summary>
        /// Fresh array per call; every part starts with identity matrices so an unposed part
        /// renders at its rest pose.
        /// </summary>
        private static Matrix[] IdentityBoneMatrices(int count)
        {
            var matrices = new Matrix[count];
            for (int i = 0; i < count; i++) matrices[i] = Matrix.Identity;
            return matrices;
        }

        /// <summary>
        /// Packs a per-bone matrix array into PartRecolorLit.fx's BoneColumns
        /// shape - three Vector4 columns per bone with translation in .w - see
        /// MAX_BONES for the 72-entry cap these allocate against.
        /// </summary>
        private static void PackBoneColumns(Matrix[] matrices, Vector4[] into)
        {
            // Bone i fills into[3i..3i+2], so bone 2 writes indices 6, 7 and 8. Each Vector4 holds
            // one matrix column with that column's translation element in w, and into must hold at
            // least three entries per matrix.
            for (int i = 0; i < matrices.Length; i++)
            {
                Matrix m = matrices[i];
                into[i * 3] = new Vector4(m.M11, m.M21, m.M31, m.M41);
                into[i * 3 + 1] = new Vector4(m.M12, m.M22, m.M32, m.M42);
                into[i * 3 + 2] = new Vector4(m.M13, m.M23, m.M33, m.M43);
            }
        }

        private Texture2D LoadTexture(string path)
        {
            if (!_textureCache.TryGetValue(path, out var texture))
            {
                texture = _content.Load<Texture2D>("Textures/" + path);
                _textureCache[path] = texture;
            }
            return texture;
        }

        /// <summary>
        /// Renders a part's lit, RGB-recolored model at its rest pose into a
        /// square render target for use as a UI icon.
        /// </summary>
        public Texture2D RenderPartIcon(GraphicsDevice graphicsDevice, string modelPath, string rgbMapTexturePath, Color tintA, Color tintB, Color tintC, int size = 96)
        {
            SkinnedModel model = LoadModel(modelPath);
            Texture2D rgbMap = LoadTexture(rgbMapTexturePath);
            // Merges every mesh's bounding sphere so the camera frames the whole part.
            BoundingSphere bounds = model.Meshes.Select(m => m.BoundingSphere).Aggregate(BoundingSphere.CreateMerged);
            // The 0.01 floor keeps camera distance and view size above zero for tiny or degenerate
            // bounds.
            float radius = MathF.Max(bounds.Radius, 0.01f);

            // A new render target per call; the caller owns the returned texture.
            var target = new RenderTarget2D(graphicsDevice, size, size, false, SurfaceFormat.Color, DepthFormat.Depth24);
            // Saved so the caller's render targets are put back once the icon is drawn.
            RenderTargetBinding[] previousTargets = graphicsDevice.GetRenderTargets();
            graphicsDevice.SetRenderTarget(target);
            graphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(45, 50, 65), 1f, 0);
            graphicsDevice.BlendState = BlendState.Opaque;
            graphicsDevice.DepthStencilState = DepthStencilState.Default;
            graphicsDevice.RasterizerState = RasterizerState.CullNone;

            Vector3 viewDirection = Vector3.Normalize(new Vector3(0.6f, 0.5f, 1f));
            // With radius 0.5, the camera sits 2.0 from the center, the orthographic view is 1.1
            // wide and the far plane is at 6.0.
            float cameraDistance = radius * 4f;
            Matrix view = Matrix.CreateLookAt(bounds.Center + viewDirection * cameraDistance, bounds.Center, Vector3.Up);
            float orthoSize = radius * 2.2f;
            Matrix projection = Matrix.CreateOrthographic(orthoSize, orthoSize, 0.01f, cameraDistance * 3f);

            // UI icons are always drawn at the rest pose, so every bone gets an
            // identity matrix.
            var boneColumns = new Vector4[model.BoneCount * 3];
            PackBoneColumns(IdentityBoneMatrices(model.BoneCount), boneColumns);
            // Every parameter set here is set again by Draw and DrawMesh, so baking an icon
            // between frames does not leave stale values in the character draw.
            _effect.Parameters["BoneColumns"].SetValue(boneColumns);
            _effect.Parameters["World"].SetValue(Matrix.Identity);
            _effect.Parameters["View"].SetValue(view);
            _effect.Parameters["Projection"].SetValue(projection);
            _effect.Parameters["LightDirection"].SetValue(LightDirection);
            _effect.Parameters["AmbientColor"].SetValue(AmbientColor);
            _effect.Parameters["DiffuseLightColor"].SetValue(DiffuseLightColor);
            _effect.Parameters["Alpha"].SetValue(1f);
            _effect.Parameters["RGBMapTexture"].SetValue(rgbMap);
            _effect.Parameters["TintColorR"].SetValue(tintA.ToVector3());
            _effect.Parameters["TintColorG"].SetValue(tintB.ToVector3());
            _effect.Parameters["TintColorB"].SetValue(tintC.ToVector3());
            // The icon passes black for the unmasked color instead of a part's own unmasked color.
            _effect.Parameters["UnmaskedColor"].SetValue(Color.Black.ToVector3());

            foreach (SkinnedMesh mesh in model.Meshes)
            {
                foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    DrawSkinnedMesh(mesh);
                }
            }

            // Restores the saved bindings before returning the finished target.
            graphicsDevice.SetRenderTargets(previousTargets);
            return target;
        }

        public void Update(GameTime gameTime)
        {
            // Only one clock advances per frame. While walking, the step comes from
            // WalkDistanceThisFrame, not elapsed time, and is zero when the walk clip failed to
            // load.
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // While walking, walk-cycle time advances with distance covered instead of the clock.
            if (IsWalking)
                _walkAnimationTime += WalkDistanceThisFrame / WalkStrideLength * (WalkClip?.DurationSeconds ?? 0f);
            else
                _idleAnimationTime += seconds;
            RefreshPose();
        }

        private void RefreshPose()
        {
            IReadOnlyDictionary<string, Matrix> pose = EmptyPose;
            // Walking without a walk clip falls back to the idle clip, and the next line then
            // picks the idle clock to match.
            AnimationClip clip = IsWalking ? (WalkClip ?? IdleClip) : IdleClip;
            float time = IsWalking && WalkClip != null ? _walkAnimationTime : _idleAnimationTime;
            // With AnimateIdle off or no clip loaded, the empty pose leaves every bone at
            // identity, though rest corrections still apply to skinned parts.
            if (AnimateIdle && clip != null)
            {
                clip.Sample(time, _sampledPose);
                pose = _sampledPose;
            }

            foreach (CharacterPart part in _equippedParts)
            {
                if (part.NeedsPerVertexSkinning)
                {
                    var bones = part.Model.Bones;
                    // Bounded by both counts so a model with more bones than matrices cannot write
                    // past the array; each result is stored at the bone's own Index.
                    for (int i = 0; i < bones.Count && i < part.BoneMatrices.Length; i++)
                    {
                        var bone = bones[i];
                        // The matrix is the bone's rest correction, found through its ancestors,
                        // times its sampled pose, which is also inherited from the nearest posed
                        // ancestor.
                        part.BoneMatrices[bone.Index] = RestCorrectionFor(bone) * PoseFor(bone, pose);
                    }
                }
                else if (part.AttachBoneName != null)
                {
                    // Rigid parts are recomputed from the anchor's current pose; their bone
                    // matrices stay identity.
                    part.AttachmentTransform = ComputeAttachmentTransform(part.Model, part.AttachBoneName, pose);
                }
            }
        }

        /// <summary>
        /// Walks from the bone up through its parents and returns the first pose entry found, so a
        /// bone without its own track moves with its nearest posed ancestor; identity when none has
        /// one.
        /// </summary>
        private static Matrix PoseFor(Bone bone, IReadOnlyDictionary<string, Matrix> pose)
        {
            for (var b = bone; b != null; b = b.HasParent ? b.Parent : null)
            {
                if (pose.TryGetValue(b.Name, out var m)) return m;
            }
            return Matrix.Identity;
        }

        /// <summary>
        /// The rotation comes from the quaternion, then translation is written into the matrix's
        /// translation row.
        /// </summary>
        private static Matrix FromQuaternionTranslation(float qx, float qy, float qz, float qw, float tx, float ty, float tz)
        {
            Matrix m = Matrix.CreateFromQuaternion(new Quaternion(qx, qy, qz, qw));
            m.Translation = new Vector3(tx, ty, tz);
            return m;
        }

        /// <summary>
        /// Same ancestor walk as PoseFor but over the active body type's corrections, so every
        /// descendant of a corrected bone inherits that correction unless it has its own entry.
        /// </summary>
        private Matrix RestCorrectionFor(Bone bone)
        {
            var cursor = bone;
            while (cursor != null)
            {
                if (_restPoseCorrections.TryGetValue(cursor.Name, out var correction)) return correction;
                cursor = cursor.HasParent ? cursor.Parent : null;
            }
            return Matrix.Identity;
        }

        /// <summary>
        /// Shared view, projection and lighting are set once per frame; each mesh then sets its own
        /// bone, world and tint parameters in DrawMesh.
        /// </summary>
        public void Draw(Matrix world, Matrix view, Matrix projection)
        {
            _effect.Parameters["View"].SetValue(view);
            _effect.Parameters["Projection"].SetValue(projection);
            _effect.Parameters["LightDirection"].SetValue(LightDirection);
            _effect.Parameters["AmbientColor"].SetValue(AmbientColor);
            _effect.Parameters["DiffuseLightColor"].SetValue(DiffuseLightColor);

            // Translucent sub-meshes (e.g. round glasses' lens) are drawn in a
            // second pass with alpha blending and depth writes off, after
            // every opaque mesh.
            List<(CharacterPart Part, SkinnedMesh Mesh, SubMeshOverride Override)> translucentDraws = null;
            foreach (CharacterPart part in _equippedParts)
            {
                foreach (SkinnedMesh mesh in part.Model.Meshes)
                {
                    SubMeshOverride overrideEntry = part.SubMeshOverrides?.GetValueOrDefault(mesh.Name);
                    // Meshes with no override, or an override alpha of 0.999 or more, are drawn
                    // immediately as opaque.
                    if ((overrideEntry?.Alpha ?? 1f) < 0.999f)
                    {
                        (translucentDraws ??= new()).Add((part, mesh, overrideEntry));
                        continue;
                    }
                    DrawMesh(part, mesh, overrideEntry, world);
                }
            }

            // With no translucent meshes the device states are left untouched.
            if (translucentDraws == null) return;

            // Translucent meshes blend non-premultiplied and read depth without writing it, so
            // lenses are hidden by nearer opaque geometry without hiding what lies behind them.
            GraphicsDevice device = _effect.GraphicsDevice;
            BlendState prevBlend = device.BlendState;
            DepthStencilState prevDepth = device.DepthStencilState;
            device.BlendState = BlendState.NonPremultiplied;
            device.DepthStencilState = DepthStencilState.DepthRead;
            foreach ((CharacterPart part, SkinnedMesh mesh, SubMeshOverride overrideEntry) in translucentDraws)
                DrawMesh(part, mesh, overrideEntry, world);
            // The caller's blend and depth states are restored after the translucent pass.
            device.BlendState = prevBlend;
            device.DepthStencilState = prevDepth;
        }

        /// <summary>
        /// Draws the whole index buffer as a triangle list; 300 indices give 100 triangles.
        /// </summary>
        private void DrawSkinnedMesh(SkinnedMesh mesh)
        {
            GraphicsDevice device = _effect.GraphicsDevice;
            device.SetVertexBuffer(mesh.VertexBuffer);
            device.Indices = mesh.IndexBuffer;
            device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mesh.IndexBuffer.IndexCount / 3);
        }

        /// <summary>
        /// The bone columns are repacked on every mesh draw, so a part with several sub-meshes
        /// packs the same matrices once per sub-mesh.
        /// </summary>
        private void DrawMesh(CharacterPart part, SkinnedMesh mesh, SubMeshOverride overrideEntry, Matrix world)
        {
            // Skinned parts pass their per-bone matrices; rigidly attached
            // parts keep identity bone matrices and move through
            // AttachmentTransform instead.
            PackBoneColumns(part.BoneMatrices, part.PackedBoneColumns);
            _effect.Parameters["BoneColumns"].SetValue(part.PackedBoneColumns);
            // For attached parts the bone's placement comes before the character's world matrix;
            // skinned parts use identity here and move only through their bone columns.
            _effect.Parameters["World"].SetValue(part.AttachmentTransform * world);
            // Each setting falls back to the part's own value when the sub-mesh has no override,
            // and alpha falls back to fully opaque.
            _effect.Parameters["RGBMapTexture"].SetValue(overrideEntry?.RgbMapTexture ?? part.RgbMapTexture);
            _effect.Parameters["TintColorR"].SetValue((overrideEntry?.TintA ?? part.TintA).ToVector3());
            _effect.Parameters["TintColorG"].SetValue((overrideEntry?.TintB ?? part.TintB).ToVector3());
            _effect.Parameters["TintColorB"].SetValue((overrideEntry?.TintC ?? part.TintC).ToVector3());
            _effect.Parameters["UnmaskedColor"].SetValue((overrideEntry?.UnmaskedColor ?? part.UnmaskedColor).ToVector3());
            _effect.Parameters["Alpha"].SetValue(overrideEntry?.Alpha ?? 1f);

            foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                DrawSkinnedMesh(mesh);
            }
        }
    }
}
