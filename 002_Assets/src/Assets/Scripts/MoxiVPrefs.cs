/*
 * Keeps the app's SettingData as one JSON string under a single PlayerPrefs key. Reading falls
 * back to SettingData.Default when nothing is stored, and writing serializes the data and saves it
 * straight away.
 */
using Newtonsoft.Json;
using UnityEngine;

public class MoxiVPrefs
{
    static readonly string KEY_SETTING = "setting";

    static void SetString(string key, string value)
    {
        PlayerPrefs.SetString(key, value);
        // Saves right after each write, so a change lasts even if the app does not quit normally.
        PlayerPrefs.Save();
    }

    //====================================================================================================================
    // Setting

    public static SettingData GetSettingData()
    {
        string json = PlayerPrefs.GetString(KEY_SETTING);
        if (string.IsNullOrEmpty(json))
            return SettingData.Default;

        return JsonConvert.DeserializeObject<SettingData>(json);
    }
    public static void SetSettingData(SettingData data)
    {
        string json = JsonConvert.SerializeObject(data);
        SetString(KEY_SETTING, json);
    }
    public static void DeleteSettingDate()
    {
        PlayerPrefs.DeleteKey(KEY_SETTING);
    }
}
