/*
 * Builds the app through Vista.Build for each test, with the firmware and update URLs pointing at
 * a local UpdateServer and the SDK limited to channel 0. TextScreen output is captured in screen,
 * so a failed wait can print the app's log. Tests act through typed commands (click, select,
 * toggle, type, axis, hold, mouse), poll with RunUntil and read widgets by path. Connect and
 * Capture walk the setup wizard in the order the app requires: connection first, then mocap
 * initialisation. Engine.Reset followed by Start acts as a restart, and this is how the settings
 * and version tests see what the app saved or fetched.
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
    /// <summary>The vista scene as the player builds it, driven by typed commands.</summary>
    public abstract class VistaScene : SceneTest
    {

        protected MainController mc;
        /// <summary>
        /// Everything TextScreen writes lands here; the longer waits pass it as their message, so a
        /// timeout shows the app's log.
        /// </summary>
        protected readonly StringWriter screen = new StringWriter();

        protected VistaScene()
        {
            Environment.SetEnvironmentVariable("MOXI_FIRMWARE_URL", UpdateServer.Url + "api");
            Environment.SetEnvironmentVariable("MOXI_UPDATE_URL", UpdateServer.Url + "moxi-vista");
            // These SDK variables go through setenv and are unset in Dispose, so a failure or boot
            // mode set by one test does not carry into the next.
            setenv("MOXISDK_CHANNELS", "0", 1);
            TextScreen.Out = screen;
            Start();
        }

        /// <summary>A start of the app: the strings of the saved language are loaded again.</summary>
        protected void Start()
        {
            // Clears the cached strings by reflection; without this a restart would keep the
            // previous language, and the settings test could not tell whether the saved language
            // was loaded.
            typeof(MoxiLanguageController).GetProperty("Rstring").SetValue(null, null);
            mc = Vista.Build();
            Engine.Frame();
        }

        public override void Dispose()
        {
            foreach (var name in new[] { "MOXISDK_FAIL_SENSOR", "MOXISDK_CONNECT", "MOXISDK_CHANNELS" }) unsetenv(name);
            TextScreen.Out = Console.Out;
            base.Dispose();
        }

        /// <summary>
        /// Labels may be TextMeshPro or legacy UI text, and the TextMeshPro lookup is tried first.
        /// </summary>
        protected static string Text(string path) => Widget<TMP_Text>(path)?.text ?? Widget<Text>(path).text;

        protected Transform Bone(HumanBodyBones b) => mc.currentAvatar.GetComponent<Animator>().GetBoneTransform(b);

        protected void Connect()
        {
            Type("click connectionButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/connectedPanel")), screen.ToString());
            Next();
            Assert.False(Shown("SetupUI(Clone)/deviceConnectionPanel"));
            // The mocap button is enabled only once the link is known, so waiting on it makes the
            // capture steps start from a usable link.
            Assert.True(RunUntil(() => Widget<Button>("mocapButton").interactable));   // the link is known
        }

        protected void Capture()
        {
            Connect();
            Type("click mocapButton");
            Type("click nextButton");
            // Initialisation may take up to 8 seconds, longer than the default wait.
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/mocapInitializationFinishPanel"), 8), screen.ToString());
            // The result icon must be the good one before capture counts as running.
            Assert.Equal("initial_good", Widget<Image>("SetupUI(Clone)/resultIcon").sprite.name);
            Next();
            Assert.True(mc.IsMotionCapture);
        }

    }

    public class VistaTests : VistaScene
    {
        [Fact]
        public void WizardConnectsAndCalibratesWithPerSensorStatus()
        {
            Connect();
            Assert.Equal("Connected", Text("Main/wifiConnectionText"));
            Assert.Equal("Disconnect", Text("connectionButton/label"));
            // Channel 0 is the only channel that MOXISDK_CHANNELS allows in this scene.
            Assert.Equal(0, mc.moxiHelper.GetConntedDevice().GetChannelID());

            Type("click calibrationButton");
            Type("click nextButton");
            // Calibration is flagged as soon as the wizard starts it, before it finishes.
            Assert.True(mc.IsCalibrating);
            Assert.Equal("Stop Calibration", Text("calibrationButton/label"));
            Assert.True(RunUntil(() => Shown("SetupUI(Clone)/calibrationFinishPanel"), 8), screen.ToString());
            // After the finish panel, one sensor, LEFT_ARM, is checked as a sample of the
            // per-sensor status.
            Assert.True(mc.moxiHelper.GetConntedDevice().IsDeviceCalibration((int)eDeviceID.LEFT_ARM));
            Next();
            Assert.False(Shown("SetupUI(Clone)"));
        }

        [Fact]
        public void CalibrationStopsFromTheMainScreen()
        {
            Connect();
            Type("click calibrationButton");
            Type("click nextButton");
            // The second click on the main screen stops the running calibration.
            Type("click calibrationButton");
            // Once calibration is stopped, the finish panel must not appear within 3 seconds.
            Assert.False(RunUntil(() => Shown("SetupUI(Clone)/calibrationFinishPanel"), 3));
            Assert.False(mc.IsCalibrating);
            Assert.True(RunUntil(() => Text("calibrationButton/label") == "Start Calibration"));
        }

        [Fact]
        public void CaptureMovesTheAvatarRefusesCalibrationAndStops()
        {
            Capture();
            var arm = Bone(HumanBodyBones.LeftLowerArm).localRotation;
            // The forearm rotation must change, which proves that captured data reaches the
            // avatar.
            Assert.True(RunUntil(() => Bone(HumanBodyBones.LeftLowerArm).localRotation != arm));

            Assert.False(TextScreen.Execute("click calibrationButton"));   // refused while capturing
            // The reposition click is accepted during capture; the next mocap click stops it.
            Type("click repositionButton");
            Type("click mocapButton");
            Assert.True(RunUntil(() => !mc.IsMotionCapture));
            Assert.Equal("Start Mocap", Text("mocapButton/label"));

            Type("click connectionButton");
            Assert.True(RunUntil(() => !mc.IsConnected));
            Assert.Equal("Disconnected", Text("Main/wifiConnectionText"));
            // With no connection, mocap cannot be started.
            Assert.False(TextScreen.Execute("click mocapButton"));
        }

        [Fact]
        public void FailedSensorShowsTheErrorAndRetryClosesTheWizard()
        {
            // The value set here becomes the number in the error text, which also names the failed
            // sensor.
            setenv("MOXISDK_FAIL_SENSOR", "3", 1);
            Connect();
            Type("click mocapButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => Widget<Text>("SetupUI(Clone)/errorText").text != "", 8), screen.ToString());
            Assert.Equal("Error 3: sensor Right Forearm failed.", Widget<Text>("SetupUI(Clone)/errorText").text);
            // The next button turns into Retry, and clicking it closes the wizard and ends
            // capture.
            Assert.True(RunUntil(() => Widget<Text>("SetupUI(Clone)/nextButton/label").text == "Retry"));
            Type("click nextButton");
            Assert.False(Shown("SetupUI(Clone)"));
            Assert.True(RunUntil(() => !mc.IsMotionCapture));
        }

        [Fact]
        public void BootLoaderModeOffersTheRepairThatUpdatesTheSuit()
        {
            // In this mode the connection attempt raises an alert that offers a repair instead of
            // the connected panel.
            setenv("MOXISDK_CONNECT", "bootloader", 1);
            // The repair needs a firmware file, so the test waits up to 8 seconds for its path to
            // be known before connecting.
            Assert.True(RunUntil(() => MOXIFWUpdateManager.GetDfuFilePath("IR23071") != null, 8));
            Type("click connectionButton");
            Type("click nextButton");
            Assert.True(RunUntil(() => Shown("AlertDialog")), screen.ToString());
            // Accepting the alert opens the device screen in suit update mode.
            Type("click positiveButton");
            Assert.True(Shown("Main/deviceCanvas"));
            Assert.Equal("MOXI Mocap Suit Update", Text("deviceCanvas/title"));
            Type("click updateButton");
            Assert.True(Shown("deviceCanvas/updateSlider"));
            Assert.True(RunUntil(() => Text("updateButton/label") == "Finish", 8), screen.ToString());
        }

        [Fact]
        public void DeviceScreenShowsVersionsAndSwitchesTheTransponderToSettingMode()
        {
            Connect();
            Type("click deviceButton");
            // Versions arrive after the device screen opens, so the first one is awaited and the
            // rest are read directly.
            Assert.True(RunUntil(() => Text("deviceCanvas/tBluetoothVersion") == "B005"));
            Assert.Equal("MOXI S100", Text("deviceCanvas/uBDeviceType"));
            Assert.Equal("B010", Text("deviceCanvas/uBFirmwareVersion"));
            Assert.Equal("B010", Text("deviceCanvas/tVersion"));
            Assert.Equal("Left Wrist", Text("MOTi card 1/nameText"));
            Assert.Equal("B054", Text("MOTi card 2/versionText"));
            // Only two sensor cards are listed, so a third card stays hidden.
            Assert.False(Shown("MOTi card 3"));

            Type("click bUpdateButton");
            Assert.Equal("Transponder Bluetooth Update", Text("deviceCanvas/title"));
            Type("click updateButton");
            // Choosing this update closes the device screen instead of showing progress.
            Assert.False(Shown("Main/deviceCanvas"));
        }

        [Fact]
        public void TheTransponderUpdateUpdatesTheTransponderWhichThenShowsItsNewVersion()
        {
            // The transponder file must be known before its update can run.
            Assert.True(RunUntil(() => MOXIFWUpdateManager.GetDfuFilePath("IR23072") != null, 8));
            Connect();
            Type("click deviceButton");
            Assert.True(RunUntil(() => Text("deviceCanvas/tVersion") == "B010"));
            Type("click tUpdateButton");
            Assert.Equal("Transponder Update", Text("deviceCanvas/title"));
            Type("click updateButton");
            Assert.True(Shown("deviceCanvas/updateSlider"));
            Assert.True(RunUntil(() => Text("updateButton/label") == "Finish", 8), screen.ToString());
            // Finish closes the screen, and a fresh connection is needed to read the new versions.
            Type("click updateButton");
            Connect();
            Type("click deviceButton");
            // The transponder version moves from B010 to B011.
            Assert.True(RunUntil(() => Text("deviceCanvas/tVersion") == "B011"), screen.ToString());
            Assert.Equal("B010", Text("deviceCanvas/uBFirmwareVersion"));   // the suit is left as it was
        }

        [Fact]
        public void SettingsChangeTheLanguageAndAreRestoredAtTheNextStart()
        {
            Type("click settingButton");
            Type("select languageSelector 0");
            // The label changes at once, without a restart.
            Assert.Equal("連線", Text("connectionButton/label"));
            Type("toggle movingModeToggle off");
            Type("toggle vmcToggle on");
            Type("type vmcPortInput 39541");
            Type("type vrcHeightInput 150");
            Type("toggle dynamicTerrainToggle on");

            // Reset and Start rebuild the app, so every value checked below must come from saved
            // settings.
            Engine.Reset();
            Start();
            Assert.Equal("連線", Text("connectionButton/label"));
            Assert.False(Widget<Toggle>("movingModeToggle").isOn);
            Assert.True(Widget<Toggle>("vmcToggle").isOn);
            Assert.Equal("39541", Widget<TMP_InputField>("vmcPortInput").text);
            Assert.Equal("150", Widget<TMP_InputField>("vrcHeightInput").text);
            Assert.True(Widget<Toggle>("dynamicTerrainToggle").isOn);
        }

        [Fact]
        public void AChosenCharacterShowsItsMetaAndBecomesTheCapturedAvatar()
        {
            Type("click charactersButton");
            Assert.Equal("MOXI Placeholder", Text("CharaterCard(Clone)/nameText"));
            Type("click CharaterCard(Clone)");
            Assert.True(RunUntil(() => Text("charatersCanvas/title") == "MOXI Placeholder"));
            Assert.Equal("CC0", Text("charatersCanvas/licenseType"));   // the VRM 0 licence, not its permission URL
            Assert.Equal("Everyone", Text("charatersCanvas/personPerformPermission"));
            Assert.True(Shown("charatersCanvas/vrm0Details"));
            Type("click startButton");
            Assert.False(Shown("Main/charatersCanvas"));
            Assert.Equal("MOXI Placeholder", mc.currentAvatar.name);
            // The chosen avatar is the same object that the first controller targets.
            Assert.Same(mc.currentAvatar, mc.moxiHelper.moxiManager.GetMxControllers()[0].GetTargetAvatar().gameObject);
            // The transform is taken before Capture, so the later check watches this avatar's
            // bone.
            var forearm = mc.currentAvatar.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftLowerArm);
            Capture();
            var rotation = forearm.localRotation;
            Assert.True(RunUntil(() => forearm.localRotation != rotation));
        }

        /// <summary>A VRM 1.0 file: a hips and a head node and its meta.</summary>
        static byte[] Vrm10File()
        {
            // Minimal glTF JSON: a hips node at height 1 with a head child 0.6 above it, plus the
            // VRMC_vrm humanoid and meta extension.
            var json = "{\"asset\":{\"version\":\"2.0\"},\"nodes\":[{\"name\":\"Hips\",\"translation\":[0,1,0],\"children\":[1]},{\"name\":\"Head\",\"translation\":[0,0.6,0]}]," +
                "\"extensions\":{\"VRMC_vrm\":{\"specVersion\":\"1.0\",\"humanoid\":{\"humanBones\":{\"hips\":{\"node\":0},\"head\":{\"node\":1}}}," +
                "\"meta\":{\"name\":\"Ten\",\"version\":\"2\",\"authors\":[\"Someone\"],\"avatarPermission\":\"everyone\",\"commercialUsage\":\"corporation\"," +
                "\"allowExcessivelyViolentUsage\":true,\"creditNotation\":\"unnecessary\",\"modification\":\"allowModification\"}}}}";
            while (json.Length % 4 != 0) json += " ";
            var glb = new System.Collections.Generic.List<byte>();
            glb.AddRange(System.Text.Encoding.ASCII.GetBytes("glTF"));
            glb.AddRange(BitConverter.GetBytes(2));
            // The total length is the 12-byte file header plus the 8-byte chunk header plus the
            // JSON: 20 + json.Length, so 400 bytes of JSON give 420.
            glb.AddRange(BitConverter.GetBytes(20 + json.Length));
            glb.AddRange(BitConverter.GetBytes(json.Length));
            // The chunk type for a JSON chunk as the GLB layout defines it; no binary chunk
            // follows.
            glb.AddRange(BitConverter.GetBytes(0x4E4F534A));
            glb.AddRange(System.Text.Encoding.ASCII.GetBytes(json));
            return glb.ToArray();
        }

        [Fact]
        public void AnAddedVrm10FileIsListedShownAndDeletedAndOneCardIsChosenAtATime()
        {
            // The file exists before the screen opens, but it only gets a card once it is added
            // through addButton.
            var file = Path.Combine(dataRoot, "Ten.vrm");
            Directory.CreateDirectory(dataRoot);
            File.WriteAllBytes(file, Vrm10File());
            var avatar = mc.currentAvatar;
            Type("click charactersButton");
            Type("click CharaterCard(Clone)");   // the placeholder
            Type("click addButton");
            // Cancelling the file choice adds no card.
            Type("click cancel");
            var notVrm = Path.Combine(dataRoot, "Not.vrm");
            File.WriteAllText(notVrm, "not a model");
            Type("click addButton");
            Type($"type filePath {notVrm}");   // no card for a file that is no VRM, and it is not kept
            // Only the placeholder card remains.
            Assert.Equal(1, Engine.AllGameObjects(false).Count(g => g.name == "CharaterCard(Clone)"));
            Assert.DoesNotContain(notVrm, File.ReadAllText(Path.Combine(Application.persistentDataPath, "CharaterList.ini")));
            Assert.True(Shown("AlertDialog"));
            Type("click AlertDialog/positiveButton");
            Type("click addButton");
            Type($"type filePath {file}");
            Assert.Equal(2, Engine.AllGameObjects(false).Count(g => g.name == "CharaterCard(Clone)"));
            Assert.Contains(file, File.ReadAllLines(Path.Combine(Application.persistentDataPath, "CharaterList.ini")));
            // Adding a file leaves the current avatar as it was.
            Assert.True(avatar != null && mc.currentAvatar == avatar);

            File.Move(file, file + ".gone");   // the file no longer loads when its card is chosen
            Type("click CharaterCard(Clone)");   // the newest card comes first
            // A card whose file is gone shows no loading dialog and leaves nothing chosen, so
            // start raises the alert.
            Assert.False(Shown("ProgressDialog"));
            Type("click startButton");
            Assert.Equal("Choose a character first.", Widget<Text>("AlertDialog/message").text);
            Type("click AlertDialog/positiveButton");
            File.Move(file + ".gone", file);
            // Turning the placeholder on first sets up the later check that choosing Ten turns it
            // off.
            Engine.AllGameObjects(false).Last(g => g.name == "CharaterCard(Clone)").GetComponent<Toggle>().isOn = true;   // the placeholder
            Type("click CharaterCard(Clone)");
            Assert.True(RunUntil(() => Text("charatersCanvas/title") == "Ten"));
            Assert.Equal("Someone", Text("charatersCanvas/author"));
            Assert.Equal("Everyone", Text("charatersCanvas/avatarPermission"));
            // allowExcessivelyViolentUsage true shows as Allow, and commercialUsage corporation
            // shows as Everyone.
            Assert.Equal("Allow", Text("charatersCanvas/violentPermission"));
            Assert.Equal("Everyone", Text("charatersCanvas/commercialUsePermission"));
            Assert.True(Shown("charatersCanvas/vrm1Details"));

            Type("click deleteButton");
            // Deleting removes both the card and its line in CharaterList.ini.
            Assert.Equal(1, Engine.AllGameObjects(false).Count(g => g.name == "CharaterCard(Clone)"));
            Assert.DoesNotContain(file, File.ReadAllLines(Path.Combine(Application.persistentDataPath, "CharaterList.ini")));
            Type("click CharaterCard(Clone)");   // the placeholder again: choosing Ten switched it off
            Type("click startButton");
            Assert.False(Shown("AlertDialog"));
            Assert.Equal("MOXI Placeholder", mc.currentAvatar.name);
        }

        [Fact]
        public void TheVroidHubTabListsNothingWithNobodySignedIn()
        {
            Type("click charactersButton");
            Type("click VroidHubButton");
            // The hub tab replaces the local list and hides delete; with nobody signed in, nothing
            // can be chosen.
            Assert.True(Shown("charatersCanvas/vroidHubModels"));
            Assert.False(Shown("charatersCanvas/localModels"));
            Assert.False(Shown("charatersCanvas/deleteButton"));
            Type("click startButton");
            Assert.Equal("Choose a character first.", Widget<Text>("AlertDialog/message").text);
        }

        [Fact]
        public void TheCharacterScreenStaysOpenWithNoAvatarChosen()
        {
            UnityEngine.Object.Destroy(mc.currentAvatar);
            mc.currentAvatar = null;
            Type("click charactersButton");
            Type("click closeCharaters");
            // Closing is refused and the alert explains why.
            Assert.True(Shown("Main/charatersCanvas"));
            Assert.Equal("Choose a character first.", Widget<Text>("AlertDialog/message").text);
        }

        [Fact]
        public void ANewerVersionShowsItsReleaseNoteAndDownloadsTheInstaller()
        {
            // The default server offers a newer version than the app's, with its release note.
            Assert.True(RunUntil(() => Shown("AutoUpdate/autoUpdateCanvas")));
            Assert.StartsWith("MOXI Vista 1.0.1", Text("autoUpdateCanvas/message"));
            Type("click AutoUpdate/updateButton");
            Assert.True(Shown("autoUpdateCanvas/progressPanel"));
            // The installer is downloaded into the temporary cache as exactly one .exe file.
            Assert.True(RunUntil(() => Directory.GetFiles(Application.temporaryCachePath, "*.exe").Length == 1));
            Assert.Contains("installer placeholder", File.ReadAllText(Directory.GetFiles(Application.temporaryCachePath, "*.exe")[0]));
        }

        [Theory]
        [InlineData("1.0.0", "1.0.0\n")]   // the same version, the file ending with a newline
        [InlineData("1.10.0", "1.9.0")]   // an older version with fewer digits
        public void TheSameOrAnOlderVersionShowsNoUpdate(string app, string server)
        {
            // A separate server folder carries the chosen version.txt, and the release notes are
            // copied from the default folder, so only the version differs.
            var folder = Path.Combine(dataRoot, "server");
            Directory.CreateDirectory(Path.Combine(folder, "moxi-vista"));
            File.WriteAllText(Path.Combine(folder, "moxi-vista", "version.txt"), server);
            foreach (var note in Directory.GetFiles(Path.Combine(MoxiStandIn.FirmwareServer.DefaultFolder, "moxi-vista"), "ReleaseNote_*"))
                File.Copy(note, Path.Combine(folder, "moxi-vista", Path.GetFileName(note)));
            using var same = new MoxiStandIn.FirmwareServer(FreePort(), folder);
            Environment.SetEnvironmentVariable("MOXI_UPDATE_URL", same.Url + "moxi-vista");
            var version = Application.version;
            // Application.version is restored in finally, so later tests see the usual version.
            Application.version = app;
            try
            {
                Engine.Reset();
                Start();
                // 1.0.0 against "1.0.0\n" must count as equal once the newline is ignored; 1.10.0
                // against 1.9.0 must compare by number, 10 > 9, although as text "1.10.0" sorts
                // before "1.9.0".
                Assert.False(RunUntil(() => Shown("AutoUpdate/autoUpdateCanvas"), 2));
            }
            finally { Application.version = version; }
        }

        [Fact]
        public void CheckSensorShowsTheSensorMap()
        {
            Connect();
            Type("click Check Sensor");
            Assert.True(RunUntil(() => Shown("AlertDialog")));
            Assert.Contains("00 11 11 10 00 11 11 10", Widget<Text>("AlertDialog/message").text);
        }

        [Fact]
        public void MouseZoomsPansAndOrbitsTheCameraAndTheWelcomeFades()
        {
            // The welcome canvas hides itself after a while.
            Assert.True(RunUntil(() => !Shown("welcomeCanvas")));
            var camera = Camera.main;
            var size = camera.orthographicSize;
            Type("axis Mouse ScrollWheel 1");
            // Scrolling by 1 shrinks the orthographic size, which zooms in.
            Assert.True(camera.orthographicSize < size);
            Type("axis Mouse ScrollWheel 0");

            var position = camera.transform.localPosition;
            // Holding Mouse2, the middle button, while moving pans the camera position.
            Type("hold Mouse2 on");
            Type("mouse 100 0");
            Assert.NotEqual(position, camera.transform.localPosition);
            Type("hold Mouse2 off");

            var rotation = camera.transform.rotation;
            // Holding Mouse1, the right button, while moving orbits the camera, changing its
            // rotation.
            Type("hold Mouse1 on");
            Type("mouse 200 50");
            Assert.NotEqual(rotation, camera.transform.rotation);
        }
    }
}
