/*
 * Shared data types and static helpers for mapping motion-capture devices onto a Unity humanoid.
 * Three plain classes carry per-bone data. The helpers convert Unity rotations and positions into
 * another axis layout, writing into arrays the caller supplies. They also map device IDs to
 * HumanBodyBones and back, turn firmware update status codes into readable messages with progress,
 * and look up the frame rate of each capture mode. The only state is two lookup tables set when
 * the class loads.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SYVEVO
{
    /// <summary>
    /// Pairs a scene bone with a device ID and a device type. Unlike the two classes below, it is
    /// not marked serializable.
    /// </summary>
    public class cInputBone
    {
        public Transform trBone;
        public eDeviceID dId;
        public eDeviceType tId;
    }

    /// <summary>
    /// Serializable, so Unity can show and save its fields when it is used as a field of a
    /// component. It links one device ID to a bone transform, together with an enable flag and a
    /// stored rotation.
    /// </summary>
    [System.Serializable]
    public class cDeviceBone
    {
        public eDeviceID dId;
        public bool enable;
        public Transform bone;
        public string boneName;
        public Quaternion defulatRot;
    }

    /// <summary>
    /// Per-bone record for an avatar, also serializable. It holds the transform, a radius, two
    /// integer indices, a motion array, default pose values and an update flag.
    /// </summary>
    [System.Serializable]
    public class cAvatarBone
    {
        public string boneName;
        public Transform trBone;
        public float fRadius;
        public int iBone;
        public int iControllerId;
        public float[] boneMotion;
        public Quaternion defaultQuaternion;
        public Vector3 defaultPosition;
        public Quaternion defaultQuaternionToBase;
        public bool bUpdate;
    }

    public static class MOXIUtilities
    {
        /// <summary>
        /// Writes the quaternion into the first four slots of oRot in w, x, z, -y order, so y and z
        /// trade places and y is negated. For example, (x 0.1, y 0.2, z 0.3, w 0.9) gives [0.9,
        /// 0.1, 0.3, -0.2]. oRot needs at least four elements or an IndexOutOfRangeException is
        /// thrown. Nothing is allocated, so a caller can reuse one array.
        /// </summary>
        public static void UnityRotationToMOXI(Quaternion q, float[] oRot)
        {
            oRot[0] = q.w;
            oRot[1] = q.x;
            oRot[2] = q.z;
            oRot[3] = -q.y;
        }
        /// <summary>
        /// Writes -x, -z, y into oPos, which needs at least three elements. For example, Unity (1,
        /// 2, 3) becomes [-1, -3, 2], and Unity's up axis ends up in the third slot.
        /// </summary>
        public static void UnityPositionToMOXI(Vector3 pos, float[] oPos)
        {
            oPos[0] = -pos.x;
            oPos[1] = -pos.z;
            oPos[2] = pos.y;

        }

        /// <summary>
        /// Entries 0 to 3 are status texts that FWUStatusCodeToString returns directly. Entries 4
        /// to 9 are error texts picked from negative codes in its switch. Because that switch
        /// hard-codes these indices, the order of the entries must not change.
        /// </summary>
        static readonly string[] FirmwareUpdateMessage = {
        "Finding device",
        "Checking device",
        "Updating",
        "Update finished",
        "Firmware file error",
        "Device not found, please check the device connection and retry",
        "Failed to send start packet, please re-plugin the device and retry",
        "Updating packet failed, please check the device connection and retry",
        "Failed to send end packet",
        "Firmware not matched device",
        };

        /// <summary>
        /// Maps a device ID to the humanoid bone it drives. HumanBodyBones.LastBone serves as the
        /// no-match result, so callers should check for it before using the value as a real bone.
        /// </summary>
        public static HumanBodyBones MxDeviceBoneToHumanBodyBone(eDeviceID dID)
        {
            // Starts at LastBone, so NONE, the XR IDs and any ID without a case return it
            // unchanged.
            HumanBodyBones hit = HumanBodyBones.LastBone;
            switch (dID)
            {
                // torso
                case eDeviceID.CHEST: hit = HumanBodyBones.Chest; break;


                // Left
                case eDeviceID.LEFT_SHOULDER: hit = HumanBodyBones.LeftShoulder; break;
                case eDeviceID.LEFT_ARM: hit = HumanBodyBones.LeftUpperArm; break;
                case eDeviceID.LEFT_FOREARM: hit = HumanBodyBones.LeftLowerArm; break;
                case eDeviceID.LEFT_WRIST: hit = HumanBodyBones.LeftHand; break;

                // Right
                case eDeviceID.RIGHT_SHOULDER: hit = HumanBodyBones.RightShoulder; break;
                case eDeviceID.RIGHT_ARM: hit = HumanBodyBones.RightUpperArm; break;
                case eDeviceID.RIGHT_FOREARM: hit = HumanBodyBones.RightLowerArm; break;
                case eDeviceID.RIGHT_WRIST: hit = HumanBodyBones.RightHand; break;

                // Lower body
                case eDeviceID.HIP: hit = HumanBodyBones.Hips; break;

                // Left
                case eDeviceID.LEFT_THIGH: hit = HumanBodyBones.LeftUpperLeg; break;
                case eDeviceID.LEFT_CALF: hit = HumanBodyBones.LeftLowerLeg; break;
                case eDeviceID.LEFT_FOOT: hit = HumanBodyBones.LeftFoot; break;
                case eDeviceID.LEFT_TOE: hit = HumanBodyBones.LeftToes; break;

                // Right
                case eDeviceID.RIGHT_THIGH: hit = HumanBodyBones.RightUpperLeg; break;
                case eDeviceID.RIGHT_CALF: hit = HumanBodyBones.RightLowerLeg; break;
                case eDeviceID.RIGHT_FOOT: hit = HumanBodyBones.RightFoot; break;
                case eDeviceID.RIGHT_TOE: hit = HumanBodyBones.RightToes; break;

                // head
                case eDeviceID.HEAD: hit = HumanBodyBones.Head; break;

                // Thumb
                case eDeviceID.LEFT_THUMB_0: hit = HumanBodyBones.LeftThumbProximal; break;
                case eDeviceID.LEFT_THUMB_1: hit = HumanBodyBones.LeftThumbIntermediate; break;
                case eDeviceID.LEFT_THUMB_2: hit = HumanBodyBones.LeftThumbDistal; break;

                // Index
                case eDeviceID.LEFT_INDEX_0: hit = HumanBodyBones.LeftIndexProximal; break;
                case eDeviceID.LEFT_INDEX_1: hit = HumanBodyBones.LeftIndexIntermediate; break;
                case eDeviceID.LEFT_INDEX_2: hit = HumanBodyBones.LeftIndexDistal; break;

                // Middle
                case eDeviceID.LEFT_MIDDLE_0: hit = HumanBodyBones.LeftMiddleProximal; break;
                case eDeviceID.LEFT_MIDDLE_1: hit = HumanBodyBones.LeftMiddleIntermediate; break;
                case eDeviceID.LEFT_MIDDLE_2: hit = HumanBodyBones.LeftMiddleDistal; break;

                // Ring
                case eDeviceID.LEFT_RING_0: hit = HumanBodyBones.LeftRingProximal; break;
                case eDeviceID.LEFT_RING_1: hit = HumanBodyBones.LeftRingIntermediate; break;
                case eDeviceID.LEFT_RING_2: hit = HumanBodyBones.LeftRingDistal; break;

                // Little
                case eDeviceID.LEFT_LITTLE_0: hit = HumanBodyBones.LeftLittleProximal; break;
                case eDeviceID.LEFT_LITTLE_1: hit = HumanBodyBones.LeftLittleIntermediate; break;
                case eDeviceID.LEFT_LITTLE_2: hit = HumanBodyBones.LeftLittleDistal; break;

                // Thumb
                case eDeviceID.RIGHT_THUMB_0: hit = HumanBodyBones.RightThumbProximal; break;
                case eDeviceID.RIGHT_THUMB_1: hit = HumanBodyBones.RightThumbIntermediate; break;
                case eDeviceID.RIGHT_THUMB_2: hit = HumanBodyBones.RightThumbDistal; break;

                // Index
                case eDeviceID.RIGHT_INDEX_0: hit = HumanBodyBones.RightIndexProximal; break;
                case eDeviceID.RIGHT_INDEX_1: hit = HumanBodyBones.RightIndexIntermediate; break;
                case eDeviceID.RIGHT_INDEX_2: hit = HumanBodyBones.RightIndexDistal; break;

                // Middle
                case eDeviceID.RIGHT_MIDDLE_0: hit = HumanBodyBones.RightMiddleProximal; break;
                case eDeviceID.RIGHT_MIDDLE_1: hit = HumanBodyBones.RightMiddleIntermediate; break;
                case eDeviceID.RIGHT_MIDDLE_2: hit = HumanBodyBones.RightMiddleDistal; break;

                // Ring
                case eDeviceID.RIGHT_RING_0: hit = HumanBodyBones.RightRingProximal; break;
                case eDeviceID.RIGHT_RING_1: hit = HumanBodyBones.RightRingIntermediate; break;
                case eDeviceID.RIGHT_RING_2: hit = HumanBodyBones.RightRingDistal; break;

                // Little
                case eDeviceID.RIGHT_LITTLE_0: hit = HumanBodyBones.RightLittleProximal; break;
                case eDeviceID.RIGHT_LITTLE_1: hit = HumanBodyBones.RightLittleIntermediate; break;
                case eDeviceID.RIGHT_LITTLE_2: hit = HumanBodyBones.RightLittleDistal; break;

                // The three XR IDs have no humanoid bone and leave LastBone in place.
                case eDeviceID.XR_HMD:
                    break;
                case eDeviceID.XR_LEFT_CONTROL:
                    break;
                case eDeviceID.XR_RIGHT_CONTROL:
                    break;

                default:
                    break;
            }

            return hit;

        }

        /// <summary>
        /// Reverses MxDeviceBoneToHumanBodyBone for every bone listed in both switches, so round
        /// trips hold. For example, LeftHand goes to LEFT_WRIST and back to LeftHand. Any other
        /// bone, such as Spine, Neck or UpperChest, yields eDeviceID.NONE.
        /// </summary>
        public static eDeviceID HumanBodyBoneToMxDeviceBone(HumanBodyBones b)
        {
            eDeviceID did = eDeviceID.NONE;
            switch (b)
            {
                // torso
                case HumanBodyBones.Chest: did = eDeviceID.CHEST; break;

                // Left
                case HumanBodyBones.LeftShoulder: did = eDeviceID.LEFT_SHOULDER; break;
                case HumanBodyBones.LeftUpperArm: did = eDeviceID.LEFT_ARM; break;
                case HumanBodyBones.LeftLowerArm: did = eDeviceID.LEFT_FOREARM; break;
                case HumanBodyBones.LeftHand: did = eDeviceID.LEFT_WRIST; break;

                // Right
                case HumanBodyBones.RightShoulder: did = eDeviceID.RIGHT_SHOULDER; break;
                case HumanBodyBones.RightUpperArm: did = eDeviceID.RIGHT_ARM; break;
                case HumanBodyBones.RightLowerArm: did = eDeviceID.RIGHT_FOREARM; break;
                case HumanBodyBones.RightHand: did = eDeviceID.RIGHT_WRIST; break;

                // Lower body
                case HumanBodyBones.Hips: did = eDeviceID.HIP; break;

                // Left
                case HumanBodyBones.LeftUpperLeg: did = eDeviceID.LEFT_THIGH; break;
                case HumanBodyBones.LeftLowerLeg: did = eDeviceID.LEFT_CALF; break;
                case HumanBodyBones.LeftFoot: did = eDeviceID.LEFT_FOOT; break;
                case HumanBodyBones.LeftToes: did = eDeviceID.LEFT_TOE; break;

                // Right
                case HumanBodyBones.RightUpperLeg: did = eDeviceID.RIGHT_THIGH; break;
                case HumanBodyBones.RightLowerLeg: did = eDeviceID.RIGHT_CALF; break;
                case HumanBodyBones.RightFoot: did = eDeviceID.RIGHT_FOOT; break;
                case HumanBodyBones.RightToes: did = eDeviceID.RIGHT_TOE; break;

                // head
                case HumanBodyBones.Head: did = eDeviceID.HEAD; break;

                // Left hand
                case HumanBodyBones.LeftThumbProximal: did = eDeviceID.LEFT_THUMB_0; break;
                case HumanBodyBones.LeftThumbIntermediate: did = eDeviceID.LEFT_THUMB_1; break;
                case HumanBodyBones.LeftThumbDistal: did = eDeviceID.LEFT_THUMB_2; break;

                case HumanBodyBones.LeftIndexProximal: did = eDeviceID.LEFT_INDEX_0; break;
                case HumanBodyBones.LeftIndexIntermediate: did = eDeviceID.LEFT_INDEX_1; break;
                case HumanBodyBones.LeftIndexDistal: did = eDeviceID.LEFT_INDEX_2; break;

                case HumanBodyBones.LeftMiddleProximal: did = eDeviceID.LEFT_MIDDLE_0; break;
                case HumanBodyBones.LeftMiddleIntermediate: did = eDeviceID.LEFT_MIDDLE_1; break;
                case HumanBodyBones.LeftMiddleDistal: did = eDeviceID.LEFT_MIDDLE_2; break;

                case HumanBodyBones.LeftRingProximal: did = eDeviceID.LEFT_RING_0; break;
                case HumanBodyBones.LeftRingIntermediate: did = eDeviceID.LEFT_RING_1; break;
                case HumanBodyBones.LeftRingDistal: did = eDeviceID.LEFT_RING_2; break;

                case HumanBodyBones.LeftLittleProximal: did = eDeviceID.LEFT_LITTLE_0; break;
                case HumanBodyBones.LeftLittleIntermediate: did = eDeviceID.LEFT_LITTLE_1; break;
                case HumanBodyBones.LeftLittleDistal: did = eDeviceID.LEFT_LITTLE_2; break;

                // Right hand
                case HumanBodyBones.RightThumbProximal: did = eDeviceID.RIGHT_THUMB_0; break;
                case HumanBodyBones.RightThumbIntermediate: did = eDeviceID.RIGHT_THUMB_1; break;
                case HumanBodyBones.RightThumbDistal: did = eDeviceID.RIGHT_THUMB_2; break;

                case HumanBodyBones.RightIndexProximal: did = eDeviceID.RIGHT_INDEX_0; break;
                case HumanBodyBones.RightIndexIntermediate: did = eDeviceID.RIGHT_INDEX_1; break;
                case HumanBodyBones.RightIndexDistal: did = eDeviceID.RIGHT_INDEX_2; break;

                case HumanBodyBones.RightMiddleProximal: did = eDeviceID.RIGHT_MIDDLE_0; break;
                case HumanBodyBones.RightMiddleIntermediate: did = eDeviceID.RIGHT_MIDDLE_1; break;
                case HumanBodyBones.RightMiddleDistal: did = eDeviceID.RIGHT_MIDDLE_2; break;

                case HumanBodyBones.RightRingProximal: did = eDeviceID.RIGHT_RING_0; break;
                case HumanBodyBones.RightRingIntermediate: did = eDeviceID.RIGHT_RING_1; break;
                case HumanBodyBones.RightRingDistal: did = eDeviceID.RIGHT_RING_2; break;

                case HumanBodyBones.RightLittleProximal: did = eDeviceID.RIGHT_LITTLE_0; break;
                case HumanBodyBones.RightLittleIntermediate: did = eDeviceID.RIGHT_LITTLE_1; break;
                case HumanBodyBones.RightLittleDistal: did = eDeviceID.RIGHT_LITTLE_2; break;
                // Unmapped bones leave did at NONE.
                default:
                    break;
            }

            return did;
        }


        /// <summary>
        /// Codes 0 to 3 return a plain status text. Negative codes pick an error text and append
        /// the code; for example, -4 gives the re-plug message followed by ", Code:-4". Codes -1,
        /// -10 and below, and anything above 3 fall to the default file-error text with the code
        /// appended.
        /// </summary>
        public static string FWUStatusCodeToString(int statusCode)
        {
            // The range check keeps the direct array lookup limited to indices 0 to 3.
            if (0 <= statusCode && statusCode <= 3)
            {
                return FirmwareUpdateMessage[statusCode];
            }
            switch (statusCode)
            {
                case -2: return FirmwareUpdateMessage[5] + ", Code:" + statusCode.ToString();
                // -3, -4 and -5 share one message and differ only in the appended code.
                case -3:
                case -4:
                case -5: return FirmwareUpdateMessage[6] + ", Code:" + statusCode.ToString();
                case -6: return FirmwareUpdateMessage[7] + ", Code:" + statusCode.ToString();
                case -7:
                case -8: return FirmwareUpdateMessage[8] + ", Code:" + statusCode.ToString();
                // Only -9 lands on the index matching its absolute value. The other error codes
                // map to unrelated indices, so this switch and the array order must change
                // together.
                case -9: return FirmwareUpdateMessage[9] + ", Code:" + statusCode.ToString();
                default: return FirmwareUpdateMessage[4] + ", Code:" + statusCode.ToString();
            }
        }


        /// <summary>
        /// Builds the message from FWUStatusCodeToString and, for non-negative codes only, appends
        /// the progress as a percentage with one decimal. For example, code 2 with a ratio of
        /// 0.4567 gives "Updating, " followed by about 45.7 percent, with the symbol and spacing
        /// set by the current culture. A negative code returns only its error text and code. A code
        /// above 3 is non-negative, so it gets the file-error text plus a percentage.
        /// </summary>
        public static string ParseFirmwareUpdateStatusToString(int statusCode, float progressRatio)
        {
            string m = "";
            m = FWUStatusCodeToString(statusCode);

            // The ratio is clamped to 0..1 before formatting, so -0.2 shows as 0% and 1.2 shows as
            // 100%.
            if (progressRatio < 0.0f)
            {
                progressRatio = 0.0f;
            }

            if (progressRatio > 1.0f)
            {
                progressRatio = 1.0f;
            }

            if (statusCode >= 0)
            {
                // The P format multiplies the ratio by 100 itself, so the ratio must stay a
                // fraction rather than a percent.
                m += string.Format(", {0:P1}", progressRatio);
            }

            return m;
        }

        //各計測モードのフレームレートを指定
        static Dictionary<eMocapFPSType, float> motionCaptureFrameRate = new Dictionary<eMocapFPSType, float>
        {
            { eMocapFPSType.High, 100f },
            { eMocapFPSType.Medium, 60f },
            { eMocapFPSType.Low, 30f }
        };

        /// <summary>
        /// Returns 100, 60 or 30 for High, Medium or Low. The dictionary indexer is used instead of
        /// TryGetValue, so any other eMocapFPSType value throws KeyNotFoundException.
        /// </summary>
        public static float GetMocapFPS(eMocapFPSType type)
        {
            return motionCaptureFrameRate[type];

        }
    }
}
