// Stand-in for UniVRM's UniHumanoid.Humanoid (a Unity package, not served by a registry): the humanoid bone
// map of a loaded avatar, read from the avatar's Animator.
using UnityEngine;

namespace UniHumanoid
{
    public class Humanoid : MonoBehaviour
    {
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            var animator = GetComponent<Animator>();
            return animator == null ? null : animator.GetBoneTransform(bone);
        }

        public Transform Chest => GetBoneTransform(HumanBodyBones.Chest);
        public Transform UpperChest => GetBoneTransform(HumanBodyBones.UpperChest);
    }
}
