using System;
using System.Collections.Generic;
using System.Linq;
using MoxiSdk.Connector;
using MoxiCallback;
using MoxiEnum;
using MoxiSdk.Avatar;
using MoxiSdk.Model;

/// <summary>
/// The managed MOXI SDK: connects the suit over USB or Wi-Fi, runs calibration, motion capture and raw motion,
/// and turns the device's packets into per-position data and events.
/// </summary>
public class MoxiManager
{
    // Packet layouts (device → host, little-endian), sensors in garment order (UpperPosition / LowerPosition 1..5):
    //   motion      95 bytes: FE 5F counter mask 00 00 {w x y z float}x5 timestamp(ulong ms) EF
    //   raw motion 185 bytes: FE B9 counter mask {w x y z float, accX accY accZ float, gyroX gyroY gyroZ short, 00 00}x5 EF
    //   notify       8 bytes: FE 08 kind b0 b1 b2 b3 EF; D1 calibration: b0 = calibrated sensor bits,
    //                         D0 / D2 initial pose: b0 = InitializationResult
    // Sensor bits: 0x01 left arm / thigh, 0x02 left forearm / calf, 0x04 right arm / thigh, 0x08 right forearm / calf, 0x20 chest / hip.
    internal const int MotionQuaternionOffset = 6;
    /// <summary>
    /// Raw sensor blocks start after FE B9 counter mask. Each is 36 bytes (16 quaternion, 12 acc, 6
    /// gyro, 2 pad), so sensor 2 starts at 76 and 4 + 5·36 + EF gives 185 bytes.
    /// </summary>
    internal const int RawMotionSensorOffset = 4;
    internal const int RawMotionSensorSize = 36;
    /// <summary>
    /// Index i is the bit of GarmentPositions(type)[i]; the order must match it.
    /// </summary>
    static readonly byte[] SensorBits = { 0x20, 0x02, 0x01, 0x08, 0x04 };

    static MoxiManager instance;
    public static MoxiManager Instance
    {
        get
        {
            // Created on first access.
            if (instance == null) instance = new MoxiManager();
            return instance;
        }
    }

    public OnDeviceConnected onConnected;
    public OnDeviceDisconnected onDisconnected;
    public Action<Dictionary<MoxiPosition, bool>> onCalibrationStatusChange;
    public Action<InitializationResult> onInitializationFinish;
    public Action<MoxiDeviceType, MoxiErrorCode, MoxiPosition[]> onMoxiError;
    public Action<string> onReceiveLog;
    public Action<Dictionary<MoxiPosition, MxMotionData>> onReceiveMotionData;

    private UsbMoxiController controller;
    private readonly object dataLock = new object();
    private readonly Dictionary<MoxiPosition, MxMotionData> motionData = new Dictionary<MoxiPosition, MxMotionData>();
    private readonly Dictionary<MoxiPosition, MxRawData> rawData = new Dictionary<MoxiPosition, MxRawData>();
    private readonly Dictionary<MoxiPosition, bool> calibrationStatus = new Dictionary<MoxiPosition, bool>();
    private readonly Dictionary<MoxiDeviceType, InitializationResult> initialization = new Dictionary<MoxiDeviceType, InitializationResult>();

    public DeviceRunningStatus DeviceRunningStatus { get; private set; }

    /// <summary>
    /// Every position gets an entry up front, and the entries are then updated in place, so the
    /// packet handlers never miss a key.
    /// </summary>
    private MoxiManager()
    {
        foreach (MoxiPosition position in Enum.GetValues(typeof(MoxiPosition)))
        {
            motionData[position] = new MxMotionData();
            rawData[position] = new MxRawData();
        }
    }

    public static void SendLog(string msg, bool flag = false)
    {
        Instance.onReceiveLog?.Invoke(msg);
    }

    #region status
    public DeviceLinkStatus DeviceLinkStatus
    {
        // The field is read once into a local, so a Disconnect on another thread cannot null it
        // between the check and the call.
        get { var c = controller; return c == null ? DeviceLinkStatus.NoLink : c.DeviceLinkStatus; }
    }

    public byte[] MotiLink
    {
        // Without a connection this returns five zero bytes.
        get { var c = controller; return c == null ? new byte[5] : c.MotiLink; }
    }

    public bool IsDeviceConnected
    {
        get { var c = controller; return c != null && c.GetAllConnectedDevice().Length > 0; }
    }

    public bool IsDeviceRunning
    {
        get { var c = controller; return c != null && c.IsDeviceRunning(); }
    }
    #endregion

    #region commands
    public void ConnectUsbDevice()
    {
        Connect(DeviceConnectionMode.Usb);
    }

    public void ConnectWifiDevice()
    {
        Connect(DeviceConnectionMode.Wifi);
    }

