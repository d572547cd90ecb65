/*
 * Loads a JSON string table for a language from Resources into the static Rstring, which every
 * caller shares. Awake applies the language chosen in the Inspector, and later ChangeLanguage
 * calls replace the table.
 */
using UnityEngine;

public class MoxiLanguageController : MonoBehaviour
{
    public enum MoxiLanaguage
    {
        Chinese, English,
    }

    public MoxiLanaguage lanaguage;

    public static ResourceString Rstring { get; private set; }

    private void Awake()
    {
        ChangeLanguage(lanaguage);
    }

    public static void ChangeLanguage(MoxiLanaguage language)
    {
        TextAsset textAsset;
        switch (language)
        {
            case MoxiLanaguage.Chinese:
                textAsset = Resources.Load<TextAsset>("String/zh-TW");
                break;
            case MoxiLanaguage.English:
            // Any language without its own case falls back to the English table.
            default:
                textAsset = Resources.Load<TextAsset>("String/en-US");
                break;
        }
        // If the resource is missing, Resources.Load returns null and this line throws.
        Rstring = JsonUtility.FromJson<ResourceString>(textAsset.text);
    }

}
