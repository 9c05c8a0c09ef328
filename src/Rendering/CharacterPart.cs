/*
 * Holds per-part rendering settings for a skinned character: a model with an RGB-map texture,
 * three tints and an unmasked color, optional per-submesh overrides keyed by name that carry their
 * own texture, tints and alpha, plus bone and attachment data.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Liru3D.Models;

namespace WelneLia.Core.Rendering;

public class SubMeshOverride
{
    public Texture2D RgbMapTexture { get; }
    public Color TintA { get; set; } = Color.White;
    public Color TintB { get; set; } = Color.White;
    public Color TintC { get; set; } = Color.White;
    public Color UnmaskedColor { get; set; } = Color.White;
    public float Alpha { get; set; } = 1f;

    public SubMeshOverride(Texture2D rgbMapTexture)
    {
        RgbMapTexture = rgbMapTexture;
    }
}

public class CharacterPart
{
    public SkinnedModel Model { get; }
    public Texture2D RgbMapTexture { get; }
    public Color TintA { get; set; } = Color.White;
    public Color TintB { get; set; } = Color.White;
    public Color TintC { get; set; } = Color.White;
    /// <summary>
    /// Defaults to black here, while SubMeshOverride defaults its unmasked color to white.
    /// </summary>
    public Color UnmaskedColor { get; set; } = Color.Black;
    public IReadOnlyDictionary<string, SubMeshOverride>? SubMeshOverrides { get; set; }
    public Matrix AttachmentTransform { get; set; } = Matrix.Identity;
    /// <summary>
    /// Starts as an empty array rather than null, so readers see zero length until bone data is
    /// assigned.
    /// </summary>
    public Matrix[] BoneMatrices { get; set; } = Array.Empty<Matrix>();
    public bool NeedsPerVertexSkinning { get; set; }
    public Vector4[] PackedBoneColumns { get; set; } = Array.Empty<Vector4>();
    public string? AttachBoneName { get; set; }

    public CharacterPart(SkinnedModel model, Texture2D rgbMapTexture)
    {
        Model = model;
        RgbMapTexture = rgbMapTexture;
    }
}
