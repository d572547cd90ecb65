using System;
using System.Collections.Generic;
using uOSC;
using UnityEngine;

/// <summary>
/// Receives the StretchSense gloves' finger data (Hand Engine's OSC stream, over UDP on the set port) while the
/// receiver is on, and turns the avatar's finger bones. A finger bone arrives as a VMC bone message:
/// /VMC/Ext/Bone/Pos (string HumanBodyBones name, px, py, pz, qx, qy, qz, qw), local to the bone's parent.
/// </summary>
[RequireComponent(typeof(uOscServer))]
public class StretchSenseController : MonoBehaviour
{
    private Animator targetAvatar;
    private uOscServer server;
    private readonly Dictionary<Transform, Quaternion> fingers = new Dictionary<Transform, Quaternion>();

    void Awake()
    {
        server = GetComponent<uOscServer>();
        server.enabled = false;
        server.onDataReceived.AddListener(OnDataReceived);
    }

    public void SetTargetAvatar(Animator avatar)
    {
        targetAvatar = avatar;
        fingers.Clear();
    }

    /// <summary>
    /// Whether the avatar has the finger bones the gloves drive
    /// </summary>
    public bool CheckAvatarBone()
    {
        if (targetAvatar == null) return false;
        foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
        {
            if (IsFinger(bone) && targetAvatar.GetBoneTransform(bone) != null) return true;
        }
        return false;
    }

    public void Init(SettingData data)
    {
        server.port = data.stretchSensePort;
        server.enabled = data.stretchSenseReceiver;
    }

    private static bool IsFinger(HumanBodyBones bone)
    {
        return bone >= HumanBodyBones.LeftThumbProximal && bone <= HumanBodyBones.RightLittleDistal;
    }

    private void OnDataReceived(Message message)
    {
        if (message.address != "/VMC/Ext/Bone/Pos" || message.values.Length < 8 || targetAvatar == null) return;
        if (!Enum.TryParse((string)message.values[0], out HumanBodyBones bone) || !IsFinger(bone)) return;
        Transform t = targetAvatar.GetBoneTransform(bone);
        if (t == null) return;
        fingers[t] = new Quaternion((float)message.values[4], (float)message.values[5], (float)message.values[6], (float)message.values[7]);
    }

    // while the suit captures, MOXIManager sets the avatar's bones in its LateUpdate: the glove's fingers stand over them
    void LateUpdate()
    {
        if (!server.enabled) fingers.Clear();
        foreach (var finger in fingers) finger.Key.localRotation = finger.Value;
    }
}
