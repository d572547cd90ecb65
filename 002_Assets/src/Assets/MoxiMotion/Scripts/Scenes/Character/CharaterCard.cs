using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A character file's card on the characters screen: its name and VRM 0.x meta, and a toggle that calls onClickListener
/// </summary>
[RequireComponent(typeof(Toggle))]
public class CharaterCard : MonoBehaviour
{
    public TMP_Text nameText;

    [HideInInspector]
    public string filePath;
    [HideInInspector]
    public VRM.VRMMetaObject meta;   // a VRM 0.x file's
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
        string title;
        try
        {
            var data = new UniGLTF.GlbFileParser(path).Parse();
            var vrm10 = UniVRM10.Vrm10Data.Parse(data);
            if (vrm10 != null)
            {
                title = vrm10.VrmExtension.Meta.Name;
            }
            else
            {
                using (var context = new VRM.VRMImporterContext(new VRM.VRMData(data)))
                {
                    meta = context.ReadMeta();
                }
                title = meta.Title;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning($"{path}: {e.Message}");
            return false;
        }
        nameText.text = string.IsNullOrEmpty(title) ? System.IO.Path.GetFileNameWithoutExtension(path) : title;
        return true;
    }
}
