/*
 * Creates one MoxiErrorUI from the prefab when needed, placed at uiAnchor if one is set, and
 * reuses it for each message until CloseErrorMessage destroys it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MoxiErrorController : MonoBehaviour
{

    public GameObject MoxiErrorUIPrefab;
    public Transform uiAnchor;

    private MoxiErrorUI ui;

    public void ShowErrorMessage(string errorMessage, UnityAction onClickListener)
    {
        if (ui == null)
        {
            ui = Instantiate(MoxiErrorUIPrefab).GetComponent<MoxiErrorUI>();
            if(uiAnchor != null)
            {
                ui.transform.position = uiAnchor.position;
                ui.transform.rotation = uiAnchor.rotation;
            }
        }
        ui.ShowErrorMessage(errorMessage);
        ui.SetOnClickErrorButtonEvent(onClickListener);
    }

    public void CloseErrorMessage()
    {
        // Must follow a ShowErrorMessage call, or ui is null and this throws. After Destroy, Unity
        // treats ui as null, so the next message creates a fresh instance.
        Destroy(ui.gameObject);
    }
}
