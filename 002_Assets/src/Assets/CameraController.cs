/*
 * Turns mouse input into camera control each frame: the scroll wheel zooms, a middle-button drag
 * pans, and a right-button drag orbits around the current avatar of the MainController on the same
 * GameObject. Start caches the main camera and its starting local pose for ResetCamera.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    private Camera c;
    private Vector3 originalPosition;
    private Quaternion originalRotation;
    /// <summary>
    /// Shared by panning and orbiting. Each drag re-seeds it on button down and advances it every
    /// frame, so offsets are per frame.
    /// </summary>
    private Vector3 mousePosition;
    private float slideSpeed = 10;
    private float moveSpeed = 0.5f;
    private MainController mainController;


    // Use this for initialization
    private void Start()
    {
        c = Camera.main;
        originalPosition = c.transform.localPosition;
        originalRotation = c.transform.localRotation;
        mainController = GetComponent<MainController>();
    }

    void Update()
    {
        CameraZoomInOut();
        CameraMove();
        CameraRotate();
    }

    private void CameraZoomInOut()
    {

        float scroll = Input.GetAxis("Mouse ScrollWheel");

        // Only the sign of the scroll counts. Each scrolling frame changes the size by slideSpeed
        // * deltaTime, e.g. 10 * 0.016 ≈ 0.16 at 60 fps.
        if (scroll < 0)
        {
            c.orthographicSize += 1 * slideSpeed * Time.deltaTime;
        }
        else if (scroll > 0)
        {
            float beforeSize = c.orthographicSize;
            c.orthographicSize -= 1 * slideSpeed * Time.deltaTime;
            // A shrink that would reach zero or below is undone, so the size stays positive.
            if (c.orthographicSize <= 0)
            {
                c.orthographicSize = beforeSize;
            }
        }

    }

    private void CameraMove()
    {
        if (Input.GetMouseButtonDown(2))
        {
            mousePosition = Input.mousePosition;
        }
        if (Input.GetMouseButton(2))
        {
            var offset = Input.mousePosition - mousePosition;
            // Flips the vertical screen delta before it is added to the camera's local position.
            offset.y *= -1;
            mousePosition = Input.mousePosition;
            c.transform.localPosition += offset * Time.deltaTime * moveSpeed;
        }
    }


    private void CameraRotate()
    {
        if (Input.GetMouseButtonDown(1))
        {
            mousePosition = Input.mousePosition;
        }

        // Rotates the camera along y axis
        if (Input.GetMouseButton(1))
        {
            var dir = Input.mousePosition - mousePosition;
            mousePosition = Input.mousePosition;
            if (mainController.currentAvatar != null)
            {
                Transform hipTransform = mainController.currentAvatar.transform;
                // Orbits about world up through the avatar's position. A 10 px horizontal drag at
                // deltaTime 0.02 turns 10 * 5 * 10 * 0.02 = 10 degrees.
                c.transform.RotateAround(hipTransform.position,
                    Vector3.up,
                    dir.x * 5 * slideSpeed * Time.deltaTime);
            }

        }
    }

    public void ResetCamera()
    {
        c.transform.localPosition = originalPosition;
        c.transform.localRotation = originalRotation;
        // Size returns to 1, not to a value captured in Start.
        c.orthographicSize = 1;
    }

}
