// Stands in for the Liru3D skinned-model library: reads the SkinnedModel .xnb that its content
// pipeline (Pipeline/SkinnedModelWriter.cs) writes.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Liru3D.Models;

internal sealed class SkinnedModelReader : ContentTypeReader<SkinnedModel>
{
    protected override SkinnedModel Read(ContentReader input, SkinnedModel existingInstance)
    {
        var bones = new Bone[input.ReadInt32()];
        for (int i = 0; i < bones.Length; i++)
        {
            string name = input.ReadString();
            // -1 for a root; a parent is always written before its children.
            int parentIndex = input.ReadInt32();
            bones[i] = new Bone(i, name, parentIndex < 0 ? null : bones[parentIndex], input.ReadMatrix());
        }

        var meshes = new SkinnedMesh[input.ReadInt32()];
        for (int i = 0; i < meshes.Length; i++)
        {
            string name = input.ReadString();
            var bounds = new BoundingSphere(input.ReadVector3(), input.ReadSingle());
            meshes[i] = new SkinnedMesh(name, bounds, input.ReadObject<VertexBuffer>(), input.ReadObject<IndexBuffer>());
        }
        return new SkinnedModel(bones, meshes);
    }
}
