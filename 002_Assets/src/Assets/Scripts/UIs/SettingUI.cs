/*
 * Connects the settings panel's controls to a SettingData that is loaded and saved through the
 * MainController on the same GameObject. Awake loads the data and puts each value into its
 * control. After that, each control handler writes its own field, saves the whole object, and asks
 * MainController to apply the change, for example by calling InitVmc, InitVrc or InitStretchSense.
 * Label texts come from R.rstring and are rewritten by ReloadUIText. Update keeps the toggles'
 * on/off captions and the StretchSense warning up to date on every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingUI : MoxiUI
{
    public GameObject settingCanvas;

    public TMP_Text title;

    [Header("Language")]
    public TMP_Text languageText;
    public TMP_Dropdown languageSelector;

    [Header("Moving Mode")]
    public TMP_Text movingModeText;
    public Toggle movingModeToggle;

    [Header("VMC Sender")]
    public TMP_Text vmcText;
    public Toggle vmcToggle;
    public GameObject vmcSubSetting;
    public TMP_Text vmcIpText;
    public TMP_InputField vmcIpInput;
    public TMP_Text vmcPortText;
    public TMP_InputField vmcPortInput;

    [Header("VRChat Sender")]
    public TMP_Text vrcText;
    public Toggle vrcToggle;
    public GameObject vrcSubSetting;
    public TMP_Text vrcHeightText;
    public TMP_InputField vrcHeightInput;
    public TMP_Text vrcUnitText;
    public TMP_Text vrcIpText;
    public TMP_InputField vrcIpInput;
    public TMP_Text vrcPortText;
    public TMP_InputField vrcPortInput;
    

    [Header("StretchSense Receiver")]
    public TMP_Text stretchSenseText;
    public Toggle stretchSenseToggle;
    public GameObject stretchSenseSubSetting;
    public TMP_Text stretchSensePortText;
    public TMP_InputField stretchSensePortInput;
    public TMP_Text stretchSenseWrongText;

    [Header("Environment Lighting Change")]
    public TMP_Text lightingChangeText;
    public Slider sliderLighting;
    
    [Header("Smoothing")]
    public TMP_Text smoothingText;
    public Slider smoothingSlider;

    [Header("Dynamic Terrain")]
    public TMP_Text dynamicTerrainText;
    public Toggle dynamicTerrainToggle;

    MainController mainController;
    SettingData setting;

    private void Awake()
    {
        // LoadSetting uses mainController straight away, so MainController must be on this same
        // GameObject.
        mainController = GetComponent<MainController>();
        // Fills the controls once from the saved data; labels are not set here but by
        // ReloadUIText.
        LoadSetting();
    }
    void LoadSetting()
    {
        setting = mainController.LoadSettingData();

        InitSetting();
    }
    void Update()
    {
        // These are rewritten every frame, so each toggle caption follows both the toggle's state
        // and the current language strings.
        movingModeToggle.GetComponentInChildren<TMP_Text>().text = movingModeToggle.isOn ? R.rstring.on : R.rstring.off;
        vmcToggle.GetComponentInChildren<TMP_Text>().text = vmcToggle.isOn ? R.rstring.on : R.rstring.off;
        vrcToggle.GetComponentInChildren<TMP_Text>().text = vrcToggle.isOn ? R.rstring.on : R.rstring.off;
        stretchSenseToggle.GetComponentInChildren<TMP_Text>().text = stretchSenseToggle.isOn ? R.rstring.on : R.rstring.off;
        // The StretchSense warning shows whenever MainController reports no hand bone, whatever
        // the toggle is set to.
        stretchSenseWrongText.gameObject.SetActive(!mainController.hasHandBone);
    }
    /// <summary>
    /// Rewrites only the labels; control values and the stored setting stay as they are.
    /// </summary>
    public override void ReloadUIText()
    {
        InitSettingUI();
    }
    void InitSettingUI()
    {
        title.text = R.rstring.setting;
        languageText.text = R.rstring.language;
        movingModeText.text = R.rstring.moveing_mode;

        vmcText.text = R.rstring.vmc_sender;
        vmcIpText.text = R.rstring.ip;
        vmcPortText.text = R.rstring.port;

        vrcText.text = R.rstring.vrc_sender;
        vrcHeightText.text= R.rstring.height;
        vrcIpText.text = R.rstring.ip;
        vrcPortText.text = R.rstring.port;
        vrcUnitText.text = R.rstring.unit_cm;

        stretchSenseText.text = R.rstring.stretchSense_Receiver;
        stretchSensePortText.text = R.rstring.port;
        stretchSenseWrongText.text = R.rstring.stretchSenseWrong;

        lightingChangeText.text = R.rstring.environmentlightingChange;
        smoothingText.text = R.rstring.smoothing;
        dynamicTerrainText.text = R.rstring.dynamic_terrain;
    }
    void InitSetting()
    {
        // The dropdown index is stored as it is; OnLanguageValueChange reads 0 as Chinese and 1 as
        // English.
        languageSelector.value = setting.language;

        movingModeToggle.isOn = setting.movingMode;

        vmcToggle.isOn = setting.vmcSender;
        // Each feature's sub-settings are shown only while that feature is on, both here and in
        // the matching toggle handler.
        vmcSubSetting.SetActive(setting.vmcSender);
        vmcIpInput.text = setting.vmcIp;
        vmcPortInput.text = setting.vmcPort.ToString();

        vrcToggle.isOn = setting.vrcSender;
        vrcSubSetting.SetActive(setting.vrcSender);
        // Height is stored in meters and shown in centimeters, e.g. 1.7 is shown as 170.
        vrcHeightInput.text = (setting.vrcHeight*100).ToString();
        vrcIpInput.text = setting.vrcIp;
        vrcPortInput.text = setting.vrcPort.ToString();

        stretchSenseToggle.isOn = setting.stretchSenseReceiver;
        stretchSenseSubSetting.SetActive(setting.stretchSenseReceiver);
        stretchSensePortInput.text = setting.stretchSensePort.ToString();

        sliderLighting.value = setting.ambientIntensity;

        smoothingSlider.value = setting.smooth;

        dynamicTerrainToggle.isOn = setting.useDynamicTerrain;
    }
    public void OnClickCloseButton()
    {
        settingCanvas.SetActive(false);
    }
    public void OnLanguageValueChange(int index)
    {
        // Only indices 0 and 1 switch the language. Any other index is still saved, but the
        // language stays as it was.
        switch(index)
        {
            case 0:
                GameManager.Instance.ChangeLanguage(SystemLanguage.Chinese);
                break;
            case 1:
                GameManager.Instance.ChangeLanguage(SystemLanguage.English);
                break;
        }
        setting.language = index;
        mainController.SaveSettingData(setting);
    }
    public void OnChangeRenderLighting(float lighting)
    {
        setting.ambientIntensity = lighting;
        // Lighting and smoothing apply the new value before saving, while the toggles save first
        // and apply afterwards.
        mainController.SetEnvironmentLighting(lighting);
        mainController.SaveSettingData(setting);
    }
    public void OnMovingModeValueChange(bool value)
    {
        setting.movingMode = value;
        mainController.SaveSettingData(setting);
        mainController.SetMovingMode(value);
    }
    public void OnVmcValueChange(bool value)
    {
        // Save Setting
        setting.vmcSender = value;
        // The whole setting object is saved on every change, not only the field that changed.
        mainController.SaveSettingData(setting);

        // Show Setting
        vmcSubSetting.SetActive(value);

        // Init VMC
        mainController.InitVmc();
    }

    public void OnVrcValueChange(bool value)
    {
        // Save Setting
        setting.vrcSender = value;
        mainController.SaveSettingData(setting);

        // Show Setting
        vrcSubSetting.SetActive(value);

        // Init VRC
        mainController.InitVrc();
    }
    public void OnVmcIpEndEdit(string text)
    {
        setting.vmcIp = text;
        mainController.SaveSettingData(setting);
        mainController.InitVmc();
    }
    // not a number: the saved port stays, and the field shows it again
    private static bool TryParsePort(string text, TMP_InputField input, int saved, out int port)
    {
        // Any text that int.TryParse accepts passes, e.g. "9000" gives 9000; no range check is
        // made here.
        if (int.TryParse(text, out port)) return true;
        input.text = saved.ToString();
        return false;
    }
    public void OnVmcPortEndEdit(string text)
    {
        // On text that is not a number, the handler returns before saving or calling InitVmc, so
        // only the field's text changes.
        if (!TryParsePort(text, vmcPortInput, setting.vmcPort, out int port)) return;
        setting.vmcPort = port;
        mainController.SaveSettingData(setting);
        mainController.InitVmc();
    }
    public void OnVrcHeightEndEdit(string text)
    {
        if (!float.TryParse(text, out float height))   // not a number: the saved height stays
        {
            vrcHeightInput.text = (setting.vrcHeight*100).ToString();
            return;
        }
        // Converts centimeters back to meters, e.g. "175" is saved as 1.75.
        setting.vrcHeight = height / 100f;
        mainController.SaveSettingData(setting);
        mainController.InitVrc();
    }
    public void OnVrcIpEndEdit(string text)
    {
        setting.vrcIp = text;
        mainController.SaveSettingData(setting);
        mainController.InitVrc();
    }
    public void OnVrcPortEndEdit(string text)
    {
        if (!TryParsePort(text, vrcPortInput, setting.vrcPort, out int port)) return;
        setting.vrcPort = port;
        mainController.SaveSettingData(setting);
        mainController.InitVrc();
    }
    public void OnStretchSenseChange(bool value)
    {
        setting.stretchSenseReceiver = value;
        mainController.SaveSettingData(setting);

        stretchSenseSubSetting.SetActive(value);

        // InitStretchSense runs after both the toggle change and the port edit, each time after
        // the save.
        mainController.InitStretchSense();
    }
    public void OnStretchSensePortEndEdit(string text)
    {
        if (!TryParsePort(text, stretchSensePortInput, setting.stretchSensePort, out int port)) return;
        setting.stretchSensePort = port;
        mainController.SaveSettingData(setting);
        mainController.InitStretchSense();
    }
    public void OnSmoothChange(float smooth)
    {
        setting.smooth = smooth;
        mainController.SetSmooth(smooth);
        mainController.SaveSettingData(setting);
    }
    public void OnDynamicTerrainValueChange(bool value)
    {
        // Save Setting
        setting.useDynamicTerrain = value;
        mainController.SaveSettingData(setting); 

        // Terrain mode is applied after saving, in the same order as the other toggles.
        mainController.UseDynamicTerrain(value);
    }
}
