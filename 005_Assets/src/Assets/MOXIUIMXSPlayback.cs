/*
 * Binds four UI buttons for play, pause, next step and previous step to one MOXIController, so a
 * take can be played or moved through frame by frame. SetupMXSController has to run first. It
 * clears the old listeners, accepts only a controller whose channel ID is negative, stores it and
 * resets it. Each handler acts on the stored controller and returns early while none is set. The
 * two step handlers pause, move one frame with wraparound, jump there and refresh the mocap data.
 */
using SYVEVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MOXIUIMXSPlayback : MonoBehaviour
{
    [HideInInspector]
    public MOXIController currentMXController;
    public Button playBtn;
    public Button pauseBtn;
    public Button nextStepBtn;
    public Button prevStepBtn;

    /// <summary>
    /// Listeners are removed before the null and channel checks, so a rejected controller leaves
    /// the buttons unbound. currentMXController still keeps its previous value in that case.
    /// </summary>
    public bool SetupMXSController(MOXIController ctrl)
    {
        playBtn.onClick.RemoveAllListeners();
        pauseBtn.onClick.RemoveAllListeners();
        nextStepBtn.onClick.RemoveAllListeners();
        prevStepBtn.onClick.RemoveAllListeners();

        if (ctrl == null)
        {
            return false;
        }

        if (ctrl.GetChannelID() < 0)
        {
            currentMXController = ctrl;
            
            playBtn.onClick.AddListener(onPlayBtnClick);
            pauseBtn.onClick.AddListener(onPauseBtnClick);
            nextStepBtn.onClick.AddListener(onNextStepBtnClick);
            prevStepBtn.onClick.AddListener(onPrevStepBtnClick);

            // MFC_Reset runs on the newly stored controller before success is reported.
            ResetMXSPlayback();

            return true;
        }

        return false;
    }

    public void ResetMXSPlayback()
    {
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Reset();
    }

    public void onPlayBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Play();
    }

    public void onPauseBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        // Pause is sent only while the controller reports that it is playing.
        if (currentMXController.MFC_IsPlaying())
        {
            currentMXController.MFC_Pause();
        }
    }

    public void onNextStepBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        // The controller is paused before the frame is read, so a step always leaves playback
        // paused.
        currentMXController.MFC_Pause();
        int currentFrame = currentMXController.MFC_GetCurrentFrame();
        int totalFrame = currentMXController.MFC_GetTotalFrame();
        currentFrame++;
        // Stepping past the end wraps to the start. For example, with 120 frames, frame 119 goes
        // to 0.
        if (currentFrame >= totalFrame)
        {
            currentFrame = 0;
        }
        currentMXController.MFC_GotoFrame(currentFrame);
        // This runs after MFC_GotoFrame, so it sees the frame that was just set.
        currentMXController.UpdateMocapDataStep(false);
    }

    public void onPrevStepBtnClick()
    {
        if (currentMXController == null)
        {
            return;
        }

        currentMXController.MFC_Pause();
        int currentFrame = currentMXController.MFC_GetCurrentFrame();
        int totalFrame = currentMXController.MFC_GetTotalFrame();
        currentFrame--;
        // Stepping back from frame 0 wraps to the last frame. For example, with 120 frames, 0
        // becomes 119.
        if (currentFrame < 0)
        {
            currentFrame = totalFrame - 1;
        }
        currentMXController.MFC_GotoFrame(currentFrame);
        currentMXController.UpdateMocapDataStep(false);
    }
}
