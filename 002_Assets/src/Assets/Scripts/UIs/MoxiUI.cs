/*
 * Base of the app's screens. It reloads their text on Start and tracks at most one progress
 * dialog: a later Show replaces it, and CloseProgressDialog dismisses it.
 */
using System;
using UnityEngine;

/// <summary>
/// A screen of MOXI Vista: its texts come from R.rstring and are reloaded when the language changes
/// </summary>
public abstract class MoxiUI : MonoBehaviour
{
    private ProgressDialog progressDialog;

    public abstract void ReloadUIText();

    void Start()
    {
        ReloadUIText();
    }

    public void ShowProgressDialog(string message, int timeout, Action onCancel)
    {
        // Closing first keeps a replaced dialog from staying open with nothing holding it.
        CloseProgressDialog();
        var builder = new ProgressDialog.Builder().SetMessage(message).SetTimeout(timeout).EnableAutoClose();
        if (onCancel != null)
        {
            builder.SetOnClickCancelListener(onCancel);
        }
        progressDialog = builder.Show();
    }

    public void CloseProgressDialog()
    {
        progressDialog?.Dismiss();
        progressDialog = null;
    }

    public void ShowAlertDialog(string title, string message, Action onOk = null)
    {
        // Alerts are not tracked; each one closes only through its OK button.
        new AlertDialog.Builder().SetTitle(title).SetMessage(message).SetPositiveButton(R.rstring.ok, onOk).Show();
    }
}
