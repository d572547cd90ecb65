/*
 * Sends tracker positions and rotations for a MOXIController avatar over OSC, with positions
 * scaled to the user's height. SetAvatar records the chest transform, the hip's starting world
 * position and the head's starting height. Update does nothing until SetAvatar has run and
 * enableSend is set. On each frame, Update takes how far the hip has moved from its start and
 * subtracts that from every position, so the set stays anchored where the hip began. It then sends
 * a head position plus eight numbered trackers.
 */
using SYVEVO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using uOSC;

public class VrcSender : MonoBehaviour
{
    MOXIController avatar;
    public float userHeight = 1.7f;

    Transform chest;

    public bool enableSend;

    uOscClient client;

    float headHeight;
    /// <summary>
    /// The user's height divided by the avatar's head height at SetAvatar, e.g. 1.7 / 1.5 ≈ 1.13.
    /// It is read on every send, so a change to userHeight takes effect at once.
    /// </summary>
    float scale => userHeight / headHeight;
    Vector3 rootPosition;

    UniHumanoid.Humanoid hd;
    private void Awake()
    {
        client = GetComponent<uOscClient>();
    }
    public void SetAvatar(MOXIController mc)
    {
        avatar = mc;

        chest = mc.FindDeviceBone(eDeviceID.CHEST).bone;
        hd = mc.GetTargetAvatar().GetComponent<UniHumanoid.Humanoid>();
        // Prefers the humanoid's Chest bone, then UpperChest, found by name among the target
        // avatar's transforms. If the humanoid has neither, the CHEST device bone is kept.
        if (hd.GetBoneTransform(HumanBodyBones.Chest) != null)
        {
            var trs = mc.GetTargetAvatar().GetComponentsInChildren<Transform>();
            chest = trs.First(t => t.name == hd.Chest.name);
        }
        else if (hd.GetBoneTransform(HumanBodyBones.UpperChest) != null)
        {
            var trs = mc.GetTargetAvatar().GetComponentsInChildren<Transform>();
            chest = trs.First(t => t.name == hd.UpperChest.name);
        }

        rootPosition = mc.FindDeviceBone(eDeviceID.HIP).bone.position;
        headHeight = mc.FindDeviceBone(eDeviceID.HEAD).bone.position.y;
    }
    public void SetIp(string ip, int port)
    {
        client.address = ip;
        client.port = port;
    }
    private void Update()
    {
        if (!enableSend || avatar == null)
            return;

        // The hip's offset since SetAvatar. For example, if the hip has moved by (0.3, 0, 0), a
        // head at (0.3, 1.5, 0) becomes (0, 1.5, 0) before scaling.
        var currentPosition = avatar.FindDeviceBone(eDeviceID.HIP).bone.position - rootPosition;

        SendHeadOSC(avatar.FindDeviceBone(eDeviceID.HEAD).bone.position - currentPosition);
        SendTrackerOSC(1, avatar.FindDeviceBone(eDeviceID.HIP).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.HIP).bone.eulerAngles);
        // The position comes from the chosen chest transform, but the rotation comes from the
        // CHEST device bone.
        SendTrackerOSC(2, chest.position - currentPosition, avatar.FindDeviceBone(eDeviceID.CHEST).bone.eulerAngles);
        // Each tracker pairs one bone's position with another bone's rotation; here the left
        // calf's position goes with the left thigh's angles.
        SendTrackerOSC(3, avatar.FindDeviceBone(eDeviceID.LEFT_CALF).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.LEFT_THIGH).bone.eulerAngles);
        SendTrackerOSC(4, avatar.FindDeviceBone(eDeviceID.RIGHT_CALF).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.RIGHT_THIGH).bone.eulerAngles);
        SendTrackerOSC(5, avatar.FindDeviceBone(eDeviceID.LEFT_FOOT).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.LEFT_CALF).bone.eulerAngles);
        SendTrackerOSC(6, avatar.FindDeviceBone(eDeviceID.RIGHT_FOOT).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.RIGHT_CALF).bone.eulerAngles);
        SendTrackerOSC(7, avatar.FindDeviceBone(eDeviceID.LEFT_FOREARM).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.LEFT_ARM).bone.eulerAngles);
        SendTrackerOSC(8, avatar.FindDeviceBone(eDeviceID.RIGHT_FOREARM).bone.position - currentPosition, avatar.FindDeviceBone(eDeviceID.RIGHT_ARM).bone.eulerAngles);
    }
    public void SendHeadOSC(Vector3 position)
    {
        position *= scale;
        var address = "/tracking/trackers/head/position";
        client.Send(address, position.x, position.y,position.z);
    }
    public void SendTrackerOSC(int index, Vector3 position, Vector3 rotation)
    {
        var pAddress = $"/tracking/trackers/{index}/position";
        var rAddress = $"/tracking/trackers/{index}/rotation";
        // Only the position is scaled; the rotation is sent as the Euler angles it was given.
        position *= scale;
        client.Send(pAddress, position.x, position.y,position.z);
        client.Send(rAddress, rotation.x, rotation.y, rotation.z);
    }

    public void OnClientStarted(string address, int port)
    {
        Debug.Log($"<color=red>Start Client (address: {address}, port: {port})</color>");
    }

    public void OnClientStopped(string address, int port)
    {
        Debug.Log($"<color=red>Stop Client (address: {address}, port: {port})</color>");
    }
}
