// Stands in for the Liru3D skinned-model library's processor: turns an imported scene with one
// skeleton into a SkinnedModel's bones (parents first, with inverse bind matrices) and meshes (one
// vertex and index buffer each, with up to four bone weights per vertex).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace Liru3D.Pipeline;

public record SkinnedBoneContent(string Name, int ParentIndex, Matrix Offset);

public record SkinnedMeshContent(string Name, BoundingSphere BoundingSphere, VertexBufferContent VertexBuffer, IndexCollection Indices);

public class SkinnedModelContent
{
    public List<SkinnedBoneContent> Bones { get; } = new();
    public List<SkinnedMeshContent> Meshes { get; } = new();
}

[ContentProcessor(DisplayName = "Skinned Model - Liru3D")]
public class SkinnedModelProcessor : ContentProcessor<NodeContent, SkinnedModelContent>
{
    // Position, Normal, TextureCoordinate, BlendIndices, BlendWeight.
    private const int Stride = 12 + 12 + 8 + 4 + 16;

    public override SkinnedModelContent Process(NodeContent input, ContentProcessorContext context)
    {
        BoneContent skeleton = MeshHelper.FindSkeleton(input)
            ?? throw new InvalidContentException("A skinned model needs a skeleton.", input.Identity);
        IList<BoneContent> bones = MeshHelper.FlattenSkeleton(skeleton);
        var model = new SkinnedModelContent();
        var indexByName = new Dictionary<string, int>();
        foreach (BoneContent bone in bones)
        {
            indexByName.Add(bone.Name, model.Bones.Count);
            model.Bones.Add(new SkinnedBoneContent(bone.Name, bone.Parent is BoneContent parent ? bones.IndexOf(parent) : -1, Matrix.Invert(bone.AbsoluteTransform)));
        }
        AddMeshes(input, indexByName, model.Meshes);
        return model;
    }

    private static void AddMeshes(NodeContent node, Dictionary<string, int> boneIndexByName, List<SkinnedMeshContent> into)
    {
        if (node is MeshContent mesh)
        {
            MeshHelper.CalculateNormals(mesh, false);
            foreach (GeometryContent geometry in mesh.Geometry)
                into.Add(BuildMesh(mesh.Name, geometry, mesh.AbsoluteTransform, boneIndexByName));
        }
        foreach (NodeContent child in node.Children)
            AddMeshes(child, boneIndexByName, into);
    }

    private static SkinnedMeshContent BuildMesh(string name, GeometryContent geometry, Matrix toModel, Dictionary<string, int> boneIndexByName)
    {
        VertexContent vertices = geometry.Vertices;
        int count = vertices.VertexCount;
        if (!vertices.Channels.Contains(VertexChannelNames.Weights(0)))
            throw new InvalidContentException($"Mesh {name} has no bone weights.", geometry.Parent.Identity);

        // Vertices are baked into model space, where the bones' inverse bind matrices apply.
        Vector3[] positions = vertices.Positions.Select(p => Vector3.Transform(p, toModel)).ToArray();
        IEnumerable<Vector3> normals = vertices.Channels.Get<Vector3>(VertexChannelNames.Normal(0))
            .Select(n => Vector3.Normalize(Vector3.TransformNormal(n, toModel)));
        IEnumerable<Vector2> uvs = vertices.Channels.Contains(VertexChannelNames.TextureCoordinate(0))
            ? vertices.Channels.Get<Vector2>(VertexChannelNames.TextureCoordinate(0))
            : new Vector2[count];
        var blendIndices = new Byte4[count];
        var blendWeights = new Vector4[count];
        var weightChannel = vertices.Channels.Get<BoneWeightCollection>(VertexChannelNames.Weights(0));
        for (int i = 0; i < count; i++)
        {
            BoneWeightCollection weights = weightChannel[i];
            weights.NormalizeWeights(4);
            var index = new float[4];
            var weight = new float[4];
            for (int j = 0; j < weights.Count; j++)
            {
                if (!boneIndexByName.TryGetValue(weights[j].BoneName, out int boneIndex))
                    throw new InvalidContentException($"Mesh {name} is weighted to {weights[j].BoneName}, which is not in the skeleton.", geometry.Parent.Identity);
                index[j] = boneIndex;
                weight[j] = weights[j].Weight;
            }
            blendIndices[i] = new Byte4(index[0], index[1], index[2], index[3]);
            blendWeights[i] = new Vector4(weight[0], weight[1], weight[2], weight[3]);
        }

        var vertexBuffer = new VertexBufferContent(count * Stride);
        vertexBuffer.VertexDeclaration.VertexStride = Stride;
        vertexBuffer.VertexDeclaration.VertexElements.Add(new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0));
        vertexBuffer.VertexDeclaration.VertexElements.Add(new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0));
        vertexBuffer.VertexDeclaration.VertexElements.Add(new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));
        vertexBuffer.VertexDeclaration.VertexElements.Add(new VertexElement(32, VertexElementFormat.Byte4, VertexElementUsage.BlendIndices, 0));
        vertexBuffer.VertexDeclaration.VertexElements.Add(new VertexElement(36, VertexElementFormat.Vector4, VertexElementUsage.BlendWeight, 0));
        vertexBuffer.Write(0, Stride, positions);
        vertexBuffer.Write(12, Stride, normals);
        vertexBuffer.Write(24, Stride, uvs);
        vertexBuffer.Write(32, Stride, blendIndices);
        vertexBuffer.Write(36, Stride, blendWeights);

        return new SkinnedMeshContent(name, BoundingSphere.CreateFromPoints(positions), vertexBuffer, geometry.Indices);
    }
}
