// Stands in for the Liru3D skinned-model library's content writer: the .xnb layout that
// Liru3D.Models.SkinnedModelReader reads back.
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;

namespace Liru3D.Pipeline;

[ContentTypeWriter]
public class SkinnedModelWriter : ContentTypeWriter<SkinnedModelContent>
{
    protected override void Write(ContentWriter output, SkinnedModelContent value)
    {
        output.Write(value.Bones.Count);
        foreach (SkinnedBoneContent bone in value.Bones)
        {
            output.Write(bone.Name);
            output.Write(bone.ParentIndex);
            output.Write(bone.Offset);
        }
        output.Write(value.Meshes.Count);
        foreach (SkinnedMeshContent mesh in value.Meshes)
        {
            output.Write(mesh.Name);
            output.Write(mesh.BoundingSphere.Center);
            output.Write(mesh.BoundingSphere.Radius);
            output.WriteObject(mesh.VertexBuffer);
            output.WriteObject(mesh.Indices);
        }
    }

    public override string GetRuntimeReader(TargetPlatform targetPlatform) => "Liru3D.Models.SkinnedModelReader, Liru3D";

    public override string GetRuntimeType(TargetPlatform targetPlatform) => "Liru3D.Models.SkinnedModel, Liru3D";
}
