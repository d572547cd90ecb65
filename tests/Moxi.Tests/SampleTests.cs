/*
 * Builds the sample scene against a MoxiSuit whose serial ports and Wi-Fi endpoints are passed on
 * through environment variables, then drives it the way a user would: typed commands click
 * widgets, and Engine frames run until a condition holds or a real-time limit passes. Everything
 * TextScreen prints is kept in a StringWriter and used as the failure message. Disposal
 * disconnects the MoxiManager singleton and clears the variables, so no connection or setting
 * carries over into the next test.
 */
using System;
using System.IO;
using System.Linq;
using MoxiEnum;
using MoxiPlayer;
using MoxiSdk.Avatar;
using MoxiStandIn;
using SYVEVO;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace Moxi.Tests
{
    /// <summary>The sample scene (004) as the player builds it, over the managed SDK and the suit stand-in.</summary>
    public class SampleTests : SceneTest
    {
        readonly MoxiSuit suit = new MoxiSuit();
        /// <summary>
        /// Collects each line TextScreen prints during the whole test, so a failed wait shows the
        /// screen history.
        /// </summary>
        readonly StringWriter screen = new StringWriter();
        readonly MoxiControlCenter mcc;

        public SampleTests()
        {
            // Set before Sample.Build so that the scene's SDK can find this suit when it connects.
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", suit.SerialPorts);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", suit.WifiEndpoints);
            TextScreen.Out = screen;
            mcc = Sample.Build();
            // One frame so the built scene has run once, opening its wizard, before any command is
            // typed.
            Engine.Frame();
        }

        public override void Dispose()
        {
            base.Dispose();
            // MoxiManager.Instance outlives the test, so it is disconnected before the suit it
            // talks to is disposed.
            MoxiManager.Instance.Disconnect();
            suit.Dispose();
            Environment.SetEnvironmentVariable("MOXI_SERIAL_PORTS", null);
            Environment.SetEnvironmentVariable("MOXI_WIFI_SUIT", null);
            TextScreen.Out = Console.Out;
        }

        /// <summary>
        /// These index into the live list, so inserting into moxiAvatars shifts which controller
        /// they return.
        /// </summary>
        MoxiAvatarController Driver => mcc.moxiAvatars[0];
        MoxiVRAvatarController VR => (MoxiVRAvatarController)mcc.moxiAvatars[1];

        /// <summary>The wizard that opens on start, through connection, calibration and capture.</summary>
        void Setup()
        {
            // The first Next starts connecting to the suit.
            Type("click nextButton");
            Assert.False(TextScreen.Execute("click nextButton"));   // Next before the suit is connected
            // Waits up to 8 seconds of real time; on a timeout the screen history becomes the
            // message.
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/connectedPanel"), 8), screen.ToString());
            Next();
            Type("click nextButton");
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/calibrationFinishPanel"), 8), screen.ToString());
            Next();
            Type("click nextButton");
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/mocapInitializationFinishPanel"), 8), screen.ToString());
            // The sprite's name records the capture initialisation result shown on the last panel.
            Assert.Equal("initial_good", Widget<Image>("SetupUI(Clone)/resultIcon").sprite.name);
            Next();
            Assert.True(mcc.GetMoxiSetupController().IsFinishSetup());
        }

        [Fact]
        public void TheWizardOnStartLeadsToAnAvatarDrivenByTheSuit()
        {
            var driver = Driver;
            // Driver was read before this insert, so it still holds the first controller while the
            // scene meets a null entry at index 0.
            mcc.moxiAvatars.Insert(0, null);   // an empty slot in the inspector's list
            Setup();
            Assert.True(mcc.IsMotionCapturing);
            var forearm = driver.leftForearm.localRotation;
            // A forearm turn of more than 1 degree shows that suit data now reaches the bones.
            Assert.True(RunUntil(() => Quaternion.Angle(driver.leftForearm.localRotation, forearm) > 1f));
            var avatar = Inspector.Get<MoxiAvatar>(driver, "moxiAvatar");
            Assert.Equal(2, avatar.inActivePivotFoot);   // standing on both feet
            // Sorted, so the two leading pivots may come in either order.
            Assert.Equal(new[] { MoxiPosition.LeftFoot, MoxiPosition.RightFoot }, avatar.pivotFoot.Take(2).Select(p => p.posId).OrderBy(p => p));
        }

        [Fact]
        public void TheControlCenterConnectsCalibratesCapturesRawMotionAndDisconnects()
        {
            // Closes the wizard, so the control center's own buttons take over.
            Type("click closeButton");
            Type("click usbButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => MoxiManager.Instance.IsDeviceConnected, 8));
            Next();
            Type("click calibrationButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => mcc.IsCalibrating));
            Type("click stopCalibrationButton");
            Assert.True(RunUntil(() => !mcc.IsCalibrating));
            Type("click closeButton");
            Type("click rawMotionButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => mcc.IsRawMotionCapturing, 8));
            Type("click stopRawMotionButton");
            Assert.True(RunUntil(() => !mcc.IsRawMotionCapturing));
            Type("click disconnectButton");
            Assert.True(RunUntil(() => !MoxiManager.Instance.IsDeviceConnected));
        }

        [Fact]
        public void TheLanguageButtonsSwitchTheStrings()
        {
            Type("click chineseButton");
            Assert.Equal("下一步", MoxiLanguageController.Rstring.button_next);
            Assert.Equal("胸部", MoxiLanguageController.Rstring.position[(int)MoxiPosition.Chest]);
            Type("click englishButton");
            // Switching back replaces the Chinese strings again, checked here on a position name.
            Assert.Equal("Right Thigh", MoxiLanguageController.Rstring.position[(int)MoxiPosition.RightThigh]);
        }

        [Fact]
        public void ABoneTurnedOffInTheControlMapIsLeftAloneAndTheOtherFootCarriesTheBody()
        {
            var map = Driver.BoneControlMap;
            var thigh = map.FindIndex(b => b.controllerPosition == MoxiPosition.RightThigh);
            // Turning off both the right thigh and the right calf leaves the right leg to the
            // application.
            Driver.UpdateBoneControlMap(thigh, eBoneControlStatus.DISABLE);
            Driver.UpdateBoneControlMap(map.FindIndex(b => b.controllerPosition == MoxiPosition.RightCalf), eBoneControlStatus.DISABLE);
            Setup();
            var lifted = Quaternion.Euler(-80, 0, 0);
            Driver.rightThigh.localRotation = lifted;   // the right leg held up by the application
            // The condition never holds, so a full second of frames runs.
            Engine.RunFor(1f, () => false);
            Assert.Equal(lifted, Driver.rightThigh.localRotation);
            // With the right leg not driven, the left foot becomes the first pivot.
            Assert.Equal(MoxiPosition.LeftFoot, Inspector.Get<MoxiAvatar>(Driver, "moxiAvatar").pivotFoot[0].posId);
        }

        [Fact]
        public void TheLandingFootIkHoldsAStandingFootWhereItLanded()
        {
            Setup();
            // Private fields are read through Inspector; any engine exceptions become the message.
            Assert.True(RunUntil(() => Inspector.Get<bool>(Driver, "bFootIK")), string.Join("\n", Engine.Exceptions));   // a foot stood still long enough
            var pivot = Inspector.Get<CPivotFoot>(Driver, "curIKPivot").posId;
            var foot = pivot == MoxiPosition.LeftFoot ? Driver.leftFoot : Driver.rightFoot;
            // The point where the pivot foot stood when foot IK took over, read from the
            // controller's private pivot map.
            var landed = Inspector.Get<System.Collections.Generic.Dictionary<MoxiPosition, MoxiAvatarController.MoxiPivotTransform>>(Driver, "pivotsTransform")[pivot].position;
            for (var i = 0; i < 30; i++)
            {
                Engine.Frame();
                // Each of the 30 frames must keep the foot within 1 mm of that point.
                Assert.True(Vector3.Distance(foot.position, landed) < 0.001f, $"frame {i}: {foot.position}, landed at {landed}");
            }
            Assert.Empty(Engine.Exceptions);   // the foot IKs were initialised
        }

        [Fact]
        public void TheVrAvatarFollowsTheHeadsetAndControllersAndItsPoseReplicates()
        {
            Setup();
            var headset = GameObject.Find("XR Rig/Headset").transform;
            headset.rotation = Quaternion.Euler(0, 40, 0);
            // With the right controller off, the right grab weight and animator layer 2 drop to 0,
            // while the left hand and layer 1 stay at 0.8.
            GameObject.Find("XR Rig/RightController").SetActive(false);
            Engine.Frame();
            Assert.Equal(0.8f, VR.GetLeftHandGrabWeight());
            Assert.Equal(0f, VR.GetRightHandGrabWeight());
            var animator = VR.targetAvatar.GetComponent<Animator>();
            Assert.Equal(0.8f, animator.GetLayerWeight(1));
            Assert.Equal(0f, animator.GetLayerWeight(2));
            Assert.True(Quaternion.Angle(VR.head.rotation, headset.rotation) < 45f);
            // Compared exactly, so the headset must sit on the avatar's camera dummy.
            Assert.Equal(VR.cameraDummy.position, headset.position);   // the headset at the avatar's eyes
            Assert.InRange(VR.GetEyeHeight(), 1.5f, 1.8f);

            var rotations = VR.QueryCacheRotations().ToArray();
            var positions = VR.QueryCachePositions().ToArray();
            mcc.enabled = false;   // the pose now comes from the network
            // Turned away first, so the next check proves that the network update wrote
            // rotations[0].
            VR.hip.localRotation = Quaternion.Euler(0, 0, 90);
            VR.UpdateAvatarByNetwork(rotations, positions, 0.8f, 0.7f);
            Assert.Equal(rotations[0], VR.hip.localRotation);
            // The fourth argument, 0.7, lands on layer 2, the layer that read 0 earlier when the
            // right controller was switched off.
            Assert.Equal(0.7f, animator.GetLayerWeight(2));
        }

        [Fact]
        public void BonesAreMappedFromAHumanoidOrByNameAndThePresetRestoresThem()
        {
            var named = new GameObject("Named");
            var hips = new GameObject("Hips").transform;
            hips.SetParent(named.transform, false);
            new GameObject("Head").transform.SetParent(hips, false);
            var byName = named.AddComponent<MoxiAvatarController>();
            byName.targetAvatar = named;
            // This object has only children named Hips and Head, so those two are mapped and chest
            // stays null.
            byName.AutoMappingAvatar();
            Assert.Same(hips, byName.hip);
            Assert.Equal("Head", byName.head.name);
            Assert.Null(byName.chest);

            var feetless = new GameObject("Feetless").AddComponent<MoxiAvatarController>();   // a humanoid whose feet are not mapped
            feetless.targetAvatar = Avatars.Humanoid("No Feet").gameObject;
            feetless.AutoMappingAvatar();
            // Feet and toes are cleared after mapping, so Init must build the avatar without them.
            feetless.leftFoot = feetless.rightFoot = feetless.leftToe = feetless.rightToe = null;
            feetless.Init();
            Assert.NotNull(Inspector.Get<MoxiAvatar>(feetless, "moxiAvatar"));

            var preset = Driver.preset;
            Assert.Equal("MOXI Avatar_LeftLowerArm", preset.GetSkeleton()[MoxiPosition.LeftForearm]);
            var forearm = Driver.leftForearm;
            Driver.ClearSkeleton();
            Assert.Null(Driver.leftForearm);
            // LoadPreset maps the bones again by the preset's names and returns the very same
            // Transform.
            Driver.LoadPreset();
            Assert.Same(forearm, Driver.leftForearm);
        }

        [Theory]
        [InlineData(false, "Connection failed (code 2): check the sensors Left Arm ")]   // the sensor check fails
        [InlineData(true, "Error 3: sensor Left Arm failed.")]   // the sensor fails at calibration
        public void AnErrorInTheWizardOffersRetryWhichStartsAgainAtConnection(bool afterConnecting, string message)
        {
            // A sensor failing before the first Next makes the sensor check during connection
            // fail.
            if (!afterConnecting) suit.Upper.FailSensors = 0x01;
            Type("click nextButton");
            if (afterConnecting)
            {
                Assert.True(RunUntil(() => Shown("SetupUI(Clone)/connectedPanel"), 8), screen.ToString());
                // A sensor failing only after the connection makes calibration the step that
                // fails.
                suit.Upper.FailSensors = 0x01;
                Next();
                Type("click nextButton");
            }
            Assert.True(RunUntil(() => Widget<Text>("SetupUI(Clone)/errorText").text == message, 8), screen.ToString());
            Assert.False(Shown("ErrorUI(Clone)"));   // the wizard shows it, not the popup
            // Next now acts as Retry.
            Type("click nextButton");
            Assert.True(Shown("SetupUI(Clone)/connectionSelectorPanel"));
            Assert.True(RunUntil(() => !MoxiManager.Instance.IsDeviceConnected));
        }

        [Theory]
        [InlineData(0x01, "Error 3: sensor Left Arm failed.")]
        [InlineData(0x10, "Error 3: please check the device.")]   // a bit that names no sensor
        public void AnSdkErrorDuringCaptureShowsThePopupThatStopsCapture(byte failed, string message)
        {
            Setup();
            // A failure after capture has started raises an SDK error instead of a wizard error.
            suit.Upper.FailSensors = failed;
            Assert.True(RunUntil(() => Shown("ErrorUI(Clone)"), 5), screen.ToString());
            Assert.Equal(message, Widget<Text>("ErrorUI(Clone)/errorText").text);
            Type("click errorButton");
            Assert.False(Shown("ErrorUI(Clone)"));
            // Closing the popup stops capture within the default 5 seconds.
            Assert.True(RunUntil(() => !mcc.IsMotionCapturing));
        }
    }
}
