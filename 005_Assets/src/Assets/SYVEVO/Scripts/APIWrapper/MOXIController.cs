/*
 * Wraps one native motion-capture session per player and carries one captured frame from the
 * native SDK onto a Unity avatar. ResetTargetAvatar maps device ids to humanoid bones and walks
 * the avatar hierarchy into avatarBones. StartMocapDevice then opens the SDK session (mxID) and
 * registers that hierarchy as a skeleton. Connect or ConnectFile report back asynchronously
 * through MoxiConnectionResponse, and after that DoCapture starts the capture. Each frame,
 * UpdateMocapData fills every bone's boneMotion and sets bNewMotion, and UpdateBones copies those
 * arrays onto the Transforms. Most methods do nothing, or return false, 0 or "", while mxID equals
 * MxFailedID.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SYVEVO
{
    /// <summary>
    /// Holds one IMU's calibration result. MoxiCalibrationResponse sets bCalibrated to 1 or 0, and
    /// StartMagCalibration clears it.
    /// </summary>
    [System.Serializable]
    public struct sIMUStatus
    {
        public int id;
        public uint bCalibrated;
    }

    // One player: an avatar bound to one suit (USB channel 0, Wi-Fi channel 1..255, or an MXS file when the channel
    // is below 0), driven through the native MOXISDK. MOXIManager creates it from its template, updates its motion
    // on the acquisition thread and its bones on the main thread, both under MOXIManager.GetLockThreadObject().
    public class MOXIController : MonoBehaviour
    {
        /// <summary>
        /// These are aliases of eMocapStatus -1 and 0, for comparing against GetCurrentDeviceStatus
        /// after a cast.
        /// </summary>
        public enum eDEVICE_STATUS
        {
            TERMINATE = eMocapStatus.MOXI_NONE,
            DISCONNECT = eMocapStatus.MOXI_IDLE,
        }

        public delegate void StartStopCallback(int iChannel);
        /// <summary>
        /// StopCapture invokes this with mxChannel before it sends the stop command, and only when
        /// called with bWait true.
        /// </summary>
        public StartStopCallback mxStartStopCB;

        /// <summary>
        /// MxCStartMocap reads this when the session is created. Later changes must go through
        /// SetChannelID so that the SDK session follows them.
        /// </summary>
        public int mxChannel = 0;
        public Animator mxTargetAvatar;
        public Transform mxAvatarBase;
        public bool mxBeMove = true;
        public bool mxBeUseGloves = false;
        public int mxGlovesPort = 0;

        // delegates handed to native code live as long as the program, so that they are never collected
        static readonly MOXIConnectionCallback connectionCB = MOXIManager.MOXIConnectionResponse;
        static readonly MOXICalibrationCallback calibrationCB = MOXIManager.MOXICalibrationResponse;
        static readonly MOXIStopMocapDataCallback stopCB = MOXIManager.MOXIStopMocapDataResponse;
        static readonly MOXIStartMocapDataCallback startMocapCB = MOXIManager.MOXIStartMocapDataResponse;
        static readonly MOXIErrorCallback errorCB = MOXIManager.MOXIErrorResponse;

        /// <summary>
        /// MxFailedID means there is no open SDK session. StartMocapDevice replaces it, and
        /// ReleaseController restores it.
        /// </summary>
        uint mxID = MOXICFunction.MxFailedID;
        bool bConnected = false;
        bool bWaitingStop = false;
        bool bDynamicTerrain = false;
        /// <summary>
        /// Set only after a complete frame has been read. UpdateBones never clears it, so it
        /// reapplies the same frame until ResetAvatarPose or OnMoxiStartMocapDataResponse resets
        /// the flag.
        /// </summary>
        bool bNewMotion = false;
        eBodyLinkedType linkedBody = eBodyLinkedType.MOXI_LINKED_NONE;
        List<cDeviceBone> deviceBones = new List<cDeviceBone>();
        List<cAvatarBone> avatarBones = new List<cAvatarBone>();
        /// <summary>
        /// The extra slot makes every index from 0 to MxMaxIMUDevices valid, which matches the
        /// bounds check in MoxiCalibrationResponse.
        /// </summary>
        sIMUStatus[] imuStatus = new sIMUStatus[MOXICFunction.MxMaxIMUDevices + 1];

        /// <summary>
        /// Resets the bone lists and calibration flags only. mxID and any open session are left as
        /// they are.
        /// </summary>
        public void Init()
        {
            deviceBones = new List<cDeviceBone>();
            avatarBones = new List<cAvatarBone>();
            for (int i = 0; i < imuStatus.Length; i++)
            {
                imuStatus[i].id = i;
                imuStatus[i].bCalibrated = 0;
            }
        }

        #region identity
        public int GetChannelID() { return mxChannel; }

        /// <summary>
        /// Before a session exists only the field changes. With a session open, the SDK is told the
        /// new channel as well.
        /// </summary>
        public void SetChannelID(int iChannel)
        {
            mxChannel = iChannel;
            if (mxID != MOXICFunction.MxFailedID)
            {
                MOXICFunction.MxCAssignChannelID(mxID, iChannel);
            }
        }

        public uint GetMoxiID() { return mxID; }
        #endregion

        #region avatar and bones
        public Animator GetTargetAvatar() { return mxTargetAvatar; }
        public List<cAvatarBone> GetAvatarBones() { return avatarBones; }
        public List<cDeviceBone> GetDeviceBones() { return deviceBones; }

        /// <summary>
        /// Returns null when no entry has that id.
        /// </summary>
        public cDeviceBone FindDeviceBone(eDeviceID dId)
        {
            return deviceBones.Find(b => b.dId == dId);
        }

        /// <summary>
        /// Creates one disabled, unmapped entry per id in MxDeviceSequences. AutoMappingAvatar
        /// fills them in afterwards.
        /// </summary>
        public void InitializeDeviceBones()
        {
            deviceBones = new List<cDeviceBone>();
            foreach (eDeviceID dId in MOXICFunction.MxDeviceSequences)
            {
                deviceBones.Add(new cDeviceBone { dId = dId, enable = false, boneName = "", defulatRot = Quaternion.identity });
            }
        }

        /// <summary>
        /// Overwrites mxAvatarBase with the avatar root. An id whose humanoid bone is LastBone, or
        /// that the Animator cannot resolve, stays disabled with a null bone, so no sensor is
        /// attached for it.
        /// </summary>
        public void AutoMappingAvatar()
        {
            if (mxTargetAvatar == null) return;
            mxAvatarBase = mxTargetAvatar.transform;
            foreach (cDeviceBone dBone in deviceBones)
            {
                HumanBodyBones hb = MOXIUtilities.MxDeviceBoneToHumanBodyBone(dBone.dId);
                dBone.bone = hb == HumanBodyBones.LastBone ? null : mxTargetAvatar.GetBoneTransform(hb);
                dBone.enable = dBone.bone != null;
                dBone.boneName = dBone.bone != null ? dBone.bone.name : "";
                dBone.defulatRot = dBone.bone != null ? dBone.bone.localRotation : Quaternion.identity;
            }
        }

        public void ClearMxBones()
        {
            avatarBones.Clear();
        }

        // every Transform of the avatar, the base first and each parent before its children
        public void BuildMxBoneList()
        {
            // Appends without clearing, so calling this twice without ClearMxBones first
            // duplicates every bone.
            if (mxAvatarBase == null) return;
            AddAvatarBone(mxAvatarBase);
            SYVEVOConfig.SetupPlayersDisableBones(this);
        }

        /// <summary>
        /// Walks depth-first from t. A bone whose Transform matches an enabled device bone gets
        /// that device id as iControllerId, and all others get 0. The base gets bUpdate false, so
        /// UpdateBones never moves the root.
        /// </summary>
        void AddAvatarBone(Transform t)
        {
            cDeviceBone dBone = deviceBones.Find(b => b.enable && b.bone == t);
            avatarBones.Add(new cAvatarBone
            {
                boneName = t.name,
                trBone = t,
                fRadius = 0.05f,
                iBone = -1,
                iControllerId = dBone != null ? (int)dBone.dId : 0,
                boneMotion = new float[7],
                defaultQuaternion = t.localRotation,
                defaultPosition = t.localPosition,
                defaultQuaternionToBase = Quaternion.Inverse(mxAvatarBase.rotation) * t.rotation,
                bUpdate = t != mxAvatarBase,
            });
            foreach (Transform child in t)
            {
                AddAvatarBone(child);
            }
        }

        /// <summary>
        /// The order matters. The old avatar's pose is restored first, while avatarBones still
        /// reference its Transforms, and then mapping and the bone list are rebuilt. If a session
        /// is already open, the skeleton is registered again so the SDK matches the new hierarchy.
        /// </summary>
        public void ResetTargetAvatar(Animator avatar)
        {
            ResetAvatarPose();
            mxTargetAvatar = avatar;
            InitializeDeviceBones();
            AutoMappingAvatar();
            ClearMxBones();
            BuildMxBoneList();
            if (mxID != MOXICFunction.MxFailedID)
            {
                RegisterSkeleton();
            }
        }

        public void ResetAvatarPose()
        {
            foreach (cAvatarBone b in avatarBones)
            {
                if (b.trBone == null) continue;
                b.trBone.localRotation = b.defaultQuaternion;
                b.trBone.localPosition = b.defaultPosition;
            }
            bNewMotion = false;
        }

        /// <summary>
        /// Only local data is dropped. The SDK session stays open until ReleaseController.
        /// </summary>
        public void ReleaseAvatar()
        {
            ResetAvatarPose();
            avatarBones.Clear();
            deviceBones.Clear();
            mxTargetAvatar = null;
            mxAvatarBase = null;
        }
        #endregion

        #region device
        // registers the avatar's skeleton with the SDK; 0 when there is no avatar or the SDK refuses
        public uint StartMocapDevice()
        {
            // Both an avatar and a built bone list are needed, so ResetTargetAvatar or
            // BuildMxBoneList has to run first.
            if (mxTargetAvatar == null || avatarBones.Count == 0)
            {
                return MOXICFunction.MxFailedID;
            }
            // An existing session is reused, so the error callback is bound once per session. The
            // skeleton, however, is registered again on every call.
            if (mxID == MOXICFunction.MxFailedID)
            {
                mxID = MOXICFunction.MxCStartMocap(mxChannel);
                if (mxID == MOXICFunction.MxFailedID)
                {
                    return mxID;
                }
                MOXICFunction.MxCBindMocapErrorCallback(mxID, errorCB);
            }
            RegisterSkeleton();
            return mxID;
        }

        /// <summary>
        /// Sends the bones in avatarBones order, so each parent is registered before its children.
        /// An empty parent name marks the base. The joint index returned by the SDK is stored in
        /// iBone for UpdateMocapData. Unity's x,y,z,w quaternion is sent in w,x,y,z order.
        /// Controllers are attached only where iControllerId is not 0. The base's world pose is
        /// sent after the skeleton is closed.
        /// </summary>
        void RegisterSkeleton()
        {
            MOXICFunction.MxCBeginSkeleton(mxID, avatarBones.Count);
            foreach (cAvatarBone b in avatarBones)
            {
                Quaternion q = b.defaultQuaternion;
                Vector3 p = b.defaultPosition;
                string parent = b.trBone == mxAvatarBase ? "" : b.trBone.parent.name;
                b.iBone = MOXICFunction.MxCAddUnityBoneJoint(mxID, b.boneName, parent, new float[] { q.w, q.x, q.y, q.z }, new float[] { p.x, p.y, p.z });
                MOXICFunction.MxCAddJointRadius(mxID, b.iBone, b.fRadius);
                if (b.iControllerId != 0)
                {
                    MOXICFunction.MxCAttachControllerToJoint(mxID, b.iControllerId, b.iBone);
                }
            }
            MOXICFunction.MxCEndSkeleton(mxID);
            Quaternion bq = mxAvatarBase.rotation;
            Vector3 bp = mxAvatarBase.position;
            MOXICFunction.MxCSetUnityBaseInitialMotionData(mxID, new float[] { bq.w, bq.x, bq.y, bq.z }, new float[] { bp.x, bp.y, bp.z });
        }

        public bool StopMocapDevice()
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            ReleaseController();
            return true;
        }

        /// <summary>
        /// Ends the session and resets mxID, so every later SDK call on this controller becomes a
        /// no-op until StartMocapDevice runs again.
        /// </summary>
        public void ReleaseController()
        {
            if (mxID == MOXICFunction.MxFailedID) return;
            bConnected = false;
            MOXICFunction.MxCFinishMocap(mxID);
            mxID = MOXICFunction.MxFailedID;
            linkedBody = eBodyLinkedType.MOXI_LINKED_NONE;
        }

        /// <summary>
        /// The return value only says whether the request was accepted. The link state arrives
        /// later through connectionCB.
        /// </summary>
        public bool Connect()
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            return MOXICFunction.MxCConnect(mxID, connectionCB);
        }

        public bool ConnectFile(string path)
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            return MOXICFunction.MxCConnectFile(mxID, path, connectionCB);
        }

        public void Disconnect()
        {
            if (mxID == MOXICFunction.MxFailedID) return;
            bConnected = false;
            MOXICFunction.MxCDisconnect(mxID);
        }

        public bool IsConnected() { return bConnected; }

        /// <summary>
        /// Once connected, a device check starts immediately. Any other code clears the linked-body
        /// state that the check filled in.
        /// </summary>
        public void MoxiConnectionResponse(int iChannel, eConnectionCode code)
        {
            bConnected = code == eConnectionCode.CONNECTED;
            if (bConnected)
            {
                MOXICFunction.MxCCheckDevice(mxID, MOXIManager.checkDeviceCallback);
            }
            else
            {
                linkedBody = eBodyLinkedType.MOXI_LINKED_NONE;
            }
        }

        public int GetCurrentDeviceStatus()
        {
            if (mxID == MOXICFunction.MxFailedID) return (int)eMocapStatus.MOXI_NONE;
            return MOXICFunction.MxCGetDeviceStatus(mxID);
        }

        public eBodyLinkedType GetCurrentLinkedBody() { return linkedBody; }
        public void SetCurrentLinkedBody(eBodyLinkedType type) { linkedBody = type; }

        public string GetHubVersion() { return ReadVersion(MOXICFunction.MxCGetHubVersion); }
        public string GetTransponderVersion() { return ReadVersion(MOXICFunction.MxCGetTransponderVersion); }
        public string GetMOTiVersion() { return ReadVersion(MOXICFunction.MxCGetMOTiVersion); }

        /// <summary>
        /// Reads into a 1024-character buffer. Returns "" when there is no session or the read
        /// fails.
        /// </summary>
        string ReadVersion(System.Func<uint, StringBuilder, bool> read)
        {
            if (mxID == MOXICFunction.MxFailedID) return "";
            StringBuilder sb = new StringBuilder(1024);
            return read(mxID, sb) ? sb.ToString() : "";
        }

        public byte GetTransponderBattery()
        {
            if (mxID == MOXICFunction.MxFailedID) return 0;
            return MOXICFunction.MxCGetTransponderBattery(mxID);
        }
        #endregion

        #region calibration and capture
        /// <summary>
        /// The local flags are cleared first so results from an earlier calibration are not
        /// reported for the new one.
        /// </summary>
        public bool StartMagCalibration()
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            for (int i = 0; i < imuStatus.Length; i++) imuStatus[i].bCalibrated = 0;
            return MOXICFunction.MxCDoCalibration(mxID, calibrationCB);
        }

        public bool StopMagCalibration()
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            return MOXICFunction.MxCStopCalibration(mxID, stopCB);
        }

        /// <summary>
        /// An IMU index outside 0..imuStatus.Length-1 is ignored.
        /// </summary>
        public void MoxiCalibrationResponse(int iChannel, byte linkStatus, int nIMU, bool bOK)
        {
            if (nIMU >= 0 && nIMU < imuStatus.Length)
            {
                imuStatus[nIMU].id = nIMU;
                imuStatus[nIMU].bCalibrated = bOK ? 1u : 0u;
            }
        }

        /// <summary>
        /// Asks the SDK directly instead of reading imuStatus.
        /// </summary>
        public bool IsDeviceCalibration(int iDevice)
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            return MOXICFunction.MxCIsDeviceCalibration(mxID, iDevice);
        }

        /// <summary>
        /// Requires a confirmed connection. The data format must be set before the natural-pose
        /// setup, which reports its result through startMocapCB.
        /// </summary>
        public bool DoCapture(eMocapDataType type)
        {
            if (mxID == MOXICFunction.MxFailedID || !bConnected) return false;
            MOXICFunction.MxCSetCaptureDataFormat(mxID, (int)type);
            return MOXICFunction.MxCSetupNaturalPose(mxID, startMocapCB);
        }

        public void OnMoxiStartMocapDataResponse(bool bOK, int result)
        {
            bNewMotion = false;
        }

        /// <summary>
        /// With bWait true, the waiting flag is raised and listeners are notified before the stop
        /// is sent. FinishWaitingStop clears the flag.
        /// </summary>
        public bool StopCapture(bool bWait)
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            if (bWait)
            {
                bWaitingStop = true;
                mxStartStopCB?.Invoke(mxChannel);
            }
            return MOXICFunction.MxCStopCapture(mxID, stopCB);
        }

        public void FinishWaitingStop() { bWaitingStop = false; }
        public bool IsWaitingStopCommand() { return bWaitingStop; }
        public void EnableWaiting(bool bEnable) { bWaitingStop = bEnable; }

        public void UseDynamicTerrain(bool bUse) { bDynamicTerrain = bUse; }

        public void ResetAvatarPosition()
        {
            if (mxID == MOXICFunction.MxFailedID) return;
            MOXICFunction.MxCResetCharacterPosition(mxID, true, true);
        }
        #endregion

        #region motion
        public void UpdateController()
        {
        }

        // acquisition thread: one frame of the suit's motion into each bone's boneMotion (w, x, y, z, px, py, pz)
        public void UpdateMocapData(bool bExporting)
        {
            // Each failed step returns early, leaving boneMotion with the previous frame and
            // bNewMotion unchanged.
            if (bExporting || mxID == MOXICFunction.MxFailedID) return;
            if (!MOXICFunction.MxCAcquireDeviceData(mxID, false)) return;
            if (!MOXICFunction.MxCGenerateMotionFromMocapData(mxID, mxBeMove, true, false, bDynamicTerrain, false)) return;
            foreach (cAvatarBone b in avatarBones)
            {
                // Bones that were never registered keep iBone -1 and are skipped.
                if (b.iBone >= 0)
                {
                    MOXICFunction.MxCGetUnityBoneJointMotionData(mxID, b.iBone, b.boneMotion);
                }
            }
            bNewMotion = true;
        }

        public void UpdateMocapDataStep(bool bExporting)
        {
            UpdateMocapData(bExporting);
        }

        // main thread: the last frame onto the avatar's Transforms
        public void UpdateBones()
        {
            if (!bNewMotion) return;
            foreach (cAvatarBone b in avatarBones)
            {
                if (!b.bUpdate || b.trBone == null) continue;
                float[] m = b.boneMotion;
                // The SDK puts w first. For example, {1,0,0,0,...} becomes Quaternion(0,0,0,1),
                // the identity.
                b.trBone.localRotation = new Quaternion(m[1], m[2], m[3], m[0]);
                b.trBone.localPosition = new Vector3(m[4], m[5], m[6]);
            }
        }
        #endregion

        #region record and MXS file
        public bool StartRecord(string fileName, int fileType, int fps, bool bLock)
        {
            if (mxID == MOXICFunction.MxFailedID) return false;
            // A fileType of 1 gives .bvh, 2 gives .fbx, and anything else gives .mxs. For example,
            // "take1" with type 2 is written to persistentDataPath/MOXI/take1.fbx. CreateDirectory
            // does nothing if the folder already exists.
            string ext = fileType == 1 ? ".bvh" : fileType == 2 ? ".fbx" : ".mxs";
            string dir = Application.persistentDataPath + "/MOXI/";
            Directory.CreateDirectory(dir);
            // With bLock true, the call runs under the same lock that guards motion updates, so
            // recording cannot start in the middle of a frame update.
            if (bLock)
            {
                lock (MOXIManager.GetLockThreadObject())
                {
                    return MOXICFunction.MxCStartRecordMotionData(mxID, dir + fileName + ext, fps, fileType, 1.0f);
                }
            }
            return MOXICFunction.MxCStartRecordMotionData(mxID, dir + fileName + ext, fps, fileType, 1.0f);
        }

        public void FinishRecord(bool bLock)
        {
            if (mxID == MOXICFunction.MxFailedID) return;
            if (bLock)
            {
                lock (MOXIManager.GetLockThreadObject())
                {
                    MOXICFunction.MxCFinishRecordMotionData(mxID);
                }
                return;
            }
            MOXICFunction.MxCFinishRecordMotionData(mxID);
        }

        public bool MFC_IsPlaying() { return mxID != MOXICFunction.MxFailedID && MOXICFunction.MxCIsFilePlaying(mxID); }
        public void MFC_Play() { if (mxID != MOXICFunction.MxFailedID) MOXICFunction.MxCPlayFile(mxID, true); }
        public void MFC_Pause() { if (mxID != MOXICFunction.MxFailedID) MOXICFunction.MxCPlayFile(mxID, false); }

        /// <summary>
        /// Pauses before seeking so the playback position stays on frame 0.
        /// </summary>
        public void MFC_Reset()
        {
            MFC_Pause();
            MFC_GotoFrame(0);
        }

        public void MFC_GotoFrame(int iFrame) { if (mxID != MOXICFunction.MxFailedID) MOXICFunction.MxCGotoFileFrame(mxID, iFrame); }
        public int MFC_GetCurrentFrame() { return mxID == MOXICFunction.MxFailedID ? 0 : MOXICFunction.MxCGetFileFrame(mxID); }
        public int MFC_GetTotalFrame() { return mxID == MOXICFunction.MxFailedID ? 0 : MOXICFunction.MxCGetFileTotalFrame(mxID); }
        #endregion
    }
}
