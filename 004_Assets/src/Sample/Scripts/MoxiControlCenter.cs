/*
 * Keeps one persistent MOXI controller alive across scenes and routes device commands and SDK
 * events to its sibling components. Awake registers SDK handlers, initializes each non-null avatar
 * in moxiAvatars, optionally starts setup, then claims the static Instance; a later copy destroys
 * its own GameObject. Start commands go through MoxiSetupController, while stop commands call
 * MoxiManager directly. Each LateUpdate either caches avatar poses while setup is unfinished or
 * refreshes the avatars once it is done. SDK errors raised outside a running setup become a
 * localized message, shown by MoxiErrorController through the MainThreadHandler queue.
 */
using System.Collections.Generic;
using UnityEngine;
using MoxiSdk.Model;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SYVEVO
{
    [RequireComponent(typeof(MoxiLanguageController), typeof(MoxiSetupController), typeof(MoxiErrorController))]
    [RequireComponent(typeof(MainThreadHandler))]
    public class MoxiControlCenter : MonoBehaviour
    {
        public MoxiConnectionMode ConnectionMode;

        public bool SetupOnAwake;

        public List<MoxiAvatarController> moxiAvatars;

        /// <summary>
        /// Reports true as soon as a connection attempt is in progress, not only once MoxiManager
        /// sees the device.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return setupController.isConnecting || MoxiManager.Instance.IsDeviceConnected;
            }
        }

        public bool IsCalibrating
        {
            get
            {
                return MoxiManager.Instance.DeviceRunningStatus == MoxiEnum.DeviceRunningStatus.Calibration;
            }
        }

        public bool IsMotionCapturing
        {
            get
            {
                return MoxiManager.Instance.DeviceRunningStatus == MoxiEnum.DeviceRunningStatus.Motion;
            }
        }

        public bool IsRawMotionCapturing
        {
            get
            {
                return MoxiManager.Instance.DeviceRunningStatus == MoxiEnum.DeviceRunningStatus.RawMotion;
            }
        }

        /// <summary>
        /// Filled in Awake from the required components on the same GameObject; only the instance
        /// that becomes Instance gets them.
        /// </summary>
        MoxiSetupController setupController;
        MoxiErrorController errorController;

        public static MoxiControlCenter Instance;

        private void Awake()
        {
            // The first instance wins; a later copy is destroyed, and its OnDestroy removes a
            // handler it never added, which leaves the event unchanged.
            if (Instance == null)
            {
                // Handlers are registered before the components are fetched; OnMoxiError reads
                // setupController only when an error is actually raised.
                InitCallback();

                setupController = GetComponent<MoxiSetupController>();
                errorController = GetComponent<MoxiErrorController>();

                int iAvatarSize = moxiAvatars.Count;

                for(int i = 0; i<iAvatarSize; ++i)
                {
                    if (moxiAvatars[i] != null)
                    {
                        moxiAvatars[i].Init();
                    }
                }

                if (SetupOnAwake)
                {
                    setupController.StartSetup(ConnectionMode);
                }

                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                Destroy(this.gameObject);
            }
        }

        public MoxiSetupController GetMoxiSetupController()
        {
            return setupController;
        }

        private void OnDestroy()
        {
            ClearCallback();
        }

        private void LateUpdate()
        {
            // Until setup reports finished, avatars only record their current pose; once finished,
            // Refresh drives them each frame.
            if (!setupController.IsFinishSetup())
            {
                if (moxiAvatars.Count > 0)
                {
                    moxiAvatars.ForEach((avatar) =>
                    {
                        if (avatar != null) avatar.UpdateCacheData();   // an empty slot is allowed
                    });
                }
                return;
            }

            if (moxiAvatars.Count > 0)
            {
                moxiAvatars.ForEach((avatar) =>
                {
                    if (avatar != null) avatar.Refresh();
                });
            }
        }

        public void StartSetup(MoxiConnectionMode? connectionMode = null)
        {
            // A supplied mode replaces the stored ConnectionMode, so later calls without an
            // argument reuse it; null keeps the current value.
            if (connectionMode != null)
                ConnectionMode = (MoxiConnectionMode)connectionMode;
            
            setupController.StartSetup(ConnectionMode);
        }

        public void ConnectMoxiDevice(MoxiConnectionMode connectionMode)
        {
            // Unlike StartSetup, the mode passed here is not stored in ConnectionMode.
            setupController.StartDeviceConnection(connectionMode);
        }

        public void DisconnectMoxiDevice()
        {
            // Any exception from Disconnect is caught and discarded, so this returns normally
            // either way.
            try
            {
                MoxiManager.Instance.Disconnect();
            }
            catch { }
        }

        public void StartCalibration()
        {
            setupController.StartCalibration();
        }

        public void StopCalibration()
        {
            MoxiManager.Instance.StopCalibration();
        }

        public void StartMocap()
        {
            setupController.StartMocap();
        }

        public void StopMocap()
        {
            MoxiManager.Instance.StopMotionCapture();
        }

        public void StartRawMotion()
        {
            setupController.StartRawMotion();
        }

        public void StopRawMotion()
        {
            MoxiManager.Instance.StopRawMotion();
        }

        void InitCallback()
        {
            MoxiManager.Instance.onMoxiError += OnMoxiError;
            MoxiManager.Instance.onReceiveLog += (log) =>
            {
                Debug.Log("SDK : " + log);
            };
        }

        void ClearCallback()
        {
            MoxiManager.Instance.onMoxiError -= OnMoxiError;
        }

        void OnMoxiError(MoxiEnum.MoxiDeviceType type, MoxiEnum.MoxiErrorCode code, MoxiEnum.MoxiPosition[] errorPos)
        {
            // Errors raised while the setup controller is running are not shown here.
            if (!setupController.IsRunning)
            {
                string errorMsg;
                if (errorPos != null)
                {
                    // Names come from the localized table indexed by each position's enum value
                    // and are joined with commas; the trailing comma is trimmed, so two positions
                    // give "A,B". An empty array leaves an empty list, and a null array switches
                    // to the code-only message.
                    string positionNames = "";

                    foreach (var pos in errorPos)
                    {
                        positionNames += MoxiLanguageController.Rstring.position[(int)pos] + ",";
                    }

                    if (positionNames.Length > 0)
                        positionNames = positionNames.Substring(0, positionNames.Length - 1);
                    errorMsg = string.Format(MoxiLanguageController.Rstring.error_msg_1, (int)code, positionNames);
                }
                else
                {
                    errorMsg = string.Format(MoxiLanguageController.Rstring.error_msg_2, (int)code);
                }
                Debug.Log(errorMsg);
                // The dialog is opened through the MainThreadHandler queue instead of directly
                // from the SDK callback.
                MainThreadHandler.AddRunOnUiAction(() =>
                {
                    // Dismissing the dialog stops whichever capture mode is active at that moment,
                    // then closes it.
                    errorController.ShowErrorMessage(errorMsg, () =>
                    {
                        Debug.Log("" + (IsMotionCapturing) + " " + IsRawMotionCapturing + " " + MoxiManager.Instance.IsDeviceRunning);
                        if(IsMotionCapturing)
                            StopMocap();
                        if(IsRawMotionCapturing)
                            StopRawMotion();
                        errorController.CloseErrorMessage();
                    });
                });

            }
        }
    }

}
