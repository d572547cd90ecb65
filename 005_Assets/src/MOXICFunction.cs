/*
 * Declares the managed bridge to the native motion-capture plugin: a fixed device ordering, a map
 * from Unity humanoid bones to device IDs, and P/Invoke entry points. Apart from a few global
 * calls (network port, debug log, data path, firmware, quaternion angle), every entry point takes
 * as its first argument a uint id, the type that MxCStartMocap returns, so that handle ties setup,
 * skeleton, capture, playback and recording calls to one session. Data crosses the boundary mostly
 * as float arrays that the native side reads or fills, plus delegate callbacks. The bone map holds
 * 49 entries, with Spine feeding CHEST; bones it lacks (Chest, Neck, Jaw, eyes) throw
 * KeyNotFoundException from the indexer, so lookups should use TryGetValue.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace SYVEVO
{
    public static class MOXICFunction
    {
        /// <summary>
        /// Holds 45 entries in this order: hip, chest and head; the left then right arm chains
        /// (arm, forearm, wrist); the left then right leg chains (thigh, calf, foot); then three
        /// joints for each of the five fingers, left hand before right. Shoulders and toes appear
        /// in the bone map but not here. Readonly protects only the reference, so an Add or Remove
        /// would change the order for every user.
        /// </summary>
        public static readonly List<eDeviceID> MxDeviceSequences = new List<eDeviceID>() {
            eDeviceID.HIP,
            eDeviceID.CHEST,
            eDeviceID.HEAD,

            eDeviceID.LEFT_ARM,
            eDeviceID.LEFT_FOREARM,
            eDeviceID.LEFT_WRIST,
            eDeviceID.RIGHT_ARM,
            eDeviceID.RIGHT_FOREARM,
            eDeviceID.RIGHT_WRIST,

            eDeviceID.LEFT_THIGH,
            eDeviceID.LEFT_CALF,
            eDeviceID.LEFT_FOOT,
            eDeviceID.RIGHT_THIGH,
            eDeviceID.RIGHT_CALF,
            eDeviceID.RIGHT_FOOT,

            eDeviceID.LEFT_THUMB_0,
            eDeviceID.LEFT_THUMB_1,
            eDeviceID.LEFT_THUMB_2,
            eDeviceID.LEFT_INDEX_0,
            eDeviceID.LEFT_INDEX_1,
            eDeviceID.LEFT_INDEX_2,
            eDeviceID.LEFT_MIDDLE_0,
            eDeviceID.LEFT_MIDDLE_1,
            eDeviceID.LEFT_MIDDLE_2,
            eDeviceID.LEFT_RING_0,
            eDeviceID.LEFT_RING_1,
            eDeviceID.LEFT_RING_2,
            eDeviceID.LEFT_LITTLE_0,
            eDeviceID.LEFT_LITTLE_1,
            eDeviceID.LEFT_LITTLE_2,

            eDeviceID.RIGHT_THUMB_0,
            eDeviceID.RIGHT_THUMB_1,
            eDeviceID.RIGHT_THUMB_2,
            eDeviceID.RIGHT_INDEX_0,
            eDeviceID.RIGHT_INDEX_1,
            eDeviceID.RIGHT_INDEX_2,
            eDeviceID.RIGHT_MIDDLE_0,
            eDeviceID.RIGHT_MIDDLE_1,
            eDeviceID.RIGHT_MIDDLE_2,
            eDeviceID.RIGHT_RING_0,
            eDeviceID.RIGHT_RING_1,
            eDeviceID.RIGHT_RING_2,
            eDeviceID.RIGHT_LITTLE_0,
            eDeviceID.RIGHT_LITTLE_1,
            eDeviceID.RIGHT_LITTLE_2
        };
        /// <summary>
        /// The value is 17, while the body devices that lead MxDeviceSequences number 15; this
        /// class does not relate the two.
        /// </summary>
        public const int MxMaxIMUDevices = 17;
        public const int MxFailedID = 0;

        // dictionary used to map Unity HumanoidBones to SYVEVO devices
        public static readonly Dictionary<HumanBodyBones, eDeviceID> HUMAN_BONE_TO_SYVEVO_DEVICE = new Dictionary<HumanBodyBones, eDeviceID>
        {
            { HumanBodyBones.Spine, eDeviceID.CHEST },
            { HumanBodyBones.LeftShoulder, eDeviceID.LEFT_SHOULDER },
            { HumanBodyBones.LeftUpperArm, eDeviceID.LEFT_ARM },
            { HumanBodyBones.LeftLowerArm, eDeviceID.LEFT_FOREARM },
            { HumanBodyBones.LeftHand, eDeviceID.LEFT_WRIST },
            { HumanBodyBones.RightShoulder, eDeviceID.RIGHT_SHOULDER },
            { HumanBodyBones.RightUpperArm, eDeviceID.RIGHT_ARM },
            { HumanBodyBones.RightLowerArm, eDeviceID.RIGHT_FOREARM },
            { HumanBodyBones.RightHand, eDeviceID.RIGHT_WRIST },
            { HumanBodyBones.Hips, eDeviceID.HIP },
            { HumanBodyBones.LeftUpperLeg, eDeviceID.LEFT_THIGH },
            { HumanBodyBones.LeftLowerLeg, eDeviceID.LEFT_CALF },
            { HumanBodyBones.LeftFoot, eDeviceID.LEFT_FOOT },
            { HumanBodyBones.LeftToes, eDeviceID.LEFT_TOE },
            { HumanBodyBones.RightUpperLeg, eDeviceID.RIGHT_THIGH },
            { HumanBodyBones.RightLowerLeg, eDeviceID.RIGHT_CALF },
            { HumanBodyBones.RightFoot, eDeviceID.RIGHT_FOOT },
            { HumanBodyBones.RightToes, eDeviceID.RIGHT_TOE },
            { HumanBodyBones.Head, eDeviceID.HEAD },
            { HumanBodyBones.LeftThumbProximal, eDeviceID.LEFT_THUMB_0 },
            { HumanBodyBones.LeftThumbIntermediate, eDeviceID.LEFT_THUMB_1 },
            { HumanBodyBones.LeftThumbDistal, eDeviceID.LEFT_THUMB_2 },
            { HumanBodyBones.LeftIndexProximal, eDeviceID.LEFT_INDEX_0 },
            { HumanBodyBones.LeftIndexIntermediate, eDeviceID.LEFT_INDEX_1 },
            { HumanBodyBones.LeftIndexDistal, eDeviceID.LEFT_INDEX_2 },
            { HumanBodyBones.LeftMiddleProximal, eDeviceID.LEFT_MIDDLE_0 },
            { HumanBodyBones.LeftMiddleIntermediate, eDeviceID.LEFT_MIDDLE_1 },
            { HumanBodyBones.LeftMiddleDistal, eDeviceID.LEFT_MIDDLE_2 },
            { HumanBodyBones.LeftRingProximal, eDeviceID.LEFT_RING_0 },
            { HumanBodyBones.LeftRingIntermediate, eDeviceID.LEFT_RING_1 },
            { HumanBodyBones.LeftRingDistal, eDeviceID.LEFT_RING_2 },
            { HumanBodyBones.LeftLittleProximal, eDeviceID.LEFT_LITTLE_0 },
            { HumanBodyBones.LeftLittleIntermediate, eDeviceID.LEFT_LITTLE_1 },
            { HumanBodyBones.LeftLittleDistal, eDeviceID.LEFT_LITTLE_2 },
            { HumanBodyBones.RightThumbProximal, eDeviceID.RIGHT_THUMB_0 },
            { HumanBodyBones.RightThumbIntermediate, eDeviceID.RIGHT_THUMB_1 },
            { HumanBodyBones.RightThumbDistal, eDeviceID.RIGHT_THUMB_2 },
            { HumanBodyBones.RightIndexProximal, eDeviceID.RIGHT_INDEX_0 },
            { HumanBodyBones.RightIndexIntermediate, eDeviceID.RIGHT_INDEX_1 },
            { HumanBodyBones.RightIndexDistal, eDeviceID.RIGHT_INDEX_2 },
            { HumanBodyBones.RightMiddleProximal, eDeviceID.RIGHT_MIDDLE_0 },
            { HumanBodyBones.RightMiddleIntermediate, eDeviceID.RIGHT_MIDDLE_1 },
            { HumanBodyBones.RightMiddleDistal, eDeviceID.RIGHT_MIDDLE_2 },
            { HumanBodyBones.RightRingProximal, eDeviceID.RIGHT_RING_0 },
            { HumanBodyBones.RightRingIntermediate, eDeviceID.RIGHT_RING_1 },
            { HumanBodyBones.RightRingDistal, eDeviceID.RIGHT_RING_2 },
            { HumanBodyBones.RightLittleProximal, eDeviceID.RIGHT_LITTLE_0 },
            { HumanBodyBones.RightLittleIntermediate, eDeviceID.RIGHT_LITTLE_1 },
            { HumanBodyBones.RightLittleDistal, eDeviceID.RIGHT_LITTLE_2 }
        };


        /// <summary>
        /// This constant supplies the library name for every DllImport below. The runtime adds the
        /// platform prefix and extension when it loads the library, so renaming the plugin binary
        /// needs only this constant changed.
        /// </summary>
        const string PLUGINNAME = "MOXISDK";

        /// <summary>
        /// This is a global call: it takes only a TCP port and no session handle.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern uint MxCSetupNetworkConfig(int iTcpPort);

        /// <summary>
        /// Returns the uint that nearly every later call takes as id. C# inserts the sensorType
        /// default of 0 at each call site, so native code always receives an explicit value.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern uint MxCStartMocap(int iChannel, int sensorType = 0);
        /// <summary>
        /// Takes the handle that MxCStartMocap returned.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCFinishMocap(uint id);
        /// <summary>
        /// The marshaller keeps a delegate alive only for the length of a call. If native code
        /// stores cb, the caller must hold its own reference for as long as it may be invoked, or
        /// the garbage collector can reclaim it. This applies to every callback parameter in this
        /// class.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCBindMocapErrorCallback(uint id, MOXIErrorCallback cb);

        /// <summary>
        /// MxCConnect and MxCConnectFile differ only by the cFile path string; both take the same
        /// MOXIConnectionCallback type and return bool.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCConnect(uint id, MOXIConnectionCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCConnectFile(uint id, string cFile, MOXIConnectionCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern void MxCDisconnect(uint id);

        [DllImport(PLUGINNAME)]
        public static extern void MxCBeginSkeleton(uint id, int nSkeleton);
        /// <summary>
        /// Blittable float arrays are pinned and passed as a pointer to their first element, so
        /// native code reads as many floats as it expects. Callers must pass quatUnity and posUnity
        /// with at least that length.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern int MxCAddBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity);
        [DllImport(PLUGINNAME)]
        public static extern int MxCAddUnityBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity);
        /// <summary>
        /// The Unreal variant adds iFacingAxis and otherwise mirrors the Unity signature, parameter
        /// names included.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern int MxCAddUnrealBoneJoint(uint id, string boneName, string parentName, float[] quatUnity, float[] posUnity, int iFacingAxis);
        /// <summary>
        /// iDevice is an int while the tables above hold eDeviceID values, so callers cast the enum
        /// when passing one here.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCAttachControllerToJoint(uint id, int iDevice, int iJoint);
        [DllImport(PLUGINNAME)]
        public static extern void MxCAddJointRadius(uint id, int iJoint, float jointR);
        [DllImport(PLUGINNAME)]
        public static extern void MxCEndSkeleton(uint id);

        /// <summary>
        /// These five calls share one shape: a session handle plus a callback, returning bool.
        /// MxCStopCalibration and MxCStopCapture share the MOXIStopMocapDataCallback type.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCCheckDevice(uint id, MOXICheckDeviceCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCDoCalibration(uint id, MOXICalibrationCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCStopCalibration(uint id, MOXIStopMocapDataCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCSetupNaturalPose(uint id, MOXIStartMocapDataCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCStopCapture(uint id, MOXIStopMocapDataCallback cb);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCRecoverDevice(uint id, MOXIRecoverDeviceCallback cb);

        /// <summary>
        /// The trailing arguments default to false, 0 and 0. As with any C# optional parameter, the
        /// defaults are compiled into each caller.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCSetCaptureDataFormat(uint id, int dataFormat, bool beGait = false, int gaitLatency = 0, int updateTimeMode = 0);

        /// <summary>
        /// MxCAcquireDeviceData works on the whole session, while the Apply calls below take one
        /// iDevice at a time, so callers loop over devices themselves.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCAcquireDeviceData(uint id, bool beExtrapolate);
        [DllImport(PLUGINNAME)]
        public static extern void MxCApplyDeviceData(uint id, int iDevice, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCApplyUnityDeviceData(uint id, int iDevice, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCApplyUnrealDeviceData(uint id, int iDevice, float[] quat, float[] pos, int iFacingAxis);

        [DllImport(PLUGINNAME)]
        public static extern void MxCMuteDevice(uint id, int iDevice, bool bMute, float[] quat);

        /// <summary>
        /// Five flags are required and only beG has a default (false); they are passed straight to
        /// native code.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGenerateMotionFromMocapData(uint id, bool beBasePos, bool beBaseDir, bool beToeIK, bool beMultiContact, bool beDevicePos, bool beG = false);

        /// <summary>
        /// data is filled in place, because the pinned array is passed by pointer, so the values
        /// are visible to the caller after return. Only this generic variant takes bWorld.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetBoneJointMotionData(uint id,int boneId, float[] data, bool bWorld);
        /// <summary>
        /// The Unity variant drops bWorld, and the Unreal one replaces it with iFacingAxis.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetUnityBoneJointMotionData(uint id, int boneId, float[] data);
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetUnrealBoneJointMotionData(uint id, int boneId, float[] data, int iFacingAxis);

        /// <summary>
        /// MxCSetLocator takes a device index and an initialHeight. The Get variants below return
        /// bool and fill the wxyz and position arrays.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCSetLocator(uint id, int iDevice, float initialHeight);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetLocatorMotionData(uint id, float[] wxyz, float[] position, bool bWorld);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetUnityLocatorMotionData(uint id, float[] wxyz, float[] position, bool bWorld);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetUnrealLocatorMotionData(uint id, float[] wxyz, float[] position, bool bWorld, int iFacingAxis);

        /// <summary>
        /// These setters take quat and pos as input, the same pair that the MxCGetBaseMotionData
        /// family further down fills.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCSetBaseInitialMotionData(uint id, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCSetUnityBaseInitialMotionData(uint id, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCSetUnrealBaseInitialMotionData(uint id, float[] quat, float[] pos, int iFacingAxis);

        [DllImport(PLUGINNAME)]
        public static extern void MxCResetCharacterPosition(uint id, bool beBase, bool beRoot);

        /// <summary>
        /// One call fills three arrays, quat, raw and pos, for a single device. bConverted defaults
        /// to true at the call site.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetDeviceRawData(uint id, int iDevice, float[] quat, float[] raw, float[] pos, bool bConverted = true);

        [DllImport(PLUGINNAME)]
        public static extern int MxCGetDeviceStatus(uint id);
        /// <summary>
        /// Both per-device checks take the same int device index as the Apply and Get calls.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCIsDeviceCalibration(uint id, int iDevice);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCIsDeviceConnected(uint id,int iDevice);

        /// <summary>
        /// This binding is global rather than per session, so the single log delegate must stay
        /// referenced for as long as the library may log.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCBindDebugLogCallback(MxDebugCallback cb);
        /// <summary>
        /// A global setting taking only a path string.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCSetAppDataPath(string path);

        /// <summary>
        /// Motion recording and sensor recording are separate pairs, each with its own Start
        /// (returning bool) and Finish call. Only sensor data has callbacks, bound through
        /// MxCBindSensorDataCallbacks.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCStartRecordMotionData(uint id, string cFile, float fps, int fileFormat, float fWorldScale);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCFinishRecordMotionData(uint id);
        [DllImport(PLUGINNAME)]
        public static extern void MxCBindSensorDataCallbacks(uint id, MxSensorRawDataCallback sensorRawCB, MxSensorSyncDataCallback sensorSyncCB);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCStartRecordSensorData(uint id, string cFile, float fps, bool bSyncData);
        [DllImport(PLUGINNAME)]
        public static extern void MxCFinishRecordSensorData(uint id);

        /// <summary>
        /// Both firmware calls are global. updateStatus and updateProgress are written by native
        /// code, so callers must allocate them at the length it writes.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCQueryFirmwareUpdateStatus(int[] updateStatus, float[] updateProgress);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCUpdateDeviceFirmware(string filepath, string filename, bool bBlock, int devicePart, int firmwareType);

        /// <summary>
        /// A StringBuilder is marshalled as a writable character buffer sized by its Capacity, so
        /// callers must create it with room for the version text before the call.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetTransponderVersion(uint id, StringBuilder version);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetHubVersion(uint id, StringBuilder version);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCGetMOTiVersion(uint id, StringBuilder version);

        /// <summary>
        /// type is an int passed through unchanged; q0 and q1 are read as quaternion arrays and one
        /// float comes back.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern float MxCGetQuaternionAngle(int type, float[] q0, float[] q1);
        /// <summary>
        /// A single-quaternion form of the call above, with no second array.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern float MxCGetQuaternionAngleWithGravity(int type, float[] q0);

        /// <summary>
        /// MxCStartMocap takes a channel, this call sets one on an existing handle, and
        /// MxCGetConnectionChannel reads one back.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCAssignChannelID(uint id, int iChannel);
        /// <summary>
        /// These getters fill quat and pos; the Unreal form adds iFacingAxis as elsewhere.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetBaseMotionData(uint id, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetUnityBaseMotionData(uint id, float[] quat, float[] pos);
        [DllImport(PLUGINNAME)]
        public static extern void MxCGetUnrealBaseMotionData(uint id, float[] quat, float[] pos, int iFacingAxis);
        [DllImport(PLUGINNAME)]
        public static extern int  MxCGetConnectionChannel(uint id);
        [DllImport(PLUGINNAME)]
        public static extern int MxCGetCaptureDataFormat(uint id);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCSwitchTransponderSettingMode(uint id);
        /// <summary>
        /// Battery levels come back as a byte, either for the transponder or for one device.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern byte MxCGetTransponderBattery(uint id);
        [DllImport(PLUGINNAME)]
        public static extern byte MxCGetMOTiBattery(uint id, int iDevice);

        /// <summary>
        /// MxCPlayFile takes bPlay and returns bool. Frame positions are int values, with
        /// MxCGetFileTotalFrame giving the count.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCPlayFile(uint id, bool bPlay);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCIsFilePlaying(uint id);
        [DllImport(PLUGINNAME)]
        public static extern void MxCGotoFileFrame(uint id, int iFrame);
        [DllImport(PLUGINNAME)]
        public static extern int MxCGetFileFrame(uint id);
        [DllImport(PLUGINNAME)]
        public static extern int MxCGetFileTotalFrame(uint id);

        /// <summary>
        /// MxCUseChair adds a beAuto flag, while MxCUseFootConstraint takes only the on/off flag.
        /// </summary>
        [DllImport(PLUGINNAME)]
        public static extern bool MxCUseChair(uint id, bool beUse, bool beAuto);
        [DllImport(PLUGINNAME)]
        public static extern bool MxCUseFootConstraint(uint id, bool beUse);
    }
}
