/*
 * Builds a bare humanoid from a fixed bone table: one GameObject per bone, parented and offset as
 * listed. It then adds an Animator whose Avatar maps each HumanBodyBones value to its GameObject's
 * name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoxiPlayer
{
    /// <summary>A humanoid placeholder avatar: a Transform hierarchy (no mesh) with an Animator mapping HumanBodyBones.</summary>
    public static class Avatars
    {
        // bone, parent, local position (metres), as a 1.7 m T-posed character
        static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 pos)[] Skeleton =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0, 0.95f, 0)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 0.15f, 0)),
            (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0, 0.15f, 0)),
            (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0, 0.15f, 0)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.LeftShoulder, HumanBodyBones.UpperChest, new Vector3(-0.05f, 0.1f, 0)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, new Vector3(-0.1f, 0, 0)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.28f, 0, 0)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0, 0)),
            (HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftHand, new Vector3(-0.08f, 0, 0.02f)),
            (HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexProximal, new Vector3(-0.03f, 0, 0)),
            (HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftIndexIntermediate, new Vector3(-0.02f, 0, 0)),
            (HumanBodyBones.RightShoulder, HumanBodyBones.UpperChest, new Vector3(0.05f, 0.1f, 0)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, new Vector3(0.1f, 0, 0)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.28f, 0, 0)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.25f, 0, 0)),
            (HumanBodyBones.RightIndexProximal, HumanBodyBones.RightHand, new Vector3(0.08f, 0, 0.02f)),
            (HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexProximal, new Vector3(0.03f, 0, 0)),
            (HumanBodyBones.RightIndexDistal, HumanBodyBones.RightIndexIntermediate, new Vector3(0.02f, 0, 0)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0, -0.4f, 0)),
            (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, new Vector3(0, -0.05f, 0.12f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0, -0.4f, 0)),
            (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, new Vector3(0, -0.05f, 0.12f)),
        };

        /// <summary>
        /// World heights follow by summing the offsets: hips at 0.95 m, head at 0.95 + 0.1 + 0.15 +
        /// 0.15 + 0.15 + 0.1 = 1.6 m, and feet at 0.08 m. The left hand sits 0.68 m left of centre.
        /// No rotations are set, so every bone starts at identity.
        /// </summary>
        public static Animator Humanoid(string name, bool withFingers = true)
        {
            var root = new GameObject(name);
            var bones = new Dictionary<HumanBodyBones, Transform>();
            var map = new Dictionary<HumanBodyBones, string>();
            // The table lists each parent before its children, so bones[parent] is filled by the
            // time a child is reached. A table with a child listed first would throw
            // KeyNotFoundException.
            foreach (var (bone, parent, pos) in Skeleton)
            {
                // The only finger bones in the table are the index ones, so this drops every
                // finger. Their children are dropped too, since those names also contain Index.
                if (!withFingers && bone.ToString().Contains("Index")) continue;
                var t = new GameObject(name + "_" + bone).transform;
                // LastBone marks an entry that hangs directly under the root object; Hips is the
                // only such entry.
                t.SetParent(parent == HumanBodyBones.LastBone ? root.transform : bones[parent], false);
                t.localPosition = pos;
                bones[bone] = t;
                // Names such as "MOXI Avatar_LeftHand" are unique per bone, so each name in the
                // map picks out exactly one transform.
                map[bone] = t.name;
            }
            var animator = root.AddComponent<Animator>();
            // The Avatar is built from the bone-to-name map alone, after all transforms exist.
            // With withFingers false, the map simply has no finger entries.
            animator.avatar = Avatar.Humanoid(map);
            return animator;
        }
    }
}
