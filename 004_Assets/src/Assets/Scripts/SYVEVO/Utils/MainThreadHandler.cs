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
        runOnUiQ.Enqueue(action);
    }

    private void RunOnUI()
    {
        while (runOnUiQ.Count > 0)
        {
            runOnUiQ.Dequeue()();
        }
    }
}
