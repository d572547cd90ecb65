using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoxiPlayer;
using SYVEVO;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The suit's core jobs through MOXIManager and MOXIController, on the native MOXISDK stand-in.</summary>
    public class SuitTests : SceneTest
    {
        static readonly MOXIRecoverDeviceCallback recover = MOXIManager.MOXIRecoverDeviceResponse;

        readonly MOXIManager manager;
        readonly List<string> events = new List<string>();

        public SuitTests()
        {
            Engine.BeginLoad();
            manager = new GameObject("MOXIManager").AddComponent<MOXIManager>();
            var template = new GameObject("controller");
            template.AddComponent<MOXIController>();
            template.transform.SetParent(manager.transform);
            template.SetActive(false);
            manager.mxConnectResponse = new UnityEngine.Events.UnityEvent<MOXIController, eConnectionCode>();
            Engine.EndLoad();
            manager.mxConnectResponse.AddListener((c, code) => events.Add($"connect {c.GetChannelID()} {code}"));
            manager.mxCheckDeviceResponse.AddListener((c, link) => events.Add($"check {c.GetChannelID()} {link}"));
            manager.mxCalibrationResponse.AddListener((c, link, imu, ok) => events.Add($"calibration {c.GetChannelID()} {imu} {ok}"));
            manager.mxStartMocapDataResponse.AddListener((c, ok, result) => events.Add($"mocap {c.GetChannelID()} {ok} {result}"));
            manager.mxStopResponse.AddListener((c, i, ok) => events.Add($"stop {c.GetChannelID()}"));
            manager.mxErrorResponse.AddListener((c, type, size, data) => events.Add($"error {c.GetChannelID()} {type} {string.Join(",", data.Take(size))}"));
            manager.mxRecoverResponse.AddListener((c, ok, size, data) => events.Add($"recover {c.GetChannelID()} {ok} {size}"));
        }

        public override void Dispose()
        {
            unsetenv("MOXISDK_FAIL_SENSOR");
            unsetenv("MOXISDK_POSE_RESULT");
            base.Dispose();
        }

        MOXIController Player(int channel, string avatarName, int players = 1)
        {
            if (manager.moxiControllers.Count < players) manager.SetPlayerNumber(players);
            var ctrl = manager.moxiControllers[players - 1];
            ctrl.SetChannelID(channel);
            ctrl.mxTargetAvatar = Avatars.Humanoid(avatarName);
            ctrl.InitializeDeviceBones();
            ctrl.AutoMappingAvatar();
            ctrl.ClearMxBones();
            ctrl.BuildMxBoneList();
            Assert.NotEqual(0u, manager.StartMOXIController(ctrl));
            return ctrl;
        }

        bool Saw(string e, float seconds = 5f) => RunUntil(() => events.Contains(e), seconds);

        MOXIController Connected(int channel = 0, string avatar = "avatar", int players = 1)
        {
            var ctrl = Player(channel, avatar, players);
            Assert.True(ctrl.Connect());
            Assert.True(Saw($"connect {channel} CONNECTED"), string.Join("; ", events));
            Assert.True(Saw($"check {channel} 3"), string.Join("; ", events));
            Assert.True(RunUntil(() => ctrl.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_SENSOR_READY));
            return ctrl;
        }

        MOXIController Capturing(int channel = 0)
        {
            var ctrl = Connected(channel);
            manager.OnStartMocap();
            Assert.True(Saw($"mocap {channel} True 0"), string.Join("; ", events));
            Assert.True(manager.IsAllControllerCapturing());
            return ctrl;
        }

        [Fact]
        public void PlayerDeviceStartsWithTheAvatarsSkeleton()
        {
            var ctrl = Player(0, "avatar");
            Assert.Equal((int)eMocapStatus.MOXI_IDLE, ctrl.GetCurrentDeviceStatus());
            var bones = ctrl.GetAvatarBones();
            Assert.Equal(ctrl.mxTargetAvatar.transform, bones[0].trBone);
            Assert.Equal(Enumerable.Range(0, bones.Count), bones.Select(b => b.iBone));
            // bone mapping: each device bone is the avatar's humanoid bone
            Assert.Equal(ctrl.mxTargetAvatar.GetBoneTransform(HumanBodyBones.LeftLowerArm), ctrl.FindDeviceBone(eDeviceID.LEFT_FOREARM).bone);
            Assert.Equal((int)eDeviceID.HIP, bones.Single(b => b.trBone.name == "avatar_Hips").iControllerId);
            Assert.Equal(0u, new GameObject("no avatar").AddComponent<MOXIController>().StartMocapDevice());
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            var ctrl = Connected();
            Assert.True(ctrl.IsConnected());
            Assert.True(manager.IsAllControllerIdle());
            manager.DisconnectDevice(0);
            Assert.True(Saw("connect 0 DISCONNECTED"));
            Assert.False(ctrl.IsConnected());
            Assert.Equal((int)MOXIController.eDEVICE_STATUS.DISCONNECT, ctrl.GetCurrentDeviceStatus());
        }

        [Fact]
        public void ResponsesAreRoutedToTheControllerOfTheirChannel()
        {
            manager.SetPlayerNumber(2);
            var usb = Connected(0, "a", 1);
            var wifi = Connected(7, "b", 2);
            Assert.Equal(usb, manager.GetMOXIController(0));
            Assert.Equal(wifi, manager.GetMOXIController(7));
            wifi.Disconnect();
            Assert.True(Saw("connect 7 DISCONNECTED"));
            Assert.True(usb.IsConnected());
            Assert.False(wifi.IsConnected());
            Assert.DoesNotContain("connect 0 DISCONNECTED", events);
        }

        [Fact]
        public void CalibrationReportsEachSensorUntilDone()
        {
            var ctrl = Connected();
            Assert.True(ctrl.StartMagCalibration());
            Assert.True(RunUntil(() => ctrl.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_FINISH_CALIBRATE, 8));
            for (var i = 1; i <= 10; i++)
            {
                Assert.Contains($"calibration 0 {i} True", events);
                Assert.True(ctrl.IsDeviceCalibration(i));
            }
            Assert.True(ctrl.StopMagCalibration());
            Assert.True(Saw("stop 0"));
        }

        [Fact]
        public void CaptureMovesTheDeviceBonesAndStops()
        {
            var ctrl = Capturing();
            var avatar = ctrl.mxTargetAvatar;
            var forearm = avatar.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            var finger = avatar.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
            var seen = new HashSet<Quaternion>();
            RunUntil(() => { seen.Add(forearm.localRotation); return seen.Count > 5; });
            Assert.True(seen.Count > 5);
            Assert.Equal(Quaternion.identity, finger.localRotation);

            Assert.True(ctrl.StopCapture(true));
            Assert.True(ctrl.IsWaitingStopCommand());
            Assert.True(Saw("stop 0"));
            Assert.False(ctrl.IsWaitingStopCommand());
            Assert.True(RunUntil(() => ctrl.GetCurrentDeviceStatus() == (int)eMocapStatus.MOXI_SENSOR_READY));
        }

        [Fact]
        public void InitialisationResultIsReported()
        {
            setenv("MOXISDK_POSE_RESULT", "1", 1);
            var ctrl = Connected();
            Assert.True(ctrl.DoCapture(eMocapDataType.MOXI_MOCAP_TYPE_MOTION_FOR_GAIT));
            Assert.True(Saw("mocap 0 True 1"));
        }

        [Fact]
        public void ResetPositionBringsTheHipsBack()
        {
            var ctrl = Capturing();
            var hips = ctrl.mxTargetAvatar.GetBoneTransform(HumanBodyBones.Hips);
            Assert.True(RunUntil(() => Vector3.Distance(hips.localPosition, new Vector3(0, 0.95f, 0)) > 0.02f));
            lock (MOXIManager.GetLockThreadObject()) ctrl.ResetAvatarPosition();
            Engine.RunFor(0.1f);
            Assert.True(Vector3.Distance(hips.localPosition, new Vector3(0, 0.95f, 0)) < 0.02f, hips.localPosition.ToString());
        }

        [Theory]
        [InlineData(1, ".bvh", "MOTION")]
        [InlineData(2, ".fbx", "AnimationCurve")]
        [InlineData(0, ".mxs", "frames")]
        public void RecordWritesTheFramesToTheFile(int fileType, string ext, string marker)
        {
            var ctrl = Capturing();
            Assert.True(ctrl.StartRecord("take", fileType, 60, true));
            Engine.RunFor(0.5f);
            lock (MOXIManager.GetLockThreadObject()) ctrl.FinishRecord(false);
            var text = File.ReadAllText(Path.Combine(Application.persistentDataPath, "MOXI", "take" + ext));
            Assert.Contains(marker, text);
            Assert.Contains("avatar_LeftLowerArm", text);
            if (fileType == 1)
            {
                var frames = int.Parse(text.Split('\n').First(l => l.StartsWith("Frames:")).Substring(7));
                Assert.True(frames > 5, frames.ToString());
            }
        }

        [Fact]
        public void RecordedMxsPlaysBack()
        {
            manager.SetPlayerNumber(2);
            var suit = Connected(0, "avatar", 1);
            suit.DoCapture(eMocapDataType.MOXI_MOCAP_TYPE_MOTION_FOR_GAIT);
            Assert.True(Saw("mocap 0 True 0"));
            suit.StartRecord("take", 0, 60, true);
            Engine.RunFor(0.5f);
            lock (MOXIManager.GetLockThreadObject()) suit.FinishRecord(false);
            suit.StopCapture(false);

            var file = Player(-1, "viewer", 2);
            manager.ConnectDevice(1);
            Assert.True(Saw("connect -1 CONNECTED"));
            Assert.True(file.MFC_GetTotalFrame() > 5);
            var forearm = file.mxTargetAvatar.GetBoneTransform(HumanBodyBones.LeftLowerArm);

            file.MFC_Play();
            Assert.True(RunUntil(() => file.MFC_GetCurrentFrame() > 3));
            Assert.True(file.MFC_IsPlaying());
            file.MFC_Pause();
            var paused = file.MFC_GetCurrentFrame();
            Engine.RunFor(0.2f);
            Assert.Equal(paused, file.MFC_GetCurrentFrame());

            var playback = new GameObject("playback").AddComponent<MOXIUIMXSPlayback>();
            Assert.True(playback.SetupMXSController(file));
            Assert.Equal(0, file.MFC_GetCurrentFrame());
            playback.onPrevStepBtnClick();
            Assert.Equal(file.MFC_GetTotalFrame() - 1, file.MFC_GetCurrentFrame());
            Engine.Frame();
            var last = forearm.localRotation;
            playback.onNextStepBtnClick();
            Engine.Frame();
            Assert.Equal(0, file.MFC_GetCurrentFrame());
            Assert.NotEqual(last, forearm.localRotation);
        }

        [Fact]
        public void VersionsAndBatteries()
        {
            var ctrl = Connected(3);
            Assert.Equal("1,IR23071,B010;2,IR23071,B010;", ctrl.GetHubVersion());
            Assert.Equal("IR23072,B010,B005,0", ctrl.GetTransponderVersion());
            Assert.Equal("12,MT2,B054,IR23072;13,MT2,B054,IR23072;", ctrl.GetMOTiVersion());
            Assert.Equal(87, ctrl.GetTransponderBattery());
            Assert.Equal(76, MOXICFunction.MxCGetMOTiBattery(ctrl.GetMoxiID(), 12));
            Assert.True(MOXICFunction.MxCIsDeviceConnected(ctrl.GetMoxiID(), 13));
            Assert.False(MOXICFunction.MxCIsDeviceConnected(ctrl.GetMoxiID(), 11));
        }

        [Fact]
        public void SensorErrorAndRecoverReachTheManagersEvents()
        {
            setenv("MOXISDK_FAIL_SENSOR", "3", 1);
            var ctrl = Connected();
            Assert.False(MOXICFunction.MxCIsDeviceConnected(ctrl.GetMoxiID(), 3));
            manager.OnStartMocap();
            Assert.True(Saw("error 0 3 0,1"), string.Join("; ", events));
            Assert.True(Saw("mocap 0 True 2"));
            Assert.Equal("Motion capture failed : sensors disconnect\n[Left Arm] ", SYVEVOUtil.GetErrorString(3, 2, new byte[] { 0, 1 }));

            MOXICFunction.MxCRecoverDevice(ctrl.GetMoxiID(), recover);
            Assert.True(Saw("recover 0 False 8"));
        }
    }
}
