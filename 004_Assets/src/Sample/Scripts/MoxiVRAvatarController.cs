/*
 * Drives a rigged avatar from MOXI motion data combined with a VR headset and hand controllers,
 * and can also apply poses supplied from outside. Awake picks a per-frame routine into updateVR
 * and subscribes to SDK motion data, which only raises a flag. Refresh restores last frame's
 * cached pose, runs updateVR, then caches the result, while UpdateCacheData only caches. The 3-DoF
 * path runs the base motion pipeline and copies head and hand rotations; the 6-DoF path follows
 * the headset horizontally and can solve arm IK. Grab weights drive animator layers 1 and 2 and
 * held-item visibility.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SYVEVO
{
    public class MoxiVRAvatarController : MoxiAvatarController
    {

        public Transform vrHead;
        public HandRig handRigging;

        public bool bUseVRHeadPosition = false;
        public bool bUseVRHandPosition = false;

        /// <summary>
        /// Grab weights are written to animator layer 1 (left) and 2 (right); any value above zero
        /// also shows the matching hand item.
        /// </summary>
        private float leftHandGrabWeight = 0.6f;
        private float rightHandGrabWeight = 0.6f;

        public Transform cameraDummy;

        /// <summary>
        /// Taken from handRigging in Init only when not already assigned.
        /// </summary>
        private FabricIK ikSolverRight = null;
        private FabricIK ikSolverLeft = null;
        private Vector3 vLastHandLHint = -Vector3.right;
        private Vector3 vLastHandRHint = Vector3.right;
        private Vector3 vLastHandLDir = Vector3.forward;
        private Vector3 vLastHandRDir = Vector3.forward;
        /// <summary>
        /// Last IK targets and forearm-minus-hand offsets, captured on a frame with fresh motion
        /// data; frames without new data reuse them.
        /// </summary>
        private Vector3 vLastHandRTarget = Vector3.zero;
        private Vector3 vLastHandLTarget = Vector3.zero;
        private Vector3 deltaRight = Vector3.zero;
        private Vector3 deltaLeft = Vector3.zero;

        /// <summary>
        /// Head world rotation measured in Init with the avatar root at identity; multiplied onto
        /// the headset rotation so the head keeps its rest orientation.
        /// </summary>
        private Quaternion deltaHeadRot = Quaternion.identity;
        /// <summary>
        /// Defaults of 0.1 forward and 0.15 up, replaced in Init by the camera dummy's offset from
        /// the head when a dummy is set.
        /// </summary>
        float fHeadOffsetForward = 0.1f;
        float fHeadOffsetUp = 0.15f;

        public GameObject leftHandItem;
        public GameObject rightHandItem;

        public List<Renderer> _shadowOnlyRenderers;

        /// <summary>
        /// Index 0 is the hip local position, index 1 the avatar root world position.
        /// </summary>
        private Vector3[] cachedPositions;
        /// <summary>
        /// Index 0 hip, 1 chest, 2-3 left forearm and arm, 4-5 right forearm and arm, 6-7 left
        /// thigh and calf, 8-9 right thigh and calf, 10 head, 11-12 left and right hand, all local;
        /// 13 is the avatar root world rotation.
        /// </summary>
        private Quaternion[] cachedRotations;

        private delegate void UpdateVRDelegate();

        private UpdateVRDelegate updateVR;
        private Animator targetAnimator;
        private Vector3 lastHipPosition = Vector3.zero;
        /// <summary>
        /// Set by the SDK motion callback and cleared in Update6Dof once the new hand targets have
        /// been taken.
        /// </summary>
        private bool bUpdateMotionData = false;

        public LayerMask terrainLayer;

        /// <summary>
        /// Update6Dof lowers the hip when the lower of these two points sits above the avatar root.
        /// </summary>
        public Transform groundChecker0;
        public Transform groundChecker1;

        /// <summary>
        /// Receives the left and right held-item transforms, or null where no item is set, after
        /// each 3-DoF update with a VR head.
        /// </summary>
        public delegate void UpdateHandCallback(Transform lHand, Transform rHand);

        public UpdateHandCallback updateCallback = null;

        private Renderer[] avatarRenderers;
        private bool[] avatarRenderersDefaultFlag;

        private void Awake()
        {
            // The flag is cleared before the choice below, so updateVR is chosen with it false;
            // setting it later changes Move but not the chosen routine.
            bUseVRHeadPosition = false;

            if (!bUseVRHeadPosition)
            {
                updateVR = Update3Dof;
            }
            else
            {
                updateVR = Update6Dof;
            }

            // for avatar
            cachedRotations = new Quaternion[14];
            // Sizes match the cache layout of 14 rotations and 2 positions; UpdateToCached and
            // UpdateAvatarByNetwork index up to these lengths.
            cachedPositions = new Vector3[2];

            vLastHandLHint = -transform.right;
            vLastHandRHint = transform.right;
            vLastHandLDir = transform.forward;
            vLastHandRDir = transform.forward;

            targetAnimator = targetAvatar.GetComponent<Animator>();

            // Only the arrival of data is recorded; the payload is not read.
            MoxiManager.Instance.onReceiveMotionData += UpdateMotionDataCB;
        }

        public void UpdateStartOrientation(Vector3 startPosition, Quaternion startRotation)
        {
            // Moves this component's transform, not targetAvatar.
            transform.position = startPosition;
            transform.rotation = startRotation;
        }

        public void UpdateMotionDataCB(Dictionary<MoxiEnum.MoxiPosition, MoxiSdk.Model.MxMotionData> pData)
        {
            bUpdateMotionData = true;
        }

        public override void Move()
        {
            // activate only when vruse
            Vector3 deltaMove;

            // The raw SDK displacement moves the avatar root, then a ray cast down from 1 unit
            // above, up to 1000 units on terrainLayer, snaps it to the ground; with no hit the
            // unsnapped position is kept.
            if (bUseVRHeadPosition)
            {
                deltaMove = MoxiDataConverter.ConvertMoxiDataToVector(moxiAvatar.GetMoveDistance());

                Vector3 vNewPos = targetAvatar.transform.position + deltaMove;
                RaycastHit hit;

                if (Physics.Raycast(new Vector3(vNewPos.x, vNewPos.y + 1, vNewPos.z),
                    Vector3.down, out hit,1000.0f, terrainLayer))
                {
                    vNewPos = hit.point;
                }

                targetAvatar.transform.position = vNewPos;
                return;
            }

            // The base call bypasses this class's GetMoveVector override, which returns zero to
            // other callers.
            deltaMove = base.GetMoveVector();

            hip.transform.position += deltaMove;

            Debug.Log("update hip pos " + deltaMove.ToString());
        }

        public Vector3 PutOnTerrain()
        {
            Vector3 vNewPos = targetAvatar.transform.position;
            RaycastHit hit;

            if (Physics.Raycast(new Vector3(vNewPos.x, vNewPos.y + 1, vNewPos.z), Vector3.down, out hit, 1000.0f, terrainLayer) )
            {
                vNewPos = hit.point;
            }

            targetAvatar.transform.position = vNewPos;

            // Records the hip position after snapping, then calls UpdateDefaultPivotFoot with the
            // avatar on the ground.
            lastHipPosition = hip.position;
            UpdateDefaultPivotFoot();

            return vNewPos;
        }

        public override void Init()
        {
            InitMoxiAvatar();

            // ignore unity's head rotation
            Quaternion qSavedRotation = targetAvatar.transform.rotation;
            // With the root at identity, the head offset and rest rotation below are measured in
            // the avatar's own frame; the saved rotation is put back afterwards.
            targetAvatar.transform.rotation = Quaternion.identity;

            if (cameraDummy != null)
            {
                Vector3 deltaHead = cameraDummy.position - head.position;

                // Absolute values keep both offsets positive. Example: a dummy 0.12 ahead of and
                // 0.1 above the head gives 0.12 forward and 0.1 up.
                fHeadOffsetForward = Mathf.Abs(deltaHead.z);
                fHeadOffsetUp = Mathf.Abs(deltaHead.y);
            }

            deltaHeadRot = head.rotation;

            targetAvatar.transform.rotation = qSavedRotation;

            // Hand IK must be set up before the solvers are read from handRigging.
            handRigging.SetupHandIK(leftHand, rightHand);

            if (ikSolverRight == null)
            {
                ikSolverRight = handRigging.rightHandIK;
            }

            if (ikSolverLeft == null)
            {
                ikSolverLeft = handRigging.leftHandIK;
            }

            // debug
            Debug.Log("init ixrobex avatar");
        }

        public float GetEyeHeight()
        {
            // Falls back to 1.65 when either reference is missing; otherwise it is the dummy's
            // height above the avatar root.
            if (cameraDummy == null || targetAvatar == null) return 1.65f;
            return  (cameraDummy.position - targetAvatar.transform.position).y;
        }

        public void DisableController()
        {
            this.enabled = false;
        }

        public void SetHeadShadowOnly()
        {
            if (_shadowOnlyRenderers == null) return;

            int iRendererSize = _shadowOnlyRenderers.Count;

            for(int i = 0; i<iRendererSize; ++i)
            {
                // ShadowsOnly keeps the renderer's shadow but stops it from being drawn; every
                // list entry must be non-null.
                _shadowOnlyRenderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            }
        }

        private void ProcessHandRotationOnly(Transform tHand, Quaternion qTarget)
        { 
            tHand.rotation = qTarget;
        }

        private void ProcessHandIK( Transform tHand, Transform tForArm, Transform tArm, FabricIK ikSolver,
            Vector3 vTarget, Quaternion qTarget, Vector3 deltaTarget)
        {
            // Reach is the sum of the upper arm and forearm lengths in the current pose.
            float fArmLength = Vector3.Distance(tArm.position, tForArm.position) + Vector3.Distance(tForArm.position, tHand.position);

            Vector3 deltaLength = vTarget - tArm.position;

            float fTargetLength = deltaLength.magnitude;
            const float MarginForZero = 0.005f; // min length
            float fMaxLength = fArmLength - MarginForZero;

            Vector3 vSavedTarget = vTarget;

            deltaLength.Normalize();

            // An out-of-reach target is pulled onto the reach sphere along the same direction,
            // 0.005 short of full extension. Example: segments 0.3 and 0.25 give 0.545, so a
            // target 0.7 away is placed 0.545 from the shoulder. Within reach the solver's current
            // target is used as is.
            if (fTargetLength >= fMaxLength)
            {
                ikSolver.target.position = tArm.position + deltaLength* fMaxLength;
            }

            // The hint is placed at the solver target shifted by the caller's forearm-minus-hand
            // offset.
            ikSolver.SetHintWorldPosition(ikSolver.target.position + deltaTarget);

            Quaternion qArmBackup = tForArm.rotation;
            Vector3 vecArmToHandBackup = tHand.position - tForArm.position;

            ikSolver.ResolveIK();

            // restore target
            ikSolver.target.position = vSavedTarget;

            Vector3 vecArmToHand = tHand.position - tForArm.position;

            // The forearm gets the rotation that carries its pre-solve forearm-to-hand vector onto
            // the solved one, applied on top of its pre-solve rotation; the hand then takes the
            // controller rotation outright.
            Quaternion deltaAngle = Quaternion.FromToRotation(vecArmToHandBackup, vecArmToHand);

            tForArm.rotation = deltaAngle* qArmBackup;

            tHand.rotation = qTarget;
        }

        private void Update6Dof()
        {
            base.Refresh();

            float deltaY = 0.0f;

            // The lower checker is used; a positive gap means both points are above the root, so
            // the hip drops by that amount. Example: checkers at 0.05 and 0.12 with the root at 0
            // lower the hip by 0.05, while a negative gap leaves it in place.
            if (groundChecker0.position.y > groundChecker1.position.y)
            {
                deltaY = groundChecker1.position.y - targetAvatar.transform.position.y;
            }
            else
            {
                deltaY = groundChecker0.position.y - targetAvatar.transform.position.y;
            }

            if (deltaY > 0)
            {
                hip.transform.Translate(0, -deltaY, 0, Space.World);
            }

            bool bHaveHandTarget = false;

            // Targets and offsets are refreshed only on frames with new motion data.
            if (bUpdateMotionData)
            {
                handRigging.UpdateRiggings();

                vLastHandRTarget = ikSolverRight.target.position;
                vLastHandLTarget = ikSolverLeft.target.position;

                deltaRight = rightForearm.transform.position - rightHand.transform.position;
                deltaLeft = leftForearm.transform.position - leftHand.transform.position;

                bHaveHandTarget = true;
            }

            if (vrHead != null)
            {
                // Subtracting the headset's up and forward offsets and the current chest-to-head
                // vector gives where the chest should be; only the horizontal difference shifts
                // this transform, so height is unchanged.
                Vector3 deltaHead = head.position - chest.position;
                Vector3 headUp = vrHead.up * fHeadOffsetUp;
                Vector3 headForward = vrHead.forward * fHeadOffsetForward;

                deltaHead = vrHead.position - headUp - headForward - deltaHead - chest.position;

                Vector3 newPosition = transform.position;

                newPosition.x += deltaHead.x;
                newPosition.z += deltaHead.z;

                transform.position = newPosition;

                head.rotation = vrHead.rotation * deltaHeadRot;

                if (targetAnimator == null)
                {
                    targetAnimator = targetAvatar.GetComponent<Animator>();
                }
                
                if (handRigging.sourceRightController.gameObject.activeSelf)
                {
                    if (bUseVRHandPosition)
                    {
                        ProcessHandIK(rightHand, rightForearm, rightArm, ikSolverRight, vLastHandRTarget,
                        handRigging.rightHandRigData.TargetTo.rotation, deltaRight);
                    }
                    else
                    {
                        ProcessHandRotationOnly(rightHand, handRigging.rightHandRigData.TargetTo.rotation);
                    }
                    // Fixed weights of 0.7 right and 0.8 left while a controller is active, 0
                    // otherwise; the weights also decide item visibility.
                    rightHandGrabWeight = 0.7f;
                }
                else
                {
                    rightHandGrabWeight = 0.0f;
                }
				
				targetAnimator.SetLayerWeight(2, rightHandGrabWeight);
                
                if (handRigging.sourceLeftController.gameObject.activeSelf)
                {
                    if (bUseVRHandPosition)
                    {
                        ProcessHandIK(leftHand, leftForearm, leftArm, ikSolverLeft,
                        vLastHandLTarget, handRigging.leftHandRigData.TargetTo.rotation, deltaLeft);
                    }
                    else
                    {
                        ProcessHandRotationOnly(leftHand, handRigging.leftHandRigData.TargetTo.rotation);
                    }

                    leftHandGrabWeight = 0.8f;
                }
                else
                {
                    leftHandGrabWeight = 0.0f;
                }
                targetAnimator.SetLayerWeight(1, leftHandGrabWeight);

                checkHandItemVisibility();

                // The flag is cleared only inside the VR head branch, so without vrHead it stays
                // set.
                if (bHaveHandTarget)
                {
                    bUpdateMotionData = false;
                }
            }
        }

        public void SetUpdateHandRotationCB(UpdateHandCallback cb)
        {
            updateCallback = cb;
        }

        public override Vector3 GetMoveVector()
        {
            return Vector3.zero;
        }

        private void Update3Dof()
        {
            // Base pipeline order: read motion data, rotate, update the skeleton, then move.
            UpdateCurrentMotionData();

            Rotate();

            UpdateMoxiSkeleton();

            Move();

            if (vrHead != null)
            {
                if (targetAnimator == null)
                {
                    targetAnimator = targetAvatar.GetComponent<Animator>();
                }

                head.rotation = vrHead.rotation * deltaHeadRot;

                // Here the avatar places the headset object at the camera dummy, the reverse of
                // the 6-DoF path.
                vrHead.transform.position = cameraDummy.transform.position;

                // Only hand rotations follow the controllers; arm positions stay as the motion
                // data left them.
                handRigging.UpdateRiggings3Dof();

                // bind controller
                if (handRigging.sourceLeftController.gameObject.activeSelf)
                {
                    Quaternion qRotation = handRigging.leftHandRigData.TargetTo.rotation;

                    leftHand.rotation = qRotation;
                    leftHandGrabWeight = 0.8f;
                }
                else
                {
                    leftHandGrabWeight = 0.0f;
                }

                if (handRigging.sourceRightController.gameObject.activeSelf)
                {
                    Quaternion qRotation = handRigging.rightHandRigData.TargetTo.rotation;

                    rightHand.rotation = qRotation;
                    rightHandGrabWeight = 0.7f;
                }
                else
                {
                    rightHandGrabWeight = 0.0f;
                }

                targetAnimator.SetLayerWeight(1, leftHandGrabWeight);
                targetAnimator.SetLayerWeight(2, rightHandGrabWeight);

                checkHandItemVisibility();

                // 콜백 호출
                if (updateCallback != null)
                {
                    updateCallback(leftHandItem != null ? leftHandItem.transform : null, rightHandItem != null ? rightHandItem.transform : null);
                }
            }
        }

        public Quaternion[] QueryCacheRotations()
        {
            // Returns the live cache arrays, not copies, so a caller's changes alter what Refresh
            // restores next frame.
            return cachedRotations;
        }

        public Vector3[] QueryCachePositions()
        {
            return cachedPositions;
        }

        public float GetLeftHandGrabWeight()
        {
            return leftHandGrabWeight;
        }

        public float GetRightHandGrabWeight()
        {
            return rightHandGrabWeight;
        }

        /// <summary>
        /// Snapshot only, taken before setup finishes, in the same layout Refresh writes.
        /// </summary>
        public override void UpdateCacheData()
        {
            cachedPositions[0] = hip.localPosition;
            cachedPositions[1] = targetAvatar.transform.position;

            cachedRotations[0] = hip.localRotation;
            cachedRotations[1] = chest.localRotation;
            cachedRotations[2] = leftForearm.localRotation;
            cachedRotations[3] = leftArm.localRotation;
            cachedRotations[4] = rightForearm.localRotation;
            cachedRotations[5] = rightArm.localRotation;
            cachedRotations[6] = leftThigh.localRotation;
            cachedRotations[7] = leftCalf.localRotation;
            cachedRotations[8] = rightThigh.localRotation;
            cachedRotations[9] = rightCalf.localRotation;
            cachedRotations[10] = head.transform.localRotation;
            cachedRotations[11] = leftHand.transform.localRotation;
            cachedRotations[12] = rightHand.transform.localRotation;
            cachedRotations[13] = targetAvatar.transform.rotation;
        }

        public override void Refresh()
        {
            // Restoring first discards whatever else wrote to these bones since the last Refresh,
            // so updateVR works from its own previous result.
            UpdateToCached(cachedRotations, cachedPositions);
            updateVR();

            // The pose after updateVR becomes next frame's starting pose and what the QueryCache
            // methods hand out.
            cachedPositions[0] = hip.localPosition;
            cachedPositions[1] = targetAvatar.transform.position;

            cachedRotations[0] = hip.localRotation;
            cachedRotations[1] = chest.localRotation;
            cachedRotations[2] = leftForearm.localRotation;
            cachedRotations[3] = leftArm.localRotation;
            cachedRotations[4] = rightForearm.localRotation;
            cachedRotations[5] = rightArm.localRotation;
            cachedRotations[6] = leftThigh.localRotation;
            cachedRotations[7] = leftCalf.localRotation;
            cachedRotations[8] = rightThigh.localRotation;
            cachedRotations[9] = rightCalf.localRotation;
            cachedRotations[10] = head.transform.localRotation;
            cachedRotations[11] = leftHand.transform.localRotation;
            cachedRotations[12] = rightHand.transform.localRotation;
            cachedRotations[13] = targetAvatar.transform.rotation;
        }

        private void UpdateToCached(Quaternion[] rotations, Vector3[] positions)
        {
            // The root is placed before the hip and bones, which are all set in local space.
            targetAvatar.transform.rotation = rotations[13];
            targetAvatar.transform.position = positions[1];

            hip.localPosition = positions[0];
            hip.localRotation = rotations[0];
            chest.localRotation = rotations[1];
            leftForearm.localRotation = rotations[2];
            leftArm.localRotation = rotations[3];
            rightForearm.localRotation = rotations[4];
            rightArm.localRotation = rotations[5];
            leftThigh.localRotation = rotations[6];
            leftCalf.localRotation = rotations[7];
            rightThigh.localRotation = rotations[8];
            rightCalf.localRotation = rotations[9];
            head.localRotation = rotations[10];

            leftHand.localRotation = rotations[11];
            rightHand.localRotation = rotations[12];
        }

        public void UpdateAvatarByNetwork(Quaternion[] rotations,Vector3[] positions, float lw, float rw)
        {
            // Applies a pose in the same layout QueryCacheRotations and QueryCachePositions
            // return, plus both grab weights; the arrays need at least 14 and 2 entries.
            targetAvatar.transform.rotation = rotations[13];
            targetAvatar.transform.position = positions[1];

            hip.localPosition = positions[0];
            hip.localRotation = rotations[0];
            chest.localRotation = rotations[1];
            leftForearm.localRotation = rotations[2];
            leftArm.localRotation = rotations[3];
            rightForearm.localRotation = rotations[4];
            rightArm.localRotation = rotations[5];
            leftThigh.localRotation = rotations[6];
            leftCalf.localRotation = rotations[7];
            rightThigh.localRotation = rotations[8];
            rightCalf.localRotation = rotations[9];
            head.localRotation = rotations[10];

            leftHand.localRotation = rotations[11];
            rightHand.localRotation = rotations[12];

            leftHandGrabWeight = lw;
            rightHandGrabWeight = rw;

            if (targetAnimator == null)
            {
                targetAnimator = targetAvatar.GetComponent<Animator>();
            }
            targetAnimator.SetLayerWeight(1, leftHandGrabWeight);
			targetAnimator.SetLayerWeight(2, rightHandGrabWeight);
            checkHandItemVisibility();
        }

        private void checkHandItemVisibility()
        {
            // An item is toggled only when its state would change; a weight above zero shows it,
            // zero or less hides it.
            if (leftHandItem != null)
            {
                if (leftHandGrabWeight > 0.0f)
                {
                    if (!leftHandItem.gameObject.activeSelf)
                    {
                        leftHandItem.gameObject.SetActive(true);
                    }
                }
                else
                {
                    if (leftHandItem.gameObject.activeSelf)
                    {
                        leftHandItem.gameObject.SetActive(false);
                    }
                }
            }
            if (rightHandItem != null)
            {
                if (rightHandGrabWeight > 0.0f)
                {
                    if (!rightHandItem.gameObject.activeSelf)
                    {
                        rightHandItem.gameObject.SetActive(true);
                    }
                }
                else
                {
                    if (rightHandItem.gameObject.activeSelf)
                    {
                        rightHandItem.gameObject.SetActive(false);
                    }
                }
            }
        }
    }
}
