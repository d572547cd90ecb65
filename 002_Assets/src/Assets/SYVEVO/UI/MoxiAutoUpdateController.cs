/*
 * Checks a remote version file at startup and, if it is newer than Application.version, fetches
 * localized release notes and shows an update dialog. When the user clicks update, the installer
 * is downloaded with progress shown on a slider. The installer is then written to the temporary
 * cache folder and launched, and the app quits. The base address comes from an environment
 * variable, with a built-in default.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

public class MoxiAutoUpdateController : MoxiUI
{
    /// <summary>
    /// Re-read on every access, so a changed environment variable takes effect on the next request.
    /// </summary>
    private static string UPDATE_BASE_URL => Environment.GetEnvironmentVariable("MOXI_UPDATE_URL") ?? "https://updates.example/moxi-vista";
    private static string VERSION_URL => UPDATE_BASE_URL + "/version.txt";
    private static string AUTO_UPDATE_URL => UPDATE_BASE_URL + "/MOXI Vista-AutoUpdate.exe";
    private static string RELEASE_NOTE_TW_URL => UPDATE_BASE_URL + "/ReleaseNote_TW.txt";
    private static string RELEASE_NOTE_EN_URL => UPDATE_BASE_URL + "/ReleaseNote_EN.txt";

    public GameObject autoUpdateCanvas;
    public GameObject messagePanel;
    public TMP_Text title;
    public TMP_Text message;
    public TMP_Text updateButton;

    public GameObject progressPanel;
    public TMP_Text progressTitleText;
    public TMP_Text progressText;
    public Slider progressBar;

    void Start()
    {
        // The callback gets true when the running version is at least the remote one. Only false
        // leads to the release notes and the dialog. On a failed request the callback is never
        // called, so no dialog appears.
        CheckVersion((result) =>
        {
            if (!result)
            {
                var settingData = MoxiVPrefs.GetSettingData();
                StartCoroutine(GetReleaseNote(settingData.language, (text) =>
                {
                    message.text = text;
                    ShowAutoUpdateDialog();
                }));
            }
        });

        // Runs right after the coroutine starts, before any response, so the release-note text set
        // later in the callback overwrites the default message.
        ReloadUIText();
    }

    public void ShowAutoUpdateDialog()
    {
        autoUpdateCanvas.SetActive(true);
        messagePanel.SetActive(true);
        progressPanel.SetActive(false);
    }

    public void CloseAutoUpdateDialog()
    {
        autoUpdateCanvas.SetActive(false);
        messagePanel.SetActive(true);
        progressPanel.SetActive(false);
    }

    public void ShowProgressView()
    {
        messagePanel.SetActive(false);
        progressPanel.SetActive(true);
    }

    public void OnClickUpdateButton()
    {
        ShowProgressView();
        UpdateApplication();
    }

    public void CheckVersion(UnityAction<bool> onCheckFinish)
    {
        StartCoroutine(GetVersion(onCheckFinish));
    }

    IEnumerator GetVersion(UnityAction<bool> onCheckFinish)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(VERSION_URL))
        {
            yield return webRequest.SendWebRequest();

            switch (webRequest.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.DataProcessingError:
                    Debug.LogError(": Error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.ProtocolError:
                    Debug.LogError(": HTTP Error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.Success:
                    Debug.Log(":\nReceived: " + webRequest.downloadHandler.text);
                    string newVersion = webRequest.downloadHandler.text.Trim();
                    // System.Version compares component by component: a local 1.2.10 against a
                    // remote 1.2.9 gives a result ≥ 0, so no update. A trimmed response that
                    // Version cannot parse throws here.
                    onCheckFinish(new Version(Application.version).CompareTo(new Version(newVersion)) >= 0);
                    break;
            }
        }
    }

    public void UpdateApplication()
    {
        StartCoroutine(GetInstaller((p) =>
        {
            // Progress runs 0 to 1; truncation shows 0.999 as 99%.
            progressText.text = $"{(int) (p * 100)}%";
            progressBar.value = p;
        }));
    }

    IEnumerator GetInstaller(UnityAction<float> onProgressUpdate)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(AUTO_UPDATE_URL))
        {
            var req = webRequest.SendWebRequest();

            // Polls once per frame while the download runs, so the bar only moves while the
            // request is in flight.
            while (!req.isDone)
            {
                onProgressUpdate(req.progress);
                yield return null;
            }

            switch (webRequest.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.DataProcessingError:
                case UnityWebRequest.Result.ProtocolError:
                    Debug.LogError("HTTP Error: " + webRequest.error);
                    ShowAlertDialog(R.rstring.error, R.rstring.error_download_fail);
                    CloseProgressDialog();
                    break;
                case UnityWebRequest.Result.Success:
                    Debug.Log("Received: " + webRequest.downloadHandler.data.Length);
                    StartUpdateApplication(webRequest.downloadHandler.data);
                    break;
            }
        }
    }

    void StartUpdateApplication(byte[] data)
    {
        string path = Application.temporaryCachePath;
        // Deletes every file in the temporary cache folder before writing, so earlier installers
        // don't pile up there.
        var files = Directory.GetFiles(path);
        foreach (var f in files)
        {
            File.Delete(f);
        }

        // The tick count gives a new file name on each run.
        string filePath = $"{path}/{DateTime.Now.Ticks}.exe";
        File.WriteAllBytes(filePath, data);
        // Starts the installer and then quits at once.
        Process.Start(filePath);
        Application.Quit();
    }

    IEnumerator GetReleaseNote(int language, UnityAction<string> onFinish)
    {
        string url = RELEASE_NOTE_TW_URL;
        // Language 0 selects the TW release notes; any other value selects the EN ones.
        if (language != 0)
        {
            url = RELEASE_NOTE_EN_URL;
        }
        
        using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
        {
            yield return webRequest.SendWebRequest();

            switch (webRequest.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.DataProcessingError:
                case UnityWebRequest.Result.ProtocolError:
                    Debug.LogError("Error: " + webRequest.error);
                    ShowAlertDialog(R.rstring.error, R.rstring.error_download_fail);
                    CloseProgressDialog();
                    break;
                case UnityWebRequest.Result.Success:
                    Debug.Log(":\nReceived: " + webRequest.downloadHandler.text);
                    onFinish(webRequest.downloadHandler.text);
                    break;
            }
        }
    }

    public override void ReloadUIText()
    {
        title.text = R.rstring.title_update;
        message.text = R.rstring.msg_new_version;
        updateButton.text = R.rstring.update;
        progressTitleText.text = R.rstring.downloading;
    }
}
