using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Rendering;

/// <summary>
/// A model whose parts never move (a building, a tree, a lamp, a vehicle body), loaded once from
/// the built Meshes/... content, measured, and drawn with the lit effect the caller has set up
/// (DoubleSidedLit: its View, Projection and lights; this sets World, Texture and TintColor).
/// </summary>
public sealed class StaticMesh
{
    private readonly List<(ModelMeshPart Part, Matrix Bone, Texture2D? Texture, Vector3 Diffuse)> _parts = new();

    /// <summary>The box round every vertex, in the model's own space.</summary>
    public BoundingBox Bounds { get; private set; }

    public Vector3 Size => Bounds.Max - Bounds.Min;

    /// <summary>
    /// Loads <paramref name="asset"/>. A part takes the texture its material was built with;
    /// a part without one takes the texture named after its mesh in
    /// <paramref name="textureFolder"/> when that was built, else whatever Draw is given.
    /// </summary>
    public static StaticMesh Load(GraphicsDevice device, ContentManager content, string asset, string textureFolder)
    {
        var model = content.Load<Model>(asset);
        var bones = new Matrix[model.Bones.Count];
        model.CopyAbsoluteBoneTransformsTo(bones);
        var mesh = new StaticMesh();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (ModelMesh modelMesh in model.Meshes)
        {
            Matrix bone = bones[modelMesh.ParentBone.Index];
            Texture2D? named = null;
            bool looked = false;
            foreach (ModelMeshPart part in modelMesh.MeshParts)
            {
                var material = part.Effect as BasicEffect;
                Texture2D? texture = material?.Texture;
                if (texture is null && !looked)
                {
                    looked = true;
                    try { named = content.Load<Texture2D>(textureFolder + "/" + modelMesh.Name); }
                    catch (ContentLoadException) { named = null; }
                }
                mesh._parts.Add((part, bone, texture ?? named, material?.DiffuseColor ?? Vector3.One));

                // The box is measured from the vertices themselves, placed by their bone.
                VertexElement position = System.Array.Find(part.VertexBuffer.VertexDeclaration.GetVertexElements(),
                    e => e.VertexElementUsage == VertexElementUsage.Position);
                int stride = part.VertexBuffer.VertexDeclaration.VertexStride;
                var points = new Vector3[part.NumVertices];
                part.VertexBuffer.GetData(part.VertexOffset * stride + position.Offset, points, 0, points.Length, stride);
                foreach (Vector3 point in points)
                {
                    Vector3 placed = Vector3.Transform(point, bone);
                    min = Vector3.Min(min, placed);
                    max = Vector3.Max(max, placed);
                }
            }
        }
        // A model with no vertices measures nothing, at the origin.
        mesh.Bounds = min.X <= max.X ? new BoundingBox(min, max) : new BoundingBox();
        return mesh;
    }

    public void Draw(GraphicsDevice device, Effect effect, Matrix world, Texture2D fallback)
        => Draw(device, effect, world, fallback, Vector3.One);

    /// <summary>Draws every part at <paramref name="world"/>; <paramref name="tint"/> multiplies
    /// each part's own colour, and untextured parts use <paramref name="fallback"/>.</summary>
    public void Draw(GraphicsDevice device, Effect effect, Matrix world, Texture2D fallback, Vector3 tint)
    {
        foreach (var (part, bone, texture, diffuse) in _parts)
        {
            if (part.PrimitiveCount == 0) continue;
            effect.Parameters["World"].SetValue(bone * world);
            effect.Parameters["Texture"].SetValue(texture ?? fallback);
            effect.Parameters["TintColor"].SetValue(diffuse * tint);
            device.SetVertexBuffer(part.VertexBuffer);
            device.Indices = part.IndexBuffer;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
            }
        }
    }
}
