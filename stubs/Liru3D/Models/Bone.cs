// Stands in for the Liru3D skinned-model library: one bone of a SkinnedModel's hierarchy.
using Microsoft.Xna.Framework;

namespace Liru3D.Models;

public class Bone
{
    /// <summary>Position in <see cref="SkinnedModel.Bones"/>, the row of this bone's skinning matrix.</summary>
    public int Index { get; }
    public string Name { get; }
    /// <summary>Null for a root bone.</summary>
    public Bone? Parent { get; }
    public bool HasParent => Parent != null;
    /// <summary>
    /// Inverse bind matrix: takes a vertex from model space at the rest pose into this bone's space.
    /// </summary>
    public Matrix Offset { get; }

    internal Bone(int index, string name, Bone? parent, Matrix offset)
    {
        Index = index;
        Name = name;
        Parent = parent;
        Offset = offset;
    }
}
