/*
 * Static helper that sets a Selectable's interactable flag and recolours the legacy Text and
 * TextMeshPro labels under it to a shared enabled or disabled colour, so a disabled button's text
 * also looks greyed out.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class MOXIUIButtonHelper
{
    static Color enableColor = Color.white;
    static Color disableColor = Color.gray;

    /// <summary>
    /// Only affects later SetInteractable calls; labels already coloured keep their colour until
    /// they are set again.
    /// </summary>
    public static void SetInteractableColor(Color enable, Color disable)
    {
        enableColor = enable;
        disableColor = disable;
    }

    public static void SetInteractable(Selectable ui, bool value)
    {
        if (ui == null)
        {
            return;
        }

        ui.interactable = value;
        // GetComponentsInChildren also searches the Selectable's own GameObject and, by default,
        // skips inactive children, so hidden labels keep their old colour.
        Text[] allText = ui.GetComponentsInChildren<Text>();
        foreach (Text text in allText)
        {
            text.color = value ? enableColor : disableColor;
        }

        TMP_Text[] allTMPText = ui.GetComponentsInChildren<TMP_Text>();
        foreach (TMP_Text text in allTMPText)
        {
            text.color = value ? enableColor : disableColor;
        }
    }

}