    private void Connect(DeviceConnectionMode mode)
    {
        controller?.Disconnect();
        DeviceRunningStatus = DeviceRunningStatus.None;
        // A new connection does not inherit the garments lost on the previous one.
        lock (lostGarments) lostGarments.Clear();
        UsbHelper.wifi = mode == DeviceConnectionMode.Wifi;
        var c = new UsbMoxiController();
        c.mode = mode;
        // a closed connection's late reports reach no one
        c.onConnected = (code, positions) => { if (controller == c) onConnected?.Invoke(code, positions); };
        c.onDeviceError = (type, code, data) => { if (controller == c) OnDeviceError(type, code, data); };
        c.onCalibrationStatusUpdate = (type, step, data) => { if (controller == c) OnCalibrationStatusUpdate(type, step, data); };
        c.onReceivedMotionData = (type, data) => { if (controller == c) OnReceivedMotionData(type, data); };
        c.onReceivedRawMotionData = (type, data) => { if (controller == c) OnReceivedRawMotionData(type, data); };
        // Assigned before Connect, so the filters above already pass reports made during Connect.
        controller = c;
        SendLog("Connect " + mode, true);
        controller.Connect();
    }

    public void Disconnect()
    {
        // Only one of Disconnect and the lost-link path in OnDeviceError takes a given controller,
        // so onDisconnected fires once per connection.
        var c = System.Threading.Interlocked.Exchange(ref controller, null);
        if (c == null) return;
        c.Disconnect();
        DeviceRunningStatus = DeviceRunningStatus.None;
        onDisconnected?.Invoke();
    }

    public void StartCalibration()
    {
        if (controller == null) return;
        lock (dataLock)
        {
            // Every sensor of every connected garment starts as not calibrated.
            calibrationStatus.Clear();
            foreach (var device in controller.GetAllConnectedDevice())
                foreach (var position in GarmentPositions(device.clothingType))
                    calibrationStatus[position] = false;
        }
        DeviceRunningStatus = DeviceRunningStatus.Calibration;
        controller.StartCalibration();
    }

    public void StopCalibration()
    {
        if (controller == null) return;
        controller.SendCommand(Command.StopMagCheck);
        DeviceRunningStatus = DeviceRunningStatus.None;
    }

    public void StartMotionCapture()
    {
        if (controller == null) return;
        // Results from an earlier run would otherwise count towards completion.
        lock (dataLock) initialization.Clear();
        DeviceRunningStatus = DeviceRunningStatus.Motion;
        controller.StartMotionCapture();
    }

    public void StopMotionCapture()
    {
        if (controller == null) return;
        controller.StopMotionCapture();
        DeviceRunningStatus = DeviceRunningStatus.None;
    }

    public void StartRawMotion()
    {
        if (controller == null) return;
        lock (dataLock) initialization.Clear();
        DeviceRunningStatus = DeviceRunningStatus.RawMotion;
        controller.StartRawMotion();
    }

    // the stop command of the running stream (the device has no separate raw-motion stop)
    public void StopRawMotion()
    {
        StopMotionCapture();
    }
    #endregion

    #region data
    public Dictionary<MoxiPosition, MxMotionData> GetMotionData()
    {
        lock (dataLock)
        {
            // Copies, so callers never see the in-place updates made by the packet handlers.
            return motionData.ToDictionary(p => p.Key, p => new MxMotionData(p.Value.w, p.Value.x, p.Value.y, p.Value.z));
        }
    }

    public Dictionary<MoxiPosition, MxRawData> GetRawData()
    {
        lock (dataLock)
        {
            return rawData.ToDictionary(p => p.Key, p => new MxRawData
            {
                accX = p.Value.accX, accY = p.Value.accY, accZ = p.Value.accZ,
                gyroX = p.Value.gyroX, gyroY = p.Value.gyroY, gyroZ = p.Value.gyroZ,
            });
        }
    }

    public MoxiAvatar CreateMoxiAvatar()
    {
        return new MoxiAvatar();
    }

    /// <summary>
    /// The positions of a garment's sensors, in the order the device sends them
    /// </summary>
    internal static MoxiPosition[] GarmentPositions(MoxiDeviceType type)
    {
        if (type == MoxiDeviceType.Upper)
            return new[] { MoxiPosition.Chest, MoxiPosition.LeftForearm, MoxiPosition.LeftArm, MoxiPosition.RightForearm, MoxiPosition.RightArm };
        if (type == MoxiDeviceType.Lower)
            return new[] { MoxiPosition.Hip, MoxiPosition.LeftCalf, MoxiPosition.LeftThigh, MoxiPosition.RightCalf, MoxiPosition.RightThigh };
        // Any other type has no positions, so the loops over it do nothing.
        return new MoxiPosition[0];
    }

