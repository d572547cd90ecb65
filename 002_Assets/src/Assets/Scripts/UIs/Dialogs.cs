/*
 * Builds modal dialogs in code. Each Show creates a root GameObject holding its own canvas, then
 * adds text labels and buttons under it through DialogParts. The alert's one button destroys the
 * root and then runs its callback. A progress dialog shares one cancel action between its optional
 * cancel button and an optional Timeout component on the root, and Dismiss destroys the root at
 * most once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A modal message with one button
/// </summary>
public class AlertDialog
{
    private GameObject root;

    public class Builder
    {
        private string title = "";
        private string message = "";
        private string positiveText = "OK";
        private Action onPositive;

        public Builder SetTitle(string title) { this.title = title; return this; }
        public Builder SetMessage(string message) { this.message = message; return this; }
        public Builder SetPositiveButton(string text, Action onClick) { positiveText = text; onPositive = onClick; return this; }

        public AlertDialog Show()
        {
            var dialog = new AlertDialog { root = DialogParts.Root("AlertDialog") };
            DialogParts.Label(dialog.root, "title", title);
            DialogParts.Label(dialog.root, "message", message);
            DialogParts.Button(dialog.root, "positiveButton", positiveText, () =>
            {
                // The root is destroyed before the callback runs, so the dialog still closes if
                // the callback throws.
                UnityEngine.Object.Destroy(dialog.root);
                onPositive?.Invoke();
            });
            return dialog;
        }
    }
}

/// <summary>
/// A modal "in progress" message; with a timeout and auto-close it closes itself, as a cancel would
/// </summary>
public class ProgressDialog
{
    private GameObject root;

    public class Builder
    {
        private string message = "";
        private int timeout;
        private bool autoClose;
        private Action onCancel;

        public Builder SetMessage(string message) { this.message = message; return this; }
        public Builder SetTimeout(int seconds) { timeout = seconds; return this; }
        public Builder EnableAutoClose() { autoClose = true; return this; }
        public Builder SetOnClickCancelListener(Action onCancel) { this.onCancel = onCancel; return this; }

        public ProgressDialog Show()
        {
            var dialog = new ProgressDialog { root = DialogParts.Root("ProgressDialog") };
            DialogParts.Label(dialog.root, "message", message);
            // The cancel button and the timeout both run this. The dialog closes first and
            // onCancel runs after, if set, so a timed-out dialog closes even with no listener.
            Action cancel = () =>
            {
                dialog.Dismiss();
                onCancel?.Invoke();
            };
            if (onCancel != null)
            {
                DialogParts.Button(dialog.root, "cancelButton", "Cancel", () => cancel());
            }
            // A timeout alone does nothing: SetTimeout(10) without EnableAutoClose adds no
            // Timeout, and a timeout of 0 or less never auto-closes.
            if (timeout > 0 && autoClose)
            {
                dialog.root.AddComponent<DialogParts.Timeout>().Set(timeout, cancel);
            }
            return dialog;
        }
    }

    public void Dismiss()
    {
        // Clearing root makes a second call a no-op, for example when the button and the timeout
        // both fire.
        if (root != null)
        {
            UnityEngine.Object.Destroy(root);
            root = null;
        }
    }
}

static class DialogParts
{
    // a dialog is a canvas of its own, drawn over the screens and taking their clicks
    public static GameObject Root(string name)
    {
        var root = new GameObject(name);
        root.AddComponent<Canvas>().sortingOrder = 100;
        root.AddComponent<GraphicRaycaster>();
        return root;
    }

    public static void Label(GameObject parent, string name, string text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<Text>().text = text;
    }

    public static void Button(GameObject parent, string name, string text, Action onClick)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() => onClick());
        Label(go, "label", text);
    }

    public class Timeout : MonoBehaviour
    {
        private float left;
        private Action onTimeout;

        public void Set(float seconds, Action onTimeout)
        {
            left = seconds;
            this.onTimeout = onTimeout;
        }

        void Update()
        {
            // The countdown uses scaled frame time, so Set(3, f) calls f on the first frame at
            // which at least 3 s have passed.
            left -= Time.deltaTime;
            if (left <= 0f && onTimeout != null)
            {
                // The callback is cleared before it runs, so it fires once even if it throws or
                // the object lives on for the rest of the frame.
                var call = onTimeout;
                onTimeout = null;
                call();
            }
        }
    }
}
