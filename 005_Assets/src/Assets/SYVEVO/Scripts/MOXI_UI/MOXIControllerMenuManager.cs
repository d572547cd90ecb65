/*
 * Builds and tracks the per-player menu panels and keeps each panel's calibration and link display
 * in step with its MOXIController. Panels are created up to the MOXIManager's player limit. The
 * list index of each panel is its player index and is passed to the panel's Init. The same
 * component controls the Next button, which takes the user to either live controls or file
 * playback, and a start warning dialog that holds a panel until the user confirms. Init must run
 * before AddPlayerUI or ShowNextPlayerSettings, because both read mxUIManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using static SYVEVO.MOXIController;

namespace SYVEVO
{
    public class MOXIControllerMenuManager : MonoBehaviour
    {
        MOXIUIManager mxUIManager;

        [SerializeField] SYVEVOControllerMenuBehaviour playerPanelPrefab;
        [SerializeField] Transform playerPanelParent;
        [SerializeField] Button nextBtn;
        [SerializeField] GameObject startWarningPanel;
        [SerializeField] Toggle dontAskAgainToggle;

        /// <summary>
        /// Holds one entry per created panel in creation order. The index equals the player number
        /// given to the panel's Init.
        /// </summary>
        List<SYVEVOControllerMenuBehaviour> mxPlayerPanelBehaviors = new List<SYVEVOControllerMenuBehaviour>();
        public bool isDontAskAgain = false;

        /// <summary>
        /// Holds the panel whose start waits on the warning dialog. It is cleared after the start
        /// is confirmed or cancelled.
        /// </summary>
        SYVEVOControllerMenuBehaviour nowTargetPanelBehavior;
        // Start is called before the first frame update
        void Start()
        {
            dontAskAgainToggle.onValueChanged.AddListener(OnClickDontAskAgain);
        }

        /// <summary>
        /// Each time the menu is shown, any open warning is hidden and existing panels refresh
        /// their avatar state.
        /// </summary>
        private void OnEnable()
        {
            startWarningPanel.SetActive(false);

            foreach (var mxPanelbehavior in mxPlayerPanelBehaviors)
            {
                mxPanelbehavior.UpdateAvatarDataState();
            }
        }

        //----------------------------------------
        //以下都是Player使用的UI規劃
        //----------------------------------------
        public void ClearPlayersUI()
        {
            // Destroys every child under the parent, tracked or not. Destroy takes effect at the
            // end of the frame, but the list is cleared at once.
            if (playerPanelParent == null) return;

            // Iterate through each child of the GameObject
            foreach (Transform child in playerPanelParent)
            {
                // Destroy each child
                Destroy(child.gameObject);
            }

            mxPlayerPanelBehaviors.Clear();
        }

        public int GetPlayerUINumber()
        {
            if (playerPanelParent == null) return 0;
            return mxPlayerPanelBehaviors.Count;   // panels cleared in this frame are still children until the frame ends
        }

        public int GetPlayersUINumber()
        {
            return mxPlayerPanelBehaviors.Count;
        }

        public SYVEVOControllerMenuBehaviour GetPlayerUI(int id)
        {
            if (id < 0 || id >= mxPlayerPanelBehaviors.Count) return null;
            return mxPlayerPanelBehaviors[id];
        }

        /// <summary>
        /// Returns null when the limit is reached. With two panels already present, the new one is
        /// named "P3" and gets player index 2.
        /// </summary>
        public SYVEVOControllerMenuBehaviour AddPlayerUI(bool bAddFileOption)
        {
            //目前有的UI數
            int ctrlnum = GetPlayerUINumber();

            //player最大數
            int maxnum = mxUIManager.GetMOXIManager().GetMaxPlayerNumber();
            if (ctrlnum >= maxnum)
            {
                return null;
            }

            SYVEVOControllerMenuBehaviour ui =  Instantiate(playerPanelPrefab, playerPanelParent);
            ui.name = string.Format("P{0}", ctrlnum + 1);
            ui.Init(this, mxUIManager, ctrlnum, bAddFileOption);
            mxPlayerPanelBehaviors.Add(ui);

            return ui;
        }

        /// <summary>
        /// Destroys only the panels in the list and leaves any other children of the parent in
        /// place.
        /// </summary>
        public void ClearPlayerUI()
        {
            if(mxPlayerPanelBehaviors == null) return;
            int ui_total = mxPlayerPanelBehaviors.Count;
            for (int i = 0; i < ui_total; ++i)
            {
                Destroy(mxPlayerPanelBehaviors[i].gameObject);
            }

            mxPlayerPanelBehaviors.Clear();
        }

        /// <summary>
        /// Clears ids 1 (CHEST) to 17 (RIGHT_FOOT), 14 and 15 included, on every panel bound to
        /// this controller.
        /// </summary>
        public void ClearPlayerPanelCalibration(MOXIController mxCtrl)
        {
            if(mxCtrl == null) return;

            int ctrlnum = mxPlayerPanelBehaviors.Count;
            const int startChannel = (int)eDeviceID.CHEST;
            const int endChannel = (int)eDeviceID.RIGHT_FOOT;

            for (int i = 0; i < ctrlnum; ++i)
            {
                if (mxPlayerPanelBehaviors[i].GetCurrentUsingMxController() == mxCtrl)
                {
                    for (int j = startChannel; j <= endChannel; j++)
                    {
                        mxPlayerPanelBehaviors[i].UpdateCalibrationStatus(j, false);
                    }
                }
            }
        }

        /// <summary>
        /// Updates only the first panel bound to the controller. Calibration comes from the SDK and
        /// reads false when the controller has no session.
        /// </summary>
        public void UpdatePlayerPanelStatus(MOXIController mxCtrl)
        {
            if(mxCtrl == null) return;

            int ctrlnum = mxPlayerPanelBehaviors.Count;
            const int startChannel = (int)eDeviceID.CHEST;
            const int endChannel = (int)eDeviceID.RIGHT_FOOT;

            for (int i = 0; i < ctrlnum; ++i)
            {
                if (mxPlayerPanelBehaviors[i].GetCurrentUsingMxController() == mxCtrl)
                {
                    var linkedType = mxCtrl.GetCurrentLinkedBody();
                    mxPlayerPanelBehaviors[i].UpdateBodyLinked(linkedType);

                    mxPlayerPanelBehaviors[i].RefreshUIStatusByDeviceStatus();
                    for (int j = startChannel; j<=endChannel; j++)
                    {
                        mxPlayerPanelBehaviors[i].UpdateCalibrationStatus(j, mxCtrl.IsDeviceCalibration(j));
                    }

                    return;
                }
            }
        }

        //----------------------------------------
        //以下都是顯示Scanning panel使用的UI規劃
        //----------------------------------------
        public void Init(MOXIUIManager manager)
        {
            mxUIManager = manager;

            ShowNextPlayerSettings(false);
        }

        /// <summary>
        /// While any controller is not idle, the Next group and the MXS play controls are hidden no
        /// matter what bShow is. When there are no controllers, visibility is left unchanged.
        /// </summary>
        public void ShowNextPlayerSettings(bool bShow)
        {
            //如果IsAllIdle 則檢查為播放模式
            if (mxUIManager.GetMOXIManager().IsAllControllerIdle() == false)
            {
                nextBtn.transform.parent.gameObject.SetActive(false);
                mxUIManager.EnableMXSPlayCtrl(false);
                return;
            }

            //確認有沒有設備
            var mxCtrls = MOXIManager.Instance().GetMxControllers();
            if (mxCtrls == null || mxCtrls.Count == 0)
            {
                Debug.Log("no controller");
                return;
            }

            nextBtn.transform.parent.gameObject.SetActive(bShow);
        }

        public void onNextPlayerSettings()
        {
            //確認有沒有設備
            var mxCtrls = MOXIManager.Instance().GetMxControllers();
            if (mxCtrls == null || mxCtrls.Count == 0)
            {
                Debug.Log("no controller");
                return;
            }

            mxUIManager.EnableEditingUI(false, false);

            //檢查當前device data是否為空
            int channel = mxCtrls[0].GetChannelID();
            if (channel >= 0)
            {
                mxUIManager.EnableBottomPanel(true);
            }
            else
            {
                mxUIManager.EnableMXSPlayCtrl(true);
            }
        }

        public void ShowStartWarningPanel(SYVEVOControllerMenuBehaviour targetController)
        {
            // A second request while the dialog is open is ignored, so the first target is kept.
            if (startWarningPanel.activeInHierarchy == true) return;

            startWarningPanel.SetActive(true);
            nowTargetPanelBehavior = targetController;
        }

        public void OnClickStartBtn()
        {
            startWarningPanel.SetActive(false);
            if (nowTargetPanelBehavior == null) return;
            nowTargetPanelBehavior.onClickStartButton();
            nowTargetPanelBehavior = null;
        }

        /// <summary>
        /// Setting isOn to false also raises the toggle's listener whenever the value changes.
        /// </summary>
        public void OnClickCancelStart()
        {
            startWarningPanel.SetActive(false);
            isDontAskAgain = false;
            dontAskAgainToggle.isOn = false;
            nowTargetPanelBehavior = null;
        }

        public void OnClickDontAskAgain(bool value)
        {
            isDontAskAgain = value;
        }
       
    }
}
