using System.Collections.Generic;
using Pixiv.VroidSdk.Api.DataModel;
using UnityEngine;

/// <summary>
/// The VRoid Hub tab: the characters of the signed-in VRoid Hub user and the one chosen (its model and loaded avatar)
/// </summary>
public class VroidHubController : MonoBehaviour
{
    [HideInInspector]
    public GameObject currentCharater;
    [HideInInspector]
    public List<CharacterModel> characterModels;
    [HideInInspector]
    public CharacterModel characterModel;
    private int selectedIndex = -1;

    public int GetSelectedIndex()
    {
        return selectedIndex;
    }

    public void Clear()
    {
        currentCharater = null;
        characterModel = null;
        selectedIndex = -1;
    }
}
