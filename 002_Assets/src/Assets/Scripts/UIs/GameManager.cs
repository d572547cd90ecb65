using UnityEngine;

/// <summary>
/// The app's language: loads the strings (R.rstring) and reloads every screen's text
/// </summary>
public class GameManager
{
    private static GameManager instance;
    public static GameManager Instance
    {
        get
        {
            if (instance == null) instance = new GameManager();
            return instance;
        }
    }

    public void ChangeLanguage(SystemLanguage language)
    {
        MoxiLanguageController.ChangeLanguage(language == SystemLanguage.English
            ? MoxiLanguageController.MoxiLanaguage.English
            : MoxiLanguageController.MoxiLanaguage.Chinese);
        foreach (var screen in Object.FindObjectsOfType<MoxiUI>(true))
        {
            screen.ReloadUIText();
        }
    }
}

/// <summary>
/// The strings of the language in use (the saved setting's at first)
/// </summary>
public static class R
{
    public static ResourceString rstring
    {
        get
        {
            if (MoxiLanguageController.Rstring == null)
            {
                MoxiLanguageController.ChangeLanguage(MoxiVPrefs.GetSettingData().language == 0
                    ? MoxiLanguageController.MoxiLanaguage.Chinese
                    : MoxiLanguageController.MoxiLanaguage.English);
            }
            return MoxiLanguageController.Rstring;
        }
    }
}
