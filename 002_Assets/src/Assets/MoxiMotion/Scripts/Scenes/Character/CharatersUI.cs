/*
 * Runs the character selection screen: VRM files become toggle cards, the chosen model spins in a
 * preview beside its metadata, and the start button hands it to MainController. Awake turns stored
 * paths into cards, and a card click loads its file through UniVRM10. That load's meta callback
 * fills the info texts and sets versionResult, which ShowInfo uses to pick the VRM 0 or VRM 1.0
 * panel. In VRoid Hub mode, Update polls VroidHubController each frame and copies its selection
 * and model. Both modes share selectedIndex and currentCharater, where -1 and null mean nothing is
 * selected.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SYVEVO;
using UniGLTF;
using UniJSON;
using UniVRM10;
using UnityEngine;
using VRM;
using VRMShaders;
using UnityEngine.UI;
using Pixiv.VroidSdk;
using Pixiv.VroidSdk.Api.DataModel;
using Pixiv.VroidSdk.Example;
using System.Collections.Generic;

public class CharatersUI : MoxiUI
{
    public GameObject charatersCanvas;
    public TMPro.TMP_Text charaterTitle;
    [Header("Selector")]
    public Transform charaterGridLayout;
    public Button addButton;
    public Button startButton;
    public Button localModelFileButton;
    public Button VroidHubButton;
    public ToggleGroup selector;
    [Header("CharaterInfo")]
    public Transform charatersShowcase;
    public Camera preview;
    public TMPro.TMP_Text titleText;
    public TMPro.TMP_Text title;
    public TMPro.TMP_Text versionText;
    public TMPro.TMP_Text version;
    public TMPro.TMP_Text authorText;
    public TMPro.TMP_Text author;
    public TMPro.TMP_Text contactInformationText;
    public TMPro.TMP_Text contactInformation;
    public TMPro.TMP_Text referenceText;
    public TMPro.TMP_Text reference;
    public TMPro.TMP_Text personPerformPermissionText;
    public TMPro.TMP_Text personPerformPermission;
    public TMPro.TMP_Text violentPermissionText;
    public TMPro.TMP_Text violentPermission;
    public TMPro.TMP_Text sexualityPermissionText;
    public TMPro.TMP_Text sexualityPermission;
    public TMPro.TMP_Text commercialUsePermissionText;
    public TMPro.TMP_Text commercialUsePermission;
    public TMPro.TMP_Text licenseTypeText;
    public TMPro.TMP_Text licenseType;
    public TMPro.TMP_Text licenseUrlText;
    public TMPro.TMP_Text licenseUrl;

    //VRM1.0追加
    //著作権表示
    public TMPro.TMP_Text copyrightInformationText;
    public TMPro.TMP_Text copyrightInformation;
    //政治的・宗教的な活動への使用
    public TMPro.TMP_Text politicalOrReligiousUsageText;
    public TMPro.TMP_Text politicalOrReligiousUsage;
    //反社会的・差別的な活動への使用
    public TMPro.TMP_Text antisocialOrHateUsageText;
    public TMPro.TMP_Text antisocialOrHateUsage;
    //サードパーティライセンス条件の表示
    public TMPro.TMP_Text thirdPartyLicensesText;
    public TMPro.TMP_Text thirdPartyLicenses;
    //アバターの使用許諾
    public TMPro.TMP_Text avatarPermissionText;
    public TMPro.TMP_Text avatarPermission;
    //クレジット表示
    public TMPro.TMP_Text creditNotationText;
    public TMPro.TMP_Text creditNotation;
    //改変
    public TMPro.TMP_Text modificationText;
    public TMPro.TMP_Text modification;

    public TMPro.TMP_Text logoutOrNot;
    public Button yesButton;
    public Button cancelButton;
    public Button deleteButton;

    private MainController mainController;
    /// <summary>
    /// Cards in the order they were added; a card's position in this list is what selectedIndex
    /// refers to, not its place in the grid.
    /// </summary>
    private List<CharaterCard> charaters = new List<CharaterCard>();
    /// <summary>
    /// Index into charaters of the selected local card, or the VRoid Hub selection index copied in
    /// Update; -1 means nothing is selected.
    /// </summary>
    private int selectedIndex = -1;
    /// <summary>
    /// Model shown in the preview; Update spins it and OnClickStartButton passes it on, so while it
    /// is null the screen cannot be started.
    /// </summary>
    private GameObject currentCharater;
    private GameObject inFo;
    /// <summary>
    /// Two objects tagged "vrm": ShowInfo shows the first for VRM 0 metadata and the second for VRM
    /// 1.0.
    /// </summary>
    private GameObject[] vrmDetails;
    /// <summary>
    /// Static, and set by whichever metadata source ran last: false for VRM 0 metadata, true for
    /// VRM 1.0; ShowInfo reads it to pick the panel.
    /// </summary>
    private static bool versionResult;
    /// <summary>
    /// Two objects tagged "ModeChange": the first is the local-file panel, the second the VRoid Hub
    /// panel.
    /// </summary>
    private GameObject[] panelChange;
    private GameObject vroidHubController;
    private CharacterModel characterModel;
    public Transform vroidHubCharactersPlace;

    void Awake()
    {
        inFo = GameObject.FindGameObjectWithTag("info");
        // The info group stays active but invisible at alpha 0; the other methods show and hide it
        // the same way, through alpha.
        inFo.GetComponent<CanvasGroup>().alpha = 0;

        vrmDetails = GameObject.FindGameObjectsWithTag("vrm");
        vrmDetails[0].SetActive(false);
        vrmDetails[1].SetActive(false);

        panelChange = GameObject.FindGameObjectsWithTag("ModeChange");
        panelChange[0].SetActive(true);
        panelChange[1].SetActive(false);

        vroidHubController = GameObject.Find("VroidHubController");
        deleteButton.gameObject.SetActive(true);

        // mainController must be fetched before loading, since both loaders read the stored paths
        // through it; stored cards are made first and default cards after, and each new card takes
        // the top grid slot, so the defaults appear ahead of them.
        mainController = GetComponent<MainController>();
        LoadCharaters();
        LoadDefaultCharaters();
    }

    void Update()
    {
        // Polls the VRoid Hub controller each frame; its state is only mirrored here once it has
        // both a current model and loaded model data.
        if (vroidHubController.GetComponent<VroidHubController>().currentCharater != null && vroidHubController.GetComponent<VroidHubController>().characterModels != null
            )
        {
            // A new, non-empty hub selection swaps in the hub's model and data, fills the info
            // texts and moves the model into the showcase.
            if (selectedIndex != vroidHubController.GetComponent<VroidHubController>().GetSelectedIndex() &&  //アバターモデルを切り替える
                vroidHubController.GetComponent<VroidHubController>().GetSelectedIndex() != -1 )
            {
                currentCharater = vroidHubController.GetComponent<VroidHubController>().currentCharater;
                characterModel = vroidHubController.GetComponent<VroidHubController>().characterModel;
                LoadVroidHubModelInfo();
                InitVRMCharater(); //情報が読み込まれた後の処理
            }
            else if (vroidHubController.GetComponent<VroidHubController>().GetSelectedIndex() == -1)  //アバターモデルの選択を解除
            {
                // When the hub selection is cleared, its current model is dropped, so the outer
                // check fails on later frames until a new model is chosen.
                vroidHubController.GetComponent<VroidHubController>().currentCharater = null;
            }

            // Copying the hub index after the check makes the change test above fire once per new
            // selection, not on every frame.
            selectedIndex = vroidHubController.GetComponent<VroidHubController>().GetSelectedIndex();    
        }

        // While nothing is selected, the preview and the info texts are cleared again on every
        // frame.
        if (selectedIndex == -1)
        {
            ClearCharaterInfo();
        }


        // 回転
        if (currentCharater != null)
        {
            // Turns the preview 90 degrees per second around the vertical axis; at 60 frames per
            // second that is 1.5 degrees per frame.
            currentCharater.transform.localEulerAngles += new Vector3(0, 90, 0) * Time.deltaTime;
        }
    }

    /// <summary>
    /// Builds cards from the default file list; a path whose file is missing, or whose card fails
    /// to initialise, is removed through mainController instead of being shown.
    /// </summary>
    private void LoadDefaultCharaters() //Load Default
    {
        string[] ary = mainController.LoadDefaultCharaterFile();
        foreach (string path in ary)
        {
            CharaterCard card = null;
            if (System.IO.File.Exists(path))
            {
                card = NewCharaterCard(path);
            }
            if (card != null)
            {
                charaters.Add(card);
            }
            else
            {
                mainController.DeleteCharaterFile(path);
            }

        }
    }

    /// <summary>
    /// Same steps as LoadDefaultCharaters, but for the list of added files.
    /// </summary>
    private void LoadCharaters()
    {
        string[] ary = mainController.LoadCharaterFile();
        foreach (string path in ary)
        {
            CharaterCard card = null;
            if (System.IO.File.Exists(path))
            {
                card = NewCharaterCard(path);
            }
            if (card != null)
            {
                charaters.Add(card);
            }
            else
            {
                mainController.DeleteCharaterFile(path);
            }

        }
    }
    /// <summary>
    /// Re-reads all label texts from R.rstring through InitCharatersUI.
    /// </summary>
    public override void ReloadUIText()
    {
        InitCharatersUI();
    }

    private void InitCharatersUI()
    {
        charaterTitle.text = R.rstring.characters;
        addButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.add_character;
        deleteButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.delete;
        startButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.start;
        localModelFileButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.localModelFile;
        yesButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.yes;
        cancelButton.GetComponentInChildren<TMPro.TMP_Text>().text = R.rstring.no;
        logoutOrNot.text = R.rstring.logoutOrNot;

        //Info
        titleText.text = R.rstring.title;
        versionText.text = R.rstring.versionVRM;
        authorText.text = R.rstring.author;
        contactInformationText.text = R.rstring.contactInformation;
        referenceText.text = R.rstring.reference;
        personPerformPermissionText.text = R.rstring.personPerformPermission;
        violentPermissionText.text = R.rstring.violentPermission;
        sexualityPermissionText.text = R.rstring.sexualityPermission;
        commercialUsePermissionText.text = R.rstring.commercialUsePermission;
        licenseTypeText.text = R.rstring.licenseType;
        licenseUrlText.text = R.rstring.licenseUrl;

        //VRM1.0追加
        copyrightInformationText.text = R.rstring.copyrightInformation;
        politicalOrReligiousUsageText.text = R.rstring.politicalOrReligiousUsage;
        antisocialOrHateUsageText.text = R.rstring.antisocialOrHateUsage;
        thirdPartyLicensesText.text = R.rstring.thirdPartyLicenses;
        avatarPermissionText.text = R.rstring.avatarPermission;
        creditNotationText.text = R.rstring.creditNotation;
        modificationText.text = R.rstring.modification;
    }

    /// <summary>
    /// キャラ追加ボタンのクリック時の処理
    /// </summary>
    public void OnClickAddCharaterButton()
    {
        // The progress dialog is shown before the request and closed first thing in the callback,
        // whatever the outcome.
        ShowProgressDialog(R.rstring.loading, 5, null);
        mainController.AddCharater((path) =>
        {
            CloseProgressDialog();
            // Null and empty paths make no card; of these only null reaches the error alert below,
            // as does a non-empty path whose card fails, so "" ends without a message.
            var card = string.IsNullOrEmpty(path) ? null : NewCharaterCard(path);
            if (card != null)
            {
                // Only paths that produced a working card are recorded through mainController.
                mainController.WriteCharaterFile(path);
                charaters.Add(card);
            }
            else if (path != "")
            {
                ShowAlertDialog(R.rstring.error, R.rstring.error_load_vrm_0_fail, null);
            }
        });
    }

    /// <summary>
    /// Showbutton to show the vrm information
    /// </summary>
    public void ShowInfo()
    {
        // Shows vrmDetails[0] when versionResult is false and vrmDetails[1] when it is true,
        // hiding the other, then reveals the info group.
        if (!versionResult)
        {
            vrmDetails[0].SetActive(!versionResult);
            vrmDetails[1].SetActive(versionResult);
        }
        else
        {
            vrmDetails[0].SetActive(!versionResult);
            vrmDetails[1].SetActive(versionResult);
        }
            inFo.GetComponent<CanvasGroup>().alpha = 1;
    }

    /// <summary>
    /// キャラ選択完了ボタンのクリック時の処理
    /// </summary>
    public void OnClickStartButton()
    {

        // Without a loaded model the user gets an error alert and stays on this screen.
        if (currentCharater != null)
        {
            mainController.SetAvatar(currentCharater);
            // After the model is handed over, the selection is fully reset: Update stops spinning
            // it, all cards toggle off, and the hub controller is cleared before the screen
            // closes.
            currentCharater = null;

            selector.SetAllTogglesOff(true);
            selectedIndex = -1;
            vroidHubController.GetComponent<VroidHubController>().Clear();
            charatersCanvas.SetActive(false);
        }
        else
        {
            new AlertDialog.Builder()
                .SetTitle(R.rstring.error)
                .SetMessage(R.rstring.error_no_select_charater)
                .SetPositiveButton(R.rstring.ok, null)
                .Show();
        }
    }

    /// <summary>
    /// キャラ選択画面を閉じるボタンのクリック時の処理
    /// </summary>
    public void OnClickCloseButton()
    {
        // Closing is allowed only once mainController already holds an avatar, so the screen
        // cannot be left with none chosen.
        if (mainController.currentAvatar != null)
        {
            charatersCanvas.SetActive(false);
            inFo.GetComponent<CanvasGroup>().alpha = 0;
        }
        else
        {
            new AlertDialog.Builder()
                .SetTitle(R.rstring.error)
                .SetMessage(R.rstring.error_no_select_charater)
                .SetPositiveButton(R.rstring.ok, null)
                .Show();
        }
    }

    /// <summary>
    /// VRM削除ボタンのクリック時の処理
    /// </summary>
    public void OnClickDeleteButton()
    { 
     // Removes the selected card everywhere: its stored path, its list entry, its grid object and
     // the model in the showcase. Later cards shift down one index, and their click handlers still
     // find them because each card looks up its own position with IndexOf when clicked.
     if (currentCharater != null)
        {
            var charaterCard = charaters[selectedIndex];
            mainController.DeleteCharaterFile(charaterCard.filePath);
            charaters.Remove(charaterCard);
            Destroy(charaterCard.gameObject);

            inFo.GetComponent<CanvasGroup>().alpha = 0;

            if (charatersShowcase.childCount > 0)
            {
                Destroy(charatersShowcase.GetChild(0).gameObject);
            }
            currentCharater = null;
            selectedIndex = -1;
        }
    }

    /// <summary>
    /// Local Modelボタンを押したときの処理
    /// </summary>
    public void OnClickLocalModelFileButton()
    {
        // Switches to local-file mode: clears any selection and preview, shows the first
        // ModeChange panel, destroys the hub models under vroidHubCharactersPlace and brings back
        // the delete button.
        currentCharater = null;
        selector.SetAllTogglesOff(true);
        selectedIndex = -1;

        panelChange[0].SetActive(true);
        panelChange[1].SetActive(false);

        if (charatersShowcase.childCount > 0)
        {
            Destroy(charatersShowcase.GetChild(0).gameObject);
        }
        inFo.GetComponent<CanvasGroup>().alpha = 0;

        vroidHubController.GetComponent<VroidHubController>().Clear();
        foreach (Transform vmodel in vroidHubCharactersPlace)
        {
            Destroy(vmodel.gameObject);
        }
        deleteButton.gameObject.SetActive(true);

        //ボタンの色を変える
        var colors = localModelFileButton.colors;
        // ColorBlock is a struct, so it is copied, edited and assigned back. The local button
        // takes its selected colour as its normal one to mark the active mode, and the hub button
        // turns gray and clickable again.
        colors.normalColor = colors.selectedColor;
        localModelFileButton.colors = colors;

        var colors2 = VroidHubButton.colors;
        colors2.normalColor = Color.gray;
        VroidHubButton.colors = colors2;
        VroidHubButton.interactable = true;
    }
    /// <summary>
    /// VRoid Hubボタンを押したときの処理
    /// </summary>
    public void OnClickVRoidHubButton()
    {
        // Switches to VRoid Hub mode with the same reset as the local-file button, but keeps the
        // hub models, shows the second ModeChange panel and hides the delete button, which acts on
        // local cards.
        currentCharater = null;
        selector.SetAllTogglesOff(true);
        selectedIndex = -1;

        panelChange[0].SetActive(false);
        panelChange[1].SetActive(true);

        if (charatersShowcase.childCount > 0)
        {
            Destroy(charatersShowcase.GetChild(0).gameObject);
        }
        inFo.GetComponent<CanvasGroup>().alpha = 0;

        deleteButton.gameObject.SetActive(false);

        //ボタンの色を変える
        var colors = VroidHubButton.colors;
        colors.normalColor = colors.selectedColor;
        VroidHubButton.colors = colors;
        // The hub button is made non-interactable while its mode is active;
        // OnClickLocalModelFileButton enables it again.
        VroidHubButton.interactable = false;

        var colors2 = localModelFileButton.colors;
        colors2.normalColor = Color.gray;
        localModelFileButton.colors = colors2;



    }


    /// <summary>
    /// Creates a card from the prefab for path, or destroys it and returns null when card.Init
    /// fails; the click handler is attached before that check but only matters on a kept card.
    /// </summary>
    private CharaterCard NewCharaterCard(string path)
    {
        var card = Instantiate<GameObject>(Resources.Load<GameObject>("Prefab/CharaterCard"), charaterGridLayout).GetComponent<CharaterCard>();
        // Sibling index 0 puts each new card at the start of the grid, while charaters appends it
        // at the end.
        card.transform.SetSiblingIndex(0);
        card.GetComponent<Toggle>().group = selector;
        bool ret = card.Init(path);
        card.onClickListener = async() =>
        {
            int index = charaters.IndexOf(card);
            Debug.Log($"{index} {selectedIndex}");
            // Clicking a card that is not selected loads its model; clicking the selected card
            // again deselects it.
            if (index != selectedIndex)
            {
                // selectedIndex is set before the await, so Update does not treat the screen as
                // empty and clear it while the model loads.
                selectedIndex = charaters.IndexOf(card);
                var cts = new CancellationTokenSource();
                var token = cts.Token;
                // The callback given to the dialog cancels this load's token.
                ShowProgressDialog(R.rstring.loading, 10, () =>
                {
                    cts.Cancel();
                });
                GameObject prefab;
                try
                {
                    prefab = await LoadModel(path, token);
                }
                catch (Exception e)   // cancelled, or the file no longer loads
                {
                    Debug.LogWarning($"{path}: {e.Message}");
                    CloseProgressDialog();
                    ClearCharaterInfo();
                    currentCharater = null;   // the card stays on, with no character to start
                    return;
                }
                // Vrm10MetaCallback, passed into the load, is what sets versionResult and the
                // texts that ShowInfo then reveals.
                currentCharater = prefab;
                CloseProgressDialog();
                InitVRMCharater();  //情報が読み込まれた後の処理
                ShowInfo();

            }
            else
            {
                // Deselecting only clears these fields; Update sees -1 on its next run and clears
                // the preview and info.
                currentCharater = null;
                selectedIndex = -1;

            }
        }; 
        if (!ret)
        {
            Destroy(card.gameObject);
            return null;
        }
        return card;
    }

    /// <summary>
    /// Initialize the loaded vrm file
    /// </summary>
    private void InitCharaterInfo()
    {
        // Places the model the same way as InitVRMCharater, then fills the info texts from the
        // selected card's VRM 0 meta; needs a valid selectedIndex and a non-null currentCharater.
        if (charatersShowcase.childCount > 0)
        {
            Destroy(charatersShowcase.GetChild(0).gameObject);
        }
        currentCharater.transform.SetParent(charatersShowcase);
        currentCharater.transform.localPosition = Vector3.zero;

        //---Translation----
        VRM.VRMMetaObject m = charaters[selectedIndex].meta;
        title.text = m.Title;
        version.text = m.Version;
        author.text = m.Author;
        contactInformation.text = m.ContactInformation;
        reference.text = m.Reference;
        personPerformPermission.text = GetAllowedUserText(m.AllowedUser);
        violentPermission.text = GetUssageText(m.ViolentUssage.ToString());
        sexualityPermission.text = GetUssageText(m.SexualUssage.ToString());
        commercialUsePermission.text = GetUssageText(m.CommercialUssage.ToString());
        licenseType.text = GetLicenseTypeText(m.LicenseType.ToString());
        licenseUrl.text = m.OtherLicenseUrl;
    }

    /// <summary>
    /// Clear info
    /// </summary>
    private void ClearCharaterInfo()
    {
        // Empties the preview and every metadata value but leaves the labels, then hides the info
        // group; Update calls it on each frame while selectedIndex is -1.
        if (charatersShowcase.childCount > 0)
        {
            Destroy(charatersShowcase.GetChild(0).gameObject);
            Debug.Log("===ClearCharaterInfo===");
        }
        title.text = "";
        version.text = "";
        author.text = "";
        contactInformation.text = "";
        reference.text = "";
        personPerformPermission.text = "";
        violentPermission.text = "";
        sexualityPermission.text = "";
        commercialUsePermission.text = "";
        licenseType.text = "";
        licenseUrl.text = "";

        //VRM1.0追加
        copyrightInformation.text = "";
        politicalOrReligiousUsage.text = "";
        antisocialOrHateUsage.text = "";
        thirdPartyLicenses.text = "";
        avatarPermission.text = "";
        creditNotation.text = "";
        modification.text = "";

        inFo.GetComponent<CanvasGroup>().alpha = 0;
    }

    /// <summary>
    /// Puts currentCharater into the showcase at its local origin after queueing the previous child
    /// for destruction; Unity destroys objects at the end of the frame, so for that frame both can
    /// be children.
    /// </summary>
    public void InitVRMCharater()
    {
        if (charatersShowcase.childCount > 0)
        {
            Destroy(charatersShowcase.GetChild(0).gameObject);
        }
        currentCharater.transform.SetParent(charatersShowcase);
        currentCharater.transform.localPosition = Vector3.zero;
    }

    public async Task<GameObject> LoadModel(string path, CancellationToken token)
    {
        // Vrm10MetaCallback is passed in so that the info texts fill from the file's metadata; the
        // token comes from the card's progress dialog.
        var instance = await Vrm10.LoadPathAsync(path, true, ControlRigGenerationOption.None, true, null, null, null, Vrm10MetaCallback, token);
        return instance.gameObject;
    }

    /// <summary>
    ///  Load data and view it to show that you can get the information from the character you got from VRoid Hub
    /// </summary>
    public void LoadVroidHubModelInfo()
    {
        // Fills the info texts from the hub's data rather than from a file. Only the version
        // strings "0.0" and "1.0" are handled; for any other string the texts and versionResult
        // keep their earlier values, and ShowInfo still runs.
        if (characterModel.getVRMVersion() == "0.0")
        {
            Pixiv.VroidSdk.Api.DataModel.VRM0Meta vrm0Meta = characterModel.latest_character_model_version.vrm_meta.vrm0;
            versionResult = false;
            title.text = characterModel.character.name;
            version.text = "";
            author.text = characterModel.character.user.name;
            contactInformation.text = vrm0Meta.contact_information;
            reference.text = vrm0Meta.reference;
            // If the name does not parse, allowedUser is left at the enum's default value, and
            // that value is what gets displayed.
            Enum.TryParse(vrm0Meta.allowed_user_name, out AllowedUser allowedUser);
            personPerformPermission.text = GetAllowedUserText(allowedUser);
            violentPermission.text = GetUssageText(vrm0Meta.violent_ussage_name);
            sexualityPermission.text = GetUssageText(vrm0Meta.sexual_ussage_name);
            commercialUsePermission.text = GetUssageText(vrm0Meta.commercial_ussage_name);
            licenseType.text = GetLicenseTypeText(vrm0Meta.license_name);
            licenseUrl.text = vrm0Meta.other_permission_url;
        }

        if (characterModel.getVRMVersion() == "1.0")
        {
            Pixiv.VroidSdk.Api.DataModel.VRM10Meta vrm10Meta = characterModel.latest_character_model_version.vrm_meta.vrm10;
            versionResult = true;
            title.text = characterModel.character.name;
            // Version, contact and license URL are emptied rather than left over from a previous
            // model.
            version.text = "";
            author.text = characterModel.character.user.name;
            copyrightInformation.text = vrm10Meta.copyright_information;
            contactInformation.text = "";
            avatarPermission.text = GetAllowedUser10Text(vrm10Meta.avatar_permission);
            violentPermission.text = GetUssage10Text(vrm10Meta.allow_excessively_violent_usage.ToString());
            sexualityPermission.text = GetUssage10Text(vrm10Meta.allow_excessively_sexual_usage.ToString());
            commercialUsePermission.text = GetCommercialUssageText(vrm10Meta.commercial_usage);
            politicalOrReligiousUsage.text = GetUssage10Text(vrm10Meta.allow_political_or_religious_usage.ToString());
            antisocialOrHateUsage.text = GetUssage10Text(vrm10Meta.allow_antisocial_or_hate_usage.ToString());
            creditNotation.text = GetCreditText(vrm10Meta.credit_notation);
            modification.text = GetModificationText(vrm10Meta.modification);
            licenseUrl.text = "";
        }
        ShowInfo();
    }
        


    /// <summary>
    /// Fills the info texts from whichever meta is non-null; if both are, the meta block runs
    /// second, overwrites the shared fields and leaves versionResult true.
    /// </summary>
    private void Vrm10MetaCallback(Texture2D thumbnail, UniGLTF.Extensions.VRMC_vrm.Meta meta, UniVRM10.Migration.Vrm0Meta meta0)
    {
        if (meta0 != null)
        {
            versionResult = false;
            title.text = meta0.title;
            version.text = meta0.version;
            author.text = meta0.author;
            contactInformation.text = meta0.contactInformation;
            reference.text = meta0.reference;
            personPerformPermission.text = GetAllowedUserText(meta0.allowedUser);
            violentPermission.text = GetUssage10Text(meta0.violentUsage.ToString());
            sexualityPermission.text = GetUssage10Text(meta0.sexualUsage.ToString());
            commercialUsePermission.text = GetUssage10Text(meta0.commercialUsage.ToString());
            licenseType.text = GetLicenseTypeText(meta0.licenseType.ToString());
            licenseUrl.text = meta0.otherLicenseUrl;
        }
        if (meta != null)
        {
            versionResult = true;
            title.text = meta.Name;
            version.text = meta.Version;
            // Assumes at least one author; reference, by contrast, is checked and keeps its old
            // text when the list is empty.
            author.text = meta.Authors[0];
            copyrightInformation.text = meta.CopyrightInformation;
            contactInformation.text = meta.ContactInformation;
            if (meta.References != null && meta.References.Count > 0)
            {
                reference.text = meta.References[0];
            }
            avatarPermission.text = GetAllowedUser10Text(meta.AvatarPermission.ToString());
            violentPermission.text = GetUssage10Text(meta.AllowExcessivelyViolentUsage.ToString());
            sexualityPermission.text = GetUssage10Text(meta.AllowExcessivelySexualUsage.ToString());
            commercialUsePermission.text = GetCommercialUssageText(meta.CommercialUsage.ToString());
            politicalOrReligiousUsage.text = GetUssage10Text(meta.AllowPoliticalOrReligiousUsage.ToString());
            antisocialOrHateUsage.text = GetUssage10Text(meta.AllowAntisocialOrHateUsage.ToString());
            creditNotation.text = GetCreditText(meta.CreditNotation.ToString());
            modification.text = GetModificationText(meta.Modification.ToString());
            licenseUrl.text = meta.OtherLicenseUrl;
        }
    }

    /// <summary>
    /// Maps the credit notation name; any unknown value is shown as required.
    /// </summary>
    private string GetCreditText(string necessary)
    {
        switch (necessary)
        {
            case "required":
                return R.rstring.required;
            case "unnecessary":
                return R.rstring.unnecessary;
            default:
                return R.rstring.required;
        }
    }
    /// <summary>
    /// Maps commercial usage names onto the same three texts used for allowed users; unknown values
    /// fall back to the onlyAuthor entry.
    /// </summary>
    private string GetCommercialUssageText(string ussage)
    {
        switch (ussage)
        {
            case "personalNonProfit":
                return R.rstring.onlyAuthor;
            case "personalProfit":
                return R.rstring.explicitlyLicensedPerson;
            case "corporation":
                return R.rstring.everyone;
            default:
                return R.rstring.onlyAuthor;
        }
    }
    /// <summary>
    /// Unknown modification values are shown as prohibited.
    /// </summary>
    private string GetModificationText(string usage)
    {
        switch (usage)
        {
            case "prohibited":
                return R.rstring.prohibited;
            case "allowModification":
                return R.rstring.allowModification;
            case "allowModificationRedistribution":
                return R.rstring.allowModificationRedistribution;
            default:
                return R.rstring.prohibited;
        }
    }

    /// <summary>
    /// Expects bool.ToString output, "True" or "False"; anything else, including other casing, is
    /// shown as disallow.
    /// </summary>
    private string GetUssage10Text(string usage) //VRM1.0用
    {
        switch (usage)
        {
            case "True":
                return R.rstring.allow;
            case "False":
                return R.rstring.disallow;
            default:
                return R.rstring.disallow;
        }
    }
    /// <summary>
    /// Maps VRM 1.0 avatar permission names; unknown values fall back to the onlyAuthor entry, as
    /// in GetAllowedUserText.
    /// </summary>
    private string GetAllowedUser10Text(string allowed) //VRM1.0用
    {
        switch (allowed)
        {
            case "onlyAuthor":
                return R.rstring.onlyAuthor;
            case "onlySeparatelyLicensedPerson":
                return R.rstring.explicitlyLicensedPerson;
            case "everyone":
                return R.rstring.everyone;
            default:
                return R.rstring.onlyAuthor;
        }
    }
    private string GetAllowedUserText(VRM.AllowedUser allowed)
    {
        switch (allowed)
        {
            case AllowedUser.OnlyAuthor:
                return R.rstring.onlyAuthor;
            case AllowedUser.ExplicitlyLicensedPerson:
                return R.rstring.explicitlyLicensedPerson;
            case AllowedUser.Everyone:
                return R.rstring.everyone;
            default:
                return R.rstring.onlyAuthor;
        }
    }
    /// <summary>
    /// Only two license names are translated; any other, such as "CC_BY", is returned unchanged.
    /// </summary>
    private string GetLicenseTypeText(string type)
    {
        switch (type)
        {
            case "Redistribution_Prohibited":
                return R.rstring.redistributionProhibited;
            case "Other":
                return R.rstring.other;
            default:
                return type.ToString();
        }
    }
    /// <summary>
    /// Maps the VRM 0 usage names "Allow" and "Disallow"; anything else is shown as disallow.
    /// </summary>
    private string GetUssageText(string ussage)
    {
        switch (ussage)
        {
            case "Allow":
                return R.rstring.allow;
            case "Disallow":
                return R.rstring.disallow;
            default:
                return R.rstring.disallow;
        }
    }
}
