/*
 * Shows one dialog box with a title, a message and up to two buttons. The box is either a spawned
 * instance removed through MOXIMessageBoxManager or a reused object that is hidden again.
 * ShowInstantiate fills in the text, offsets the panel by a sequence number, and wires each button
 * to a coroutine that disables both buttons, waits on the manager's click routine, then removes or
 * hides the box. Update, while _bUpdate is true, animates trailing dots and counts _fWaitingTime
 * down, then fires the finish callback and closes the box.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;


// ---- for message box

public class MOXIMessageBox : MonoBehaviour
{
    public RectTransform msgPanel;
    public TMP_Text titleTest;
    public TMP_Text messageText;
    public Button btn1;
    public TMP_Text btn1Text;
    public Button btn2;
    public TMP_Text btn2Text;

    // --- show instantiate or not
    private bool _bShowInstantiate = false;

    private int _iUpdateDotCount = 0;
    private string _sTagInfo = "";
    private string _sMessage = "";
    private int _iChannel = -1;

    private bool _bUpdate = false;
    private float _fWaitingTime = 0f;
    private float _fCurrentTime = 0f;

    private MOXIMessageBoxManager.ClickBtnRoutine _btnCallback;
    private MOXIMessageBoxManager.FinishWaitingDelagate _finishWaitingCallback;

    /// <summary>
    /// The box passed as pBox to ShowInstantiate, returned unchanged by GetParentBox.
    /// </summary>
    private MOXIMessageBox _parentBox;

    public MOXIMessageBox GetParentBox()
    {
        return _parentBox;
    }

    void Awake()
    {
        
    }

    /// <summary>
    /// Both buttons are disabled first so a box takes only one answer. The coroutine waits on
    /// whatever the callback returns before disposing of the box; with no callback, it disposes
    /// immediately.
    /// </summary>
    private IEnumerator onButtonClick(int iBtn)
    {
        btn1.interactable = btn2.interactable = false;   // one answer a box
        if( _btnCallback != null)
        yield return _btnCallback(iBtn, _iChannel, _sTagInfo);

        // Boxes built by ShowInstantiate are removed through the manager; other boxes are only
        // hidden so they can be reused.
        if (_bShowInstantiate)
        {
            // ---- dispose self -----
            MOXIMessageBoxManager.instanse.RemoveMessageBox(this.gameObject);
        }
        else
        {
            gameObject.SetActive(false);
        }




    }

    // ---- close btn callback -----
    public void Close()
    {
        if (_bShowInstantiate)
        {
            MOXIMessageBoxManager.instanse.RemoveMessageBox(this.gameObject);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The finish callback receives the tag before the box is removed or hidden.
    /// </summary>
    private void onFinishUpdate()
    {
        //  ---- start callback -----

        if (_finishWaitingCallback != null)
        {
            _finishWaitingCallback(_sTagInfo);
        }


        // ---- close panel ------
        if (_bShowInstantiate)
        {
            MOXIMessageBoxManager.instanse.RemoveMessageBox(this.gameObject);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }
     
    public void ShowInstantiate(int iSeq

        ,int iChannel

        , string sTitle

        , string sTag
        , string sMsg

        , string sBtn1
        , string sBtn2
        , MOXIMessageBoxManager.ClickBtnRoutine btnDelegate

        ,MOXIMessageBox pBox = null)
    {
        // ---- setup block -----
        _bShowInstantiate = true;
        _btnCallback = btnDelegate;
        _iChannel = iChannel;
        _parentBox = pBox;

        // ---- setup background -----
        RectTransform parentRect = this.gameObject.GetComponent<RectTransform>();

        // Zero offsets make the root rect's edges match its anchors, so the box covers its anchor
        // area as a backdrop.
        parentRect.offsetMin = new Vector2(0f, 0f);

        // ---- setup msg panel * black background -----
        parentRect.offsetMax = new Vector2(0f, 0f);

        // Cascades stacked boxes in a cycle of six. For example, iSeq 8 gives 8 % 6 = 2, so the
        // panel is offset by (40, -40).
        int iNum = iSeq % 6;
        Vector2 vPanelOffset = new Vector2(20f * iNum, -20f * iNum);
        msgPanel.anchoredPosition = vPanelOffset;

        // ---- set title and message -----
        titleTest.text = sTitle;
        messageText.text = sMsg;
        _sMessage = sMsg;
        _sTagInfo = sTag;

        // ---- set button1 : remove all callback and add register routine and button text.

        if (sBtn1 != null && sBtn1.Length > 0)
        {
            btn1Text.text = sBtn1;

            // ---- set callback and name to button -----
            btn1.onClick.RemoveAllListeners();
            btn1.onClick.AddListener(()=> { StartCoroutine(  onButtonClick(0)); });
        }
        else
        {
            btn1.gameObject.SetActive(false);
        }

            // ---- set button2 : remove all callback and add register routine and button text.
        if (sBtn2 != null && sBtn2.Length > 0)
        {
            btn2.gameObject.SetActive(true);
            btn2Text.text = sBtn2;

            // ---- set callback and name to button -----
            btn2.onClick.RemoveAllListeners();
            btn2.onClick.AddListener(() => { StartCoroutine(onButtonClick(1)); });
        }
        else
        {
            btn2.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (_bUpdate == false)
        {
            return;
        }

        // ---- dot string -----

        if (_fCurrentTime > 0.5f)
        {
            _iUpdateDotCount++;
            if (_iUpdateDotCount > 6)
            {
                _iUpdateDotCount = 0;
            }
            _fCurrentTime = 0f;
        }
        else
        {
            _fCurrentTime += Time.deltaTime;
        }

        string sMsg = "";
        for (int i = 0; i < _iUpdateDotCount; i++)
        {
            sMsg += ".";
        }

        messageText.text = _sMessage + sMsg;

        // The countdown runs alongside the dots; once it drops below zero, the box finishes and
        // closes.
        _fWaitingTime -= Time.deltaTime;
        if (_fWaitingTime < 0f)
        {
            onFinishUpdate();
        }
        
    }
}
