/*
 * Assembles the studio scene in code and returns its MOXIUIManager. A MOXIManager gets an inactive
 * controller template holding a MOXIController with no avatar, plus a player title aimed at the
 * main camera. A UI object then gets a player menu with a panel prefab, a record component, a
 * device-info panel with one row per MOTi module, and a firmware panel. After that, widgets are
 * moved into their panels, buttons are wired to UI handlers, MOXIManager's response events are
 * routed to the UI, and an edit-character callback is set that binds a humanoid avatar to a
 * player.
 */
using System.Collections.Generic;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using static MoxiPlayer.Inspector;

namespace MoxiPlayer
{
    /// <summary>The studio scene (005): MOXIManager with its controller template, MOXIUIManager and its panels.</summary>
    public static class Studio
    {
        public static MOXIUIManager Build()
        {
            Engine.BeginLoad();

            var manager = new GameObject("MOXIManager").AddComponent<MOXIManager>();
            var template = Child(manager, "controller");
            // Deactivated before any component is added: in Unity, components added to an inactive
            // GameObject don't get Awake until it is activated, so the template's MOXIController
            // and title stay dormant.
            template.SetActive(false);
            var source = Filled(template.AddComponent<MOXIController>());
            source.mxTargetAvatar = null;   // no avatar bound in the template
            source.mxAvatarBase = null;
            var title = template.AddComponent<MOXIUIPlayerTitle>();
            // The manager holds the template GameObject itself, not a component.
            manager.moxiControllerSource = template;

            // MainCamera is the tag Unity's Camera.main looks for; the title also gets this
            // transform directly.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<MOXISpectatorCameraController>();
            camera.transform.position = new Vector3(0, 1.5f, -4f);
            title.mainCameraTransform = camera.transform;

            new GameObject("FWUpdateManager").AddComponent<MOXIFWUpdateManager>();

            var boxes = Filled(new GameObject("MessageBoxes").AddComponent<MOXIMessageBoxManager>());
            boxes.mxMsgBoxPrefab = Engine.Prefab("MessageBox", g => g.AddComponent<MOXIMessageBox>());

            var ui = new GameObject("UI").AddComponent<MOXIUIManager>();
            ui.mxManager = manager;
            // Two levels deep: ui's child "main panel", then its child "mxPlayersUIRoot"; the
            // close button is later moved into "main panel" through this root's parent.
            ui.mxPlayersUIRoot = Child(Child(ui, "main panel"), "mxPlayersUIRoot");

            // the per-player panels
            var menu = Child(ui.mxPlayersUIRoot, "players").AddComponent<MOXIControllerMenuManager>();
            // Set assigns playerPanelPrefab by name, and the value is the prefab's
            // SYVEVOControllerMenuBehaviour component, not the GameObject.
            Set(menu, "playerPanelPrefab", Engine.Prefab("PlayerPanel", g =>
            {
                var panel = g.AddComponent<SYVEVOControllerMenuBehaviour>();
                // transform.Find returns null when the path is absent, so this path must already
                // exist under g once the behaviour has been added.
                g.transform.Find("calibrationHintImage panel/calibrationHintImage").gameObject.AddComponent<Animator>();
                var body = Get<MOXIUICalBody>(panel, "calibrationBody");
                body.enabledSprite = new Sprite { name = "calibrated" };
                body.disabledSprite = new Sprite { name = "not calibrated" };
                body.sensorImages = new List<Image>();
                // One Image per sensor, from 1 through MOXICFunction.MxMaxIMUDevices inclusive,
                // named "sensor 1", "sensor 2" and so on.
                for (var i = 1; i <= MOXICFunction.MxMaxIMUDevices; i++) body.sensorImages.Add(Child(body, "sensor " + i).AddComponent<Image>());
            }).GetComponent<SYVEVOControllerMenuBehaviour>());
            Filled(menu);
            ui.playerMenuCtrl = menu;
            OnClick(Get<Button>(menu, "nextBtn"), menu.onNextPlayerSettings);
            var warning = Get<GameObject>(menu, "startWarningPanel");
            Inspector.Button(warning, "startButton", menu.OnClickStartBtn);
            Inspector.Button(warning, "cancelButton", menu.OnClickCancelStart);
            // Moves the toggle's parent, not the toggle, under the warning panel, keeping its
            // local placement because worldPositionStays is false.
            Get<Toggle>(menu, "dontAskAgainToggle").transform.parent.SetParent(warning.transform, false);

            // recording
            var record = Filled(Child(ui, "record").AddComponent<MOXIRecordComponent>());
            ui.mxRecordComponent = record;
            foreach (var b in new[] { record.recordBtn, record.stopRecordBtn })
            {
                var panel = b.transform.parent.gameObject;
                // The button leaves its panel before the panel goes; DestroyImmediate removes the
                // whole subtree, so swapping these two lines would destroy the button too.
                b.transform.SetParent(record.transform, false);
                Object.DestroyImmediate(panel);
            }
            ui.mxRecordBtn = record.recordBtn;
            OnClick(record.recordBtn, record.OnClickRecord);
            OnClick(record.stopRecordBtn, record.OnClickStopRecord);
            OnClick(record.settingBtn, record.OnClickSetting);

            // device information, with a row for each MOTi module
            var info = Child(ui, "deviceInfo").AddComponent<MOXIDeviceInfo>();
            info.rootGO = Child(info, "rootGO");
            info.rootGO.SetActive(false);
            info.motiInfoUI = new List<MOXIDeviceInfo.cDeviceInfoUIControl>();
            // Five rows in this order, each named after its ID, such as "MOTi LEFT_WRIST"; an ID
            // outside this list gets no row.
            foreach (var id in new[] { eDeviceID.HEAD, eDeviceID.LEFT_WRIST, eDeviceID.RIGHT_WRIST, eDeviceID.LEFT_FOOT, eDeviceID.RIGHT_FOOT })
            {
                var row = Child(info.rootGO, "MOTi " + id);
                info.motiInfoUI.Add(new MOXIDeviceInfo.cDeviceInfoUIControl
                {
                    deviceID = id,
                    uiRoot = row,
                    version = Child(row, "version").AddComponent<TextMeshProUGUI>(),
                    batteryBar = Child(row, "batteryBar").AddComponent<Image>(),
                    batteryText = Child(row, "batteryText").AddComponent<TextMeshProUGUI>(),
                    updateButton = Child(row, "updateButton").AddComponent<Button>(),
                });
            }
            Filled(info);
            Inspector.Button(info.rootGO, "closeDeviceInfo", info.OnClickClosePanel);
            ui.mxDeviceInfo = info;

            var firmware = Filled(Child(ui, "firmware").AddComponent<MOXIFWUpdatePanel>());
            firmware.root.SetActive(false);
            // the dropdowns' options, as the inspector holds them: each update type, then the products that SYVEVOUtil names
            for (var type = (MOXIFWUpdatePanel.eFWUpdateType)0; type < MOXIFWUpdatePanel.eFWUpdateType.TYPE_NUM; type++)
                firmware.updateDropdownType.options.Add(new TMP_Dropdown.OptionData(type.ToString()));
            // AddOptions appends these four product names after the type loop's options.
            firmware.updateDropdownProduct.AddOptions(new List<string> { SYVEVOUtil.PN_V100, SYVEVOUtil.PN_S100, SYVEVOUtil.PN_V100_R, SYVEVOUtil.PN_TRANSPONDER });
            ui.mxFirmwarePanel = firmware;
            ui.mxsPlaybackCtrl = Child(ui, "mxsPlayback").AddComponent<MOXIUIMXSPlayback>();
            ui.mxErrorInfo = Child(ui, "errorInfo").AddComponent<MOXIErrorInfo>();
            ui.mxErrorInfo.gameObject.SetActive(false);

            // the panels that hold the widgets
            Filled(ui);
            ui.initialOnAwake = true;
            Into(ui.mxPlayerNumberUIRoot, ui.mxPlayerNumberSelector, ui.mxStartPlayerNumberBtn);
            Into(ui.mxBottomUIRoot, ui.mxBottomStatus, ui.mxSetupPoseBtn);
            Into(ui.mxPlayersUIRoot.transform.parent.gameObject, ui.mxCloseBtn);
            ui.mxBottomUIRoot.SetActive(false);
            // Hides the recenter button's parent, the whole container rather than the button
            // alone.
            ui.mxRecenterBtn.transform.parent.gameObject.SetActive(false);
            record.gameObject.SetActive(false);
            ui.mxsPlaybackCtrl.gameObject.SetActive(false);
            // GetComponentsInChildren returns an array taken before the loop, so reparenting
            // inside it is fine. The parent test keeps only info's direct children, and IsChildOf,
            // true for the transform itself, skips rootGO, so every other direct child moves into
            // rootGO. The next line does the same for the firmware panel.
            foreach (var c in info.GetComponentsInChildren<Transform>(true)) if (c.parent == info.transform && !info.rootGO.transform.IsChildOf(c)) Into(info.rootGO, c);
            foreach (var c in firmware.GetComponentsInChildren<Transform>(true)) if (c.parent == firmware.transform && !firmware.root.transform.IsChildOf(c)) Into(firmware.root, c);

            // the inspector's button handlers
            OnClick(ui.mxEditBtn, ui.onEditBtnClick);
            OnClick(ui.mxCloseBtn, ui.onCloseBtnClick);
            OnClick(ui.mxSetupPoseBtn, ui.onSetupPoseClick);
            OnClick(ui.mxRecenterBtn, ui.onRecenterClick);
            OnClick(ui.mxHomeBtn, ui.onHomeButtonClick);
            // mxFWUpdateButton is a GameObject that gets its Button here, and the handler is wired
            // to that new component.
            OnClick(ui.mxFWUpdateButton.AddComponent<Button>(), ui.OnFWOpenBtnClick);

            // MOXIManager's events to the UI's handlers
            Filled(manager);
            // Seven response events, each routed to one UI handler.
            manager.mxConnectResponse.AddListener(ui.onMoxiConnectionResponse);
            manager.mxCalibrationResponse.AddListener(ui.onMoxiCalibrationResponse);
            manager.mxCheckDeviceResponse.AddListener(ui.onCheckDeviceResponse);
            manager.mxStartMocapDataResponse.AddListener(ui.onMoxiStartMocapDataResponse);
            manager.mxStopResponse.AddListener(ui.onMoxiStopResponse);
            manager.mxRecoverResponse.AddListener(ui.onMoxiRecoverResponse);
            manager.mxErrorResponse.AddListener(ui.onMoxiErrorResponse);

            // binding an avatar hands off to the character editor: here it gives the player a humanoid avatar
            ui.SetEditCharacterCB(idx =>
            {
                var ctrl = manager.GetMxControllers()[idx];
                // Only a controller with no avatar gets one; for a bound controller just the
                // player UI below is refreshed.
                if (ctrl.mxTargetAvatar == null)
                {
                    // Named and placed by index: idx 0 gives "Avatar1" at x 0, and idx 2 gives
                    // "Avatar3" at x 3.
                    var avatar = Avatars.Humanoid("Avatar" + (idx + 1));
                    avatar.transform.position = new Vector3(idx * 1.5f, 0, 0);
                    ctrl.mxTargetAvatar = avatar;
                    // These run after mxTargetAvatar is set, in this order: device bones, mapping,
                    // then the bone list cleared and built again.
                    ctrl.InitializeDeviceBones();
                    ctrl.AutoMappingAvatar();
                    ctrl.ClearMxBones();
                    ctrl.BuildMxBoneList();
                }
                // The ?. skips the refresh when GetPlayerUI returns null for this index.
                menu.GetPlayerUI(idx)?.UpdateAvatarDataState();
            });

            Engine.EndLoad();
            return ui;
        }
    }
}
