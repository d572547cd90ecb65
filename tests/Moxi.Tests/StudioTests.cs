/*
 * Drives the studio scene through typed UI commands, from choosing the player count through
 * connecting, calibrating, capturing, recording, playback, device information, firmware updates
 * and error boxes. The constructor points firmware lookups at the test update server and redirects
 * TextScreen into a StringWriter before building the studio. The text log that results is searched
 * by assertions and shown as their failure message. The helpers build on each other: Players opens
 * the panels, Connect binds an avatar and connects each one, Ready waits for status 4, and Capture
 * sets the pose until all controllers capture. Environment variables that steer the SDK's failures
 * are set by single tests and cleared in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using MoxiPlayer;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The studio scene as the player builds it, driven by typed commands.</summary>
    public class StudioTests : SceneTest
    {
        /// <summary>
        /// Held in a static field so that one delegate instance exists for the whole run; it is
        /// handed to MxCRecoverDevice in the sensor-error test.
        /// </summary>
        static readonly MOXIRecoverDeviceCallback recover = MOXIManager.MOXIRecoverDeviceResponse;

        readonly MOXIUIManager ui;
        /// <summary>
        /// Collects everything TextScreen writes, including the "[text]" and "[image]" lines some
        /// tests look for.
        /// </summary>
        readonly StringWriter screen = new StringWriter();

        public StudioTests()
        {
            // Set before Studio.Build, so the firmware lookup started by the studio sees the test
            // server.
            Environment.SetEnvironmentVariable("MOXI_FIRMWARE_URL", UpdateServer.Url + "api");
            TextScreen.Out = screen;
            ui = Studio.Build();
            // One frame lets the freshly built widgets start before the first command is typed.
            Engine.Frame();
        }

        public override void Dispose()
        {
            // Clears the variables that single tests set, so a failure mode does not carry over
            // into the next test in the process.
            unsetenv("MOXISDK_FAIL_SENSOR");
            unsetenv("MOXISDK_CONNECT");
            TextScreen.Out = Console.Out;
            base.Dispose();
        }

        /// <summary>
        /// Controllers are indexed from 0, while State and the P{n} widget paths count players from
        /// 1.
        /// </summary>
        MOXIController Ctrl(int i) => ui.mxManager.GetMxControllers()[i];
        SYVEVOControllerMenuBehaviour Panel(int i) => ui.playerMenuCtrl.GetPlayerUI(i);
        string State(int player) => Widget<TMP_Text>($"P{player}/playerStateText").text;

        void Players(int n)
        {
            // The selector is zero-based: three players select index 2.
            Type($"select mxPlayerNumberSelector {n - 1}");
            Type("click mxStartPlayerNumberBtn");
            Assert.Equal(n, ui.playerMenuCtrl.GetPlayersUINumber());
        }

        /// <summary>Binds an avatar, starts and connects each player.</summary>
        void Connect(int n, bool usb = false)
        {
            Players(n);
            for (var p = 1; p <= n; p++)
            {
                if (usb) Type($"select P{p}/connectTypeDropDown 0");
                Type($"click P{p}/editAvararBtn");
                Type($"click P{p}/startNextBtn");
                Type("click startButton");
                Type($"click P{p}/connectBtn");
            }
        }

        /// <summary>Connects each player; returns when all are ready.</summary>
        void Ready(int n, bool usb = false)
        {
            Connect(n, usb);
            // Status 4 on every controller is the state these tests treat as connected and ready;
            // the text log is the failure message.
            Assert.True(RunUntil(() => Enumerable.Range(0, n).All(i => Ctrl(i).GetCurrentDeviceStatus() == 4) && Shown("players/nextBtn")), screen.ToString());
        }

        void Capture(int n)
        {
            Ready(n);
            Type("click nextBtn");
            Type("click mxSetupPoseBtn");
            // Only the last player's panel state is read; IsAllControllerCapturing covers the
            // others.
            Assert.True(RunUntil(() => ui.mxManager.IsAllControllerCapturing() && State(n) == "Capturing"));
        }

        [Fact]
        public void PlayerCountCreatesOnePanelAndControllerEach()
        {
            Players(3);
            // Channels are numbered from 1 in player order, and the player-count chooser is hidden
            // once the panels exist.
            Assert.Equal(new[] { 1, 2, 3 }, ui.mxManager.GetMxControllers().Select(c => c.GetChannelID()));
            Assert.Equal(new[] { "USB", "WIFI" }, Widget<TMP_Dropdown>("P2/connectTypeDropDown").options.Select(o => o.text));
            Assert.False(Shown("mxPlayerNumberUIRoot"));
        }

        [Fact]
        public void ConnectionModeSetsTheChannelAndAWifiChannelIsKeptIn1To255()
        {
            Players(1);
            Type("type P1/channelInputField 300");
            // A Wi-Fi channel of 300 is clamped down to 255.
            Assert.Equal(255, Ctrl(0).GetChannelID());
            Type("select P1/connectTypeDropDown 0");
            // USB forces channel 0 and makes the field read-only; index 2 gives channel -1 and
            // hides the gloves toggle.
            Assert.Equal(0, Ctrl(0).GetChannelID());
            Assert.True(Widget<TMP_InputField>("P1/channelInputField").readOnly);
            Type("select P1/connectTypeDropDown 2");
            Assert.Equal(-1, Ctrl(0).GetChannelID());
            Assert.False(Shown("P1/glovesToggle"));
        }

        [Fact]
        public void PlayerOptionsReachTheController()
        {
            Players(2);
            Type("toggle P1/glovesToggle on");
            Assert.True(Ctrl(0).mxBeUseGloves);
            Type("toggle P2/glovesToggle on");   // only one player may use gloves
            Assert.False(Ctrl(1).mxBeUseGloves);
            Assert.Contains("only support one player", screen.ToString());
            Type("toggle P1/isMoveToggle off");
            Assert.False(Ctrl(0).mxBeMove);
            // 70000 is above 65535 and is rejected only when start is pressed; after 5005 is typed
            // the same button accepts it and passes it to the controller.
            Type("type P1/glovesInputPort 70000");
            Type("click P1/editAvararBtn");
            Type("click P1/startNextBtn");
            Assert.Contains("Port number out of the range.", screen.ToString());
            Type("type P1/glovesInputPort 5005");
            Type("click P1/startNextBtn");
            Assert.Equal(5005, Ctrl(0).mxGlovesPort);
        }

        [Fact]
        public void StartNeedsAnAvatarAndAsksOnceWithDontAskAgain()
        {
            Players(2);
            // The start button stays hidden until an avatar is bound.
            Assert.False(Shown("P1/startNextBtn"));
            Type("click P1/editAvararBtn");
            Assert.Equal("Avatar1", Widget<TMP_Text>("P1/bindAvatarNameText").text);
            Type("click P1/startNextBtn");
            Assert.True(Shown("startWarningPanel"));
            Type("toggle dontAskAgainToggle on");
            Type("click startButton");
            // A nonzero MOXI id shows the controller was started.
            Assert.NotEqual(0u, Ctrl(0).GetMoxiID());
            Type("click P2/editAvararBtn");
            Type("click P2/startNextBtn");
            // With "don't ask again" ticked, the second player starts without the warning panel.
            Assert.False(Shown("startWarningPanel"));
            Assert.NotEqual(0u, Ctrl(1).GetMoxiID());
            Assert.Equal("Avatar2\nChannel : 2", Ctrl(1).GetComponent<MOXIUIPlayerTitle>().playerInfoText.text);
        }

        [Fact]
        public void ConnectAndDisconnectButDisconnectIsRefusedWhileRecording()
        {
            Capture(1);
            Type("click settingBtn");
            Type("click recordBtn");
            Assert.True(ui.mxRecordComponent.IsRecording());
            Type("click mxEditBtn");
            Type("click P1/disconnectBtn");
            Assert.Contains("Manual device disconnection is not allowed during recording.", screen.ToString());
            Assert.True(Ctrl(0).IsConnected());

            // Stops recording directly, since the record panel was left for the edit view.
            ui.DoStopRecord();
            Assert.True(RunUntil(() => !ui.mxRecordComponent.IsRecording()));
            Type("click P1/disconnectBtn");
            Assert.True(RunUntil(() => State(1) == "Waiting" && Shown("P1/connectBtn")));
            Assert.False(Ctrl(0).IsConnected());
        }

        [Theory]
        [InlineData("notfound", "The MOXI Mocap Suit cannot be found.")]
        [InlineData("bootloader", "The MOXI Device is on Boot-Load mode, please refresh the firmware at first.")]
        public void AFailedConnectionSaysWhy(string failure, string message)
        {
            setenv("MOXISDK_CONNECT", failure, 1);
            Connect(1);
            Assert.True(RunUntil(() => Shown("MessageBox(Clone)")), screen.ToString());
            Assert.StartsWith(message, Widget<TMP_Text>("MessageBox(Clone)/messageText").text);
            Assert.False(Ctrl(0).IsConnected());
        }

        [Fact]
        public void CalibrationShowsEachSensorOnTheBodyImage()
        {
            Ready(1);
            Type("click P1/StartCalibrationBtn");
            Assert.Equal("Calibrating", State(1));
            Assert.True(Shown("P1/calibrationBody"));
            // A calibration stopped after 0.3 s leaves status 101; a second, uninterrupted one
            // must reach status 11 within 6 seconds.
            Engine.RunFor(0.3f);
            Type("click P1/StopCalibrationBtn");
            Assert.True(RunUntil(() => Ctrl(0).GetCurrentDeviceStatus() == 101 && Shown("players/nextBtn")), screen.ToString());

            Type("click P1/StartCalibrationBtn");
            Assert.True(RunUntil(() => Ctrl(0).GetCurrentDeviceStatus() == 11 && State(1) == "Finish Calibration", 6), Ctrl(0).GetCurrentDeviceStatus() + screen.ToString());
            Assert.True(Shown("players/nextBtn"));
            var images = Panel(0).GetComponentsInChildren<MOXIUICalBody>(true)[0].sensorImages;
            Assert.All(images.Take(10), i => Assert.Equal("calibrated", i.sprite.name));
            // Of the eleven sensor images, the first ten turn "calibrated", while index 10, the
            // head slot, stays "not calibrated".
            Assert.Equal("not calibrated", images[10].sprite.name);   // no MOTi on the head
            Assert.Contains("[image] calibrationBody/sensor 5: calibrated", screen.ToString());
        }

        [Fact]
        public void SetPoseCapturesForAllPlayersAndTheAvatarsMove()
        {
            Capture(2);
            Assert.Equal("Capturing", State(1));
            Assert.False(Shown("mxBottomUIRoot"));
            Assert.True(Shown("mxRecenterBtn") && Shown("record/recordBtn"));
            var arm = Ctrl(1).mxTargetAvatar.GetBoneTransform(HumanBodyBones.RightLowerArm);
            var before = arm.localRotation;
            // The second player's avatar must move: its right lower arm turns more than 1°.
            Assert.True(RunUntil(() => Quaternion.Angle(before, arm.localRotation) > 1f));

            Type("click mxEditBtn");
            Type("click P1/stopCaptureBtn");
            Assert.True(RunUntil(() => Ctrl(0).GetCurrentDeviceStatus() == 4 && !Ctrl(0).IsWaitingStopCommand()));
            // Stopping one player returns it to status 4 while the other controller keeps status
            // 21.
            Assert.Equal(21, Ctrl(1).GetCurrentDeviceStatus());
        }

        [Fact]
        public void RecenterBringsTheAvatarsBack()
        {
            Capture(1);
            var hips = Ctrl(0).mxTargetAvatar.GetBoneTransform(HumanBodyBones.Hips);
            // Waits for the hips to drift more than 3 cm from their rest position (0, 0.95, 0),
            // then expects recenter to bring them back within 3 cm in 0.1 s.
            Assert.True(RunUntil(() => Vector3.Distance(hips.localPosition, new Vector3(0, 0.95f, 0)) > 0.03f));
            Type("click mxRecenterBtn");
            Engine.RunFor(0.1f);
            Assert.True(Vector3.Distance(hips.localPosition, new Vector3(0, 0.95f, 0)) < 0.03f);
        }

        [Fact]
        public void EditAndCloseThePanels()
        {
            Capture(1);
            Type("click mxEditBtn");
            Assert.True(Shown("mxPlayersUIRoot") && !Shown("record"));
            Type("click mxCloseBtn");
            Assert.False(Shown("mxPlayersUIRoot"));
            Assert.True(Shown("record/recordBtn"));
        }

        [Theory]
        [InlineData(0, "fbx")]
        [InlineData(1, "bvh")]
        [InlineData(2, "mxs")]
        public void RecordAndStop(int fileType, string ext)
        {
            Capture(1);
            Type("click settingBtn");
            Type($"select exportFileTypeDropdown {fileType}");
            Type("type exportNameInput take");
            Type("click recordBtn");
            // The timer must count 30 seconds of engine time before the stop.
            Assert.True(RunUntil(() => Widget<TMP_Text>("mxRecordingTimeText").text == "00:00:30"));
            Type("click stopRecordBtn");
            Assert.True(RunUntil(() => !ui.mxRecordComponent.IsRecording() && Shown("record/recordBtn")));
            var file = Path.Combine(Application.persistentDataPath, "MOXI", "take." + ext);
            Assert.True(File.Exists(file));
            Assert.Contains("Avatar1_Hips", File.ReadAllText(file));
        }

        [Fact]
        public void RecordingStopsItselfAtTheFrameLimit()
        {
            Capture(1);
            Type("click settingBtn");
            Type("click recordBtn");
            // Sets the private frame counter one past the 36,000 limit so the manager stops the
            // recording by itself.
            Inspector.Set(ui.mxManager, "currentRecordedFrame", 36001u);
            Assert.True(RunUntil(() => !ui.mxRecordComponent.IsRecording()));
            Assert.Contains("The maximum limit of 36,000 frames has been reached.", screen.ToString());
        }

        [Fact]
        public void MxsPlaybackBarPlaysARecordedFile()
        {
            Capture(1);
            Type("click settingBtn");
            Type("select exportFileTypeDropdown 2");
            Type("click recordBtn");
            Engine.RunFor(0.5f);
            Type("click stopRecordBtn");
            Assert.True(RunUntil(() => !ui.mxRecordComponent.IsRecording()));

            // A fresh studio is built in a reset engine; connection type 2 with one player opens
            // the MXS playback bar for the recording just written.
            Engine.Reset();
            var viewer = Studio.Build();
            Engine.Frame();
            Type("click mxStartPlayerNumberBtn");
            Type("select P1/connectTypeDropDown 2");
            Type("click P1/editAvararBtn");
            Type("click P1/startNextBtn");
            Type("click startButton");
            Type("click P1/connectBtn");
            var ctrl = viewer.mxManager.GetMxControllers()[0];
            Assert.True(RunUntil(() => ctrl.IsConnected() && Shown("players/nextBtn")));
            Type("click nextBtn");
            Assert.True(Shown("mxsPlayback"));
            Assert.True(ctrl.MFC_GetTotalFrame() > 10);
            Type("click playBtn");
            Assert.True(RunUntil(() => ctrl.MFC_GetCurrentFrame() > 5));
            Type("click pauseBtn");
            Assert.False(ctrl.MFC_IsPlaying());
            var frame = ctrl.MFC_GetCurrentFrame();
            Type("click nextStepBtn");
            Assert.Equal(frame + 1, ctrl.MFC_GetCurrentFrame());
            Type("click prevStepBtn");
            Type("click prevStepBtn");
            // One step forward and two back leaves the frame one before where pause stopped.
            Assert.Equal(frame - 1, ctrl.MFC_GetCurrentFrame());
        }

        [Fact]
        public void DeviceInformationShowsVersionsBatteriesLinkAndLatestFirmware()
        {
            Ready(1);
            // Waits until the firmware server has answered with the latest version before the
            // information panel is opened.
            Assert.True(RunUntil(() => MOXIFWUpdateManager.GetLatestVersion("IR23071") == "B011"));
            Type("click P1/deviceInfoBtn");
            Assert.True(Shown("deviceInfo/rootGO"));
            Assert.Equal("1", Widget<TMP_Text>("currentChannelText").text);
            Assert.Equal("87%", Widget<TMP_Text>("moxiTransponderBatteryText").text);
            Assert.Equal("B010", Widget<TMP_Text>("moxiUpperSuitFWVersion").text);
            Assert.Equal("B011", Widget<TMP_Text>("downloadedUpperSuitVersion").text);
            Assert.Equal("B005", Widget<TMP_Text>("moxiTransponderBTVersion").text);
            Assert.Equal("B006", Widget<TMP_Text>("downloadedTransponderBTVersion").text);
            Assert.Equal("B054", Widget<TMP_Text>("MOTi LEFT_WRIST/version").text);
            Assert.Equal("76%", Widget<TMP_Text>("MOTi LEFT_WRIST/batteryText").text);
            // No MOTi is shown for the head.
            Assert.False(Shown("MOTi HEAD"));
            Assert.Equal(eBodyLinkedType.MOXI_LINKED_ALL, Ctrl(0).GetCurrentLinkedBody());
            Type("click closeDeviceInfo");
            Assert.False(Shown("deviceInfo/rootGO"));
        }

        [Fact]
        public void FirmwareUpdateFromDeviceInformationRunsToTheEnd()
        {
            Ready(1, usb: true);
            // Waits until the latest version is known and its DFU file is downloaded; the update
            // is then run over USB.
            Assert.True(RunUntil(() => MOXIFWUpdateManager.GetLatestVersion("IR23071") != "" && MOXIFWUpdateManager.GetDfuFilePath("IR23071") != null));
            Type("click P1/deviceInfoBtn");
            Type("click moxiUpperSuitUpdateBtn");
            Assert.True(Shown("firmware/root"));
            Type("click updateBtn");
            Assert.True(RunUntil(() => Widget<TMP_Text>("updateProgressText").text == "Update finished", 8), screen.ToString());
            // The log must also show the intermediate "Updating" text, not just the final one.
            Assert.True(screen.ToString().Contains("[text] root/updateProgressText: Updating"), screen.ToString());
            Type("click okBtn");
            Assert.False(Shown("firmware/root"));
        }

        [Fact]
        public void FirmwareUpdateFromTheGlobalButtonUpdatesThePartOfTheChosenTypeAndProduct()
        {
            Ready(1);
            Assert.True(RunUntil(() => MOXIFWUpdateManager.GetLatestVersion("IR23071") != "" && MOXIFWUpdateManager.GetDfuFilePath("IR23071") != null));
            Type("click P1/deviceInfoBtn");   // the Bluetooth update, which needs the player's device, opened and closed first
            Type("click moxiTransponderBTUpdateBtn");
            Type("click firmware/closeBtn");
            Type("click mxFWUpdateButton");
            Assert.True(Shown("firmware/root"));
            var type = Widget<TMP_Dropdown>("updateDropdownType");
            var product = Widget<TMP_Dropdown>("updateDropdownProduct");
            Assert.Equal("MOCAP_SUIT_UPPER_LOWER", type.options[type.value].text);
            // Index 0 of the type dropdown is the upper part, which selects the PN_S100 product.
            // After the update only the upper suit reads B011, while the lower part keeps B010.
            Type("select updateDropdownType 0");   // the upper part
            Assert.Equal(SYVEVOUtil.PN_S100, product.options[product.value].text);
            Type("click updateBtn");
            Assert.True(RunUntil(() => Widget<TMP_Text>("updateProgressText").text == "Update finished", 8), screen.ToString());
            Type("click okBtn");
            Type("click P1/deviceInfoBtn");
            Assert.Equal("B011", Widget<TMP_Text>("moxiUpperSuitFWVersion").text);
            Assert.Equal("B010", Widget<TMP_Text>("moxiLowerSuitFWVersion").text);
        }

        [Fact]
        public void SensorErrorShowsAMessageBoxAndDisconnects()
        {
            setenv("MOXISDK_FAIL_SENSOR", "5", 1);
            Ready(1);
            Type("click nextBtn");
            Type("click mxSetupPoseBtn");
            Assert.True(RunUntil(() => screen.ToString().Contains("[Right Arm]")));
            Assert.Contains("Motion capture failed : sensors disconnect", Widget<TMP_Text>("MessageBox(Clone)/messageText").text);
            Type("click MessageBox(Clone)/btn1");
            // The first button of the error box disconnects the device, leaving status 0.
            Assert.True(RunUntil(() => !Ctrl(0).IsConnected() && Ctrl(0).GetCurrentDeviceStatus() == 0));

            // the recover answer of the SDK shows its own box, whose Recover asks again
            MOXICFunction.MxCRecoverDevice(Ctrl(0).GetMoxiID(), recover);
            Assert.True(RunUntil(() => screen.ToString().Contains("Try to recover the device or disconnect it?")));
            Type("click MessageBox(Clone)/btn1");
            // Recover asks again, so the question appears twice in the log and splitting on it
            // yields three pieces.
            Assert.True(RunUntil(() => screen.ToString().Split("Try to recover the device").Length == 3), screen.ToString());
        }

        [Fact]
        public void TheSpectatorCameraTiltedUpTurnsFromWhereItIs()
        {
            var camera = new GameObject("spectator").transform;
            // A pitch of -10° tilts the camera up; eulerAngles reports it as 350°, so DeltaAngle
            // maps it back to about -10.
            camera.rotation = Quaternion.Euler(-10, 0, 0);
            camera.gameObject.AddComponent<MOXISpectatorCameraController>();
            // While the right mouse button (Mouse1) is held, a purely horizontal move must leave
            // the pitch within a degree of where it was.
            Type("hold Mouse1 on");
            Type("mouse 10 0");
            Engine.RunFor(0.1f);
            Assert.InRange(Mathf.DeltaAngle(0, camera.eulerAngles.x), -11f, -9f);
        }

        [Fact]
        public void HomeDisconnectsAndRemovesAllPlayers()
        {
            Ready(2);
            Type("click mxHomeBtn");
            // The box's first button confirms going home; the controllers are then removed and the
            // panel count drops to 0 within 8 seconds.
            Type("click MessageBox(Clone)/btn1");
            Assert.True(RunUntil(() => Shown("mxPlayerNumberUIRoot"), 8));
            Assert.Empty(ui.mxManager.GetMxControllers());
            Assert.Equal(0, ui.playerMenuCtrl.GetPlayersUINumber());
        }
    }
}