    /// <summary>
    /// The positions whose bits are set in a sensor mask of the garment
    /// </summary>
    public MoxiPosition[] GetSensorPosition(MoxiDeviceType type, byte mask)
    {
        var positions = GarmentPositions(type);
        // Example: Upper with mask 0x21 gives Chest (0x20) and LeftArm (0x01).
        return positions.Where((p, i) => (mask & SensorBits[i]) != 0).ToArray();
    }
    #endregion

    #region device callbacks
    private void OnCalibrationStatusUpdate(MoxiDeviceType type, int step, byte[] data)
    {
        if (step == 1)
        {
            Dictionary<MoxiPosition, bool> status;
            lock (dataLock)
            {
                var positions = GarmentPositions(type);
                for (int i = 0; i < positions.Length; i++)
                    calibrationStatus[positions[i]] = (data[0] & SensorBits[i]) != 0;
                // The status is copied under the lock and the handler runs outside it.
                status = new Dictionary<MoxiPosition, bool>(calibrationStatus);
            }
            onCalibrationStatusChange?.Invoke(status);
            return;
        }
        // the initial pose is taken: the stream follows once every garment has reported
        InitializationResult worst;
        lock (dataLock)
        {
            initialization[type] = (InitializationResult)data[0];
            if (initialization.Count < (controller?.GetAllConnectedDevice().Length ?? 0)) return;
            // The largest InitializationResult value among the garments is reported.
            worst = initialization.Values.Max();
        }
        controller?.CalibrationComplete();
        onInitializationFinish?.Invoke(worst);
    }

    private void OnReceivedMotionData(MoxiDeviceType type, byte[] buffer)
    {
        Dictionary<MoxiPosition, MxMotionData> data;
        lock (dataLock)
        {
            var positions = GarmentPositions(type);
            for (int i = 0; i < positions.Length; i++)
            {
                int o = MotionQuaternionOffset + i * 16;
                motionData[positions[i]].SetData(BitConverter.ToSingle(buffer, o), BitConverter.ToSingle(buffer, o + 4),
                    BitConverter.ToSingle(buffer, o + 8), BitConverter.ToSingle(buffer, o + 12));
            }
        }
        // The lock is released first; handlers get a fresh copy.
        data = GetMotionData();
        onReceiveMotionData?.Invoke(data);
    }

    private void OnReceivedRawMotionData(MoxiDeviceType type, byte[] buffer)
    {
        lock (dataLock)
        {
            var positions = GarmentPositions(type);
            for (int i = 0; i < positions.Length; i++)
            {
                int o = RawMotionSensorOffset + i * RawMotionSensorSize;
                // Raw packets also update the quaternions, so onReceiveMotionData fires for both
                // streams.
                motionData[positions[i]].SetData(BitConverter.ToSingle(buffer, o), BitConverter.ToSingle(buffer, o + 4),
                    BitConverter.ToSingle(buffer, o + 8), BitConverter.ToSingle(buffer, o + 12));
                var raw = rawData[positions[i]];
                raw.accX = BitConverter.ToSingle(buffer, o + 16);
                raw.accY = BitConverter.ToSingle(buffer, o + 20);
                raw.accZ = BitConverter.ToSingle(buffer, o + 24);
                // Gyro values are sent in tenths: a short of 123 becomes 12.3.
                raw.gyroX = BitConverter.ToInt16(buffer, o + 28) / 10f;
                raw.gyroY = BitConverter.ToInt16(buffer, o + 30) / 10f;
                raw.gyroZ = BitConverter.ToInt16(buffer, o + 32) / 10f;
            }
        }
        onReceiveMotionData?.Invoke(GetMotionData());
    }

    private readonly HashSet<MoxiDeviceType> lostGarments = new HashSet<MoxiDeviceType>();

    private void OnDeviceError(MoxiDeviceType type, MoxiErrorCode code, byte data)
    {
        // an acknowledged command is not an error
        if (code == MoxiErrorCode.NoErrorAndCommandCompleted) return;
        var positions = GetSensorPosition(type, data);
        onMoxiError?.Invoke(type, code, positions.Length > 0 ? positions : null);   // null: the error names no sensor
        UsbMoxiController c;
        bool lost;
        lock (lostGarments)
        {
            // a garment whose five sensors are all gone has lost its link, though it may not be closed yet
            if (code == MoxiErrorCode.SensorDisconnect && data == 0x2F) lostGarments.Add(type);
            c = controller;
            // The link counts as lost only when every connected garment is lost.
            lost = lostGarments.Contains(type) && c != null && c.GetAllConnectedDevice().All(d => lostGarments.Contains(d.clothingType));
        }
        // the link is lost, unless the connection was closed meanwhile
        if (lost && System.Threading.Interlocked.CompareExchange(ref controller, null, c) == c)
        {
            c.Disconnect();
            DeviceRunningStatus = DeviceRunningStatus.None;
            onDisconnected?.Invoke();
        }
    }
    #endregion
}
