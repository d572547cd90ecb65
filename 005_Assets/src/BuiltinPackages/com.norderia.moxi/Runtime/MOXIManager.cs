/*
 * Runs a set of motion-capture controllers in a Unity scene and moves native device responses onto
 * the main thread. Awake loads config, binds native logging, and starts a background thread that
 * calls every controller's UpdateMocapData at a configurable rate while holding lockThreadObj.
 * Static callbacks marked for native invocation fill a pooled MOXIResposeData record and enqueue
 * it under lockThreadObjResponse. Update drains that queue, routes each record by channel to its
 * controller and UnityEvent, and returns the record to the pool. Update and LateUpdate then drive
 * per-frame controller and bone updates under the same lock the acquisition thread uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using Debug = UnityEngine.Debug;

namespace SYVEVO
{
	/// <summary>
	/// Averages frame time over batches of eleven frames, since the check is count &gt; 10, then
	/// rebuilds the display string; e.g. 11 frames totalling 0.1833 s average 0.01667 s, and 1 /
	/// 0.01667 rounds to 60, giving "FPS : 60".
	/// </summary>
	public class MOXIFpsCounter
	{
		private int iFPS = 0;

		private float fDeltaTime = 0.0f;
		private float fAverageTime;
		private int iDeltaCount = 0;
		/// <summary>
		/// Stays "FPS : " with no number until the first batch of frames completes.
		/// </summary>
		public string currentFPSString{ get => sFPS; }

		private string sFPS = "FPS : ";
	
		/// <summary>
		/// Meant to be called once per frame; the accumulated time and the count both reset after
		/// each batch, so each reading reflects only the latest eleven frames.
		/// </summary>
		public void UpdateCount()
		{
			iDeltaCount += 1;
			fDeltaTime += Time.deltaTime;

			if (iDeltaCount > 10){
				fAverageTime = fDeltaTime / iDeltaCount;
				iFPS = Mathf.RoundToInt(1.0f / fAverageTime);

				iDeltaCount = 0;
				fDeltaTime = 0.0f;
				sFPS = "FPS : " + iFPS.ToString();
			}
		}

	}

	public class MOXIManager : MonoBehaviour
	{
		/// <summary>
		/// Tags which kind of native callback produced a record, which decides how
		/// ProcessMOXIResponse reads the generic fields of MOXIResposeData.
		/// </summary>
		public enum eMOXIResponseType
		{
			eCONNECTION_RESPONSE,
			eCALIBRATION_RESPONSE,
			eDEVICE_RESPONSE,
			eMOCAP_RESPONSE,
			eSTOP_MOCAP_RESPONSE,
			eERROR_RESPONSE,
			eRECOVERY_RESPONSE
		};

		/// <summary>
		/// These flags, maximumPlayer and t2p_tcpPort are overwritten from SYVEVOConfig in Awake,
		/// so Inspector values for them do not survive startup.
		/// </summary>
		public bool bShowFPS = false;
		public bool bShowFootConstraint = false;
		public bool bEnableFootConstraint = false;

		/// <summary>
		/// Reusable response records; native callbacks take from it and Update returns to it, both
		/// while holding lockThreadObjResponse.
		/// </summary>
		private Queue<MOXIResposeData> _responseDataPool;
		/// <summary>
		/// Upper bound accepted by SetPlayerNumber.
		/// </summary>
		public int maximumPlayer = 4;

		/// <summary>
		/// Object cloned once per player; it must be a GameObject carrying a MOXIController, and
		/// Awake falls back to the first child when this is unassigned.
		/// </summary>
		public UnityEngine.Object moxiControllerSource;
		public int t2p_tcpPort = 6000;
		public int p2r_tcpPort = 7000;

		/// <summary>
		/// Set in Awake; the static callbacks drop responses while it is null.
		/// </summary>
		static MOXIManager _instance = null;
		/// <summary>
		/// Guards the controller updates, the acquisition rate, the measured acquisition FPS and
		/// the recorded-frame counter between the main thread and the acquisition thread.
		/// </summary>
		static object lockThreadObj = new object();
		/// <summary>
		/// Guards threadQueue and the response pool between native callbacks and Update.
		/// </summary>
		static object lockThreadObjResponse = new object();

		public bool isRecordRawData = false;
		public eMocapFPSType frameRateType = eMocapFPSType.Medium;
	    public bool isXRMode = false;
	    public GameObject nonXrObject;
	    public GameObject xrObject;
	    
	    int numPlayer;
	    public List<MOXIController> moxiControllers = null;

	    public UnityEvent<MOXIController, eConnectionCode> mxConnectResponse;
	    public UnityEvent<MOXIController, byte, int, bool> mxCalibrationResponse;
	    public UnityEvent<MOXIController, byte> mxCheckDeviceResponse;
	    public UnityEvent<MOXIController, bool, int> mxStartMocapDataResponse;
	    public UnityEvent<MOXIController, int, bool> mxStopResponse;
	    public UnityEvent<MOXIController, bool, int, byte[]> mxRecoverResponse;
	    public UnityEvent<MOXIController, int, int, byte[]> mxErrorResponse;

		/// <summary>
		/// Seconds per acquisition tick, starting at 0.01 (100 ticks per second) until the thread
		/// applies frameRateType through ResetAcquringSPF.
		/// </summary>
		float acquireThreadSPF = 1.0f / 100.0f;
		private int acquireThreadFPS;
		/// <summary>
		/// Records filled by callbacks and waiting for Update to process them.
		/// </summary>
		private Queue<MOXIResposeData> threadQueue = new Queue<MOXIResposeData>();
		System.Threading.Thread acquireThread;
		/// <summary>
		/// Loop condition of the acquisition thread; OnDestroy clears it so the loop ends at its
		/// next check.
		/// </summary>
		bool bAcquiringData = false;

		/// <summary>
		/// Generic payload whose field meanings depend on eReponseType; for error responses, for
		/// example, iResultInfo1 is the error type and iResultInfo2 is the number of bytes copied
		/// into byteResultData.
		/// </summary>
		[System.Serializable]
	    public class MOXIResposeData
	    {
	    	public eMOXIResponseType eReponseType;
	    	public int iChannel;
	    	public int iResultInfo1;
	    	public int iResultInfo2;
	    	public byte byteResultInfo;
	    	public byte[] byteResultData;
	    	public bool bOK;
	    	public string sMessage;
	    }

		/// <summary>
		/// Returns the manager registered by the latest Awake, or null before any Awake has run.
		/// </summary>
		public static MOXIManager Instance()
		{
			return _instance;
		}

	    public List<MOXIController> GetMxControllers()
	    {
			return moxiControllers;
	    }
	    
		public int GetMaxPlayerNumber() { return maximumPlayer; }

		/// <summary>
		/// Lets other code hold the same lock as the acquisition thread and the per-frame
		/// controller updates.
		/// </summary>
		public static object GetLockThreadObject()
		{
			return lockThreadObj;
		}

		MOXIFpsCounter fpsCounter = null;
		bool bExporting = false;

	    /// <summary>
	    /// The flag is passed to every UpdateMocapData call made on the acquisition thread.
	    /// </summary>
	    public void SetExporting(bool bExport)
	    {
            bExporting = bExport;
	    }

        /// <summary>
        /// Counts acquisition ticks; it is reset to 0 whenever the acquisition rate is changed.
        /// </summary>
        uint currentRecordedFrame = 0;

		public uint GetCurrentRecordedFrame()
		{
			return currentRecordedFrame;
		}

		/// <summary>
		/// Returns an empty string before Awake has created the counter.
		/// </summary>
		public string getFPSString()
		{
			if (fpsCounter == null) { return ""; }
			return fpsCounter.currentFPSString;
		}

		/// <summary>
		/// Replaces any existing pool with num fresh records, each with a 16-byte buffer; Awake
		/// calls this with 50.
		/// </summary>
		public void InitializeResponsePool( int num )
		{
			_responseDataPool = new Queue<MOXIResposeData>();

			for (int i=0;i<num;i++){
				MOXIResposeData data = new MOXIResposeData();
				data.byteResultData = new byte[16];
				_responseDataPool.Enqueue(data);
			}
		}

		/// <summary>
		/// Callers hold lockThreadObjResponse; when the pool is empty it grows by five records, so
		/// it only grows while more records are pending than it holds.
		/// </summary>
		public MOXIResposeData RequestResponseData()
		{
			if (_responseDataPool.Count == 0){
				int supplyNum = 5;
				for (int i=0;i<supplyNum;i++){
					MOXIResposeData data = new MOXIResposeData();
					data.byteResultData = new byte[16];
					_responseDataPool.Enqueue(data);
				}
			}

			return _responseDataPool.Dequeue();
		}

		/// <summary>
		/// Each record should be returned exactly once, after its data has been fully used.
		/// </summary>
		public void ReturnResponseData( MOXIResposeData d )
		{
			_responseDataPool.Enqueue(d);
		}

		/// <summary>
		/// Negative counts and counts above maximumPlayer are ignored with nothing changed;
		/// otherwise all existing controllers are destroyed and num fresh clones are created and
		/// initialised, e.g. num 2 yields controllers at indices 0 and 1, the player indices
		/// ConnectDevice and DisconnectDevice use.
		/// </summary>
		public void SetPlayerNumber(int num)
		{
			if (num < 0){ return; }
			if (num > maximumPlayer){ return; }
			
			ReleaseAllControllers();
			
			if (moxiControllers == null)
			{
				moxiControllers = new List<MOXIController>();
			}

			numPlayer = num;
			for (int i = 0; i < num; i++)
			{
				// The `as` cast yields null unless moxiControllerSource is a GameObject.
				GameObject c = Instantiate(moxiControllerSource) as GameObject;

                MOXIController ctrl = c.GetComponent<MOXIController>();
                ctrl.Init();

                moxiControllers.Add(ctrl);
			}

			
		}

		/// <summary>
		/// Acts on the list of the manager returned by Instance(). For each controller it releases
		/// the controller and its avatar, then destroys the GameObject, then empties the list and
		/// resets the player count.
		/// </summary>
		public void ReleaseAllControllers()
	    { 
			var ctrls = Instance().moxiControllers;
	        if (ctrls == null) { return;}
	        
	        int n = ctrls.Count;
	        for (int i = 0; i < n; i++)
	        {
	            ctrls[i].ReleaseController();
	            ctrls[i].ReleaseAvatar();
	            Destroy(ctrls[i].gameObject);
	            ctrls[i] = null;
	        }

	        ctrls.Clear();

	        numPlayer = 0;
	    }


		// delegates handed to native code are kept, so that they are never collected
		static readonly MxDebugCallback debugCallback = OnDebugCallback;
		public static readonly MOXICheckDeviceCallback checkDeviceCallback = MOXICheckDeviceResponse;
		public static readonly MOXIRecoverDeviceCallback recoverDeviceCallback = MOXIRecoverDeviceResponse;

		/// <summary>
		/// Converts the native ANSI string pointer into a managed string and writes it to the Unity
		/// log.
		/// </summary>
		[AOT.MonoPInvokeCallback(typeof(MxDebugCallback))]
		public static void OnDebugCallback(IntPtr requestLog)
		{
		    Debug.Log(Marshal.PtrToStringAnsi(requestLog));
		}

		/// <summary>
		/// _instance is set before anything native is bound, so callbacks can find the manager.
		/// SetupMOXIConfig runs before the debug-log binding and passes the configured port to the
		/// native layer.
		/// </summary>
		void Awake()
		{
			Application.targetFrameRate = 60;
			_instance = this;
		    
            SetupMOXIConfig();

			MOXICFunction.MxCBindDebugLogCallback(debugCallback);
            MOXICFunction.MxCSetAppDataPath(Application.persistentDataPath);
            Debug.Log(Application.persistentDataPath);

			if (moxiControllerSource == null && transform.childCount > 0)
			{
				moxiControllerSource = transform.GetChild(0).gameObject;
			}

			// As a background thread it does not keep the process alive on exit.
			acquireThread = new Thread(UpdateAcquiringData);
			acquireThread.IsBackground = true;
			acquireThread.Start();

			InitializeResponsePool(50);

			fpsCounter = new MOXIFpsCounter();
		}

		/// <summary>
		/// Loads config and player settings, copies the player limit, display flags and port into
		/// fields, then passes the port to the native network setup.
		/// </summary>
		void SetupMOXIConfig()
		{
			SYVEVOConfig.Setup();
			SYVEVOConfig.SetupPlayers();
            maximumPlayer = SYVEVOConfig.maximumPlayer;
            
			bShowFPS = SYVEVOConfig.bShowFPS;
			bShowFootConstraint = SYVEVOConfig.bShowFootConstraint;
			bEnableFootConstraint = SYVEVOConfig.bEnableFootConstraint;

			t2p_tcpPort = SYVEVOConfig.t2p_tcpPort;
			MOXICFunction.MxCSetupNetworkConfig(t2p_tcpPort);
		}


	#region UPDATE

		/// <summary>
		/// The response queue is drained while holding the response lock, so callbacks wait while
		/// listeners run. Each record goes back to the pool right after it is processed.
		/// </summary>
		void Update()
		{
			lock (lockThreadObjResponse)
			{
				while (threadQueue.Count > 0)
				{
					MOXIResposeData d = threadQueue.Dequeue();
                        ProcessMOXIResponse(d);
                    ReturnResponseData(d);
                }
            }


            // The acquisition thread cannot run a tick while controllers update here, because both
            // hold lockThreadObj.
            lock (lockThreadObj) {
                int n = moxiControllers.Count;
                for (int i = 0; i < n; i++)
                {
                    moxiControllers[i].UpdateController();
                }
            }


            if (bShowFPS)
			{
				fpsCounter.UpdateCount();
			}
		}

		/// <summary>
		/// Runs after every Update, so bones are posed from the state each controller's
		/// UpdateController left, again under lockThreadObj.
		/// </summary>
		void LateUpdate()
		{
			int iCount = moxiControllers.Count;
			lock (lockThreadObj)
			{
				for(int i = 0; i < iCount; i++)
				{
					moxiControllers[i].UpdateBones();
				}
			}
		}

		/// <summary>
		/// Returns the rate measured at the latest acquisition tick, read under the lock because
		/// the acquisition thread writes it.
		/// </summary>
		public int GetAcquringFPS()
		{
			int offlineFPS = 0;
			lock (lockThreadObj)
			{
				offlineFPS = acquireThreadFPS;
			}
			return offlineFPS;
		}

		/// <summary>
		/// Converts the rate from MOXIUtilities.GetMocapFPS into seconds per tick and restarts the
		/// frame count; e.g. a rate of 60 gives about 0.01667 s. Pass bLock false only when the
		/// caller already handles locking.
		/// </summary>
		public void ChangeAcquringSPF(eMocapFPSType type, bool bLock = true)
		{
			if (bLock) {
				lock (lockThreadObj) {
					acquireThreadSPF = 1.0f / MOXIUtilities.GetMocapFPS(type);
					currentRecordedFrame = 0;
				}
			}
			else
			{
				acquireThreadSPF = 1.0f / MOXIUtilities.GetMocapFPS(type);
				currentRecordedFrame = 0;
			}
		}

		/// <summary>
		/// Restores the rate configured in frameRateType.
		/// </summary>
		public void ResetAcquringSPF(bool bLock = true)
		{
			ChangeAcquringSPF(frameRateType, bLock);
		}
		/// <summary>
		/// Runs the acquisition loop, which spins without sleeping: each pass adds the wall time
		/// elapsed since the previous pass to waitTime. Once waitTime reaches spf, it ticks every
		/// controller and stores round(1 / waitTime) as the measured FPS. Example: spf 0.01 and
		/// waitTime 0.0104 give 96 FPS; 0.002 s of work makes waitTime 0.0124, and subtracting spf
		/// carries 0.0024 into the next tick.
		/// </summary>
		void UpdateAcquiringData()
		{
			bAcquiringData = true;
			System.DateTime st = System.DateTime.Now;
			float deltaTime, spf;
			float waitTime = 0;
			// Applies frameRateType once when the thread starts.
			ResetAcquringSPF();

			while (bAcquiringData)
			{
				System.DateTime t = System.DateTime.Now;
                TimeSpan diff = t - st;
				deltaTime = (float)diff.TotalSeconds;
				waitTime += deltaTime;
				lock (lockThreadObj) {
					spf = acquireThreadSPF;
				}
				if (waitTime >= spf) {
					
					lock (lockThreadObj) {
						int n = moxiControllers.Count;
						for (int i = 0; i < n; i++) {
							moxiControllers[i].UpdateMocapData(bExporting);
						}
						acquireThreadFPS = Mathf.RoundToInt(1.0f / waitTime);
						currentRecordedFrame++;
					}

					System.DateTime t2 = System.DateTime.Now;
                    waitTime += (float)(t2 - t).TotalSeconds;
					t = t2;   // the next delta starts after this work, which is counted once

					// Subtracting one period instead of zeroing keeps the overshoot, so the
					// average tick rate stays near the target.
					waitTime -= spf;
				}

				// The next pass measures from t, which after a tick is the end of the work, so no
				// interval is counted twice.
				st = t;
			}
		}

		/// <summary>
		/// Stops the acquisition loop, releases every controller under the lock so this cannot
		/// interleave with a tick, then empties the pool.
		/// </summary>
		void OnDestroy()
		{
			bAcquiringData = false;

			lock (lockThreadObj)
			{
				int n = moxiControllers.Count;
				for (int i = 0; i < n; i++)
				{
					moxiControllers[i].ReleaseController();
				}
			}

			_responseDataPool.Clear();
		}

		/// <summary>
		/// Linear search returning the first controller whose channel ID matches, or null when none
		/// does; used to route every response.
		/// </summary>
		public MOXIController GetMOXIController( int iChannel )
		{
			int n = moxiControllers.Count;
			for( int i = 0; i < n; i++)
			{
				if( moxiControllers[i].GetChannelID() == iChannel)
				{
					return moxiControllers[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Returns true when another connected controller, compared by reference, reports the same
		/// channel ID as mCtrl.
		/// </summary>
		public bool CheckControllerUsingChannel( MOXIController mCtrl )
		{
			int n = moxiControllers.Count;
            for (int i = 0; i < n; i++)
            {
                if (moxiControllers[i] == mCtrl ) {
                    continue;
                }

				if(moxiControllers[i].IsConnected())
				{
					if(moxiControllers[i].GetChannelID() == mCtrl.GetChannelID() )
					{
						return true;
					}
				}
			}
			return false;
		}


		/// <summary>
		/// Returns false without calling Connect when another connected controller already holds
		/// mCtrl's channel; otherwise returns Connect's result.
		/// </summary>
		public bool ConnectChannel( MOXIController mCtrl )
		{
			int n = moxiControllers.Count;
			for( int i = 0; i < n; i++)
			{
				if (moxiControllers[i] == mCtrl )
				{
					continue;
				}

				if (moxiControllers[i].IsConnected() &&
					moxiControllers[i].GetChannelID() == mCtrl.GetChannelID())
				{
					return false;
				}
			}
			return mCtrl.Connect();
		}


		public uint StartMOXIController(  MOXIController mctrl )
		{
			return mctrl.StartMocapDevice();
		}

		/// <summary>
		/// Null slots are skipped. Controllers with a negative channel only need to be connected;
		/// the rest need a native device status of at least 21. An empty list yields true.
		/// </summary>
		public bool IsAllControllerCapturing()
        {
            int i = 0;
            int iPlayers = moxiControllers.Count;
            bool bCapturing = true;
            for (i = 0; i < iPlayers; i++)
            {
                if (moxiControllers[i] == null) {
                    continue;
                }

                if (moxiControllers[i].GetChannelID() < 0)
                {
                    if (!moxiControllers[i].IsConnected()) {
                        bCapturing = false;
                        break;
                    }
                    continue;
                }
                if (MOXICFunction.MxCGetDeviceStatus(moxiControllers[i].GetMoxiID()) < 21) {
                    bCapturing = false;
                    break;
                }
            }

            return bCapturing;
        }

        /// <summary>
        /// Fails on the first controller with ID 0, one waiting for a stop response, or one whose
        /// status is too low. Negative-channel controllers need MOXI_CONNECTED, others need
        /// MOXI_SENSOR_READY. An empty list yields true.
        /// </summary>
        public bool IsAllControllerIdle()
        {
            int i = 0;
            int iPlayers = moxiControllers.Count;
            bool bIdle = true;
            for (i = 0; i < iPlayers; i++)
            {
                if (moxiControllers[i] == null) {
                    continue;
                }

                uint id = moxiControllers[i].GetMoxiID();
                if (id == 0) {
                    bIdle = false;
                    break;
                }

                if (moxiControllers[i].IsWaitingStopCommand()) {
                    bIdle = false;
                    break;
                }

                int status = MOXICFunction.MxCGetDeviceStatus(id);
                if (moxiControllers[i].GetChannelID() < 0)
                {
		            if ( status >= (int)eMocapStatus.MOXI_CONNECTED ) {
		            	continue;
		            }
		            bIdle = false;
                    break;
                }

                if (status < (int)eMocapStatus.MOXI_SENSOR_READY) {
                    bIdle = false;
                    break;
                }
            }

            return bIdle;
        }

	    /// <summary>
	    /// Runs on the main thread from Update. For each type it looks up the controller by
	    /// channel, calls that controller's handler where one exists, then invokes the matching
	    /// UnityEvent. A missing controller is logged and the record skipped, except for
	    /// mocap-start responses.
	    /// </summary>
	    void ProcessMOXIResponse( MOXIResposeData responseData )
	    {
	    	eMOXIResponseType responseType = responseData.eReponseType;
	    	int iChannel = responseData.iChannel;

	    	switch( responseType )
	    	{
	    		case eMOXIResponseType.eCONNECTION_RESPONSE:
	    		{
	    			int iResult = responseData.iResultInfo1;
	    			// Only the exact CONNECTED code counts as success; negative failure codes also
	    			// raise a dialog when a message box manager exists, with its own text for
	    			// BL_MODE.
	    			bool bIsSuccess = iResult == (int)eConnectionCode.CONNECTED;
    				if (!bIsSuccess)
    				{
						Debug.Log( "MOXIManager Connection Failed, Channel: "  + iChannel.ToString() + " , Code: " + ((eConnectionCode)iResult).ToString() +
							", " + iResult.ToString());

                        if (iResult < 0)
						{
							string sMessage = "The MOXI Mocap Suit cannot be found.\nPlease check the MOXI Mocap Suit connection or re-plug it again.";
                            if (iResult == (int)eConnectionCode.BL_MODE)
                            {
                                sMessage = "The MOXI Device is on Boot-Load mode, please refresh the firmware at first.";
                            }

                            if (MOXIMessageBoxManager.instanse != null)
                            {
                                MOXIMessageBoxManager.instanse.ShowInstantiate(iChannel, "Connection Failed", "", sMessage, "OK");
                            }
                        }
					}

		            Debug.Log("MOXIManager MoxiConnectionResponse " + iChannel.ToString() + " : " + bIsSuccess.ToString());
		            MOXIController mCtrl = GetMOXIController( iChannel );
		            if (mCtrl != null)
		            {
		            	// The controller and the listeners both receive the same, possibly
		            	// remapped, code.
		            	eConnectionCode code = (eConnectionCode)iResult;
		            	// WARN!! cannot make sure why sometimes dongle got disconnected when moxi suit still alive.
		            	if( code == eConnectionCode.DISCONNECTED && mCtrl.IsConnected() )
		            	{
		            		code = eConnectionCode.DISCONNECTED_INTERNAL;
		            	}
		            	mCtrl.MoxiConnectionResponse( iChannel, code);
			            if (mxConnectResponse != null) {
			                mxConnectResponse.Invoke(mCtrl, code);
			            }
					}else{
						Debug.Log("no get controller");
					}
		    	}
		    	break;

	    		case eMOXIResponseType.eCALIBRATION_RESPONSE:
	    		{
	    			byte infoCode = responseData.byteResultInfo;
	    			int iResult = responseData.iResultInfo1;
					bool bIsSuccess = responseData.bOK;
					MOXIController mCtrl = GetMOXIController(iChannel);
					if (mCtrl != null){
						mCtrl.MoxiCalibrationResponse( iChannel, infoCode, iResult, bIsSuccess );
						if (mxCalibrationResponse != null) {
			                mxCalibrationResponse.Invoke( mCtrl, infoCode, iResult, bIsSuccess);
			            }
					}else{
                        Debug.Log("no get controller");
                        break;
                    }
				}
	    		break;

	    		case eMOXIResponseType.eDEVICE_RESPONSE:
	    		{
	    			byte info = responseData.byteResultInfo;
	    			int iMOTICount = responseData.iResultInfo1;
					Debug.Log("MOXIManager MoxiCheckDeviceResponse " + iChannel.ToString() + " : " + info.ToString() + " num MOTI:" + iMOTICount.ToString());

					MOXIController mCtrl = GetMOXIController(iChannel);

					if (mCtrl != null){
						// Logs the link state of five device indices for diagnosis only; the event
						// receives just the link status byte.
						if (iMOTICount > 0){
							bool _b12 = MOXICFunction.MxCIsDeviceConnected( mCtrl.GetMoxiID(), 12);
							bool _b13 = MOXICFunction.MxCIsDeviceConnected( mCtrl.GetMoxiID(), 13);
							bool _b16 = MOXICFunction.MxCIsDeviceConnected( mCtrl.GetMoxiID(), 16);
							bool _b17 = MOXICFunction.MxCIsDeviceConnected( mCtrl.GetMoxiID(), 17);
							bool _b11 = MOXICFunction.MxCIsDeviceConnected( mCtrl.GetMoxiID(), 11);
							Debug.Log("MOTI connection : " + _b12.ToString() + ":" + _b13.ToString() + ":" + _b16.ToString() + ":" + _b17.ToString() + ":" + _b11.ToString());
						}
						if (mxCheckDeviceResponse != null) {
			                mxCheckDeviceResponse.Invoke( mCtrl, info );
			            }
					}else{
						Debug.Log("no get controller");
						break;
					}
				}
				break;

	    		case eMOXIResponseType.eMOCAP_RESPONSE:
	    		{
	    			bool bIsSuccess = responseData.bOK;
	    			int iResult = responseData.iResultInfo1;
					Debug.Log("MOXIManager MoxiStartMocapDataResponse " + iChannel.ToString() + " : " + bIsSuccess.ToString() + ":" + iResult.ToString());
					MOXIController mCtrl = GetMOXIController(iChannel);
					// This event fires before the controller's handler and even when no controller
					// matches, in which case mCtrl is null.
					if (mxStartMocapDataResponse != null) {
		                mxStartMocapDataResponse.Invoke( mCtrl, bIsSuccess, iResult );
		            }

		            if (mCtrl != null)
		            {
		                mCtrl.OnMoxiStartMocapDataResponse( bIsSuccess, iResult );
		            }
				}
				break;

	    		case eMOXIResponseType.eSTOP_MOCAP_RESPONSE:
	    		{
					bool bIsSuccess = responseData.bOK;
					_ = responseData.iChannel;
					MOXIController mCtrl = GetMOXIController(iChannel);
					// Failed stop responses are ignored; success clears the controller's waiting
					// state, which IsAllControllerIdle checks, before listeners get (0, true).
					if (mCtrl != null && bIsSuccess)
					{
						mCtrl.FinishWaitingStop();

						if (mxStopResponse != null) {
			                mxStopResponse.Invoke( mCtrl, 0, true);
			            }
					}
				}
				break;

	    		case eMOXIResponseType.eERROR_RESPONSE:
	    		{
	    			int iErrorType = responseData.iResultInfo1;
	    			int iCustomDataSize = responseData.iResultInfo2;
	    			// This is the whole 16-byte pooled buffer, so listeners should read only its
	    			// first iCustomDataSize bytes.
	    			byte[] customData = responseData.byteResultData;

					Debug.Log("MoxiErrorResponse " + iChannel.ToString() + " : " + iErrorType.ToString() + ":" + responseData.iResultInfo2.ToString() );
					if (responseData.iResultInfo2 > 0)
					{
						Debug.Log("Array contents: " + string.Join(", ", customData));
					}
					MOXIController mCtrl = GetMOXIController(iChannel);
					if (mCtrl != null){
						if (mxErrorResponse != null) {
			                mxErrorResponse.Invoke( mCtrl, iErrorType, iCustomDataSize, customData);
			            }
					}else{
						Debug.Log("no get controller");
						break;
					}
		        }
	        	break;

	    		case eMOXIResponseType.eRECOVERY_RESPONSE:
	    		{
					bool bOK = responseData.bOK;
					int _iChannel = responseData.iChannel;
					int iErrorType = responseData.iResultInfo1;
					// For recovery records, iResultInfo1 holds the copied byte count, and that
					// count is what the event receives in its int argument.
					byte[] customData = responseData.byteResultData;
					Debug.Log("recovery : ch -" +  _iChannel.ToString() + " : " + bOK.ToString());
					MOXIController mCtrl = GetMOXIController(iChannel);
					if (mCtrl != null){
						if (mxRecoverResponse != null) {
                            mxRecoverResponse.Invoke(mCtrl, bOK, iErrorType, customData);
                        }
                    }
                    else{
                        Debug.Log("no get controller");
                        break;
                    }
				}
	    		break;
	    	}
	    }

		/// <summary>
		/// Only records the response under lockThreadObjResponse; Update does the handling later.
		/// For negative channels the customData pointer is read as an ANSI string into sMessage.
		/// </summary>
		[AOT.MonoPInvokeCallback(typeof(MOXIConnectionCallback))]
	    public static void MOXIConnectionResponse( int channel, int connectionCode, IntPtr customData ){
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eCONNECTION_RESPONSE;
		        r.iChannel = channel;
		        r.iResultInfo1 = connectionCode;
				if (channel < 0){
					r.sMessage = Marshal.PtrToStringAnsi(customData);
				}

		        moxiMgr.threadQueue.Enqueue( r );
			}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXICalibrationCallback))]
	    public static void MOXICalibrationResponse( int channel, byte linkStatus, int nIMU, bool isOK, IntPtr customData  ){
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eCALIBRATION_RESPONSE;
		        r.iChannel = channel;
		        r.byteResultInfo = linkStatus;
		        r.iResultInfo1 = nIMU;
		        r.bOK = isOK;

		        moxiMgr.threadQueue.Enqueue( r );
			}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXICheckDeviceCallback))]
	    public static void MOXICheckDeviceResponse( int channel, byte linkStatus, int nMOTI, IntPtr customData  ){
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
				MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eDEVICE_RESPONSE;
		        r.iChannel = channel;
		        r.byteResultInfo = linkStatus;
		        r.iResultInfo1 = nMOTI;

		        moxiMgr.threadQueue.Enqueue( r );
	   		}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXIStopMocapDataCallback))]
	    public static void MOXIStopMocapDataResponse( int channelID, uint isOK )
	    {
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eSTOP_MOCAP_RESPONSE;
		        r.iChannel = channelID;
		        r.bOK = isOK > 0 ? true : false;

		        moxiMgr.threadQueue.Enqueue( r );
	    	}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXIRecoverDeviceCallback))]
	    public static void MOXIRecoverDeviceResponse( int channelID, bool isDeviceOK, int errorDataSize, IntPtr errorData )
	    {
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eRECOVERY_RESPONSE;
		        r.iChannel = channelID;
		        r.bOK = isDeviceOK;
		        // At most 8 bytes are copied into the 16-byte buffer; e.g. errorDataSize 12 copies
		        // 8 bytes and stores 8.
		        int _length = errorDataSize > 8 ? 8 : errorDataSize;
		        r.iResultInfo1 = _length;
		        Marshal.Copy(errorData, r.byteResultData, 0, _length);
		        moxiMgr.threadQueue.Enqueue( r );
	    	}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXIStartMocapDataCallback))]
	    public static void MOXIStartMocapDataResponse( int channelID, bool isDeviceOK, int result, IntPtr customData )
	    {
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
	        lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eMOCAP_RESPONSE;
		        r.iChannel = channelID;
		        r.bOK = isDeviceOK;
		        r.iResultInfo1 = result;

		        moxiMgr.threadQueue.Enqueue( r );
	    	}
	    }

		[AOT.MonoPInvokeCallback(typeof(MOXIErrorCallback))]
	    public static void MOXIErrorResponse(int channel, int iErrorType, int errorDataSize, IntPtr errorData,IntPtr customData  )
	    {
			MOXIManager moxiMgr = MOXIManager.Instance();
	        if (moxiMgr == null) {
	            return;
	        }
			lock ( lockThreadObjResponse )
	        {
		        MOXIResposeData r = moxiMgr.RequestResponseData();
		        
		        r.eReponseType = eMOXIResponseType.eERROR_RESPONSE;
		        r.iChannel = channel;
		        r.iResultInfo1 = iErrorType;
		        // Same 8-byte limit, with the copied count stored in iResultInfo2 for the
		        // listeners.
		        int _size = errorDataSize > 8 ? 8 : errorDataSize;
		        r.iResultInfo2 = _size;
		       	Marshal.Copy(errorData, r.byteResultData, 0, _size);

				moxiMgr.threadQueue.Enqueue( r );
	    	}
	    }


		/// <summary>
		/// Out-of-range or null slots are ignored. A negative channel connects through ConnectFile
		/// with an empty path, otherwise Connect is called; either result is only logged.
		/// </summary>
		public void ConnectDevice(int iPlayer)
		{
			if( iPlayer < 0 || iPlayer >= moxiControllers.Count ) {
				return;
			}
			if( moxiControllers[iPlayer] == null ){
				return;
			}
			if( moxiControllers[iPlayer].GetChannelID() < 0 )
			{
				bool b = moxiControllers[iPlayer].ConnectFile("");
				Debug.Log("ConnectFile " + b.ToString() );

				return;
			}

			bool bConnect = moxiControllers[iPlayer].Connect();

			Debug.Log("ConnectDevice " + bConnect.ToString() );

			return;
		}

		/// <summary>
		/// Applies the same index and null guards as ConnectDevice before disconnecting.
		/// </summary>
		public void DisconnectDevice(int iPlayer)
		{
			if( iPlayer < 0 || iPlayer >= moxiControllers.Count ) {
				return;
			}
			if( moxiControllers[iPlayer] == null ){
				return;
			}
			Debug.Log("DisconnectDevice");
			moxiControllers[iPlayer].Disconnect();
		}

		/// <summary>
		/// Requests capture on every controller under lockThreadObj. The data type is raw motion
		/// when isRecordRawData is set, RAWMOTION_V2 when the config enables full raw data, and
		/// MOTION_FOR_GAIT otherwise. The log labels both non-raw cases MOXI_MOCAP_TYPE_MOTION, and
		/// the results are only logged.
		/// </summary>
		public void OnStartMocap()
		{
			lock (lockThreadObj) {
				int iCount = moxiControllers.Count;
				for(int i = 0; i < iCount; i++)
				{
		            bool bMocap;
					if( isRecordRawData )
					{
						bMocap = moxiControllers[i].DoCapture(eMocapDataType.MOXI_MOCAP_TYPE_RAWMOTION);
					}else{
                        if (SYVEVOConfig.bEnableFullRawData){
							bMocap = moxiControllers[i].DoCapture( eMocapDataType.MOXI_MOCAP_TYPE_RAWMOTION_V2 );
                        }else{
                            bMocap = moxiControllers[i].DoCapture( eMocapDataType.MOXI_MOCAP_TYPE_MOTION_FOR_GAIT ); 
                        }
                    }
					Debug.Log( "smocap " + i.ToString() + ":" + ( isRecordRawData ? "MOXI_MOCAP_TYPE_RAWMOTION" : "MOXI_MOCAP_TYPE_MOTION" ) + " " + bMocap.ToString() );
				}
			}
		}
	#endregion
	}
}
