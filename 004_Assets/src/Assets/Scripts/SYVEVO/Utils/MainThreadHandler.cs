/*
 * Lets any thread queue actions, which are then run on Unity's main thread from Update. A
 * MainThreadHandler must be active in the scene for the shared static queue to drain.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MainThreadHandler : MonoBehaviour
{
    private static Queue<System.Action> runOnUiQ = new Queue<System.Action>();

    private void Update()
    {
        RunOnUI();
    }

    public static void AddRunOnUiAction(System.Action action)
    {
        lock (runOnUiQ) runOnUiQ.Enqueue(action);   // the devices' threads queue too
    }

    private void RunOnUI()
    {
        while (runOnUiQ.Count > 0)
        {
            System.Action action;
            lock (runOnUiQ) action = runOnUiQ.Dequeue();
            // Actions run outside the lock, so they can queue more actions, which run in the same
            // pass. An exception ends the pass and leaves the remaining actions for the next
            // frame.
            action();
        }
    }
}
