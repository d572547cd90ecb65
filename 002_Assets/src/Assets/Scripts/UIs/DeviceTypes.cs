using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The device a firmware update is for (the ids the device screen's buttons and the repair dialog give)
/// </summary>
public enum TargetDeviceType
{
    Right = -2,
    Left = -1,
    T1 = 0,
    T2 = 1,
    BT = 2,
    MOTi = 3,
    Upper = 4,
    Lower = 5,
}

/// <summary>
/// A MOTi module's card on the device screen
/// </summary>
[System.Serializable]
public class MOTiCard
{
    public GameObject cardObj;
    public TMP_Text nameText;
    public TMP_Text versionText;
    public Button updateButton;
}
