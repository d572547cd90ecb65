/*
 * Free-flying spectator camera: a right mouse drag turns it, the Horizontal and Vertical axes move
 * it along its own right and forward, E and Q raise and lower it, and Left Shift doubles its
 * speed. Update turns keys and mouse movement into yaw, pitch, a shift flag and a smoothed up/down
 * factor, moveUD. FixedUpdate applies the rotation, then moves the transform along its local axes
 * using those values.
 */
using SYVEVO;
using UnityEngine;

public class MOXISpectatorCameraController : MonoBehaviour
{
    public float moveSpeed = 5f;
    public float rotationSpeed = 100f;
    public float gravity = 10f;

    private float cameraYaw = 0f;
    private float cameraPitch = 0f;
    public float maxPitch = 90f;
    private Vector3 keyMoveSpeed = Vector3.zero;

    private KeyCode lastKeyCode = KeyCode.None;
    private float moveUD = 0.0f;
    private float moveUD_t = 0.0f;

    bool isDoubleSpeed = false;

    void Awake()
    {
        cameraPitch = Mathf.DeltaAngle(0f, this.transform.eulerAngles.x);   // -180..180: tilted up is negative
        cameraYaw = this.transform.eulerAngles.y;
    }

    // Update is called once per frame
    void Update()
    {
        isDoubleSpeed = Input.GetKey(KeyCode.LeftShift);

        // Exactly one of E or Q must be held. moveUD eases toward +1 or -1 with a lerp factor that
        // grows by deltaTime and restarts at 0 when the key changes, so full vertical speed takes
        // about one second.
        if (Input.GetKey(KeyCode.E) ^ Input.GetKey(KeyCode.Q))
        {
            if (Input.GetKey(KeyCode.E))
            {
                if (lastKeyCode != KeyCode.E)
                {
                    moveUD_t = 0.0f;
                }
                lastKeyCode = KeyCode.E;
                moveUD = Mathf.Lerp(moveUD, 1.0f, moveUD_t);
            }
            if (Input.GetKey(KeyCode.Q))
            {
                if (lastKeyCode != KeyCode.Q)
                {
                    moveUD_t = 0.0f;
                }
                lastKeyCode = KeyCode.Q;
                moveUD = Mathf.Lerp(moveUD, -1.0f, moveUD_t);
            }
            moveUD_t += Time.deltaTime;
        }
        else
        {
            // With neither or both keys held, moveUD eases back to 0 and the factor grows gravity
            // times faster; at gravity 10 it stops in about a tenth of a second.
            if (lastKeyCode != KeyCode.None)
            {
                moveUD_t = 0.0f;
            }
            lastKeyCode = KeyCode.None;
            moveUD = Mathf.Lerp(moveUD, 0.0f, moveUD_t);
            moveUD_t += gravity * Time.deltaTime;
        }

        // Capping at 1 keeps the lerp factor from growing without limit while input stays the
        // same.
        if (moveUD_t > 1.0f)
        {
            moveUD_t = 1.0f;
        }

        #region Rotation
        // the mouse moves once a frame: read it once a frame
        if (Input.GetMouseButton(1))
        {
            cameraYaw += rotationSpeed * Input.GetAxis("Mouse X") * Time.deltaTime;
            cameraPitch -= rotationSpeed * Input.GetAxis("Mouse Y") * Time.deltaTime;

            // Pitch is clamped to plus or minus maxPitch; at the default of 90, the camera can
            // look straight up or down but cannot flip over.
            if (cameraPitch > maxPitch)
                cameraPitch = maxPitch;
            if (cameraPitch < -maxPitch)
                cameraPitch = -maxPitch;
        }
        #endregion
    }

    private void FixedUpdate()
    {

        #region Movement
        // Inside FixedUpdate, Time.deltaTime returns the fixed timestep, so speed is moveSpeed
        // units per second, doubled with Shift.
        float adjustedSpeed = moveSpeed * (isDoubleSpeed ? 2f : 1f) * Time.deltaTime;
        float vForward = Input.GetAxis("Horizontal") * adjustedSpeed;
        float vRight = Input.GetAxis("Vertical") * adjustedSpeed;
        float vUp = moveUD * adjustedSpeed;
        
        // The rotation is applied before the movement, so right, up and forward below use this
        // step's orientation.
        transform.eulerAngles = new Vector3(cameraPitch, cameraYaw, 0);
        keyMoveSpeed = transform.right * vForward + transform.up * vUp + transform.forward * vRight;
        transform.position = transform.position + keyMoveSpeed;
        #endregion

    }
}
