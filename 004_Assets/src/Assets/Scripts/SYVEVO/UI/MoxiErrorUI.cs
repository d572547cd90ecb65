/*
 * Shows an error panel with the given text and binds the panel's button to one caller-supplied
 * click action.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MoxiErrorUI : MonoBehaviour
{
    [Header("ErrorMessage")]
    public GameObject errorPanel;
    public Text errorText;
    public Button errorButton;

    public void SetOnClickErrorButtonEvent(UnityAction onClick)
    {
        // Assigning a fresh event drops any listeners added earlier, so after each call only the
        // latest action runs on click.
        Button.ButtonClickedEvent errorbuttonClickEvent = new Button.ButtonClickedEvent();
        errorbuttonClickEvent.AddListener(onClick);
        errorButton.onClick = errorbuttonClickEvent;
    }

    public void ShowErrorMessage(string errorMsg)
    {
        errorPanel.SetActive(true);
        errorText.text = errorMsg;
    }

    private void Close()
    {
        Destroy(gameObject);
    }
}
