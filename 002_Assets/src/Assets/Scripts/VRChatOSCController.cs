/*
 * Sends the head and eight tracker poses from a MoxiAvatarController's skeleton over OSC on every
 * frame, through the uOscClient on the same GameObject. It has no enable flag, no hip anchoring
 * and no setup call. The avatar field must be set before the first Update. Positions are taken in
 * world space, scaled, logged and sent on each call.
 */
using UnityEngine;
using uOSC;
using SYVEVO;

public class VRChatOSCController : MonoBehaviour
{
    public MoxiAvatarController avatar;

    public float userHeight = 1.7f;
    public Transform chest;

    uOscClient client;
    float scale;

    private void Start()
    {
        client = GetComponent<uOscClient>();
    }
    // Update is called once per frame
    void Update()
    {
        // Recomputed every frame from the current head height. For example, userHeight 1.7 over a
        // head at y 1.5 gives about 1.13, so a head at (0, 1.5, 0) is sent as (0, 1.7, 0).
        scale = userHeight / avatar.Skeleton[MoxiEnum.MoxiPosition.Head].position.y;
        
        SendHeadOSC(avatar.Skeleton[MoxiEnum.MoxiPosition.Head].position);
        SendTrackerOSC(1, avatar.Skeleton[MoxiEnum.MoxiPosition.Hip].position, avatar.Skeleton[MoxiEnum.MoxiPosition.Hip].eulerAngles);
        SendTrackerOSC(2, avatar.Skeleton[MoxiEnum.MoxiPosition.Chest].position, avatar.Skeleton[MoxiEnum.MoxiPosition.Chest].eulerAngles);
        // As with the other trackers, one bone's position goes with another bone's rotation; here
        // the left calf's position goes with the left thigh's angles.
        SendTrackerOSC(3, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftCalf].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftThigh].eulerAngles);
        SendTrackerOSC(4, avatar.Skeleton[MoxiEnum.MoxiPosition.RightCalf].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RightThigh].eulerAngles);
        SendTrackerOSC(5, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftFoot].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftCalf].eulerAngles);
        SendTrackerOSC(6, avatar.Skeleton[MoxiEnum.MoxiPosition.RightFoot].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RightCalf].eulerAngles);
        SendTrackerOSC(7, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftForearm].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LeftArm].eulerAngles);
        SendTrackerOSC(8, avatar.Skeleton[MoxiEnum.MoxiPosition.RightForearm].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RightArm].eulerAngles);
    }
    public void SendHeadOSC(Vector3 position)
    {
        position *= scale;
        Debug.Log($"Head {position}");
        var address = "/tracking/trackers/head/position";
        client.Send(address, position.x, position.y,position.z);
    }
    public void SendTrackerOSC(int index, Vector3 position, Vector3 rotation)
    {
        var pAddress = $"/tracking/trackers/{index}/position";
        var rAddress = $"/tracking/trackers/{index}/rotation";
        // Only the position is scaled; the rotation is sent as the Euler angles it was given.
        position *= scale;
        Debug.Log($"trackers {index} {position}");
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
