/*
 * Holds an avatar's MoxiBone list and looks bones up by their MoxiPosition id.
 */
using System.Collections.Generic;
using MoxiSdk.Model;

namespace MoxiSdk.Avatar
{
    /// <summary>
    /// An avatar's bones by position; bone positions are in the avatar's space
    /// </summary>
    internal class MoxiSkeleton
    {
        public List<MoxiBone> Bones = new List<MoxiBone>();

        public void InitialSkeleton(MoxiBone[] bones)
        {
            Bones = new List<MoxiBone>(bones);
        }

        public MoxiBone GetBone(MoxiEnum.MoxiPosition position)
        {
            // A linear search that returns the first bone with that Id, or null when no bone has
            // it.
            return Bones.Find(b => b.Id == position);
        }

        public MxVector3 GetBonePosition(MoxiEnum.MoxiPosition position)
        {
            var bone = GetBone(position);
            // A missing bone gives (0, 0, 0).
            return bone == null ? new MxVector3() : new MxVector3(bone.PositionX, bone.PositionY, bone.PositionZ);
        }
    }
}
