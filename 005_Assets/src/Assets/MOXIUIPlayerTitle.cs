/*
 * Shows a floating label with a name and channel number above an avatar, turned to face the same
 * way as the main camera. Setup sets the label's height, text and the transform to follow. After
 * that, LateUpdate moves, turns and scales the label every frame, while UpdateInfo changes only
 * the text.
 */
using SYVEVO;
using TMPro;
using UnityEngine;

public class MOXIUIPlayerTitle : MonoBehaviour
{
    public TMP_Text playerInfoText;
    public Transform mainCameraTransform;

    private Vector3 positionOffset = new Vector3(0, 2, 0);
    private Transform followTransform;
    private float floorHeight;

    // Start is called before the first frame update
    void Start()
    {
        // The label stays hidden until Setup turns it on.
        playerInfoText.enabled = false;
    }

    public void Setup(Transform avatarTransform, string sName, int iChannel,float height)
    {
        // Only the y of the offset is used. The label sits at floorHeight plus this height, and
        // floorHeight keeps its default of 0 within this class.
        positionOffset.y = height;
        playerInfoText.enabled = true;
        followTransform = avatarTransform;
        if (playerInfoText != null)
        {
            playerInfoText.text = sName + "\n" + "Channel : " + iChannel.ToString();

            if (mainCameraTransform != null)
            {
                playerInfoText.transform.forward = mainCameraTransform.forward;
            }
        }
    }

    public void UpdateInfo(string sName, int iChannel)
    {
        if (playerInfoText != null)
        {
            playerInfoText.text = sName + "\n" + "Channel : " + iChannel.ToString();

            if (mainCameraTransform != null)
            {
                playerInfoText.transform.forward = mainCameraTransform.forward;
            }
        }
    }

    void LateUpdate()
    {
        if(followTransform != null && playerInfoText != null)
        {
            Vector3 pos = followTransform.position;
            // x and z come from the followed transform, but y is fixed, so the label's height does
            // not follow the avatar's y.
            pos.y = floorHeight + positionOffset.y;
            playerInfoText.transform.position = pos;

            if (mainCameraTransform != null)
            {
                playerInfoText.transform.forward = mainCameraTransform.forward;

                Vector3 vLocalPos = mainCameraTransform.InverseTransformPoint(pos);   // its depth from the camera
                // Scale grows with depth from the camera: 6 units away gives a scale of 2, and 1.5
                // units gives 0.5. The 0.001 floor keeps the scale above zero when the label is
                // level with the camera.
                float fScale = Mathf.Max(0.001f, Mathf.Abs(vLocalPos.z / 3f));
                playerInfoText.transform.localScale = new Vector3(fScale, fScale, fScale);
            }
        }
    }
}
