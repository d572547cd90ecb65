/*
 * Adds a debug-build-only sensor check: an OnGUI button asks moxiHelper to check the sensor and
 * opens a progress dialog, and onRecoverResponse closes that dialog when the reply arrives and
 * shows the raw reply with its decoded positions. The pd field carries the open dialog from the
 * button press to the reply.
 */
using System.Diagnostics;
using System;
using System.Linq;
using UnityEngine;
using SYVEVO;

public class DebugController : MonoBehaviour
{
    public MOXIHelper moxiHelper;
    private ProgressDialog pd;

    public void onRecoverResponse(MOXIController ctrl, bool isOK, int dataSize, byte[] data)
    {
        pd?.Dismiss();
        pd = null;
        if (UnityEngine.Debug.isDebugBuild)
        {
            var ret = MOXIVistaUtil.GetSensorPositionV2(3, dataSize, data);
            // Shows the first dataSize bytes as spaced hex, for example bytes 10 and 255 read "0A
            // FF", followed by the decoded values joined with commas.
            var message = string.Format("isOK = {0}\n", isOK) + BitConverter.ToString(data.Take(dataSize).ToArray()).Replace("-", " ") + "\n" + string.Join(",", ret);
            new AlertDialog.Builder()
                .SetTitle("CHECK SENSOR")
                .SetMessage(message)
                .SetPositiveButton(R.rstring.ok, null)
                .Show();
        }
    }

    private void OnGUI()
    {
        if (UnityEngine.Debug.isDebugBuild)
        {
            var x = 150;
            var height = 50;
            var margin = 10;
            // The button is 150 by 50 pixels, placed 10 pixels in from the top-right corner.
            if (GUI.Button(new Rect(Screen.width - x - margin, margin, x, height), "Check Sensor"))
            {
                moxiHelper.CheckSensor();
                if (pd != null)
                {
                    pd.Dismiss();
                }
                pd = new ProgressDialog.Builder().SetMessage("Checking...").SetTimeout(5).EnableAutoClose().Show();   // no answer comes when no controller is connected
            }
        }
    }
}
