// Stand-in for AnotherFileBrowser (the Windows open-file dialog, on Ookii.Dialogs; a Unity package): the dialog
// is the text screen: it prints its filter and takes the path the user types (`type filePath PATH`), or ""
// when cancelled (`click cancel`).
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AnotherFileBrowser.Windows
{
    public class BrowserProperties
    {
        public string title = "Open";
        public string filter;
        public int filterIndex;
    }

    public class FileBrowser
    {
        public void OpenFileBrowser(BrowserProperties properties, Action<string> filepath)
        {
            var dialog = new GameObject("FileBrowser");
            var label = new GameObject("filter");
            label.transform.SetParent(dialog.transform, false);
            label.AddComponent<Text>().text = properties.title + " " + properties.filter;
            var input = new GameObject("filePath");
            input.transform.SetParent(dialog.transform, false);
            input.AddComponent<InputField>().onEndEdit.AddListener(path =>
            {
                UnityEngine.Object.Destroy(dialog);
                filepath(path);
            });
            var cancel = new GameObject("cancel");
            cancel.transform.SetParent(dialog.transform, false);
            cancel.AddComponent<Button>().onClick.AddListener(() =>
            {
                UnityEngine.Object.Destroy(dialog);
                filepath("");
            });
        }
    }
}

namespace Ookii.Dialogs
{
    /// <summary>The dialog library AnotherFileBrowser draws with on Windows.</summary>
    public class VistaOpenFileDialog
    {
    }
}
