/*
 * Holds one name-to-bone lookup across the body and any merged models. MergeBones uses TryAdd, so
 * the first bone under a name keeps it and later duplicates are ignored.
 */
using System.Collections.Generic;
using Liru3D.Models;

namespace WelneLia.Core.Rendering
{
    public class CharacterRig
    {
        private readonly Dictionary<string, Bone> _bonesByName = new();

        public SkinnedModel BodyModel { get; }
        public IReadOnlyDictionary<string, Bone> BonesByName => _bonesByName;

        public CharacterRig(SkinnedModel bodyModel)
        {
            BodyModel = bodyModel;
            MergeBones(bodyModel);
        }

        public void MergeBones(SkinnedModel model)
        {
            foreach (Bone bone in model.Bones)
                _bonesByName.TryAdd(bone.Name, bone);
        }
    }
}
