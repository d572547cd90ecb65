/*
 * Fades out and removes a welcome screen: after half a second the canvas alpha drops by 0.2 five
 * times, 0.1 s apart, and then its GameObject is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WelcomeUI : MonoBehaviour
{
    public CanvasGroup welcomeCanvas;

    private void Start()
    {
        StartCoroutine(Welcome());
    }
    IEnumerator Welcome()
    {
        yield return new WaitForSeconds(0.5f);

        for (int i = 0; i < 5; ++i)
        {
            welcomeCanvas.alpha -= 0.2f;
            yield return new WaitForSeconds(0.1f);
        }

        Destroy(welcomeCanvas.gameObject);
    }
}
