/*
 * Drives a humanoid rig in Unity from Moxi motion data and keeps its feet planted while the rig
 * moves. Init builds a parent-linked bone list from the assigned Transforms and hands it to a new
 * MoxiAvatar. It then captures the current pose as the reference for pivots and feet. Each Refresh
 * pulls the latest data from MoxiManager and rotates the enabled bones. It then reports the posed
 * skeleton back to the MoxiAvatar and shifts the hip so the avatar's current pivot foot stays
 * where it was cached. When foot IK is on, it then pins the other foot once both feet have stayed
 * still long enough. Bone Transforms come from the inspector, AutoMappingAvatar or LoadPreset. The
 * preset supplies the bone control map, move mode and smoothing, and Init must run before Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoxiSdk;
using MoxiSdk.Avatar;
using MoxiSdk.Model;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SYVEVO
{
    public class MoxiAvatarController : MonoBehaviour
    {
        /// <summary>
        /// Maps Unity humanoid bones to Moxi positions; AutoMappingAvatar, GetBoneId and FindParent
        /// use it as a filter, so any HumanBodyBones value missing here (Neck, Chest, UpperChest,
        /// fingers) is never mapped, and Spine is what fills the Chest slot.
        /// </summary>
        public static readonly Dictionary<HumanBodyBones, MoxiEnum.MoxiPosition> HUMAN_BONE_NAME_TO_MOXI_BONE =
            new Dictionary<HumanBodyBones, MoxiEnum.MoxiPosition>()
            {
                { // Spine
                    HumanBodyBones.Spine, MoxiEnum.MoxiPosition.Chest
                },
                { // LeftShoulder
                    HumanBodyBones.LeftShoulder, MoxiEnum.MoxiPosition.LeftShoulder
                },
                { // LeftUpperArm
                    HumanBodyBones.LeftUpperArm, MoxiEnum.MoxiPosition.LeftArm
                },
                { // LeftLowerArm
                    HumanBodyBones.LeftLowerArm, MoxiEnum.MoxiPosition.LeftForearm
                },
                { // LeftHand
                    HumanBodyBones.LeftHand, MoxiEnum.MoxiPosition.LeftWrist
                },
                { // RightShoulder
                    HumanBodyBones.RightShoulder, MoxiEnum.MoxiPosition.RightShoulder
                },
                { // RightUpperArm
                    HumanBodyBones.RightUpperArm, MoxiEnum.MoxiPosition.RightArm
                },
                { // RightLowerArm
                    HumanBodyBones.RightLowerArm, MoxiEnum.MoxiPosition.RightForearm
                },
                { // RightHand
                    HumanBodyBones.RightHand, MoxiEnum.MoxiPosition.RightWrist
                },
                { // Hips
                    HumanBodyBones.Hips, MoxiEnum.MoxiPosition.Hip
                },
                { // LeftUpperLeg
                    HumanBodyBones.LeftUpperLeg, MoxiEnum.MoxiPosition.LeftThigh
                },
                { // LeftLowerLeg
                    HumanBodyBones.LeftLowerLeg, MoxiEnum.MoxiPosition.LeftCalf
                },
                { // LeftFoot
                    HumanBodyBones.LeftFoot, MoxiEnum.MoxiPosition.LeftFoot
                },
                { // LeftToes
                    HumanBodyBones.LeftToes, MoxiEnum.MoxiPosition.LeftToe
                },
                { // RightUpperLeg
                    HumanBodyBones.RightUpperLeg, MoxiEnum.MoxiPosition.RightThigh
                },
                { // RightLowerLeg
                    HumanBodyBones.RightLowerLeg, MoxiEnum.MoxiPosition.RightCalf
                },
                { // RightFoot
                    HumanBodyBones.RightFoot, MoxiEnum.MoxiPosition.RightFoot
                },
                { // RightToes
                    HumanBodyBones.RightToes, MoxiEnum.MoxiPosition.RightToe
                },
                { // Head
                    HumanBodyBones.Head, MoxiEnum.MoxiPosition.Head
                },
            };

        /// <summary>
        /// Created in InitMoxiAvatar and null before it; it retargets motion, receives the posed
        /// skeleton each frame, and reports the pivot feet that Move and the IK logic read.
        /// </summary>
        protected MoxiAvatar moxiAvatar;
        /// <summary>
        /// Bone hierarchy built once by CreateBones; UpdateMoxiSkeleton reports bones in this
        /// list's order, and Rotate looks up each controlled bone's ParentId here.
        /// </summary>
        private List<MoxiBone> moxiBones;

        //---------------------
        // Inspector properties
        //---------------------
        public GameObject targetAvatar;
        public int moxiIndex;

        /// <summary>
        /// Leg IK solvers; both are initialised in UpdateDefaultPivotFoot and driven only while
        /// bUseIK and bFootIK are set, so they must be assigned whenever bUseIK is true.
        /// </summary>
        public FabricFootIK leftFootIK;
        public FabricFootIK rightFootIK;

        /// <summary>
        /// World positions of these Transforms are sampled every IK frame in RecordLandingPosition
        /// to decide whether the feet are still, so they must be assigned when bUseIK is true.
        /// </summary>
        public Transform leftFootToe;
        public Transform rightFootToe;

        /// <summary>
        /// Master switch for pivot tracking and landing IK; UpdateDefaultPivotFoot can clear it
        /// during the first calibration, after which RecordPreviousPivotFoot and LandingFootIK
        /// return at once.
        /// </summary>
        public bool bUseIK = false;

        /// <summary>
        /// Pivot count seen on the previous frame; a change in it, or any count other than two,
        /// resets the still-foot timer and turns IK off.
        /// </summary>
        private int preFootCount = 0;
        /// <summary>
        /// Seconds both feet have stayed within the step thresholds; once it passes 1.5 IK is
        /// switched on and the value is clamped back to 1.5 before the next delta is added.
        /// </summary>
        private float preFootTimer = 0;
        /// <summary>
        /// True while a foot is being pinned by IK; it makes GetMoveVector keep the previous anchor
        /// pivot, makes ResetCachePivotFoot freeze both pivots, and makes Refresh restore default
        /// foot rotations before posing.
        /// </summary>
        private bool bFootIK = false;
        /// <summary>
        /// Pivot used as the move anchor on the last frame; RecordPreviousPivotFoot reads it before
        /// GetMoveVector overwrites it, which is how the non-anchor foot is chosen for IK.
        /// </summary>
        private CPivotFoot lastFixedPivot;
        /// <summary>
        /// The pivot other than lastFixedPivot when the avatar reports the same two pivots on
        /// consecutive frames; null whenever the pivot set changes.
        /// </summary>
        private CPivotFoot curIKPivot;

        /// <summary>
        /// Foot local rotations captured at first calibration; they are written back whenever IK is
        /// not pinning a foot, which undoes any rotation a previous IK solve left behind.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, Quaternion> defaultFeetLocalRots;
        private Dictionary<MoxiEnum.MoxiPosition, Quaternion> defaultFeetRots;
        /// <summary>
        /// Last sampled positions used to measure per-frame foot motion: foot entries hold
        /// hip-local positions, toe entries hold world positions of leftFootToe and rightFootToe.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, MoxiPivotTransform> preLandingTransforms;
        /// <summary>
        /// Reference type, so entries fetched from the pivot dictionaries are changed in place and
        /// need not be written back into the dictionary.
        /// </summary>
        public class MoxiPivotTransform
        {
            public Vector3 position;
            public Quaternion rotation;
        }

        /// <summary>
        /// Pivot feet copied from the avatar on the last frame; only indices 0 and 1 are cleared,
        /// and equality with the current pivots tells whether the pivot set stayed the same.
        /// </summary>
        private CPivotFoot[] preFoots = new CPivotFoot[4];

        /// <summary>
        /// Latest data pulled from MoxiManager by Refresh or UpdateCurrentMotionData; Rotate
        /// retargets the motion dictionary.
        /// </summary>
        private Dictionary<MoxiEnum.MoxiPosition, MxRawData> currentMxRawDatas;
        private Dictionary<MoxiEnum.MoxiPosition, MxMotionData> currentMxMotionDatas;

        public float skinWidth = 0.08f;

        /// <summary>
        /// Height above targetAvatar's origin, in its local space, at which each pivot is held;
        /// every bone starts at 0.1, and feet and toes are replaced by their calibrated local
        /// height.
        /// </summary>
        protected Dictionary<MoxiEnum.MoxiPosition, float> pivotSkinWidths;
        /// <summary>
        /// Cached world pose of every assigned bone; GetMoveVector pulls the anchor foot back to
        /// its cached position, so freezing a pivot's entry is what keeps that foot planted.
        /// </summary>
        protected Dictionary<MoxiEnum.MoxiPosition, MoxiPivotTransform> pivotsTransform;

        private float defaultFootHeight = 0;

        /// <summary>
        /// Largest allowed difference between the two feet's vertical movement in hip space in one
        /// frame before the feet count as moving.
        /// </summary>
        private float yFootStepThreshold = 0.01f;
        /// <summary>
        /// Largest allowed horizontal movement of each foot in hip space per frame.
        /// </summary>
        private float distFootStepThreshold = 0.002f;
        /// <summary>
        /// Largest allowed horizontal movement of each toe Transform in world space per frame;
        /// world space means any hip shift made by Move also counts here.
        /// </summary>
        private float distFootStepThreshold2 = 0.0035f;
        /// <summary>
        /// Source of the bone control map, move mode and smoothing; Rotate enumerates
        /// BoneControlMap, so Refresh needs a preset.
        /// </summary>
        public AvatarSkeletonPreset preset;

        /// <summary>
        /// Set whenever the bone assignment is rebuilt by AutoMappingAvatar or cleared by
        /// ClearSkeleton.
        /// </summary>
        private bool isPresetDirty = false;

        private void Awake()
        {
        }

        /// <summary>
        /// Initial avatar and setup skeleton
        /// </summary>
        public virtual void Init()
        {
            // Everything Refresh depends on, such as moxiBones, moxiAvatar and the pivot
            // dictionaries, is built here, so an override must still reach InitMoxiAvatar.
            InitMoxiAvatar();
        }

        /// <summary>
        /// Prepare cache data before retarget to avatar, cur data to cacheData.
        /// </summary>
        public virtual void UpdateCacheData()
        {
        }

        /// <summary>
        /// update current motion data
        /// </summary>
        public virtual void UpdateCurrentMotionData()
        {
            // Only refreshes the cached data; no bones are posed and no pivot logic runs.
            currentMxRawDatas = MoxiManager.Instance.GetRawData();
            currentMxMotionDatas = MoxiManager.Instance.GetMotionData();
        }

        /// <summary>
        /// Update sensors data and apply to avator
        /// </summary>
        public virtual void Refresh()
        {
            // Fetches the data itself, so Refresh does not depend on UpdateCurrentMotionData
            // having been called first.
            currentMxRawDatas = MoxiManager.Instance.GetRawData();
            currentMxMotionDatas = MoxiManager.Instance.GetMotionData();

            // While a foot was pinned by IK last frame, its local rotation was changed by the
            // solver; resetting to the calibrated rotation keeps that from leaking into this
            // frame's pose.
            if (bFootIK)
            {
                Skeleton[MoxiEnum.MoxiPosition.LeftFoot].localRotation = defaultFeetLocalRots[MoxiEnum.MoxiPosition.LeftFoot];
                Skeleton[MoxiEnum.MoxiPosition.RightFoot].localRotation = defaultFeetLocalRots[MoxiEnum.MoxiPosition.RightFoot];
            }

            // Order matters: bones are rotated first, then the posed skeleton goes to moxiAvatar,
            // and only after that does Move read the avatar's pivot feet.
            Rotate();
            UpdateMoxiSkeleton();

            // move
            Move();

            // Runs after Move so the IK target is resolved against the hip's final position for
            // this frame.
            LandingFootIK();
        }
        
        /// <summary>
        /// Update Moxi Skeleton
        /// </summary>
        protected void UpdateMoxiSkeleton()
        {
            // Reports one bone per moxiBones entry in the same order, with positions in
            // targetAvatar's local space and rotations in world space.
            MoxiBone[] convertedBones = new MoxiBone[moxiBones.Count];
            //  position and rotation base on local
            for (int i = 0; i < convertedBones.Length; i++)
            {
                // Every id in moxiBones came from a non-null Transform at Init, so this lookup
                // needs those Transforms to stay assigned; Skeleton builds a new dictionary on
                // each access.
                Transform boneTransform = Skeleton[moxiBones[i].Id];
                var targetPos = targetAvatar.transform.InverseTransformPoint(boneTransform.transform.position);
    
                convertedBones[i] = new MoxiBone
                {
                    BoneName = moxiBones[i].BoneName,
                    Id = moxiBones[i].Id,
                    ParentId = moxiBones[i].ParentId,
                    PositionX = targetPos.x,
                    PositionY = targetPos.y,
                    PositionZ = targetPos.z,

                    RotationW = boneTransform.transform.rotation.w,
                    RotationX = boneTransform.transform.rotation.x,
                    RotationY = boneTransform.transform.rotation.y,
                    RotationZ = boneTransform.transform.rotation.z
                };
            }

            // The frame delta goes with the skeleton, so the avatar receives the elapsed time
            // between reports.
            moxiAvatar.UpdateSkeleton(convertedBones, Time.deltaTime);
        }
        
        /// <summary>
        /// Same posing as the protected Rotate but for caller-supplied motion data. Its parent test
        /// checks only that the key is present, so a parent whose retargeted data is identity is
        /// still used as the parent rotation.
        /// </summary>
        public void Rotate(Dictionary<MoxiEnum.MoxiPosition, MxMotionData> currentMxMotionDatas)
        {
            // The parameter shadows the field of the same name, so only the passed dictionary is
            // retargeted here.
            var retargetMotionDatas = moxiAvatar.RetargetMotion(currentMxMotionDatas);
            foreach (var bc in this.BoneControlMap)
            {
                if (bc.status != eBoneControlStatus.ENABLE)         // control by application
                {
                    continue;
                }
                MoxiEnum.MoxiPosition motionKey = bc.controllerPosition;
                Transform currentBone = Skeleton[bc.controllerPosition];

                if (retargetMotionDatas.ContainsKey(motionKey) &&
                    !retargetMotionDatas[motionKey].Equals(MxMotionData.identity))
                {
                    // Have motion and motion is different than zero.
                    MoxiEnum.MoxiPosition parentKey =
                        moxiBones.Where(mb => mb.Id == bc.controllerPosition).First().ParentId;

                    if (parentKey == MoxiEnum.MoxiPosition.None)
                    {
                        // Rotate root bone
                        Quaternion targetRot =
                            MoxiDataConverter.ConvertMxMotionDataToQuaternion(retargetMotionDatas[bc.controllerPosition]);
                        currentBone.localRotation =
                            Quaternion.Inverse(currentBone.parent.rotation) *
                            currentBone.root.rotation *
                            targetRot;
                    }
                    else
                    {
                        // Rotate normal bone
                        Quaternion parentRot;
                        if (retargetMotionDatas.ContainsKey(parentKey))
                        {
                            parentRot = MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                retargetMotionDatas[parentKey]);
                            Quaternion targetRot =
                                MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                    retargetMotionDatas[bc.controllerPosition]);
                            currentBone.localRotation = Quaternion.Inverse(parentRot) * targetRot;
                        }
                        else
                        {
                            parentRot = Skeleton[parentKey].rotation;
                            Quaternion targetRot =
                                MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                    retargetMotionDatas[bc.controllerPosition]);
                            currentBone.localRotation =
                                Quaternion.Inverse(parentRot) *
                                currentBone.root.rotation *
                                targetRot;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Apply the retargeted motion rotations to the bones.
        /// </summary>
        protected void Rotate()
        {
            // Poses every bone whose control entry is ENABLE and whose retargeted motion is
            // present and not identity; all other bones keep their current rotation.
            var retargetMotionDatas = moxiAvatar.RetargetMotion(currentMxMotionDatas);
            foreach (var bc in this.BoneControlMap)
            {
                if (bc.status != eBoneControlStatus.ENABLE)         // control by application
                {
                    continue;
                }
                MoxiEnum.MoxiPosition motionKey = bc.controllerPosition;
                Transform currentBone = Skeleton[bc.controllerPosition];

                if (retargetMotionDatas.ContainsKey(motionKey) &&
                    !retargetMotionDatas[motionKey].Equals(MxMotionData.identity))
                {
                    // Have motion and motion is different than zero.
                    MoxiEnum.MoxiPosition parentKey =
                        moxiBones.Where(mb => mb.Id == bc.controllerPosition).First().ParentId;

                    // Only the hip is created with ParentId None, so this branch poses the root
                    // bone.
                    if (parentKey == MoxiEnum.MoxiPosition.None)
                    {
                        // Rotate root bone
                        Quaternion targetRot =
                            MoxiDataConverter.ConvertMxMotionDataToQuaternion(retargetMotionDatas[bc.controllerPosition]);
                        // Makes the bone's world rotation equal root.rotation * targetRot, with
                        // the sensor rotation taken in the rig root's space. For example, if the
                        // root is yawed 90° and the target is identity, the hip ends up facing the
                        // root's direction. The hip must have a parent Transform.
                        currentBone.localRotation =
                            Quaternion.Inverse(currentBone.parent.rotation) *
                            currentBone.root.rotation *
                            targetRot;
                    }
                    else
                    {
                        // Rotate normal bone
                        Quaternion parentRot;
                        // When the parent has real motion, both rotations are in the same sensor
                        // space, so their quotient is the local rotation directly. If parentRot
                        // equals targetRot, the local rotation becomes identity.
                        if (retargetMotionDatas.ContainsKey(parentKey) &&
                            !(MxMotionData.identity.Equals(retargetMotionDatas[parentKey])))
                        {
                            parentRot = MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                retargetMotionDatas[parentKey]);
                            Quaternion targetRot =
                                MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                    retargetMotionDatas[bc.controllerPosition]);
                            currentBone.localRotation = Quaternion.Inverse(parentRot) * targetRot;
                        }
                        else
                        {
                            // Without parent motion, the parent's current world rotation is used
                            // instead and the target is lifted into world space through the root
                            // rotation, so the bone still reaches root.rotation * targetRot in
                            // world space.
                            parentRot = Skeleton[parentKey].rotation;
                            Quaternion targetRot =
                                MoxiDataConverter.ConvertMxMotionDataToQuaternion(
                                    retargetMotionDatas[bc.controllerPosition]);
                            currentBone.localRotation =
                                Quaternion.Inverse(parentRot) *
                                currentBone.root.rotation *
                                targetRot;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reset default pivot foot(origin point) and save current transform of all bone.
        /// </summary>
        public void UpdateDefaultPivotFoot()
        {
            // A null pivotsTransform marks the first call; this branch builds all pivot state from
            // the current pose, and later calls only refresh cached poses.
            if (pivotsTransform == null)
            {
                pivotsTransform = new Dictionary<MoxiEnum.MoxiPosition, MoxiPivotTransform>();
                pivotSkinWidths = new Dictionary<MoxiEnum.MoxiPosition, float>();
                preLandingTransforms = new Dictionary<MoxiEnum.MoxiPosition, MoxiPivotTransform>();
                defaultFeetLocalRots = new Dictionary<MoxiEnum.MoxiPosition, Quaternion>();
                defaultFeetRots = new Dictionary<MoxiEnum.MoxiPosition, Quaternion>();

                int bonesCount = Skeleton.Keys.Count;

                foreach (var boneKey in Skeleton.Keys)
                {
                    // Unassigned bones get no entries, so later lookups for them in
                    // pivotsTransform or preLandingTransforms would throw.
                    if (Skeleton[boneKey] == null)
                        continue;

                    var mpTransform = new MoxiPivotTransform
                    {
                        position = Skeleton[boneKey].position,
                        rotation = Skeleton[boneKey].rotation
                    };
                    pivotsTransform.Add(boneKey, mpTransform);
                    pivotSkinWidths.Add(boneKey, 0.1f);

                    mpTransform = new MoxiPivotTransform
                    {
                        position = Vector3.zero,
                        rotation = Quaternion.identity
                    };
                    preLandingTransforms.Add(boneKey, mpTransform);
                }

                // Without both feet there is nothing to plant. The dictionaries are already
                // created, so later calls take the refresh branch and the foot setup below is
                // never retried.
                if (!pivotsTransform.ContainsKey(MoxiEnum.MoxiPosition.LeftFoot) || !pivotsTransform.ContainsKey(MoxiEnum.MoxiPosition.RightFoot))
                {
                    bUseIK = false;   // no feet: no landing foot and no foot IK
                    return;
                }

                // Skin width is the foot's height in targetAvatar's local space; a foot at local y
                // 0.09 is later held at y 0.09 whenever it is the anchor.
                Vector3 tmp = targetAvatar.transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.LeftFoot].position); // world to local
                pivotSkinWidths[MoxiEnum.MoxiPosition.LeftFoot] = tmp.y;
                tmp = targetAvatar.transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.RightFoot].position); // world to local
                preLandingTransforms[MoxiEnum.MoxiPosition.RightFoot].position = tmp;
                pivotSkinWidths[MoxiEnum.MoxiPosition.RightFoot] = tmp.y;

                // reset last landing position
                preLandingTransforms[MoxiEnum.MoxiPosition.LeftFoot].position = Skeleton[MoxiEnum.MoxiPosition.Hip].transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.LeftFoot].position);
                preLandingTransforms[MoxiEnum.MoxiPosition.RightFoot].position = Skeleton[MoxiEnum.MoxiPosition.Hip].transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.RightFoot].position);
                preLandingTransforms[MoxiEnum.MoxiPosition.LeftFoot].rotation = pivotsTransform[MoxiEnum.MoxiPosition.LeftFoot].rotation;
                preLandingTransforms[MoxiEnum.MoxiPosition.RightFoot].rotation = pivotsTransform[MoxiEnum.MoxiPosition.RightFoot].rotation;

                bool bBestResult = true;
                // A toe key is missing only when that toe Transform was null; a zero placeholder
                // keeps RecordLandingPosition's lookup from throwing.
                if (!preLandingTransforms.ContainsKey(MoxiEnum.MoxiPosition.LeftToe))
                {
                    bBestResult = false;

                    MoxiPivotTransform mpTransform = new MoxiPivotTransform
                    {
                        position = Vector3.zero,
                        rotation = Quaternion.identity
                    };
                    preLandingTransforms.Add(MoxiEnum.MoxiPosition.LeftToe, mpTransform);
                }
                else
                {
                    tmp = targetAvatar.transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.LeftToe].position); // world to local
                    pivotSkinWidths[MoxiEnum.MoxiPosition.LeftToe] = tmp.y;
                }

                if (!preLandingTransforms.ContainsKey(MoxiEnum.MoxiPosition.RightToe))
                {
                    bBestResult = false;

                    MoxiPivotTransform mpTransform = new MoxiPivotTransform
                    {
                        position = Vector3.zero,
                        rotation = Quaternion.identity
                    };
                    preLandingTransforms.Add(MoxiEnum.MoxiPosition.RightToe, mpTransform);
                }
                else
                {
                    tmp = targetAvatar.transform.InverseTransformPoint(pivotsTransform[MoxiEnum.MoxiPosition.RightToe].position); // world to local
                    pivotSkinWidths[MoxiEnum.MoxiPosition.RightToe] = tmp.y;
                }

                // With both toe bones assigned, foot IK is turned off; with either missing and
                // bUseIK set, both leg solvers are initialised.
                if (bBestResult)
                    bUseIK = false;
                else if (bUseIK)
                {
                    leftFootIK.Init();
                    rightFootIK.Init();
                }

                // Captured only after both feet are confirmed, since Refresh and LandingFootIK
                // read these entries for both feet.
                defaultFeetRots.Add(MoxiEnum.MoxiPosition.LeftFoot, Skeleton[MoxiEnum.MoxiPosition.LeftFoot].rotation);
                defaultFeetRots.Add(MoxiEnum.MoxiPosition.RightFoot, Skeleton[MoxiEnum.MoxiPosition.RightFoot].rotation);

                defaultFeetLocalRots.Add(MoxiEnum.MoxiPosition.LeftFoot, Skeleton[MoxiEnum.MoxiPosition.LeftFoot].localRotation);
                defaultFeetLocalRots.Add(MoxiEnum.MoxiPosition.RightFoot, Skeleton[MoxiEnum.MoxiPosition.RightFoot].localRotation);

                // Starts pivot tracking from scratch, so the first Move treats whatever pivot it
                // sees as a new anchor.
                lastFixedPivot = null;
                curIKPivot = null;

                preFootCount = 0;
                for (int i = 0; i < 2; i++)
                {
                    preFoots[i] = null;
                }
            }
            else // Here we'll keep the offset foot...
            {
                // Refreshes the cached world pose of every bone but leaves skin widths and landing
                // samples alone; a bone that was null at the first call has no entry, so assigning
                // it later makes this lookup throw.
                int bonesCount = Skeleton.Keys.Count;

                foreach (var boneKey in Skeleton.Keys)
                {
                    if (Skeleton[boneKey] == null)
                        continue;

                    Transform boneT = Skeleton[boneKey];
                    MoxiPivotTransform pivotT = pivotsTransform[boneKey];

                    pivotT.position = boneT.position;
                    pivotT.rotation = boneT.rotation;
                }
            }
        }

        /// <summary>
        /// Update pivots transform
        /// </summary>
        public void ResetCachePivotFoot(int inActivePivot, CPivotFoot[] excludePivots)
        {
            // Chooses how many leading entries of excludePivots keep their cached pose. With IK
            // on, all reported pivots are excluded; with IK off, only the first is excluded; with
            // null, none are. For example, IK off and pivots [LeftFoot, RightFoot] refreshes
            // RightFoot but keeps LeftFoot's old pose.
            int loopCount = bFootIK ? inActivePivot : 1;
            if (excludePivots == null)
                loopCount = 0;

            int bonesCount = Skeleton.Keys.Count;

            bool bSkip = false;
            foreach (var boneKey in Skeleton.Keys)
            {
                if (Skeleton[boneKey] == null)
                    continue;

                bSkip = false;
                for (int i = 0; i < loopCount; i++)
                {
                    if (excludePivots[i].posId == boneKey)
                    {
                        bSkip = true;
                        break;
                    }
                }
                // Only non-excluded bones take their current pose, so an excluded pivot keeps the
                // position GetMoveVector will pull it back to.
                if (!bSkip)
                {
                    Transform boneT = Skeleton[boneKey];
                    MoxiPivotTransform pivotT = pivotsTransform[boneKey];

                    pivotT.position = boneT.position;
                    pivotT.rotation = boneT.rotation;
                }
            }
        }

        /// <summary>
        /// Record pervious pivot transform and update pivot foot
        /// </summary>
        private void RecordPreviousPivotFoot()
        {
            // Decides which foot IK would pin: when the avatar reports the same two pivots as last
            // frame, the one that is not the move anchor becomes curIKPivot.
            if (!bUseIK)
                return;

            int curPivotCount = moxiAvatar.inActivePivotFoot;
            CPivotFoot[] copyPivot = moxiAvatar.pivotFoot;

            // Any change in pivot count, or a count other than two, restarts the stillness wait.
            // For example, going from two pivots to one stores the single pivot, zeroes the timer
            // and turns IK off.
            if ((preFootCount != curPivotCount) || (curPivotCount != 2))
            {
                preFoots[0] = null;
                preFoots[1] = null;
                for (int i = 0; i < curPivotCount; i++)
                {
                    preFoots[i] = copyPivot[i];
                }
                preFootTimer = 0.0f;
                curIKPivot = null;
                bFootIK = false;
            }
            else
            {
                // Counts previous pivots found among the current ones with ==; two hits mean the
                // same pair, in either order.
                int checkCount = 0;
                for (int i = 0; i < curPivotCount; i++)
                {
                    for (int j = 0; j < curPivotCount; j++)
                    {
                        if (preFoots[i] == copyPivot[j])
                        {
                            checkCount++;
                            break;
                        }
                    }
                }

                if (checkCount == curPivotCount)
                {
                    CPivotFoot checkPivot = curIKPivot;

                    // curIKPivot becomes the partner of lastFixedPivot. If lastFixedPivot is not
                    // in the pair, curIKPivot stays as before.
                    for (int i = 0; i < curPivotCount; i++)
                    {
                        if (copyPivot[i] == lastFixedPivot)
                        {
                            if (i == 0)
                            {
                                curIKPivot = copyPivot[1];
                                break;
                            }
                            else
                            {
                                curIKPivot = copyPivot[0];
                                break;
                            }
                        }
                    }

                    // On a new IK foot, that leg's target rotation is set to the foot's cached
                    // world rotation so the pinned foot keeps its orientation.
                    if (checkPivot != curIKPivot)
                    {
                        if (curIKPivot.posId == MoxiEnum.MoxiPosition.LeftFoot)
                        {
                            leftFootIK.SetTargetWorldRotation(pivotsTransform[MoxiEnum.MoxiPosition.LeftFoot].rotation);
                        }
                        else
                        {
                            rightFootIK.SetTargetWorldRotation(pivotsTransform[MoxiEnum.MoxiPosition.RightFoot].rotation);
                        }
                    }
                }
                else
                {
                    // Same pair count but different pivots, so the stillness wait restarts as on a
                    // count change.
                    preFoots[0] = null;
                    preFoots[1] = null;
                    for (int i = 0; i < curPivotCount; i++)
                    {
                        preFoots[i] = copyPivot[i];
                    }
                    preFootTimer = 0.0f;
                    bFootIK = false;
                    curIKPivot = null;
                }
            }

            // Saved in every branch so the next frame compares against this one.
            preFootCount = curPivotCount;
        }

        private void RecordLandingPosition()
        {
            // Feet are sampled in hip space, so whole-body translation from Move does not count as
            // foot motion.
            Vector3 tmpL = Skeleton[MoxiEnum.MoxiPosition.Hip].transform.InverseTransformPoint(Skeleton[MoxiEnum.MoxiPosition.LeftFoot].position);
            Vector3 tmpR = Skeleton[MoxiEnum.MoxiPosition.Hip].transform.InverseTransformPoint(Skeleton[MoxiEnum.MoxiPosition.RightFoot].position);
            
            Vector3 tmpLL = leftFootToe.position;
            Vector3 tmpRR = rightFootToe.position;

            MoxiPivotTransform lastLTrans = preLandingTransforms[MoxiEnum.MoxiPosition.LeftFoot];
            MoxiPivotTransform lastRTrans = preLandingTransforms[MoxiEnum.MoxiPosition.RightFoot];
            MoxiPivotTransform lastLLTrans = preLandingTransforms[MoxiEnum.MoxiPosition.LeftToe];
            MoxiPivotTransform lastRRTrans = preLandingTransforms[MoxiEnum.MoxiPosition.RightToe];

            // Without an IK candidate foot, IK stays off and the timer stays at zero; the samples
            // are still saved below.
            if (curIKPivot != null)
            {
                Vector3 tmpL2 = tmpL - lastLTrans.position;
                Vector3 tmpR2 = tmpR - lastRTrans.position;
                Vector3 tmpLL2 = tmpLL - lastLLTrans.position;
                Vector3 tmpRR2 = tmpRR - lastRRTrans.position;

                // Difference between how far each foot rose or fell this frame; the feet moving
                // together vertically gives a small value.
                float fAbsY = Mathf.Abs(tmpL2.y - tmpR2.y);

                // Y is dropped so only horizontal slide is measured against the distance
                // thresholds.
                tmpL2.y = 0.0f;
                tmpR2.y = 0.0f;
                tmpLL2.y = 0.0f;
                tmpRR2.y = 0.0f;

                float fDistL = tmpL2.magnitude;
                float fDistR = tmpR2.magnitude;
                float fDistL2 = tmpLL2.magnitude;
                float fDistR2 = tmpRR2.magnitude;

                if (fAbsY > yFootStepThreshold)
                {
                    Debug.LogWarning("fAbsY " + fAbsY.ToString());
                }
                
                if (fDistL > distFootStepThreshold)
                {
                    Debug.LogWarning("fDistL " + fDistL.ToString());
                }
                
                if (fDistR > distFootStepThreshold)
                {
                    Debug.LogWarning("fDistR " + fDistR.ToString());
                }
                
                if (fDistL2 > distFootStepThreshold2)
                {
                    Debug.LogWarning("fDistL2 " + fDistL2.ToString());
                }
                
                if (fDistR2 > distFootStepThreshold2)
                {
                    Debug.LogWarning("fDistR2 " + fDistR2.ToString());
                }

                bool bFail = false;
                // All five measures must be strictly below their thresholds, so a value exactly at
                // a threshold counts as movement.
                if ((fAbsY < yFootStepThreshold) &&
                    (fDistL < distFootStepThreshold) &&
                    (fDistR < distFootStepThreshold) &&
                    (fDistL2 < distFootStepThreshold2) &&
                    (fDistR2 < distFootStepThreshold2))
                {
                }
                else
                {
                    bFail = true;
                }

                if (bFail)
                {
                    bFootIK = false;
                    preFootTimer = 0.0f;
                }
                else
                {
                    // IK turns on one still frame after the timer passes 1.5 s. At dt 0.016 the
                    // timer reaches 1.504 after 94 still frames, so IK switches on at the 95th and
                    // the timer is held near 1.5 after that.
                    if (preFootTimer > 1.5f)
                    {
                        bFootIK = true;
                        preFootTimer = 1.5f;
                    }
                    preFootTimer += Time.deltaTime;
                }
            }
            else
            {
                bFootIK = false;
                preFootTimer = 0.0f;
            }

            // The current samples become next frame's baseline whatever the outcome, so each test
            // measures one frame of motion.
            lastLTrans.position = tmpL; // save local space
            lastRTrans.position = tmpR; // save local space
            lastLLTrans.position = tmpLL;
            lastRRTrans.position = tmpRR;
        }

        /// <summary>
        /// Calculate movement by pivot change
        /// </summary>
        /// <returns></returns>
        public virtual Vector3 GetMoveVector()
        {
            // Returns the world offset that moves the anchor pivot from its current position back
            // to its cached position, with its height replaced by the pivot's skin width. Zero is
            // returned when there is no pivot or the first pivot is None.
            Vector3 moveVec = Vector3.zero;
            int curPivotCount = moxiAvatar.inActivePivotFoot;
            CPivotFoot[] copyPivot = moxiAvatar.pivotFoot;

            if (curPivotCount > 0)
            {
                // At most two pivots are ever excluded from the cache refresh.
                curPivotCount = curPivotCount > 2 ? 2 : curPivotCount;

                CPivotFoot curPivot = copyPivot[0];
                if (curPivot.posId != MoxiEnum.MoxiPosition.None)
                {
                    // While a foot is pinned, the previous anchor is kept even if the avatar
                    // reports a different first pivot, so the anchor does not switch to the pinned
                    // foot.
                    if (bFootIK)
                    {
                        curPivot = lastFixedPivot;
                    }

                    // Same anchor as last frame: its cached pose is frozen so it stays put. New
                    // anchor: everything is refreshed, including the new anchor, so there is no
                    // horizontal jump when the anchor changes.
                    if (lastFixedPivot == curPivot)
                    {
                        ResetCachePivotFoot(curPivotCount, copyPivot);
                    }
                    else
                    {
                        ResetCachePivotFoot(curPivotCount, null);
                    }

                    lastFixedPivot = curPivot;

                    MoxiEnum.MoxiPosition pivot = curPivot.posId;
                    Vector3 tmpC = Skeleton[pivot].position;

                    // Example: cached anchor at local x 0.30, skin width 0.09, foot now at x 0.35
                    // and y 0.12. The offset is -0.05 in x and -0.03 in y, which brings the foot
                    // back to its planted spot.
                    Vector3 tmpL = targetAvatar.transform.InverseTransformPoint(pivotsTransform[pivot].position); // world to local
                    tmpL.y = pivotSkinWidths[pivot];

                    Vector3 tmpL2 = targetAvatar.transform.TransformPoint(tmpL); // local to world

                    moveVec = tmpL2 - tmpC;
                }
            }
            else
            {
                Debug.LogWarning("No pivot foot=============================================================");
            }

            return moveVec;
        }

        /// <summary>
        /// Update foot IK
        /// </summary>
        public void LandingFootIK()
        {
            // Does nothing unless IK was left enabled by calibration; defaultFeetLocalRots exists
            // only when that calibration reached the foot setup.
            if (!bUseIK)
                return;
            
            RecordLandingPosition();

            if (bFootIK)
            {
                if (curIKPivot != null)
                {
                    // Targets the foot's cached world position, which stays frozen because both
                    // pivots are excluded from the cache refresh while IK is on.
                    Vector3 wPos = pivotsTransform[curIKPivot.posId].position;

                    if (curIKPivot.posId == MoxiEnum.MoxiPosition.LeftFoot)
                    {
                        leftFootIK.SetTargetWorldPosition(wPos);
                        leftFootIK.ResolveIK();
                    }
                    else
                    {
                        rightFootIK.SetTargetWorldPosition(wPos);
                        rightFootIK.ResolveIK();
                    }
                }
            }
            else
            {
                // When no foot is pinned, both feet go back to their calibrated local rotations,
                // which removes the rotation from any earlier IK solve.
                Skeleton[MoxiEnum.MoxiPosition.LeftFoot].localRotation = defaultFeetLocalRots[MoxiEnum.MoxiPosition.LeftFoot];
                Skeleton[MoxiEnum.MoxiPosition.RightFoot].localRotation = defaultFeetLocalRots[MoxiEnum.MoxiPosition.RightFoot];
            }
        }

        public virtual void Move()
        {
            // record previous pivot foot
            RecordPreviousPivotFoot();

            // move
            Vector3 moveVec = GetMoveVector();

            // With move mode off, only the vertical correction is applied, so the rig can bob to
            // keep its feet at height but never slides across the ground.
            if (!this.EnableMoveMode)
            {
                moveVec.x = 0;
                moveVec.z = 0;
            }

            // Shifting the hip carries the whole body with it, which is what places the anchor
            // foot back on its cached point.
            hip.transform.position += moveVec;
        }

        //----------------
        // Private methods
        //----------------

        /// <summary>
        /// Initial moxi avatar
        /// </summary>
        protected void InitMoxiAvatar()
        {
            // Returns with nothing created, so a later Refresh would fail on null state.
            if (targetAvatar == null)
            {
                Debug.LogError("Init avatar fail, targetAvatar is null.");
                return;
            }

            // CreateBone reads each Transform, so chest, both arms, forearms, hip, thighs and
            // calves must be assigned before this call.
            moxiBones = CreateBones();
            moxiAvatar = MoxiManager.Instance.CreateMoxiAvatar();
            moxiAvatar.InitialSkeleton(moxiBones.ToArray());

            // Captures whatever pose the rig holds right now as the reference for pivot positions,
            // skin widths and foot rotations.
            UpdateDefaultPivotFoot();
        }

        public Dictionary<MoxiEnum.MoxiPosition, Transform> Skeleton
        {
            get
            {
                // Built fresh on each access from the Transform fields, so changes made by
                // SetSkeleton or the inspector show up at once. All 19 keys are always present,
                // and values may be null.
                Dictionary<MoxiEnum.MoxiPosition, Transform> skeleton = new Dictionary<MoxiEnum.MoxiPosition, Transform>()
                {
                    {MoxiEnum.MoxiPosition.Chest, chest},
                    {MoxiEnum.MoxiPosition.LeftShoulder, leftShoulder},
                    {MoxiEnum.MoxiPosition.LeftArm, leftArm},
                    {MoxiEnum.MoxiPosition.LeftForearm, leftForearm},
                    {MoxiEnum.MoxiPosition.LeftWrist, leftHand},
                    {MoxiEnum.MoxiPosition.RightShoulder, rightShoulder},
                    {MoxiEnum.MoxiPosition.RightArm, rightArm},
                    {MoxiEnum.MoxiPosition.RightForearm, rightForearm},
                    {MoxiEnum.MoxiPosition.RightWrist, rightHand},
                    {MoxiEnum.MoxiPosition.Hip, hip},
                    {MoxiEnum.MoxiPosition.LeftThigh, leftThigh},
                    {MoxiEnum.MoxiPosition.LeftCalf, leftCalf},
                    {MoxiEnum.MoxiPosition.LeftFoot, leftFoot},
                    {MoxiEnum.MoxiPosition.LeftToe, leftToe},
                    {MoxiEnum.MoxiPosition.RightThigh, rightThigh},
                    {MoxiEnum.MoxiPosition.RightCalf, rightCalf},
                    {MoxiEnum.MoxiPosition.RightFoot, rightFoot},
                    {MoxiEnum.MoxiPosition.RightToe, rightToe},
                    {MoxiEnum.MoxiPosition.Head, head},
                };
                
                return skeleton;
            }
        }
        
        private MoxiBone CreateBone(MoxiEnum.MoxiPosition self, MoxiEnum.MoxiPosition parent, Transform obj)
        {
            // Position is taken in targetAvatar's local space, matching UpdateMoxiSkeleton's
            // positions.
            var position = targetAvatar.transform.InverseTransformPoint(obj.transform.position);
            // Rotation is taken relative to the rig root's rotation; for a root yawed 90° and a
            // bone whose world rotation is also that 90° yaw, the stored rotation is identity.
            Quaternion rotation = Quaternion.Inverse(Skeleton[MoxiEnum.MoxiPosition.Hip].root.rotation) * obj.rotation;
            
            return new MoxiBone
            {
                BoneName = obj.name,
                Id = self,
                ParentId = parent,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                RotationW = rotation.w,
                RotationX = rotation.x,
                RotationY = rotation.y,
                RotationZ = rotation.z,
            };
        }

        private MoxiEnum.MoxiPosition GetBoneId(string humanName)
        {
            // Turns a humanoid bone name into its Moxi position; "LeftUpperArm" gives LeftArm,
            // while an unmapped name such as "Neck" or an unparsable one gives None.
            if (Enum.TryParse(humanName, out HumanBodyBones bn) && 
                HUMAN_BONE_NAME_TO_MOXI_BONE.ContainsKey(bn))
            {
                return HUMAN_BONE_NAME_TO_MOXI_BONE[bn];
            }

            return MoxiEnum.MoxiPosition.None;
        }

        public List<MoxiBone> CreateBones()
        {
            // The bone order set here is the order UpdateMoxiSkeleton reports in every frame.
            var skeleton = Skeleton;

            List<MoxiBone> bones = new List<MoxiBone>();
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.Chest, MoxiEnum.MoxiPosition.Hip, skeleton[MoxiEnum.MoxiPosition.Chest]));
            // Without a shoulder, the upper arm is parented directly to the chest.
            if (skeleton[MoxiEnum.MoxiPosition.LeftShoulder] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftShoulder, MoxiEnum.MoxiPosition.Chest, skeleton[MoxiEnum.MoxiPosition.LeftShoulder]));
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftArm, MoxiEnum.MoxiPosition.LeftShoulder, skeleton[MoxiEnum.MoxiPosition.LeftArm]));
            }
            else
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftArm, MoxiEnum.MoxiPosition.Chest, skeleton[MoxiEnum.MoxiPosition.LeftArm]));
            }
            if (skeleton[MoxiEnum.MoxiPosition.RightShoulder] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightShoulder, MoxiEnum.MoxiPosition.Chest, skeleton[MoxiEnum.MoxiPosition.RightShoulder]));
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightArm, MoxiEnum.MoxiPosition.RightShoulder, skeleton[MoxiEnum.MoxiPosition.RightArm]));
            }
            else
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightArm, MoxiEnum.MoxiPosition.Chest, skeleton[MoxiEnum.MoxiPosition.RightArm]));
            }
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftForearm, MoxiEnum.MoxiPosition.LeftArm, skeleton[MoxiEnum.MoxiPosition.LeftForearm]));
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightForearm, MoxiEnum.MoxiPosition.RightArm, skeleton[MoxiEnum.MoxiPosition.RightForearm]));
            if (skeleton[MoxiEnum.MoxiPosition.LeftWrist] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftWrist, MoxiEnum.MoxiPosition.LeftForearm, skeleton[MoxiEnum.MoxiPosition.LeftWrist]));
            }
            
            if (skeleton[MoxiEnum.MoxiPosition.RightWrist] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightWrist, MoxiEnum.MoxiPosition.RightForearm, skeleton[MoxiEnum.MoxiPosition.RightWrist]));
            }
            // The hip is the only bone given a None parent, which marks it as the root for Rotate.
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.Hip, MoxiEnum.MoxiPosition.None, skeleton[MoxiEnum.MoxiPosition.Hip]));
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftThigh, MoxiEnum.MoxiPosition.Hip, skeleton[MoxiEnum.MoxiPosition.LeftThigh]));
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightThigh, MoxiEnum.MoxiPosition.Hip, skeleton[MoxiEnum.MoxiPosition.RightThigh]));
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftCalf, MoxiEnum.MoxiPosition.LeftThigh, skeleton[MoxiEnum.MoxiPosition.LeftCalf]));
            bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightCalf, MoxiEnum.MoxiPosition.RightThigh, skeleton[MoxiEnum.MoxiPosition.RightCalf]));
            if (skeleton[MoxiEnum.MoxiPosition.LeftFoot] != null)
            {
                 bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftFoot, MoxiEnum.MoxiPosition.LeftCalf, skeleton[MoxiEnum.MoxiPosition.LeftFoot]));
            };
            if (skeleton[MoxiEnum.MoxiPosition.RightFoot] != null)
            {
                 bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightFoot, MoxiEnum.MoxiPosition.RightCalf, skeleton[MoxiEnum.MoxiPosition.RightFoot]));
            };
            // Toes are parented to their foot id even when that foot was not assigned.
            if (skeleton[MoxiEnum.MoxiPosition.LeftToe] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.LeftToe, MoxiEnum.MoxiPosition.LeftFoot, skeleton[MoxiEnum.MoxiPosition.LeftToe]));
            }
            if (skeleton[MoxiEnum.MoxiPosition.RightToe] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.RightToe, MoxiEnum.MoxiPosition.RightFoot, skeleton[MoxiEnum.MoxiPosition.RightToe]));
            }
            if (skeleton[MoxiEnum.MoxiPosition.Head] != null)
            {
                bones.Add(CreateBone(MoxiEnum.MoxiPosition.Head, MoxiEnum.MoxiPosition.Chest, skeleton[MoxiEnum.MoxiPosition.Head]));
            }
            return bones;
        }
        
        public void AutoMappingAvatar()
        {
            Animator animator;
            // TryGetComponent leaves animator null when there is none, and the ?. then yields a
            // null avatar, which sends the code to the name-matching path.
            targetAvatar.TryGetComponent(out animator);
            Avatar avatar = animator?.avatar;
    
            // 如果 Animator 有 avatar 则用 Avator 来对应 skeleton
            if (avatar != null && avatar.isHuman)
            {
                var bones = avatar.humanDescription.human;
                // Includes targetAvatar itself; Find returns the first Transform in hierarchy
                // order with a matching name, so duplicate names resolve to the earliest one.
                var childTransforms = targetAvatar.GetComponentsInChildren<Transform>().ToList();
                
                for (int i = 0; i < bones.Length; i++)
                {
                    if (Enum.TryParse(bones[i].humanName, out HumanBodyBones bn) &&
                        HUMAN_BONE_NAME_TO_MOXI_BONE.ContainsKey(bn))
                    {
                        var t = childTransforms.Find(tr => tr.name == bones[i].boneName);
                        // A mapped bone whose Transform is not found is set to null, which
                        // overwrites any earlier assignment; positions not listed in the
                        // humanDescription keep their old Transforms.
                        SetSkeleton(HUMAN_BONE_NAME_TO_MOXI_BONE[bn], t);
                    }
                }
            }
            else // 若没 avatar 则在子物件中找对应名称的物件
            {
                var childTransforms = targetAvatar.GetComponentsInChildren<Transform>().ToList();
                // Every mapped position is assigned here, to null when no child carries the exact
                // enum name, for example a child named "LeftUpperArm".
                string[] humanBones = Enum.GetNames(typeof(HumanBodyBones));
                
                for (int i = 0; i < humanBones.Length; i++)
                {
                    HumanBodyBones bn = Enum.Parse<HumanBodyBones>(humanBones[i]);
                    if (HUMAN_BONE_NAME_TO_MOXI_BONE.ContainsKey(bn))
                    {
                        var t = childTransforms.Find(tr => tr.name == humanBones[i]);
                        SetSkeleton(HUMAN_BONE_NAME_TO_MOXI_BONE[bn], t);
                    }
                }
            }
            
            // Marked after either path, even if no bone was found.
            isPresetDirty = true;
        }

        /// <summary>
        /// 是否该骨干是另一个骨干的 child
        /// </summary>
        /// <param name="self">我的骨干 Transform</param>
        /// <param name="bones">另一个骨干目标</param>
        /// <returns>是否是该骨干的 Childe</returns>
        private HumanBodyBones? FindParent(Transform self, HumanBone[] bones)
        {
            // Walks up from self's parent and returns the humanoid bone of the nearest ancestor
            // that is both listed in bones and mapped; an ancestor that is listed but unmapped is
            // skipped, and null is returned at the top of the hierarchy.
            if (self.parent != null)
            {
                bool isExist =
                    Array.Exists(bones, bone => bone.boneName == self.parent.name);
                
                if (isExist)
                {
                    // Array.Find returns the first bone with this name, so with duplicate entries
                    // only the first one's humanName is tested.
                    HumanBone transform =
                        Array.Find(bones, bone => bone.boneName == self.parent.name);
                
                    // 去找该骨干的 MoxiPosition 是多少
                    if (Enum.TryParse(transform.humanName, out HumanBodyBones bn) &&
                        HUMAN_BONE_NAME_TO_MOXI_BONE.ContainsKey(bn))
                    {
                        return bn;
                    }
                }

                return FindParent(self.parent, bones);
            }

            return null;
        }

        private void SetSkeleton(MoxiEnum.MoxiPosition pos, Transform obj)
        {
            // Positions without a case, such as None, change nothing.
            switch (pos)
            {
                case MoxiEnum.MoxiPosition.Chest:
                    chest = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftArm:
                    leftArm = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftForearm:
                    leftForearm = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightArm:
                    rightArm = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightForearm:
                    rightForearm = obj;
                    break;
                case MoxiEnum.MoxiPosition.Hip:
                    hip = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftThigh:
                    leftThigh = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftCalf:
                    leftCalf = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightThigh:
                    rightThigh = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightCalf:
                    rightCalf = obj;
                    break;
                case MoxiEnum.MoxiPosition.Head:
                    head = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftShoulder:
                    leftShoulder = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightShoulder:
                    rightShoulder = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftWrist:
                    leftHand = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightWrist:
                    rightHand = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftFoot:
                    leftFoot = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightFoot:
                    rightFoot = obj;
                    break;
                case MoxiEnum.MoxiPosition.LeftToe:
                    leftToe = obj;
                    break;
                case MoxiEnum.MoxiPosition.RightToe:
                    rightToe = obj;
                    break;
            }
        }

        public void ClearSkeleton()
        {
            // Walks every MoxiPosition name, so every bone field is set to null.
            string[] maps = Enum.GetNames(typeof(MoxiEnum.MoxiPosition));
            
            for (int i = 0; i < maps.Length; i++)
                SetSkeleton(Enum.Parse<MoxiEnum.MoxiPosition>(maps[i]), null);

            isPresetDirty = true;
        }

        public void LoadPreset()
        {
            // Requires both a preset and a target avatar; otherwise the current assignment is left
            // untouched.
            if (preset != null && targetAvatar != null)
            {
                var skeleton = preset.GetSkeleton();
                var children = targetAvatar.GetComponentsInChildren<Transform>().ToList();
        
                foreach (MoxiEnum.MoxiPosition pos in skeleton.Keys)
                {
                    // Picks the first Transform in hierarchy order with the preset's name; if no
                    // Transform matches, that position is cleared to null.
                    var correctedTransform = children.Find(tra => tra.name == skeleton[pos]);
                    SetSkeleton(pos, correctedTransform);
                }
            }
        }

        // Draw sphere at joint position
        private void OnDrawGizmos()
        {
            // Marks each assigned joint with a 0.05-radius wire sphere in the editor: green for
            // hip, chest, arms and legs, blue for head, shoulders, hands, feet and toes.
            GUIStyle style = new GUIStyle();
            style.normal.textColor = Color.white;
            Gizmos.color = Color.green;

            if (hip != null)
            {
                Gizmos.DrawWireSphere(hip.position, 0.05f);
            }
            if (chest != null)
            {
                Gizmos.DrawWireSphere(chest.position, 0.05f);
            }
            if (leftArm != null)
            {
                Gizmos.DrawWireSphere(leftArm.position, 0.05f);
            }
            if (leftForearm != null)
            {
                Gizmos.DrawWireSphere(leftForearm.position, 0.05f);
            }
            if (rightArm != null)
            {
                Gizmos.DrawWireSphere(rightArm.position, 0.05f);
            }
            if (rightForearm != null)
            {
                Gizmos.DrawWireSphere(rightForearm.position, 0.05f);
            }
            if (leftCalf != null)
            {
                Gizmos.DrawWireSphere(leftCalf.position, 0.05f);
            }
            if (leftThigh != null)
            {
                Gizmos.DrawWireSphere(leftThigh.position, 0.05f);
            }
            if (rightCalf != null)
            {
                Gizmos.DrawWireSphere(rightCalf.position, 0.05f);
            }
            if (rightThigh != null)
            {
                Gizmos.DrawWireSphere(rightThigh.position, 0.05f);
            }

            Gizmos.color = Color.blue;
            if (head != null)
            {
                Gizmos.DrawWireSphere(head.position, 0.05f);
            }
            if (leftShoulder != null)
            {
                Gizmos.DrawWireSphere(leftShoulder.position, 0.05f);
            }
            if (rightShoulder != null)
            {
                Gizmos.DrawWireSphere(rightShoulder.position, 0.05f);
            }
            if (leftHand != null)
            {
                Gizmos.DrawWireSphere(leftHand.position, 0.05f);
            }
            if (rightHand != null)
            {
                Gizmos.DrawWireSphere(rightHand.position, 0.05f);
            }
            if (leftFoot != null)
            {
                Gizmos.DrawWireSphere(leftFoot.position, 0.05f);
            }
            if (rightFoot != null)
            {
                Gizmos.DrawWireSphere(rightFoot.position, 0.05f);
            }
            if (leftToe != null)
            {
                    Gizmos.DrawWireSphere(leftToe.position, 0.05f);
            }
            if (rightToe != null)
            {
                Gizmos.DrawWireSphere(rightToe.position, 0.05f);
            }
        }

        public bool EnableMoveMode
        {
            get
            {
                // With no preset, move mode reads as off, and the setter below discards the value.
                if (!preset)
                    return false;
                
                return preset.EnableMoveMode;
            }
            set
            {
                if (preset != null)
                    preset.EnableMoveMode = value;
            }
        }

        public void CheckMoveMode()
        {
            // Move mode is turned on only when both feet are assigned. Without a preset the getter
            // stays false, so the error is logged even when both feet exist.
            EnableMoveMode = Skeleton[MoxiEnum.MoxiPosition.LeftFoot] != null && Skeleton[MoxiEnum.MoxiPosition.RightFoot] != null;
            
            if (!EnableMoveMode)
            {
                Debug.LogError("Can't find foot, please add foot to skeleton.");
            }
        }
                
        public float Smooth
        {
            // Reads 0 without a preset; the setter stores the value in the preset and forwards it
            // to moxiAvatar, skipping the forward when the avatar has not been created yet.
            get => preset ? preset.Smooth : 0;
            set
            {
                if (preset != null)
                {
                    preset.Smooth = value;
                    SetSmooth(value);
                }
            }
        }

        private void SetSmooth(float smooth)
        {
            moxiAvatar?.SetSmooth(smooth);
        }
        
        [SerializeField] private bool _bFoldControllers = false;

        [SerializeField] private bool _bFoldBones = false;
        
        /// <summary>
        /// Null without a preset; Rotate and UpdateBoneControlMap dereference it, so a preset must
        /// be assigned before they run.
        /// </summary>
        public List<BoneControlMap> BoneControlMap => preset ? preset.boneControlMap : null;
        
        /// <summary>
        /// Bone slots read by Skeleton and written by SetSkeleton; optional ones are head,
        /// shoulders, hands, feet and toes, and the rest must be assigned for CreateBones.
        /// </summary>
        public Transform hip;
        public Transform chest;
        public Transform leftArm;
        public Transform leftForearm;
        public Transform rightArm;
        public Transform rightForearm;
        public Transform leftThigh;
        public Transform leftCalf;
        public Transform rightThigh;
        public Transform rightCalf;
        public Transform head;
        public Transform leftShoulder;
        public Transform rightShoulder;
        public Transform leftHand;
        public Transform rightHand;
        public Transform leftFoot;
        public Transform leftToe;
        public Transform rightFoot;
        public Transform rightToe;

        public void UpdateBoneControlMap(int index, eBoneControlStatus method)
        {
            // Rotate poses only entries whose status is ENABLE, so any other status leaves that
            // bone's rotation to other code; index must be within the preset's list.
            this.BoneControlMap[index].status = method;
        }

        [SerializeField] 
        private bool _bFoldBoneMapProp;
    }
}
