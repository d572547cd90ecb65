/*
 * Manages the USB garments found on serial COM ports and sends each request out to them. Connect
 * opens one UsbMoxiDevice per port and wires up its attach, broken and error callbacks. The
 * connection result reaches onConnected later, from OnUsbAttach, once attach reports plus ignored
 * ports cover all ports. Start methods hand the base class callbacks to each Connected device,
 * while stop and setting commands go out through SendCommand or ChangeDeviceSetting. The static
 * deviceList is guarded with lock(deviceList), and checkCount is reused by the attach,
 * setting-change and sensor-check flows, so a count left by one flow carries into another if they
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoxiCallback;
using MoxiEnum;
using MoxiSdk.Connector;
using MoxiSdk.Model;

/// <summary>
/// USB 모션 제어 클래스
/// </summary>
internal class UsbMoxiController : BaseMoxiController
{
    /// <summary>
    /// Holds the ports that Connect skips and that OnUsbAttach counts as finished: ports that
    /// failed to open or belonged to an unknown device. It is cleared at the start of each Connect.
    /// </summary>
    private List<string> ignoreComPortList = new List<string>();
    /// <summary>
    /// Holds setting commands that are sent one after another. OnChangeDeviceSettingFinish takes
    /// the next one only after every Connected device has answered the current one.
    /// </summary>
    private Queue<DeviceSettingCommand> deviceSettingCommandQueue = new Queue<DeviceSettingCommand>();
    private byte[] motiLink = new byte[5];

    // 지원하지 않는 버전
    private const string NotSupportVersion = "B06";
    private const string VID = "0483";
    private const string PID = "5740";

    /// <summary>
    /// Shared counter for attach reports during Connect and for setting replies in
    /// OnChangeDeviceSettingFinish. Connect and CheckSensor reset it to zero.
    /// </summary>
    private int checkCount;

    /// <summary>
    /// The list is static, so every controller instance shares it, and Close empties it for all of
    /// them.
    /// </summary>
    private static List<UsbMoxiDevice> deviceList = new List<UsbMoxiDevice>();

    public override DeviceLinkStatus DeviceLinkStatus
    {
        get
        {
            return GetLinkStatus();
        }
    }

    public override byte[] MotiLink
    {
        get
        {
            return motiLink;
        }
    }


    public UsbMoxiController() : base()
    {
        this.mode = DeviceConnectionMode.Usb;
    }


    /// <summary>
    /// COM포트가 연결된 디바이스에서 오픈했는지 체크합니다.
    /// </summary>
    /// <param name="comPort">COM포트</param>
    /// <returns></returns>
    private bool CheckComPort(string comPort)
    {
        // Returning true makes Connect skip the port, either because the port is on the ignore
        // list or because a listed device already has it open.
        if (ignoreComPortList.Contains(comPort))
        {
            return true;
        }
        lock (deviceList)   // the garments' threads change the list too
        foreach (UsbMoxiDevice device in deviceList)
        {
            if (device.IsOpen() && device.ComPort == comPort)
            {
                return true;
            }
        }
        return false;
    }

    #region DEVICE
    /// <summary>
    /// 디바이스를 리턴합니다.
    /// </summary>
    /// <returns>디바이스</returns>
    internal UsbMoxiDevice[] GetAllConnectedDevice()
    {
        DeviceStatus[] status = {
          DeviceStatus.Connected
        };
        return GetDeviceByStatus(status);
    }
    /// <summary>
    /// 연결된 디바이스를 리턴합니다.
    /// </summary>
    /// <returns>연결된 디바이스</returns>
    internal UsbMoxiDevice[] GetDeviceByStatus(params DeviceStatus[] status)
    {
        try
        {
            // The lock covers the whole query including ToArray, so callers get a snapshot array
            // they can iterate without holding the lock.
            lock (deviceList)
            return deviceList.Where(d =>
            {
                bool isHave = false;
                foreach (DeviceStatus ds in status)
                {
                    // A device matches if its status equals any of the requested ones, so an empty
                    // status array returns no devices.
                    isHave |= d.status == ds;
                }
                return isHave;
            }).ToArray();
        }
        catch (Exception e)
        {
            // Any exception during the query yields an empty array instead of propagating.
            return new UsbMoxiDevice[0];
        }
    }
    /// <summary>
    /// 디바이스 연결상태를 체크합니다.
    /// </summary>
    /// <returns></returns>
    private DeviceLinkStatus GetLinkStatus()
    {
        DeviceLinkStatus linkStatus = DeviceLinkStatus.NoLink;
        DeviceStatus[] status = {
          DeviceStatus.Connecting,
          DeviceStatus.Connected,
          DeviceStatus.Updating
        };
        // Exactly two active devices mean both garments. With zero devices the result stays
        // NoLink. Any other count falls to the loop, where the last device's type wins: for
        // example, a single Upper device gives Upper.
        if (GetDeviceByStatus(status).Length == 2)
        {
            linkStatus = DeviceLinkStatus.All;
        }
        else
        {
            UsbMoxiDevice[] devices = GetDeviceByStatus(status);
            foreach (UsbMoxiDevice device in devices)
            {
                if (device.clothingType == MoxiDeviceType.Upper)
                {
                    linkStatus = DeviceLinkStatus.Upper;
                }
                else if (device.clothingType == MoxiDeviceType.Lower)
                {
                    linkStatus = DeviceLinkStatus.Lower;
                }
            }
        }
        return linkStatus;
    }
    /// <summary>
    /// 현재 모니터링 중인 디바이스가 있는지 확인
    /// </summary>
    /// <returns></returns>
    public bool IsDeviceRunning()
    {
        bool isRunning = false;
        lock (deviceList)
        foreach (var device in deviceList)
        {
            // One running device is enough to make the result true, and an empty list gives false.
            isRunning |= device.isRunning;
        }
        return isRunning;
    }
    /// <summary>
    /// 디바이스 연결 종료
    /// </summary>
    public void Close()
    {
        lock (deviceList)
        foreach (var device in deviceList)
        {
            try
            {
                // Close errors are swallowed so one failing device does not stop the others from
                // closing.
                device.Close();
            }
            catch (Exception e)
            {
            }
        }
        // The list is cleared after the loop, so it ends up empty even if some Close calls threw.
        lock (deviceList) deviceList.Clear();
    }
    /// <summary>
    /// 명령어를 전송합니다.
    /// </summary>
    /// <param name="command">명령어</param>
    public void SendCommand(MoxiEnum.Command command)
    {
        DeviceStatus[] status = {
          DeviceStatus.Connected,
          DeviceStatus.Connecting
        };
        // Only open devices that are Connected or Connecting receive the command; all others are
        // skipped silently.
        GetDeviceByStatus(status).ToList().ForEach((device) =>
        {
            if (device.IsOpen())
            {
                device.SendCommand(command);
            }
        });
    }
    #endregion

    #region DATA
    /// <summary>
    /// 모션 데이터 측정을 시작합니다.
    /// </summary>
    public override void StartMotionCapture()
    {
        // Start methods reach only Connected devices, while the stop methods below go through
        // SendCommand, which also reaches Connecting devices.
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartMotionCapture(onCalibrationStatusUpdate, onReceivedMotionData);
        });
    }
    /// <summary>
    /// 모션 데이터 측정을 중단합니다.
    /// </summary>
    public override void StopMotionCapture()
    {
        SendCommand(MoxiEnum.Command.StopMotionCapture);
    }
    /// <summary>
    /// RAW 데이터 측정을 시작합니다.
    /// </summary>
    public override void StartRawData()
    {
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartRawData(onReceivedRawData);
        });
    }
    /// <summary>
    /// RAW 데이터 측정을 중단합니다.
    /// </summary>
    public override void StopRawData()
    {
        SendCommand(MoxiEnum.Command.StopRawData);
    }
    /// <summary>
    /// 센서 데이터 측정을 시작합니다.
    /// </summary>
    public override void StartSensorData()
    {
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartSensorData(onReceivedSensorData);
        });
    }
    /// <summary>
    /// 센서 데이터 측정을 중단합니다.
    /// </summary>
    public override void StopSensorData()
    {
        SendCommand(MoxiEnum.Command.StopCalibrationRawData);
    }
    /// <summary>
    /// 캘리브레이션 정보 확인을 시작합니다.
    /// </summary>
    public override void StartCalibration()
    {
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartMagCheck(onCalibrationStatusUpdate);
        });
    }
    /// <summary>
    /// 엔지니어 측정 모드를 시작합니다.
    /// </summary>
    public override void StartEnginnerData()
    {
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartEnginnerData(onReceivedEnginnerData);
        });
    }
    /// <summary>
    /// 엔지니어 측정 모드를 중단합니다.
    /// </summary>
    public override void StopEnginnerData()
    {
        SendCommand(MoxiEnum.Command.StopMotionCapture);
    }
    /// <summary>
    /// Raw 모션 데이터 측정을 시작합니다.
    /// </summary>
    public override void StartRawMotion()
    {
        GetAllConnectedDevice().ToList().ForEach(d =>
        {
            d.StartRawMotion(onCalibrationStatusUpdate, onReceivedRawMotionData);
        });
    }

    #endregion

    #region FUNCTION
    /// <summary>
    /// 연결된 디바이스의 캘리브레이션을 완료합니다.
    /// </summary>
    public void CalibrationComplete()
    {
        UsbMoxiDevice[] openDevice = GetAllConnectedDevice();
        foreach (var device in openDevice)
        {
            device.CalibrationComplete();
        }
    }
    /// <summary>
    /// 옷을 초기화 합니다.
    /// </summary>
    public void FactoryReset()
    {
        SendCommand(MoxiEnum.Command.RecoverSensorDefaultValue);
    }
    /// <summary>
    /// 옷을 초기화 합니다.
    /// </summary>
    public void Reinitialize()
    {
        SendCommand(MoxiEnum.Command.Reinitialize);
    }
    /// <summary>
    /// 특정 상태의 디바이스 갯수를 반환합니다.
    /// </summary>
    /// <param name="status">디바이스 상태</param>
    /// <returns>상태 돼 맞는 디바이스 갯수</returns>
    public int GetDeviceCountByStatus(DeviceStatus status)
    {
        DeviceStatus[] statuses = { status };
        return GetDeviceByStatus(statuses).Length;
    }

    /// <summary>
    /// 디바이스 설정을 변경합니다.
    /// </summary>
    /// <param name="command">명령어</param>
    /// <param name="data">데이터</param>
    public override void ChangeDeviceSetting(DeviceSettingCommand command, Dictionary<MoxiDeviceType, byte> data = null)
    {
        GetAllConnectedDevice().ToList().ForEach(device =>
        {
            if (device.IsOpen())
            {
                // The callback is set before sending so that this device's reply is counted by
                // OnChangeDeviceSettingFinish.
                device.onChangeDeviceSettingFinish = OnChangeDeviceSettingFinish;
                if (data == null)
                {
                    // With no data dictionary every device gets the value 0, and queued commands
                    // replayed by OnChangeDeviceSettingFinish always take this branch.
                    device.SendCommand(command, 0);
                }
                else
                {
                    // data must contain each connected device's clothing type; otherwise the
                    // Dictionary indexer throws KeyNotFoundException.
                    device.SendCommand(command, data[device.clothingType]);
                }
            }
        });
    }

    #endregion

    #region COMEVENT
    private void OnChangeDeviceSettingFinish(DeviceSetting setting)
    {
        // Waits until one reply per Connected device has arrived. With two devices, the first
        // reply leaves checkCount at 1 and returns; the second raises it to 2 and continues.
        checkCount++;
        if (checkCount < GetAllConnectedDevice().Length)
        {
            return;
        }
        // Reset before sending the next queued command so that its replies are counted from zero.
        checkCount = 0;
        if (deviceSettingCommandQueue.Count > 0)
        {
            DeviceSettingCommand command = deviceSettingCommandQueue.Dequeue();
            ChangeDeviceSetting(command);

            return;
        }
        // Only the reply that completes the last round is logged and forwarded, so listeners see
        // one setting per batch rather than one per device.
        MoxiManager.SendLog(string.Format("Device Setting : \nReverse Flag : {0}", setting.reverseFlag), true);
        if (onChangeDeviceSettingFinish != null)
        {
            onChangeDeviceSettingFinish(setting);
        }
    }
    #endregion

    #region EVENT
    /// <summary>
    /// 연결 버튼 입력 이벤트
    /// </summary>
    public override void Connect()
    {
        // checkCount counts attach reports for this connection attempt, so it restarts at zero.
        checkCount = 0;
        ignoreComPortList.Clear();
        List<string> comPorts = UsbHelper.GetIxrobexComPort();
        if (comPorts.Count > 0)
        {
            foreach (string comPort in comPorts)
            {
              if (!CheckComPort(comPort))
              {
                UsbMoxiDevice usbMoxiDevice = new UsbMoxiDevice();
                // A port that fails to open goes on the ignore list, so OnUsbAttach counts it as
                // done without waiting for a report.
                if (usbMoxiDevice.Open(comPort))
                {
                  usbMoxiDevice.onUsbAttach = OnUsbAttach;
                  usbMoxiDevice.onDeviceBroken = OnDeviceBroken;
                  usbMoxiDevice.onDeviceError = OnDeviceError;
                  lock (deviceList) deviceList.Add(usbMoxiDevice);
                }
                else
                {
                  ignoreComPortList.Add(comPort);
                }
              }
            }
            // 디바이스가 없습니다.
            if (ignoreComPortList.Count == comPorts.Count)
            {
                onConnected?.Invoke(MoxiConnectionCode.Error_NoDevice, null);
            }
        }
        else
        {
            onConnected?.Invoke(MoxiEnum.MoxiConnectionCode.Error_NoDevice, null);
        }
    }
    /// <summary>
    /// 연결 종료 버튼 입력 이벤트
    /// </summary>
    public override void Disconnect()
    {
        Close();
    }
    /// <summary>
    /// 디바이스가 ATTACH 되었을 때
    /// </summary>
    /// <param name="device">디바이스</param>
    /// <param name="isUnknownDevice">디바이스 판별 여부</param>
    /// <param name="code">연결결과 코드</param>
    /// <param name="positions">디바이스 연결 위치</param>

    private void OnUsbAttach(UsbMoxiDevice device, bool isUnknownDevice, MoxiConnectionCode code = MoxiConnectionCode.Success, MoxiPosition[] positions = null)
    {
        // 새로연결 되었으나 제외 포트로 등록
        if (isUnknownDevice)
        {
            MoxiManager.SendLog("UnknownDevice : " + device.ComPort, true);

            // The unknown device's port joins the ignore list, which also raises the finished-port
            // total in the check below.
            ignoreComPortList.Add(device.ComPort);
            lock (deviceList) deviceList.Remove(device);
            device.Close();
        }
        MoxiManager.SendLog("OnDeviceAttach : " + device.clothingType, true);
        // Sensor-check and crash errors are reported at once and do not advance checkCount.
        if (code == MoxiConnectionCode.Error_DeviceSensorCheckFail)
        {
            onConnected?.Invoke(MoxiConnectionCode.Error_DeviceSensorCheckFail, positions);
            return;
        }
        if (code == MoxiConnectionCode.Error_DeviceCrash)
        {
            onConnected?.Invoke(MoxiConnectionCode.Error_DeviceCrash, positions);
            return;
        }
        // The result is reported once ignored ports plus attach reports reach the port count,
        // which is queried again here. For example, with 3 ports and 1 failed open, the first
        // report gives 1+1=2 and waits, and the second gives 1+2=3 and reports.
        if (ignoreComPortList.Count + (++checkCount) >= UsbHelper.GetIxrobexComPort().Count)
        {
            // 디바이스가 없음
            if (deviceList.Count == 0)
            {
                onConnected?.Invoke(MoxiConnectionCode.Error_NoDevice, null);
                return;
            }
            // If any Connecting or Connected device has unsupported firmware, the device whose
            // report triggered this check is closed and removed.
            if (CheckDeviceVersionNotSupport())
            {
                // 지원되지 않는 버전
                device.Close();
                lock (deviceList) deviceList.Remove(device);
                onConnected?.Invoke(MoxiConnectionCode.Error_DeviceVersionNotSupport, null);
                return;
            }
            // Any other code that reaches this point raises no callback.
            if (code == MoxiConnectionCode.Success)
            {
                onConnected?.Invoke(code, positions);
            }
        }
    }
    /// <summary>
    /// 디바이스가 고장 났을 때 이벤트
    /// </summary>
    /// <param name="device">디바이스</param>
    internal void OnDeviceBroken(UsbMoxiDevice device)
    {
        MoxiManager.SendLog("OnDeviceBroken " + device.ComPort, true);
        // A broken device is only reported here; it is not removed from the list.
        onConnected?.Invoke(MoxiConnectionCode.Error_DeviceBroken, null);
    }
    /// <summary>
    /// 디바이스 에러
    /// </summary>
    /// <param name="type"></param>
    /// <param name="errorType"></param>
    /// <param name="data"></param>
    public void OnDeviceError(MoxiDeviceType type, MoxiErrorCode errorType, byte data)
    {
        // Only a SensorDisconnect whose data has bit 0x20 set removes the device of that type:
        // 0x21 removes it, while 0x01 keeps it. If no device matches, Find returns null and Remove
        // changes nothing.
        if (errorType == MoxiErrorCode.SensorDisconnect && (data & 0x20) != 0)
        {
            lock (deviceList) deviceList.Remove(deviceList.Find(device => device.clothingType == type));   // both garments report from their own threads
        }
        // The error is forwarded in every case, whether or not a device was removed.
        if (onDeviceError != null)
        {
            onDeviceError(type, errorType, data);
        }
    }

    #endregion EVENT



    private bool CheckDeviceVersionNotSupport()
    {
        string failedDevice = "";
        bool isFailed = false;
        foreach (UsbMoxiDevice device in GetDeviceByStatus(DeviceStatus.Connecting, DeviceStatus.Connected))
        {
            // String.Compare is culture-sensitive, and any version that compares at or below
            // NotSupportVersion fails: "B05" and "B06" fail, while "B07" passes.
            if (String.Compare(device.fwVersion, NotSupportVersion) <= 0)
            {
                isFailed = true;
                failedDevice += device.fwVersion + " ";
            }
        }
        return isFailed;
    }
    #region PUBLIC
    /// <summary>
    /// 센서 체크
    /// </summary>
    internal void CheckSensor(UsbMoxiDevice.OnCheckSensorFinish onCheckSensorFinish)
    {
        // Resets the shared counter and sets the finish callback only on Connecting devices,
        // although SendCommand also sends CheckSensor to open Connected ones.
        checkCount = 0;
        GetDeviceByStatus(DeviceStatus.Connecting).ToList().ForEach((device) =>
        {
            device.onCheckSensorFinish = onCheckSensorFinish;
        });
        SendCommand(MoxiEnum.Command.CheckSensor);
    }
    /// <summary>
    /// 펌웨어 업데이트
    /// </summary>
    /// <param name="updateFIlePath">적용한 Exe 파일 경로</param>
    /// <returns></returns>
    public bool StartUpdateDevice(string updateFIlePath, Action<MoxiDeviceType> onDeviceUpdateComplete, Action<MoxiDeviceType, string> onDeviceUpdateError, Action<MoxiDeviceType, float> onDeviceUpdate)
    {
        bool result = false;
        DeviceStatus[] Status = {
          DeviceStatus.Connecting,
          DeviceStatus.Connected,
          DeviceStatus.Broken
        };
        GetDeviceByStatus(Status).ToList().ForEach(d =>
        {
            // Each device goes through the per-type overload. The result is true if at least one
            // update started and false when no device is listed.
            result |= StartUpdateDevice(updateFIlePath, d.clothingType, onDeviceUpdateComplete, onDeviceUpdateError, onDeviceUpdate);
        });
        return result;
    }
    /// <summary>
    /// 펌웨어 업데이트
    /// </summary>
    /// <param name="updateFIlePath">적용한 Exe 파일 경로</param>
    /// <param name="type">디바이스 타입</param>
    /// <returns></returns>
    public bool StartUpdateDevice(string updateFIlePath, MoxiDeviceType type, Action<MoxiDeviceType> onDeviceUpdateComplete, Action<MoxiDeviceType, string> onDeviceUpdateError, Action<MoxiDeviceType, float> onDeviceUpdate)
    {
        DeviceStatus[] Status = {
          DeviceStatus.Connecting,
          DeviceStatus.Connected,
          DeviceStatus.Broken
        };
        // Broken devices are included so firmware can still reach them, and the first listed
        // device of the requested type is used.
        UsbMoxiDevice device = GetDeviceByStatus(Status).Where(d => d.clothingType == type).FirstOrDefault();
        if (device != null)
        {
            device.StartUpdateDevice(updateFIlePath, onDeviceUpdateComplete, onDeviceUpdateError, onDeviceUpdate);
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// 고장난 디바이스 펌웨어 복구
    /// </summary>
    /// <param name="updateFIlePath">파일 경로</param>
    /// <returns>펌웨어 업데이트 실행 여부</returns>
    public bool StartRepairDevice(string updateFIlePath, Action<MoxiDeviceType> onDeviceUpdateComplete, Action<MoxiDeviceType, string> onDeviceUpdateError, Action<MoxiDeviceType, float> onDeviceUpdate)
    {
        bool result = false;
        // Only Broken devices are updated, and the result stays false when there are none.
        foreach (UsbMoxiDevice d in GetDeviceByStatus(DeviceStatus.Broken))
        {
            d.StartUpdateDevice(updateFIlePath, onDeviceUpdateComplete, onDeviceUpdateError, onDeviceUpdate);
            result = true;
        }
        return result;
    }
    #endregion
}
