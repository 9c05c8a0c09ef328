// Stands in for the Liru3D skinned-model library: one mesh of a SkinnedModel, drawn by the caller
// with its own effect. Vertices: Position (Vector3), Normal (Vector3), TextureCoordinate (Vector2),
// BlendIndices (Byte4), BlendWeight (Vector4); triangle-list indices.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Liru3D.Models;

public class SkinnedMesh
{
    public string Name { get; }
    /// <summary>Model-space bounds at the rest pose.</summary>
    public BoundingSphere BoundingSphere { get; }
    public VertexBuffer VertexBuffer { get; }
    public IndexBuffer IndexBuffer { get; }

    internal SkinnedMesh(string name, BoundingSphere boundingSphere, VertexBuffer vertexBuffer, IndexBuffer indexBuffer)
    {
        Name = name;
        BoundingSphere = boundingSphere;
        VertexBuffer = vertexBuffer;
        IndexBuffer = indexBuffer;
    }
}
