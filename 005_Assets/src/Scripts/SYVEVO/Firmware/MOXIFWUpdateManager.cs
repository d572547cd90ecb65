/*
 * Fetches the newest firmware version text for seven device model strings from a web service when
 * the component starts, and stores each one in a static dictionary. For three of the models it
 * also downloads the firmware binary into a tmp folder under Unity's persistent data path.
 * Requests run as coroutines that report back through callbacks, so the dictionary fills only
 * after they finish, and the static GetLatestVersion and GetDfuFilePath return an empty string or
 * null until then. The binary's file name is an HMAC of the version keyed by the model string, so
 * a new version gets a new file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

public class MOXIFWUpdateManager : MonoBehaviour
{
    /// <summary>
    /// The dictionary is static so the static lookups work without an instance; TryAdd keeps the
    /// first version stored for a model, so a later fetch for the same model does not replace it.
    /// </summary>
    private static readonly Dictionary<string, string> DeviceLatestVersion = new Dictionary<string, string>();

    private const string V100 = "IC18121-BMX";
    private const string S100 = "IR23071-ST";
    private const string TRANSPONDER_USB = "IR23072-ST";
    private const string TRANSPONDER_BT = "IR23072-default";
    private const string MOTI_V1_BMX = "HR19011-BMX1";
    private const string MOTI_V1_ST = "HR19011-ST01";
    private const string MOTI_V2_ST = "MR23121-ST02";
    
    /// <summary>
    /// Only these models get a binary download; the other four are looked up for their version text
    /// alone.
    /// </summary>
    private readonly List<string> NeedDownloadUpdateFileList = new List<string>{V100,S100,TRANSPONDER_USB};
    
    void Start()
    {
        GetVersionAndDownload(V100);
        GetVersionAndDownload(S100);
        GetVersionAndDownload(TRANSPONDER_USB);
        GetVersionAndDownload(TRANSPONDER_BT);
        GetVersionAndDownload(MOTI_V1_BMX);
        GetVersionAndDownload(MOTI_V1_ST);
        GetVersionAndDownload(MOTI_V2_ST);

        foreach (var version in DeviceLatestVersion)
        {
            Debug.Log(version.Key + "=" + version.Value);
        }
    }

    /// <summary>
    /// A failed version request or a failed download restarts the whole lookup for the model with
    /// retry raised by one, and no further request starts once retry reaches 3.
    /// </summary>
    private void GetVersionAndDownload(string deviceModelInfo, int retry = 0)
    {
        if (retry >= 3) return;
        StartCoroutine(Dalnetro_GetLatestVersion(deviceModelInfo, (version) =>
        {
            Debug.Log("DFU Dalnetro_GetLatestVersion "+deviceModelInfo+" = "+version);
            DeviceLatestVersion.TryAdd(deviceModelInfo, version);
            
            if (NeedDownloadUpdateFileList.Contains(deviceModelInfo))
            {
                var fn = SHA256(version, deviceModelInfo);
                
                // The download is skipped when a file with this hashed name already exists, so
                // each version is fetched once.
                if(!CheckDfuFile(fn)) StartCoroutine(Dalnetro_DownloadLatestVersion(deviceModelInfo,  (data) =>
                {
                    Debug.Log($"DFU Dalnetro_DownloadLatestVersion {deviceModelInfo} = {data.Length}");
                    MakeDfuFile(fn, data);
                }, ()=>GetVersionAndDownload(deviceModelInfo, ++retry)));
            }
            
        }, ()=>GetVersionAndDownload(deviceModelInfo, ++retry)));
    }

    /// <summary>
    /// The transponder ID returns its USB and Bluetooth versions joined by a comma, and any other
    /// unlisted ID is used as a dictionary key directly. A model that has not been fetched yet
    /// makes the indexer throw, and that is caught and turned into an empty string.
    /// </summary>
    public static string GetLatestVersion(string pid)
    {
        try 
        {
            switch (pid)
            {
                case "IC-18121":
                    return DeviceLatestVersion[V100];
                case "IR23071":
                    return DeviceLatestVersion[S100];
                case "IR23072":
                    return DeviceLatestVersion[TRANSPONDER_USB]+","+DeviceLatestVersion[TRANSPONDER_BT];
                default :
                    return DeviceLatestVersion[pid];
            }
        }
        catch
        {
            Debug.Log($"GetLatestVersion FAIL = {pid}");
            return "";
        }
    }

    public static FileInfo GetDfuFilePath(string pid)
    {
        Debug.Log($"GetDfuFilePath : {pid}");
        string filepath;
        switch (pid)
        {
            case "IC-18121":
                filepath = SHA256(DeviceLatestVersion.GetValueOrDefault(V100, ""), V100);   // not fetched yet: no file
                break;
            case "IR23071":
                filepath = SHA256(DeviceLatestVersion.GetValueOrDefault(S100, ""), S100);
                break;
            case "IR23072":
                filepath = SHA256(DeviceLatestVersion.GetValueOrDefault(TRANSPONDER_USB, ""), TRANSPONDER_USB);
                break;
            default :
                return null;
        }

        return CheckDfuFile(filepath) ? new FileInfo(GetDfuFileFolder() + "/" + filepath) : null;
    }
    
    static string GetDfuFileFolder()
    {
        var folderPath = Application.persistentDataPath + "/tmp";
        
        if(!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
        
        return folderPath;
    }
    
    static bool CheckDfuFile(string fileName)
    {
        // The match is by substring on full paths, so any file whose path contains the hashed name
        // counts as present.
        foreach (string file in Directory.GetFiles(GetDfuFileFolder()))
        {
            if (file.Contains(fileName))
                return true;
        }
        return false;
    }
    
    void MakeDfuFile(string name, byte[] data)
    {
        var path = GetDfuFileFolder()+"/"+name;
        File.WriteAllBytes(path, data);
        Debug.Log($"MakeDfuFile : {path}");
    }

    /// <summary>
    /// Computes HMAC-SHA256 over data keyed by key; the 32 hash bytes become 64 lowercase hex
    /// characters once BitConverter's dashes are removed.
    /// </summary>
    static string SHA256(string data, string key)
    {
        var encoding = new UTF8Encoding();
        using HMACSHA256 hmac = new HMACSHA256(encoding.GetBytes(key));
        byte[] hash = hmac.ComputeHash(encoding.GetBytes(data));
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }

    #region LocalCI

        private static Dictionary<string, string> DalnetroHeaders => new Dictionary<string, string>
        {
            {"Content-Type", "application/json"}
        };

        /// <summary>
        /// An environment variable can replace the base address; the fixed address is used only
        /// when that variable is unset.
        /// </summary>
        private static string DALNETRO_BASE_URL => Environment.GetEnvironmentVariable("MOXI_FIRMWARE_URL") ?? "https://updates.example/api"; // development
        
        public static IEnumerator Dalnetro_GetLatestVersion(string deviceModelInfo, UnityAction<string> onSuccess, UnityAction onFail)
        {
            // A model string such as IR23072-default splits at '-' into IR23072 and default, which
            // become consecutive path segments of the request.
            string[] modelAndRevision = deviceModelInfo.Split("-");
            string deviceModel = modelAndRevision[0];
            string deviceRevision = modelAndRevision[1];
            using var www = UnityWebRequest.Get($"{DALNETRO_BASE_URL}/firmware/{deviceModel}/{deviceRevision}/latest");
            foreach (var header in DalnetroHeaders)
            {
                www.SetRequestHeader(header.Key, header.Value);
            }
            
            // The callbacks run only after the request completes; on success the response body
            // text is passed on unchanged, and that text is what gets stored and hashed.
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                onFail?.Invoke();
            }
            else
            {
                var data = www.downloadHandler.text;
                Debug.Log($"Dalnetro_GetLatestVersion = {data}");
                onSuccess(data);
            }
        }

        public static IEnumerator Dalnetro_DownloadLatestVersion(string deviceModelInfo, UnityAction<byte[]> onSuccess, UnityAction onFail)
        {
            string[] modelAndRevision = deviceModelInfo.Split("-");
            string deviceModel = modelAndRevision[0];
            string deviceRevision = modelAndRevision[1];
            using UnityWebRequest www = UnityWebRequest.Get($"{DALNETRO_BASE_URL}/firmware/{deviceModel}/{deviceRevision}/latest/download");
            foreach (var header in DalnetroHeaders)
            {
                www.SetRequestHeader(header.Key, header.Value);
            }
            
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log($"Dalnetro_GetLatestVersion = Fail");
                onFail?.Invoke();
            }
            else
            {
                var data = www.downloadHandler.data;
                Debug.Log($"Dalnetro_GetLatestVersion = {data.Length}");
                onSuccess(data);
            }
        }

        #endregion
}
