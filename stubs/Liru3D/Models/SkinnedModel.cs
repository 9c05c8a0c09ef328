// Stands in for the Liru3D skinned-model library: a model whose meshes are skinned to one bone
// hierarchy, loaded with Content.Load<SkinnedModel>.
namespace Liru3D.Models;

public class SkinnedModel
{
    /// <summary>Parents come before their children.</summary>
    public IReadOnlyList<Bone> Bones { get; }
    public int BoneCount => Bones.Count;
    public IReadOnlyList<SkinnedMesh> Meshes { get; }

    internal SkinnedModel(IReadOnlyList<Bone> bones, IReadOnlyList<SkinnedMesh> meshes)
    {
        Bones = bones;
        Meshes = meshes;
    }
}
