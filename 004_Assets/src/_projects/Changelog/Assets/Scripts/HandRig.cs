/*
 * Copies world poses from tracked source controllers onto rig target transforms, and sets up two
 * FabricIK hand solvers. SetupHandIK should run before the solvers are used: it gives each solver
 * an end bone and its side's TargetTo as the target, then calls Init. The update methods copy the
 * poses, either rotation only or position and rotation.
 */
using UnityEngine;

namespace SYVEVO
{
    public class HandRig : MonoBehaviour
    {
        public Transform sourceRightController;
        public Transform sourceLeftController;
        public Transform targetRightController;
        public Transform targetLeftController;

        public FabricIK leftHandIK;
        public FabricIK rightHandIK;

        [SerializeField] public RiggingDataMap rightHandRigData;
        [SerializeField] public RiggingDataMap leftHandRigData;

        /// <summary>
        /// Awake fills this with right at index 0 and left at index 1, holding the same objects as
        /// the serialized fields.
        /// </summary>
        RiggingDataMap[] handRigData;

        [System.Serializable]
        public class RiggingDataMap
        {
            public Transform Target,
                             Hint,
                             TargetTo,
                             HintTo;
        }

        void Awake()
        {
            handRigData = new RiggingDataMap[2];
            handRigData[0] = rightHandRigData;
            handRigData[1] = leftHandRigData;
        }
        /// <summary>
        /// Copies rotation only, so each target keeps its current position.
        /// </summary>
        public void UpdateRiggings3Dof()
        {
            targetRightController.transform.rotation = sourceRightController.transform.rotation;
            targetLeftController.transform.rotation = sourceLeftController.transform.rotation;
        }
        public void UpdateRiggings()
        {
            targetRightController.transform.position = sourceRightController.transform.position;
            targetRightController.transform.rotation = sourceRightController.transform.rotation;

            targetLeftController.transform.position = sourceLeftController.transform.position;
            targetLeftController.transform.rotation = sourceLeftController.transform.rotation;
        }

        /// <summary>
        /// Init is called only after both endBone and target are assigned on each solver.
        /// </summary>
        public void SetupHandIK(Transform leftHand, Transform rightHand)
        {
            leftHandIK.endBone = leftHand;
            rightHandIK.endBone = rightHand;

            leftHandIK.target = leftHandRigData.TargetTo;
            rightHandIK.target = rightHandRigData.TargetTo;

            leftHandIK.Init();
            rightHandIK.Init();
        }

        public FabricIK GetRightHandIK()
        {
            return rightHandIK;
        }

        public FabricIK GetLeftHandIK()
        {
            return leftHandIK;
        }
    }
}
