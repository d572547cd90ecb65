/// <summary>
/// MOXI Vista's settings, saved as JSON by MoxiVPrefs.
/// </summary>
public class SettingData
{
    public int language = 1;    // 0: Chinese (TW), 1: English
    public bool movingMode = true;

    public bool vmcSender;
    public string vmcIp = "127.0.0.1";
    public int vmcPort = 39539;

    public bool vrcSender;
    public float vrcHeight = 1.7f;
    public string vrcIp = "127.0.0.1";
    public int vrcPort = 9000;

    public bool stretchSenseReceiver;
    public int stretchSensePort = 8888;

    public float ambientIntensity = 1f;
    public float smooth;
    public bool useDynamicTerrain;

    public static SettingData Default => new SettingData();
}
