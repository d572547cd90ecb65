/*
 * Defines the named integers and native callback signatures that the motion-capture wrapper and
 * its callers share. Most of these values cross the native boundary as plain ints, so the explicit
 * numbers are part of the contract and renumbering a member changes what is sent or understood.
 * For example, MOXIController.GetCurrentDeviceStatus returns either (int)eMocapStatus.MOXI_NONE or
 * a raw MxCGetDeviceStatus result, and DoCapture passes an eMocapDataType to the SDK as an int.
 * Each delegate mirrors the C function-pointer type quoted above it.
 */
using System;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// The values form bands. The unnumbered members after MOXI_IDLE take 1 through 4
    /// (MOXI_CONNECTING = 1 up to MOXI_SENSOR_READY = 4). Calibration uses 10s, capture uses 20s,
    /// stop requests use 30, and the stop and wait states sit at 100 and above.
    /// </summary>
    public enum eMocapStatus
    {
        MOXI_NONE = -1, //狀態不明
        MOXI_IDLE = 0, //待命變數
        MOXI_CONNECTING,  //連線中
        MOXI_CONNECTED,  //連線中
        MOXI_CHECKSENSOR, //確認JOINT是否ok
        MOXI_SENSOR_READY, //確認JOINT是否ok
        MOXI_START_CALIBRATE = 10, //收到指示: 要開始做校正
        MOXI_FINISH_CALIBRATE = 11,
        MOXI_START_CAPTURE = 20, //收到指示: 要開始拿資料了
        MOXI_CAPTURING = 21, //正在拿資料了
        MOXI_START_STOP = 30, //收到指示：要停止拿資料
        MOXI_STOP_MOCAP = 100,
        MOXI_STOP_CALIBRATE = 101,
        MOXI_WAIT = 1000
    }

    public enum eUpdateTimeMode
    {
        TIMEMODE_REALTIME = 0,
        TIMEMODE_MINIMUM
    }

    /// <summary>
    /// Only CONNECTED (1) counts as connected. MOXIController.MoxiConnectionResponse treats every
    /// other code, including the negative mode and not-found codes, as a lost link.
    /// </summary>
    public enum eConnectionCode {
        DISCONNECTED_INTERNAL = -100,
        TRANSPONDER_BL_MODE = -3,
        BL_MODE = -2,
        NOT_FOUND = -1,
        DISCONNECTED = 0,
        CONNECTED = 1
    }

    /// <summary>
    /// Each member is a single bit, 1 &lt;&lt; 24 = 16777216 and 1 &lt;&lt; 25 = 33554432, so the
    /// two never overlap each other or any value below 2^24.
    /// </summary>
    public enum eDeviceType {
        MOXI_IMU = 1 << 24,
        MOXI_6DOF = 1 << 25
    }

    /// <summary>
    /// The implicit members count up from the last explicit value: CHEST = 1 through RIGHT_WRIST =
    /// 13, RIGHT_FOOT = 17, XR_RIGHT_CONTROL = 33, LEFT_LITTLE_2 = 48, RIGHT_LITTLE_2 = 63, and
    /// LEFT_SHOULDER = 101 to RIGHT_TOE = 104. No member has 14 or 15, so range loops over these
    /// ids still pass through those two numbers.
    /// </summary>
    public enum eDeviceID : int
    {
        NONE = 0,
        CHEST, LEFT_FOREARM, LEFT_ARM, RIGHT_FOREARM, RIGHT_ARM,
        HIP, LEFT_CALF, LEFT_THIGH, RIGHT_CALF, RIGHT_THIGH,
        HEAD, LEFT_WRIST, RIGHT_WRIST, LEFT_FOOT = 16, RIGHT_FOOT, XR_HMD = 31, XR_LEFT_CONTROL, XR_RIGHT_CONTROL,
        LEFT_THUMB_0 = 34, LEFT_THUMB_1, LEFT_THUMB_2, LEFT_INDEX_0, LEFT_INDEX_1, LEFT_INDEX_2, LEFT_MIDDLE_0, LEFT_MIDDLE_1, LEFT_MIDDLE_2, LEFT_RING_0, LEFT_RING_1, LEFT_RING_2, LEFT_LITTLE_0, LEFT_LITTLE_1, LEFT_LITTLE_2,
        RIGHT_THUMB_0 = 49, RIGHT_THUMB_1, RIGHT_THUMB_2, RIGHT_INDEX_0, RIGHT_INDEX_1, RIGHT_INDEX_2, RIGHT_MIDDLE_0, RIGHT_MIDDLE_1, RIGHT_MIDDLE_2, RIGHT_RING_0, RIGHT_RING_1, RIGHT_RING_2, RIGHT_LITTLE_0, RIGHT_LITTLE_1, RIGHT_LITTLE_2,
        UNUSED_START = 100, LEFT_SHOULDER, RIGHT_SHOULDER, LEFT_TOE, RIGHT_TOE
    }

    // the MOTi modules' device ids, as MOXIManager probes them
    public enum eMOXIsDevice
    {
        DEV_SENS_FINGER = 11,
        DEV_CAMERA = 12,
        DEV_SOUND = 13,
        DEV_THUMB_IN = 16,
        DEV_INDEX_IN = 17
    }

    /// <summary>
    /// These five numbers equal the eMOXIsDevice values and the eDeviceID values for HEAD,
    /// LEFT_WRIST, RIGHT_WRIST, LEFT_FOOT and RIGHT_FOOT.
    /// </summary>
    public static class EBodyModulePosition
    {
        public const int HEAD = 11;
        public const int LEFTHAND = 12;
        public const int RIGHTHAND = 13;
        public const int LEFTFOOT = 16;
        public const int RIGHTFOOT = 17;
    }

    /// <summary>
    /// MOXI_LINKED_ALL is MOXI_LINKED_UPPER | MOXI_LINKED_LOWER (0x1 | 0x2 = 0x3). MOXI_LINKED_FILE
    /// uses a separate bit, 0x10.
    /// </summary>
    public enum eBodyLinkedType
    {
        MOXI_LINKED_NONE = 0,
        MOXI_LINKED_UPPER = 0x1,
        MOXI_LINKED_LOWER = 0x2,
        MOXI_LINKED_ALL = 0x3,
        MOXI_LINKED_FILE = 0x10
    };

    public enum eMocapDataType
    {
        MOXI_MOCAP_TYPE_MOTION = 0x1,
        MOXI_MOCAP_TYPE_RAWMOTION = 0x2,
        MOXI_MOCAP_TYPE_COMPRESSED_MOTION = 0x3,
        MOXI_MOCAP_TYPE_MOTION_FOR_GAIT = 0x4,
        MOXI_MOCAP_TYPE_RAWMOTION_V2 = 0x5
    };

    public enum eFirmwareUpdatePart
    {
        PART_BOTH_UPPER_LOWER = 0,
        PART_UPPER = 1,
        PART_LOWER = 2,
        PART_TRANSPONDER = 3
    }

    /// <summary>
    /// Negative values are failures. The values 0 to 3 follow the order of a firmware update, from
    /// finding the device to finishing.
    /// </summary>
    public enum eFirmwareUpdateStatus
    {
        ERROR_DEVICE_NOT_MATCH = -9,
        ERROR_DEVICE_NOT_FOUND = -2,
        ERROR_FIRMWARE = -1,
        FIND_DEVICE = 0,
        CHECK_DEVICE = 1,
        UPDATE_PACKET = 2,
        FINISH = 3
    }

    public enum eFirmwareType
    {
        MOXI_S100 = 0,
        MOXI_V100 = 1,
    }

    public enum eMocapFPSType
    {
        High = 0,
        Medium = 1,
        Low = 2
    }

    //void (*CalibrationCallbackType)(int channel, byte linkStatus, int nIMU, bool isOK, intptr_t customData);
    public delegate void MOXICalibrationCallback(int channel, byte linkStatus, int nIMU, bool isOK, System.IntPtr customData);
    //void (*CheckDeviceCallback)(int channel, byte linkStatus, int nMOTI, intptr_t customData);
    public delegate void MOXICheckDeviceCallback(int channel, byte linkStatus, int nMOTI, System.IntPtr customData);
    //void (*ConnectionCallback)(int channel, int connectCode, intptr_t customData);
    public delegate void MOXIConnectionCallback(int channel, int connectCode, System.IntPtr customData);
    //void (*ErrorCallback)(int channel, int iErrorType, int errorDataSize, intptr_t errorData, intptr_t customData);
    public delegate void MOXIErrorCallback(int channel, int iErrorType, int errorDataSize, System.IntPtr errorData, System.IntPtr customData);
    //void (*FwUDetectedCallback)(int bUpperConnected, intptr_t upperInfo, int bLowerConnected, intptr_t lowerInfo);
    public delegate void MOXIFwUDetectedCallback(int bUpperConnected, System.IntPtr upperInfo, int bLowerConnected, System.IntPtr lowerInfo);
    /// <summary>
    /// Like the other delegates here, an instance passed to native code must stay referenced for as
    /// long as native code may call it. MOXIController does this by keeping its callbacks in static
    /// readonly fields.
    /// </summary>
    public delegate void MOXIRecoverDeviceCallback(int channelID, bool isDeviceOK, int errorDataSize, System.IntPtr errorData);

    //void (*StartMocapDataCallback)(int channelID, bool isDeviceOK, int result, intptr_t finishCustomData);
    public delegate void MOXIStartMocapDataCallback(int channelID, bool isDeviceOK, int result, System.IntPtr customData);
    //void (*StopMocapDataCallback)(int channelID, byte beOK);
    public delegate void MOXIStopMocapDataCallback(int channelID, uint beOK);

    //void (*SyncDataCallback)(double timestamp, const intptr_t* data, int count);
    public delegate void MxSensorSyncDataCallback(double timestamp, System.IntPtr data, int len);

    public delegate void MxSensorRawDataCallback(System.IntPtr byteDataPtr, int len);

    public delegate void MxDebugCallback(System.IntPtr requestLog);
}
