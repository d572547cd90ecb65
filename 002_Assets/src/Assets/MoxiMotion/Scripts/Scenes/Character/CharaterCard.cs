using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A character file's card on the characters screen: its VRM meta, and a toggle that calls onClickListener
/// </summary>
[RequireComponent(typeof(Toggle))]
public class CharaterCard : MonoBehaviour
{
    public TMP_Text nameText;

    [HideInInspector]
    public string filePath;
    [HideInInspector]
    public VRM.VRMMetaObject meta;
    public Action onClickListener;

    void Awake()
    {
        GetComponent<Toggle>().onValueChanged.AddListener(_ => onClickListener?.Invoke());
    }

    /// <summary>
    /// Reads the file's meta; false when the file is no VRM
    /// </summary>
    public bool Init(string path)
    {
        filePath = path;
        try
        {
            using (var context = new VRM.VRMImporterContext(new VRM.VRMData(new UniGLTF.GlbFileParser(path).Parse())))
            {
                meta = context.ReadMeta();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{path}: {e.Message}");
            return false;
        }
        nameText.text = string.IsNullOrEmpty(meta.Title) ? System.IO.Path.GetFileNameWithoutExtension(path) : meta.Title;
        return true;
    }
}
