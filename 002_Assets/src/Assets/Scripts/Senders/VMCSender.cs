/*
 * Streams the pose of a MOXIController avatar over OSC as VMC-style messages. SetAvatar must run
 * first: it stores the controller and takes the first avatar bone as the root, and until it runs
 * Update sends nothing. On each frame with enableSendVMC set, Update puts three kinds of message
 * into one bundle: a root message, one bone message for each device bone that has a transform, and
 * a closing OK message. It sends that bundle through the uOscClient on the same GameObject, and
 * SetIp points that client at a new address and port.
 */
using SYVEVO;
using UnityEngine;
using uOSC;

public class VmcSender : MonoBehaviour
{
    MOXIController mc;

    public bool enableSendVMC;

    uOscClient client;
    cAvatarBone dHipBone;
    
    Vector3 defaultHipPosition;
    cAvatarBone dRootBone;
    private void Awake()
    {
        client = GetComponent<uOscClient>();
    }
    public void SetAvatar(MOXIController mc)
    {
        this.mc = mc;

        dHipBone = mc.GetAvatarBones().Find(ab => ab.iControllerId == (int)eDeviceID.HIP);
        // The default hip position is read from the parent of the HIP bone, in local space.
        var hipTr = mc.FindDeviceBone(eDeviceID.HIP).bone.parent;
        Debug.Log($"=========={hipTr.name}======");
        defaultHipPosition = hipTr.localPosition;
        dRootBone = mc.GetAvatarBones()[0];
    }
    public void SetIp(string ip, int port)
    {
        client.address = ip;
        client.port = port;
    }
    private void Update()
    {
        if (!enableSendVMC || mc == null)
            return;

        var bundle = new Bundle();

        // The root pose is the local position and rotation of the first avatar bone.
        bundle.Add(GetVMCRootMessage(dRootBone.trBone.localPosition, dRootBone.trBone.localRotation));

        foreach (var deviceBone in mc.GetDeviceBones())
        {
            // Device bones without a transform are skipped, so the bundle can hold fewer bone
            // messages than there are device bones.
            if(deviceBone.bone != null)
                bundle.Add(GetVMCBoneMessage(MappingDeviceBoneToHumanBodyBone(deviceBone.dId), deviceBone.bone.localPosition, deviceBone.bone.localRotation));
        }

        // A closing marker with the value 1 goes after all the bone messages in every bundle.
        bundle.Add(new Message("/VMC/Ext/OK", 1));

        client.Send(bundle);
    }
    /// <summary>
    /// Sends a single root message right away, outside the per-frame bundle; GetVMCRootMessage
    /// builds the same message without sending it.
    /// </summary>
    public void SendVMCRoot(Vector3 position, Quaternion rotation)
    {
        client.Send(new Message($"/VMC/Ext/Root/Pos", "root", position.x, position.y, position.z, rotation.x,rotation.y,rotation.z,rotation.w));
    }
    public void SendVMCBone(HumanBodyBones bone,Vector3 position, Quaternion rotation)
    {
        client.Send(new Message($"/VMC/Ext/Bone/Pos", $"{bone}", position.x, position.y, position.z, rotation.x,rotation.y,rotation.z,rotation.w));
    }
    public Message GetVMCRootMessage(Vector3 position, Quaternion rotation)
    {
        return new Message($"/VMC/Ext/Root/Pos", "root", position.x, position.y, position.z, rotation.x,rotation.y,rotation.z,rotation.w);
    }
    /// <summary>
    /// The bone is sent as the enum's name, e.g. HumanBodyBones.LeftUpperArm becomes
    /// "LeftUpperArm". The name is followed by position x, y, z and then rotation x, y, z, w.
    /// </summary>
    public Message GetVMCBoneMessage(HumanBodyBones bone, Vector3 position, Quaternion rotation)
    {
        return new Message($"/VMC/Ext/Bone/Pos", $"{bone}", position.x, position.y, position.z, rotation.x,rotation.y,rotation.z,rotation.w);
    }

    public void OnClientStarted(string address, int port)
    {
        Debug.Log($"<color=red>Start Client (address: {address}, port: {port})</color>");
    }

    public void OnClientStopped(string address, int port)
    {
        Debug.Log($"<color=red>Stop Client (address: {address}, port: {port})</color>");
    }
    /// <summary>
    /// Converts a device id to a Unity humanoid bone. The chest device maps to Spine, and any id
    /// not listed falls back to Chest.
    /// </summary>
    public HumanBodyBones MappingDeviceBoneToHumanBodyBone(eDeviceID did)
    {
        switch (did)
        {
            case eDeviceID.CHEST : return HumanBodyBones.Spine;
            case eDeviceID.LEFT_ARM : return HumanBodyBones.LeftUpperArm;
            case eDeviceID.LEFT_FOREARM : return HumanBodyBones.LeftLowerArm;
            case eDeviceID.RIGHT_ARM : return HumanBodyBones.RightUpperArm;
            case eDeviceID.RIGHT_FOREARM : return HumanBodyBones.RightLowerArm;
            case eDeviceID.HIP : return HumanBodyBones.Hips;
            case eDeviceID.LEFT_THIGH : return HumanBodyBones.LeftUpperLeg;
            case eDeviceID.LEFT_CALF : return HumanBodyBones.LeftLowerLeg;
            case eDeviceID.RIGHT_THIGH : return HumanBodyBones.RightUpperLeg;
            case eDeviceID.RIGHT_CALF : return HumanBodyBones.RightLowerLeg;
            case eDeviceID.HEAD : return HumanBodyBones.Head;
            case eDeviceID.LEFT_WRIST : return HumanBodyBones.LeftHand;
            case eDeviceID.RIGHT_WRIST : return HumanBodyBones.RightHand;
            case eDeviceID.LEFT_FOOT : return HumanBodyBones.LeftFoot;
            case eDeviceID.RIGHT_FOOT : return HumanBodyBones.RightFoot;
            default: return HumanBodyBones.Chest;
        }
    }
}
