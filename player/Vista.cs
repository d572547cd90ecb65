/*
 * Assembles the vista scene in code, as its inspector would: MOXIManager with one controller per
 * channel, helper objects, a humanoid avatar, the OSC senders, the glove receiver, the setup
 * wizard and a Main object carrying the UI components. Each UI component's widgets come from
 * Filled and are moved into their canvases. Everything is created between Engine.BeginLoad and
 * Engine.EndLoad. Event listeners are added once the widgets exist, and the settings widgets'
 * listeners only after EndLoad. The method returns the MainController.
 */
using System.Collections.Generic;
using SYVEVO;
using TMPro;
using uOSC;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using static MoxiPlayer.Inspector;

namespace MoxiPlayer
{
    /// <summary>The vista scene (002): MOXI Vista's main object with its screens, over MOXIHelper and MOXIManager.</summary>
    public static class Vista
    {
        public static MainController Build()
        {
            Engine.BeginLoad();

            // the suit: MOXIManager with one controller per channel (USB 0, Wi-Fi 1)
            var manager = new GameObject("MOXIManager").AddComponent<MOXIManager>();
            for (int channel = 0; channel < 2; channel++)
            {
                // Filled first supplies the controller's serialized references, then the avatar
                // fields are set back to null so no controller starts bound to an avatar.
                var ctrl = Filled(Child(manager, "controller" + channel).AddComponent<MOXIController>());
                ctrl.mxChannel = channel;
                ctrl.mxTargetAvatar = null;
                ctrl.mxAvatarBase = null;
                // Controllers are added in channel order, so each list index equals its mxChannel.
                Filled(manager).moxiControllers.Add(ctrl);
            }
            var helper = new GameObject("MOXIHelper").AddComponent<MOXIHelper>();
            helper.moxiManager = manager;
            new GameObject("MainThreadHandler").AddComponent<MainThreadHandler>();
            new GameObject("FWUpdateManager").AddComponent<MOXIFWUpdateManager>();

            var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // Orthographic size is half the view's height, so the view spans 2 m vertically,
            // centred at y = 1. That covers 0 to 2 m, enough for the avatar's 1.6 m head height.
            camera.orthographic = true;
            camera.orthographicSize = 1;
            camera.transform.position = new Vector3(0, 1, -3);

            // the avatar in the scene at start
            var avatar = Avatars.Humanoid("MOXI Avatar");
            // This same GameObject becomes setup's targetAvatar and mc's currentAvatar below.
            avatar.gameObject.AddComponent<UniHumanoid.Humanoid>();

            // the senders and the glove receiver
            var vmc = new GameObject("VMCSender");
            // Each of the three OSC components sits on its own GameObject, with a uOscClient of
            // its own.
            vmc.AddComponent<uOscClient>();
            var vmcSender = vmc.AddComponent<VmcSender>();
            var vrc = new GameObject("VRCSender");
            vrc.AddComponent<uOscClient>();
            var vrcSender = vrc.AddComponent<VrcSender>();
            var legacy = new GameObject("VRChatOSCController");
            legacy.AddComponent<uOscClient>();
            legacy.AddComponent<VRChatOSCController>().enabled = false;   // superseded by VrcSender
            // StretchSenseController's Awake switches its server off; it listens only once Init
            // applies a setting with stretchSenseReceiver on.
            var stretchSense = new GameObject("StretchSense").AddComponent<StretchSenseController>();

            // the setup wizard
            var setup = new GameObject("MOXI2SetupController").AddComponent<MOXI2SetupController>();
            setup.moxiHelper = helper;
            setup.targetAvatar = avatar.gameObject;
            // The wizard's UI prefab is built by Engine.Prefab from a GameObject named SetupUI
            // that carries MOXI2SetupUI.
            setup.SetupUIPrefab = Engine.Prefab("SetupUI", g => g.AddComponent<MOXI2SetupUI>());

            var debug = new GameObject("DebugController").AddComponent<DebugController>();
            debug.moxiHelper = helper;

            // the main object: MainController and its screens
            var main = new GameObject("Main");
            var mc = main.AddComponent<MainController>();
            mc.vmc = vmcSender;
            mc.vrc = vrcSender;
            mc.stretchSenseController = stretchSense;
            mc.moxiHelper = helper;
            mc.setupController = setup;
            mc.currentAvatar = avatar.gameObject;
            var settingCanvas = Child(main, "settingCanvas");
            var deviceCanvas = Child(main, "deviceCanvas");
            var charatersCanvas = Child(main, "charatersCanvas");
            // The three screen canvases are children of Main and start hidden.
            settingCanvas.SetActive(false);
            deviceCanvas.SetActive(false);
            charatersCanvas.SetActive(false);

            var mainUI = main.AddComponent<MainUI>();
            mainUI.settingCanvas = settingCanvas;
            mainUI.deviceCanvas = deviceCanvas;
            mainUI.charatersCanvas = charatersCanvas;
            // Filled runs after the canvas fields are set, and the panels it supplies are hidden
            // at once so the main screen starts with none of them open.
            Filled(mainUI);
            mainUI.connectPanel.SetActive(false);
            mainUI.calibrationPanel.SetActive(false);
            mainUI.initializationPanel.SetActive(false);

            var settingUI = main.AddComponent<SettingUI>();
            settingUI.settingCanvas = settingCanvas;
            Filled(settingUI);
            // Widgets returns the panels under Main that hold settingUI's widgets, and Into moves
            // each whole panel into the settings canvas.
            foreach (var t in Widgets(settingUI)) Into(settingCanvas, t);
            // The option order matches SettingData.language: index 0 is the Chinese option and 1
            // is English.
            settingUI.languageSelector.AddOptions(new List<string> { "繁體中文", "English" });
            settingUI.sliderLighting.minValue = 0;
            settingUI.sliderLighting.maxValue = 2;

            var deviceUI = main.AddComponent<DeviceUI>();
            deviceUI.deviceCanvas = deviceCanvas;
            var cards = new List<MOTiCard>();
            // Five MOTi cards are built before Filled(deviceUI). Each has name and version texts
            // and an update button whose child label is a TextMeshProUGUI.
            for (int i = 1; i <= 5; i++)
            {
                var card = Child(deviceCanvas, "MOTi card " + i);
                var update = Child(card, "motiUpdateButton").AddComponent<Button>();
                Child(update, "label").AddComponent<TextMeshProUGUI>();
                cards.Add(new MOTiCard
                {
                    cardObj = card,
                    nameText = Child(card, "nameText").AddComponent<TextMeshProUGUI>(),
                    versionText = Child(card, "versionText").AddComponent<TextMeshProUGUI>(),
                    updateButton = update,
                });
            }
            deviceUI.motiCards = cards.ToArray();
            Filled(deviceUI);
            foreach (var t in Widgets(deviceUI)) Into(deviceCanvas, t);
            deviceUI.updateButton.gameObject.AddComponent<Outline>();
            deviceUI.updateBodyContent.SetActive(false);

            // the characters screen: local VRM files and the VRoid Hub tab
            new GameObject("VroidHubController").AddComponent<VroidHubController>();
            // Cards are instantiated from the "Prefab/CharaterCard" resource. The prefab gets its
            // Toggle before CharaterCard, whose Awake hooks that Toggle's onValueChanged.
            Resources.Register("Prefab/CharaterCard", Engine.Prefab("CharaterCard", g =>
            {
                g.AddComponent<Toggle>();
                Filled(g.AddComponent<CharaterCard>());
            }));
            charatersCanvas.SetActive(true);   // its tagged panels are found when the screen wakes
            // The vrm and ModeChange tags are each shared by two objects; the info object also
            // carries a CanvasGroup.
            Child(charatersCanvas, "info").AddComponent<CanvasGroup>().gameObject.tag = "info";
            Child(charatersCanvas, "vrm0Details").tag = "vrm";
            Child(charatersCanvas, "vrm1Details").tag = "vrm";
            Child(charatersCanvas, "localModels").tag = "ModeChange";
            Child(charatersCanvas, "vroidHubModels").tag = "ModeChange";
            var charatersUI = main.AddComponent<CharatersUI>();
            charatersUI.charatersCanvas = charatersCanvas;
            Filled(charatersUI);
            foreach (var t in Widgets(charatersUI)) Into(charatersCanvas, t);
            // The characters screen's buttons come from Filled, so only their clicks are wired
            // here; the close button is created outright.
            OnClick(charatersUI.addButton, charatersUI.OnClickAddCharaterButton);
            OnClick(charatersUI.startButton, charatersUI.OnClickStartButton);
            OnClick(charatersUI.deleteButton, charatersUI.OnClickDeleteButton);
            OnClick(charatersUI.localModelFileButton, charatersUI.OnClickLocalModelFileButton);
            OnClick(charatersUI.VroidHubButton, charatersUI.OnClickVRoidHubButton);
            Inspector.Button(charatersCanvas, "closeCharaters", charatersUI.OnClickCloseButton);

            // the app's auto-update dialog
            var autoUpdate = new GameObject("AutoUpdate").AddComponent<MoxiAutoUpdateController>();
            // The canvas is set before Filled, so Into below has a target; the dialog then starts
            // hidden.
            autoUpdate.autoUpdateCanvas = Child(autoUpdate, "autoUpdateCanvas");
            Filled(autoUpdate);
            foreach (var t in Widgets(autoUpdate)) Into(autoUpdate.autoUpdateCanvas, t);
            autoUpdate.autoUpdateCanvas.SetActive(false);
            // updateButton is given a Button component here, and clicking it calls
            // OnClickUpdateButton.
            OnClick(autoUpdate.updateButton.gameObject.AddComponent<Button>(), autoUpdate.OnClickUpdateButton);
            Inspector.Button(autoUpdate.autoUpdateCanvas, "laterButton", autoUpdate.CloseAutoUpdateDialog);

            main.AddComponent<CameraController>();
            var welcome = new GameObject("Welcome").AddComponent<WelcomeUI>();
            welcome.welcomeCanvas = Child(welcome, "welcomeCanvas").AddComponent<CanvasGroup>();

            // MOXIManager's events to the handlers 002 holds for them, as the inspector would
            Filled(manager);
            // UnityEvent runs runtime listeners in the order they were added. For the connect,
            // recover and error events, the handler listed first runs before the second.
            manager.mxConnectResponse.AddListener(helper.onMoxiConnectionResponse);
            manager.mxConnectResponse.AddListener(setup.onMoxiConnectionResponse);
            manager.mxCheckDeviceResponse.AddListener(setup.onCheckDeviceResponse);
            manager.mxCalibrationResponse.AddListener(setup.onMoxiCalibrationResponse);
            manager.mxStartMocapDataResponse.AddListener(setup.onMoxiStartMocapDataResponse);
            manager.mxRecoverResponse.AddListener(helper.onRecoverResponse);
            manager.mxRecoverResponse.AddListener(debug.onRecoverResponse);
            manager.mxErrorResponse.AddListener(mc.onMoxiErrorResponse);
            manager.mxErrorResponse.AddListener(setup.onMoxiErrorResponse);

            // the main screen's buttons
            OnClick(Button(mainUI.connectionButton), mainUI.OnClickConnectionButton);
            OnClick(Button(mainUI.mocapButton), mainUI.OnClickMocapButton);
            OnClick(Button(mainUI.calibrationButton), mainUI.OnClickCalibrationButton);
            OnClick(Button(mainUI.repositionButton), mainUI.OnClickRepositionButton);
            OnClick(Button(mainUI.charactersButton), mainUI.OnClickCharatersButton);
            OnClick(Button(mainUI.settingButton), mainUI.OnClickSettingButton);
            OnClick(Button(mainUI.deviceButton), mainUI.OnClickDeviceButton);
            OnClick(mainUI.usbButton, mainUI.OnClickUsbButton);
            OnClick(mainUI.wifiButton, mainUI.OnClickWifiButton);
            Inspector.Button(mainUI.connectPanel, "closeConnect", mainUI.OnClickCloseButtonConnect);
            Inspector.Button(mainUI.calibrationPanel, "closeCalibration", mainUI.OnClickCloseButtonCablibration);

            // the device screen's buttons
            OnClick(deviceUI.uBButton, () => deviceUI.OnUpdateBodyDeviceClick((int)TargetDeviceType.Upper));
            OnClick(deviceUI.lBButton, () => deviceUI.OnUpdateBodyDeviceClick((int)TargetDeviceType.Lower));
            OnClick(deviceUI.tUpdateButton, () => deviceUI.OnUpdateBodyDeviceClick((int)TargetDeviceType.T2));
            OnClick(deviceUI.bUpdateButton, () => deviceUI.OnUpdateBodyDeviceClick((int)TargetDeviceType.BT));
            // All five MOTi cards pass the same id, 3, so the handler gets no card index.
            foreach (var card in deviceUI.motiCards) OnClick(card.updateButton, () => deviceUI.OnUpdateBodyDeviceClick((int)TargetDeviceType.MOTi));
            OnClick(deviceUI.updateButton, deviceUI.OnStartUpdateDeviceClick);
            OnClick(deviceUI.backButton, deviceUI.OnBackClick);
            OnClick(deviceUI.closeButton, deviceUI.OnClickCloseButton);
            Inspector.Button(settingCanvas, "closeSetting", settingUI.OnClickCloseButton);

            Engine.EndLoad();
            // The characters canvas stayed active through loading and is hidden again here. The
            // settings listeners below are added after EndLoad, so the saved values the screen put
            // into its widgets do not call the handlers.
            charatersCanvas.SetActive(false);

            // the settings screen's widgets (wired after it has shown the saved settings)
            settingUI.languageSelector.onValueChanged.AddListener(settingUI.OnLanguageValueChange);
            settingUI.sliderLighting.onValueChanged.AddListener(settingUI.OnChangeRenderLighting);
            settingUI.movingModeToggle.onValueChanged.AddListener(settingUI.OnMovingModeValueChange);
            settingUI.vmcToggle.onValueChanged.AddListener(settingUI.OnVmcValueChange);
            settingUI.vrcToggle.onValueChanged.AddListener(settingUI.OnVrcValueChange);
            // Text fields report through onEndEdit, once editing finishes, not on each keystroke.
            settingUI.vmcIpInput.onEndEdit.AddListener(settingUI.OnVmcIpEndEdit);
            settingUI.vmcPortInput.onEndEdit.AddListener(settingUI.OnVmcPortEndEdit);
            settingUI.vrcHeightInput.onEndEdit.AddListener(settingUI.OnVrcHeightEndEdit);
            settingUI.vrcIpInput.onEndEdit.AddListener(settingUI.OnVrcIpEndEdit);
            settingUI.vrcPortInput.onEndEdit.AddListener(settingUI.OnVrcPortEndEdit);
            settingUI.stretchSenseToggle.onValueChanged.AddListener(settingUI.OnStretchSenseChange);
            settingUI.stretchSensePortInput.onEndEdit.AddListener(settingUI.OnStretchSensePortEndEdit);
            settingUI.smoothingSlider.onValueChanged.AddListener(settingUI.OnSmoothChange);
            settingUI.dynamicTerrainToggle.onValueChanged.AddListener(settingUI.OnDynamicTerrainValueChange);
            // The returned MainController already holds the senders, the glove receiver, the
            // helper, the setup controller and the avatar.
            return mc;
        }

        /// <summary>
        /// Returns the Button on the MoxiButton's GameObject, which MoxiButton's RequireComponent
        /// calls for.
        /// </summary>
        static Button Button(MoxiButton b) => b.GetComponent<Button>();

        // the placeholder panels the component's serialized widgets stand in
        static Transform[] Widgets(Component c)
        {
            var list = new List<Transform>();
            // Reads every instance field of the component's runtime type, public or not. It keeps
            // the parent of each Component or GameObject value when that parent sits directly
            // under the component's GameObject and is named after the field plus " panel". For
            // example, settingUI.vmcToggle under "vmcToggle panel" under Main yields that panel.
            foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
            {
                // Null fields and values of other types give no object and are skipped.
                var go = f.GetValue(c) switch { Component x => x.gameObject, GameObject x => x, _ => null };
                var panel = go == null ? null : go.transform.parent;
                if (panel != null && panel.parent == c.transform && panel.name == f.Name + " panel" && !list.Contains(panel)) list.Add(panel);
            }
            return list.ToArray();
        }
    }
}
