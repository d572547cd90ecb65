/*
 * Manages a shared overlay of message boxes and a spinning busy indicator, which other code
 * reaches through the static instanse field set in Awake. Calls that show the waiting indicator
 * are counted, and each may add a countdown. Update spins the indicator and expires countdowns;
 * once the count reaches zero, it hides the indicator, disables this component, and closes the
 * background if no message boxes remain. Message boxes are prefab copies parented under
 * mxMsgPanelRoot and kept in a list. RemoveMessageBox destroys one and closes the background on
 * the same condition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MOXIMessageBoxManager : MonoBehaviour
{
    public static MOXIMessageBoxManager instanse;
    public GameObject mxMsgBoxPrefab;
    public GameObject mxMsgBoxBG;
    public GameObject mxMsgPanelRoot;
    public GameObject mxProcessingIndicator;

    [HideInInspector]
    public bool mxFinishWaitingManually = false;
    private int mxProcessingCount = 0;
    private List<float> mxWaitingsTime;
    private List<GameObject> mxMsgBoxList;

    public delegate bool ClickBtnDelagate(int iValue, int iChannel, string sTag);
    public delegate System.Collections.IEnumerator ClickBtnRoutine(int iValue, int iChannel, string sTag);

    public delegate void FinishWaitingDelagate(string sTag);
    //system functions

    void Awake()
    {
        mxWaitingsTime = new List<float>();
        mxMsgBoxList = new List<GameObject>();

        instanse = this;
        mxProcessingIndicator.SetActive(false);
        mxFinishWaitingManually = false;
    }

    /// <summary>
    /// Each call adds one to the count, so it needs a matching FinishWaitingIndicator call or an
    /// expiring timeout. Re-enabling the component restarts Update, which is what hides the
    /// indicator later. A waitTime of zero or less adds no timeout.
    /// </summary>
    public void ShowWaitingIndicator(float waitTime = -1.0f)
    {
        mxProcessingCount++;
        mxMsgBoxBG.SetActive(true);
        mxProcessingIndicator.SetActive(true);
        this.enabled = true;
        if (waitTime > 0.0f)
        {
            mxWaitingsTime.Add(waitTime);
        }
    }
    /// <summary>
    /// bForce zeroes the count and drops all timeouts. The indicator is actually hidden on the next
    /// Update, because only Update checks the count.
    /// </summary>
    public void FinishWaitingIndicator(bool bForce)
    {
        if (bForce)
        {
            mxProcessingCount = 0;
            mxWaitingsTime.Clear();   // their timers end with them
            return;
        }

        mxProcessingCount--;
        if (mxProcessingCount < 0)
        {
            mxProcessingCount = 0;
        }
    }
    public void ShowInstantiate(int iChannel, string sTitle, string sTag, string sMsg,
                                string sBtn1, string sBtn2 = "", ClickBtnRoutine btnDelegate = null)
    {
        mxMsgBoxBG.SetActive(true);

        GameObject newMsgBox = GameObject.Instantiate(mxMsgBoxPrefab) as GameObject;
        newMsgBox.transform.SetParent(mxMsgPanelRoot.transform);
        newMsgBox.SetActive(true);

        // The index given to the box is its list position at creation. Later removals shift
        // positions, so RemoveMessageBox finds boxes by object, not by this index.
        int index = mxMsgBoxList.Count;
        newMsgBox.GetComponent<MOXIMessageBox>().ShowInstantiate(index, iChannel, sTitle, sTag, sMsg,
                                                                sBtn1, sBtn2, btnDelegate, null);

        mxMsgBoxList.Add(newMsgBox);
    }

    public void RemoveMessageBox(GameObject go)
    {
        int iCount = mxMsgBoxList.Count;
        int index = mxMsgBoxList.IndexOf(go);
        if (index < 0 || index >= iCount)
        {
            return;
        }

        mxMsgBoxList.RemoveAt(index);

        MonoBehaviour.Destroy(go);

        checkCloseBG();
    }
    private void checkCloseBG()
    {
        if (mxMsgBoxList.Count == 0 && mxProcessingIndicator.activeSelf == false)
        {
            mxMsgBoxBG.SetActive(false);
        }
    }

    void Update()
    {
        mxProcessingIndicator.transform.Rotate(0f, 0f, -200f * Time.deltaTime);
        // Walks backwards so RemoveAt does not skip the next timer. Each expired timer uses up one
        // count; for example, ShowWaitingIndicator(2f) alone ends the wait about two seconds
        // later.
        for (int i = mxWaitingsTime.Count - 1; i >= 0; i--)
        {
            mxWaitingsTime[i] -= Time.deltaTime;
            if (mxWaitingsTime[i] < 0.0f)
            {
                mxWaitingsTime.RemoveAt(i);
                mxProcessingCount--;
            }
        }

        if (mxProcessingCount <= 0)
        {
            mxProcessingIndicator.SetActive(false);
            // Disabling stops Update, and with it the spin, until the next ShowWaitingIndicator
            // call. checkCloseBG runs after the indicator is hidden because it only closes the
            // background while the indicator is inactive.
            this.enabled = false;
            this.checkCloseBG();
        }
    }

}
