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
        scale = userHeight / avatar.Skeleton[MoxiEnum.MoxiPosition.HEAD].position.y;
        
        SendHeadOSC(avatar.Skeleton[MoxiEnum.MoxiPosition.HEAD].position);
        SendTrackerOSC(1, avatar.Skeleton[MoxiEnum.MoxiPosition.HIP].position, avatar.Skeleton[MoxiEnum.MoxiPosition.HIP].eulerAngles);
        SendTrackerOSC(2, avatar.Skeleton[MoxiEnum.MoxiPosition.CHEST].position, avatar.Skeleton[MoxiEnum.MoxiPosition.CHEST].eulerAngles);
        SendTrackerOSC(3, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTLOWERLEG].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTUPPERLEG].eulerAngles);
        SendTrackerOSC(4, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTLOWERLEG].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTUPPERLEG].eulerAngles);
        SendTrackerOSC(5, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTFOOT].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTLOWERLEG].eulerAngles);
        SendTrackerOSC(6, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTFOOT].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTLOWERLEG].eulerAngles);
        SendTrackerOSC(7, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTLOWERARM].position, avatar.Skeleton[MoxiEnum.MoxiPosition.LEFTUPPERARM].eulerAngles);
        SendTrackerOSC(8, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTLOWERARM].position, avatar.Skeleton[MoxiEnum.MoxiPosition.RIGHTUPPERARM].eulerAngles);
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
