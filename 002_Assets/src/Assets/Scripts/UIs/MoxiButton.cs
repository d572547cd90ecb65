/*
 * Keeps one label text per status number and applies it, with the Button's interactable state,
 * whenever Status is set. Status starts at -1, so a text registered before the first Status
 * assignment is only stored.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A button with a text per status: 0 disabled, 1 clickable, 2 running (clickable: it stops what runs)
/// </summary>
[RequireComponent(typeof(Button))]
public class MoxiButton : MonoBehaviour
{
    private readonly Dictionary<int, string> texts = new Dictionary<int, string>();
    private int status = -1;

    public int Status
    {
        get { return status; }
        set
        {
            status = value;
            // Only 0 disables the button; any other number, even one with no text registered,
            // leaves it clickable.
            GetComponent<Button>().interactable = value != 0;
            if (texts.TryGetValue(value, out var text))
            {
                Label().text = text;
            }
        }
    }

    public void SetStatusText(string text, int status)
    {
        texts[status] = text;
        if (status == this.status)
        {
            Label().text = text;
        }
    }

    private TMP_Text Label()
    {
        // Finds the first TMP_Text below, inactive ones included, and creates a child one only
        // when there is none.
        var label = GetComponentInChildren<TMP_Text>(true);
        if (label == null)
        {
            var go = new GameObject("label");
            go.transform.SetParent(transform, false);
            label = go.AddComponent<TextMeshProUGUI>();
        }
        return label;
    }
}
