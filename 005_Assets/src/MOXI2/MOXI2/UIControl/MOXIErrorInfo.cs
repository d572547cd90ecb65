/*
 * Turns a transponder error report into one line of text and shows it in a copy of the error
 * panel. OpenInstantiate clones root, finds the MOXIErrorInfo in the clone, points that copy's
 * root at the clone and has it build its text with UpdateErrorString. Sensor and D1 errors are
 * decoded from bit masks in the data bytes, and anything else gets a generic line. The OK button
 * calls Close, which destroys the GameObject the component sits on.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;

public class MOXIErrorInfo : MonoBehaviour
{
    public GameObject root;
    public Button okBtn;
    public Button cancelBtn;
    public TMP_Text errorText;

    /// <summary>
    /// Built fresh on every UpdateErrorString call, starting with the channel prefix.
    /// </summary>
    string errorString;
    /// <summary>
    /// The cancel button is always hidden, leaving OK as the only way to close the panel.
    /// </summary>
    void Awake()
    {
        cancelBtn.gameObject.SetActive(false);
        okBtn.onClick.AddListener(onClickOK);
    }

    public void onClickOK()
    {
        Close();
    }

    /// <summary>
    /// Fills errorText and returns true, or returns false for type 0 with the text untouched. Types
    /// 3 and 6 are decoded only when the reported size is large enough; errorData must really hold
    /// that many bytes.
    /// </summary>
    public bool UpdateErrorString(int iChannel, int iErrorType, int errorDataSize, byte[] errorData)
    {
        errorString = "[Channel-" + iChannel.ToString() + "]";
        // Type 0 means nothing is shown; OpenInstantiate also checks this before cloning.
        if(iErrorType == 0)
        {
            return false;
        }
        else if(iErrorType == 3 /*TP_ERROR_SENSOR_DISCONNECTION*/ && errorDataSize > 7)
        {
            /*
            {
                "channel_num":0,
                "error_type":3,
                "error_data":
                {
                "error_data_size":8,
                "error_data":[72,1,0,1,0,0,0,0]
                }
            } */
            string errorDetail = "";
            // Bytes 1 to 3 and 5 to 7 are read: mask 1 marks the first part of a limb and mask 16
            // the second, and bytes 0 and 4 are not read.
            int leftArm = errorData[1] & 1;
            int leftForearm = errorData[1] & 16;
            int rightArm = errorData[2] & 1;
            int rightForearm = errorData[2] & 16;
            int chest = errorData[3] & 16;

            int leftThigh = errorData[5] & 1;
            int leftCalf = errorData[5] & 16;
            int rightThigh = errorData[6] & 1;
            int rightCalf = errorData[6] & 16;
            int hip = errorData[7] & 16;

            // A clear bit lists the part as disconnected; a set bit means it is present.
            if(leftArm == 0)
            {
                errorDetail += "[Left Arm] ";
            }
            if (leftForearm == 0)
            {
                errorDetail += "[Left Forearm] ";
            }
            if (rightArm == 0)
            {
                errorDetail += "[Right Arm] ";
            }
            if (rightForearm == 0)
            {
                errorDetail += "[Right Forearm] ";
            }
            if (chest == 0)
            {
                errorDetail += "[Chest] ";
            }
            if (leftThigh == 0)
            {
                errorDetail += "[Left Thigh] ";
            }
            if (leftCalf == 0)
            {
                errorDetail += "[Left Calf] ";
            }
            if (rightThigh == 0)
            {
                errorDetail += "[Right Thigh] ";
            }
            if (rightCalf == 0)
            {
                errorDetail += "[Right Calf] ";
            }
            if (hip == 0)
            {
                errorDetail += "[Hip] ";
            }
            // For the sample data [72,1,0,1,0,0,0,0], byte 1 keeps only Left Arm, so the text is
            // "[Channel-0]Sensor disconnected : " followed by every part except Left Arm.
            errorString += "Sensor disconnected : " + errorDetail;
        }
        else if (iErrorType == 6 /*TP_ERROR_D1_FAILURE*/ && errorDataSize > 3)
        {
            /*{
                "channel_num":0, 
                "error_type":6,
                "error_data":
                {
                "error_data_size":4,
                "error_data":[0,1,0,1]
                }
            }*/

            string errorDetail = "";
            // Byte 1 holds the upper suit flags and byte 3 the lower ones, under masks 1, 2, 4, 8
            // and 32; mask 16 and bytes 0 and 2 are not read.
            int upperconn = errorData[1] & 1;
            int upperSleeve = errorData[1] & 2;
            int hubUpper = errorData[1] & 4;
            int upperMech = errorData[1] & 8;
            int upperNV1Under = errorData[1] & 32;

            int lowerconn = errorData[3] & 1;
            int lowerSleeve = errorData[3] & 2;
            int hubLower = errorData[3] & 4;
            int lowerMech = errorData[3] & 8;
            int lowerNV1Under = errorData[3] & 32;

            // Any one clear flag lists the whole suit; for the sample [0,1,0,1], mask 2 is clear
            // in both bytes, so both suits are listed.
            if (upperconn == 0 || upperSleeve == 0 || hubUpper == 0 || upperMech == 0 || upperNV1Under == 0)
            {
                errorDetail += "[Upper suit] ";
            }
            if (lowerconn == 0 || lowerSleeve == 0 || hubLower == 0 || lowerMech == 0 || lowerNV1Under == 0)
            {
                errorDetail += "[Lower suit] ";
            }
            errorString += "Transponder D1 failed : " + errorDetail;
        }
        else
        {
            // Also reached for types 3 and 6 when the size is too small, for example "unknown
            // error - type: 3 size: 4".
            errorString += "unknown error - type: " + iErrorType.ToString() + " size: " + errorDataSize.ToString();
        }

        errorText.text = errorString;
        return true;
    }

    /// <summary>
    /// Called on a template instance: each error gets its own clone of root, so several error
    /// panels can be open at once.
    /// </summary>
    public void OpenInstantiate(int iChannel, int iErrorType, int errorDataSize, byte[] errorData)
    {
        Debug.Log("open error instantiate " + iErrorType.ToString());
        if (iErrorType == 0)
        {
            return;
        }

        GameObject newInstance = Instantiate(root);
        MOXIErrorInfo newErrorInfo = newInstance.GetComponentInChildren<MOXIErrorInfo>();
        if (newErrorInfo == null)
        {
            Destroy(newInstance);
            return;
        }

        newInstance.SetActive(true);

        // The clone's component is pointed at the clone so it refers to its own panel and not to
        // the template's root.
        newErrorInfo.root = newInstance;
        if (!newErrorInfo.UpdateErrorString(iChannel, iErrorType, errorDataSize, errorData))
        {
            return;
        }

        newErrorInfo.gameObject.SetActive(true);
    }

    /// <summary>
    /// Destroys the GameObject this component is on; on a clone that removes that error panel only.
    /// </summary>
    public void Close()
    {
        Destroy(this.gameObject);
    }
}
