/*
 * Assembles the sample scene in code and returns its MoxiControlCenter. It builds a suit-driven
 * avatar with foot IKs and a skeleton preset, and a VR avatar whose head follows a headset
 * transform and whose hands follow two controller transforms through a HandRig. It then adds a
 * control-center object with a button panel wired to its connect, calibration, mocap, raw-motion
 * and language calls. Both avatar controllers go into the center's moxiAvatars list, and all
 * construction runs between Engine.BeginLoad and Engine.EndLoad.
 */
using System.Collections.Generic;
using SYVEVO;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using static MoxiPlayer.Inspector;

namespace MoxiPlayer
{
    /// <summary>The sample scene (004): MoxiControlCenter over the managed SDK (MoxiManager), a MOXI avatar and a VR avatar.</summary>
    public static class Sample
    {
        /// <summary>
        /// setupOnAwake goes straight to mcc.SetupOnAwake; passing false leaves setup to the
        /// setupButton or a StartSetup call.
        /// </summary>
        public static MoxiControlCenter Build(bool setupOnAwake = true)
        {
            // Reset before anything is built, so Instance holds nothing from an earlier Build
            // while this scene is assembled.
            MoxiControlCenter.Instance = null;
            Engine.BeginLoad();

            // the avatar the suit drives: foot IKs, toe markers and its skeleton preset
            var avatar = Avatars.Humanoid("MOXI Avatar");
            var driver = Child(avatar, "MoxiAvatarController").AddComponent<MoxiAvatarController>();
            driver.targetAvatar = avatar.gameObject;
            // Must run before every line that reads driver's bone fields: FootIK takes leftFoot
            // and rightFoot, and the toe lines copy leftToe and rightToe.
            driver.AutoMappingAvatar();
            // FootIK names each IK child from the enum, so the left one is "LEFT_FOOT IK".
            driver.leftFootIK = FootIK(driver, driver.leftFoot, FabricFootIK.eFootType.LEFT_FOOT);
            driver.rightFootIK = FootIK(driver, driver.rightFoot, FabricFootIK.eFootType.RIGHT_FOOT);
            // the landing foot IK runs when the skeleton has no toes: then the toe markers stand in for them
            driver.leftFootToe = driver.leftToe;
            driver.rightFootToe = driver.rightToe;
            Filled(driver);   // the inspector's other fields; the skeleton's toes stay empty
            // Placed after both the toe copy and Filled, so the markers keep the mapped toes and
            // these two fields end the build empty.
            driver.leftToe = driver.rightToe = null;
            driver.bUseIK = true;
            driver.preset = ScriptableObject.CreateInstance<AvatarSkeletonPreset>();
            // SetSkeleton precedes UpdateBoneControlMap so the map is built from this avatar's
            // skeleton; the VR avatar repeats these three steps with its own preset.
            driver.preset.SetSkeleton(driver.Skeleton);
            driver.preset.UpdateBoneControlMap();

            // the VR avatar: head from the headset, hands from the controllers through the HandRig
            var vrAvatar = Avatars.Humanoid("VR Avatar");
            vrAvatar.transform.position = new Vector3(2, 0, 0);
            // The rig is its own root, under neither avatar, so the headset and controllers move
            // apart from the bodies they drive.
            var rig = new GameObject("XR Rig");
            var headset = Child(rig, "Headset").transform;
            var leftController = Child(rig, "LeftController").transform;
            var rightController = Child(rig, "RightController").transform;
            var vr = Child(vrAvatar, "MoxiVRAvatarController").AddComponent<MoxiVRAvatarController>();
            vr.targetAvatar = vrAvatar.gameObject;
            vr.AutoMappingAvatar();
            vr.preset = ScriptableObject.CreateInstance<AvatarSkeletonPreset>();
            vr.preset.SetSkeleton(vr.Skeleton);
            vr.preset.UpdateBoneControlMap();
            vr.vrHead = headset;
            vr.cameraDummy = Child(vr.head.gameObject, "CameraDummy").transform;   // the avatar's eyes, where the headset goes
            // In the head's local space: 0.05 up and 0.1 forward along its z axis.
            vr.cameraDummy.localPosition = new Vector3(0, 0.05f, 0.1f);
            var handRig = Child(vrAvatar, "HandRig").AddComponent<HandRig>();
            handRig.sourceLeftController = leftController;
            handRig.sourceRightController = rightController;
            handRig.targetLeftController = Child(handRig, "LeftTarget").transform;
            handRig.targetRightController = Child(handRig, "RightTarget").transform;
            handRig.leftHandIK = Child(handRig, "LeftHandIK").AddComponent<FabricIK>();
            handRig.rightHandIK = Child(handRig, "RightHandIK").AddComponent<FabricIK>();
            // Each map pairs a controller (Target) with its child target on the HandRig
            // (TargetTo), matching the source and target fields set above.
            handRig.leftHandRigData = new HandRig.RiggingDataMap { Target = leftController, TargetTo = handRig.targetLeftController };
            handRig.rightHandRigData = new HandRig.RiggingDataMap { Target = rightController, TargetTo = handRig.targetRightController };
            vr.handRigging = handRig;
            vr.leftHandItem = Child(leftController.gameObject, "LeftHandItem");
            vr.rightHandItem = Child(rightController.gameObject, "RightHandItem");
            vr.groundChecker0 = vr.leftFoot;
            vr.groundChecker1 = vr.rightFoot;

            // the control center and the components it requires
            var center = new GameObject("MoxiControlCenter");
            center.AddComponent<MoxiLanguageController>().lanaguage = MoxiLanguageController.MoxiLanaguage.English;
            var setup = center.AddComponent<MoxiSetupController>();
            setup.SetupUIPrefab = Engine.Prefab("SetupUI", g => g.AddComponent<MOXI2SetupUI>());
            setup.targetAvatar = avatar.gameObject;
            var errors = center.AddComponent<MoxiErrorController>();
            errors.MoxiErrorUIPrefab = Engine.Prefab("ErrorUI", g => Filled(g.AddComponent<MoxiErrorUI>()));
            var mcc = center.AddComponent<MoxiControlCenter>();
            // AUTO is only the starting mode; the usb and wifi buttons pass USB or WIFI to
            // ConnectMoxiDevice explicitly.
            mcc.ConnectionMode = MoxiConnectionMode.AUTO;
            mcc.SetupOnAwake = setupOnAwake;
            // The VR controller fits this list, so MoxiVRAvatarController is a
            // MoxiAvatarController.
            mcc.moxiAvatars = new List<MoxiAvatarController> { driver, vr };

            // the sample's buttons, wired to the control center as the inspector would
            var panel = Child(center, "controlPanel");
            // Calls that need an argument are wrapped in lambdas, while parameterless methods such
            // as DisconnectMoxiDevice are passed as method groups.
            Inspector.Button(panel, "setupButton", () => mcc.StartSetup());
            Inspector.Button(panel, "usbButton", () => mcc.ConnectMoxiDevice(MoxiConnectionMode.USB));
            Inspector.Button(panel, "wifiButton", () => mcc.ConnectMoxiDevice(MoxiConnectionMode.WIFI));
            Inspector.Button(panel, "disconnectButton", mcc.DisconnectMoxiDevice);
            Inspector.Button(panel, "calibrationButton", mcc.StartCalibration);
            Inspector.Button(panel, "stopCalibrationButton", mcc.StopCalibration);
            Inspector.Button(panel, "mocapButton", mcc.StartMocap);
            Inspector.Button(panel, "stopMocapButton", mcc.StopMocap);
            Inspector.Button(panel, "rawMotionButton", mcc.StartRawMotion);
            Inspector.Button(panel, "stopRawMotionButton", mcc.StopRawMotion);
            // These call the static ChangeLanguage, not the MoxiLanguageController on center,
            // whose lanaguage field starts as English.
            Inspector.Button(panel, "chineseButton", () => MoxiLanguageController.ChangeLanguage(MoxiLanguageController.MoxiLanaguage.Chinese));
            Inspector.Button(panel, "englishButton", () => MoxiLanguageController.ChangeLanguage(MoxiLanguageController.MoxiLanaguage.English));

            Engine.EndLoad();
            return mcc;
        }

        static FabricFootIK FootIK(MoxiAvatarController driver, Transform foot, FabricFootIK.eFootType type)
        {
            // Filled runs first, so the assignments below are the values this method leaves;
            // endBone and footRoot are both the foot, and the chain is two bones long.
            var ik = Filled(Child(driver, type + " IK").AddComponent<FabricFootIK>());
            ik.endBone = foot;
            ik.chainLength = 2;
            ik.baseTransform = driver.targetAvatar.transform;
            ik.footRoot = foot;
            ik.footType = type;
            ik.target = null;   // driven by SetTargetWorldPosition: the landing point
            return ik;
        }
    }
}
