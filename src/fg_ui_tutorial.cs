/*
 * Drives a paged first-run setup window that collects a data folder, a login, a license key and
 * shortcut choices. ShowWindow creates temporary settings and stores a callback; each page
 * validates its input and writes accepted values into fg_settings.TempSettings, clearing them on
 * failure. ShowPage swaps the active page and OnEnable returns to the first page each time the
 * window appears. CloseWindow saves the settings, possibly after an access popup, then reports to
 * the caller whether an update should start.
 */
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.View;
using ElviLor.Unity.Updater.Control;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ElviLor.Unity.Updater.Data;
using System;
using SimpleFileBrowser;
using FG;

public class fg_ui_tutorial : MonoBehaviour
{
    // General Stuff
    public fg_ui_updater ui;

    /// <summary>
    /// Indexed by ShowPage; only the page at curPage is expected to be active.
    /// </summary>
    [Header("General")]
    public GameObject[] pages;
    public Color color_FeedbackNormal;
    public Color color_FeedbackGood;
    public Color color_FeedbackWarning;
    public Color color_FeedbackAlert;

    public TabNavigation tabNavigation;

    // Page 1 - Directory
    [Header("Page 1 - Directory")]
    public InputField input_dataDirectory;
    public Button btn_page1_continue;
    public Button btn_page1_checkFolder;
    public Button btn_fixPermissions;
    public Text fixPermissionsError;
    public Text fixDirectoryLocationError;
    public Text changeLocationError;

    // Page 2 - User
    [Header("Page 2 - User")]
    public InputField input_purchasesLogin;
    public InputField input_pass;
    public Text feedback_UserLogin;
    public Button btn_page2_continue;
    public Button loginButton;

    // Page 3 - License
    [Header("Page 3 - License")]
    public InputField input_licenseKey;
    public Text feedback_LicenseKey;
    public Button btn_page3_continue;
    public Button licenseKeyButton;
    public Image licenseKeyVisibilityIcon;
    public Sprite visibilityOnIcon;
    public Sprite visibilityOffIcon;

    // Page 4 - Shortcuts
    [Header("Page 4 - Shortcuts")]
    public Toggle toggleDesktopShortcuts;
    public Toggle toggleStartMenuShortcuts;

    /// <summary>
    /// Starts at 0; ShowPage deactivates this page before activating the new one.
    /// </summary>
    int curPage;

    /// <summary>
    /// Set by ShowWindow and invoked once, then cleared, by CloseWindow.
    /// </summary>
    Action<bool> closeCallback;
    private UnityAction<string> onLicenseKeyValueChanged;
    private UnityAction<string> onLicenseKeyEndEdit;

    private void Awake()
    {
        // Both events call CheckLicenseKey, so the key is rechecked on every keystroke and again
        // when editing ends; the string argument is ignored because the method reads the field
        // itself.
        onLicenseKeyValueChanged = CheckLicenseKey;
        onLicenseKeyEndEdit = CheckLicenseKey;
        input_licenseKey.onValueChanged.AddListener(onLicenseKeyValueChanged);
        input_licenseKey.onEndEdit.AddListener(onLicenseKeyEndEdit);
    }

    /// <summary>
    /// Shows the window, and starts the tutorial
    /// </summary>
    /// <param name="callback">Action to containing whether to update client</param>
    public void ShowWindow(Action<bool> callback)
    {
        // The start menu toggle is made visible and switched on every time the window opens,
        // discarding an earlier choice.
        toggleStartMenuShortcuts.gameObject.SetActive(true);
        toggleStartMenuShortcuts.isOn = true;

        gameObject.SetActive(true);

        // Pages write into TempSettings, so it must exist before any page is used.
        fg_settings.CreateTemporarySettings();
        closeCallback = callback;
    }

    /// <summary>
    /// Hides the window
    /// </summary>
    public void CloseWindow(bool startUpdate)
    {
        // If the access popup blocks saving, Save returns at once and the actual save waits for
        // the popup, while this method still hides the window and invokes the callback.
        Save(false);

        gameObject.SetActive(false);

        closeCallback?.Invoke(startUpdate);
        closeCallback = null;

        fg_updater.Instance.NotifyListeners_ClearCheck();
    }

    public void ResolvePaths()
    {
    }

    /// <summary>
    /// Returns page 1 to its unchecked state, with only the check button visible.
    /// </summary>
    public void ResetCheckFolderButton()
    {
        btn_page1_continue.gameObject.SetActive(false);
        btn_page1_checkFolder.gameObject.SetActive(true);
        fixPermissionsError.gameObject.SetActive(false);
        fixDirectoryLocationError.gameObject.SetActive(false);
        changeLocationError.gameObject.SetActive(false);
        btn_fixPermissions.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tests whether the updater can write to a given location
    /// </summary>
    public bool CheckFolderAccess(string path)
    {
        // Success is proven by writing and deleting a probe file; any exception, such as a missing
        // folder or denied access, is logged and yields false.
        string filePath = Path.Combine(path, "WriteTest.txt");
        try
        {
            File.WriteAllText(filePath, "Test");
            File.Delete(filePath);
            return true;
        }
        catch (Exception ex)
        {
            fg_log.AddException("CheckFolderAccess", ex );

            return false;
        }
    }

    /// <summary>
    /// Displays the page by its button number
    /// </summary>
    public void ShowPage(int pageNo)
    {

        // Out-of-range numbers are clamped; with three pages, ShowPage(5) shows page 2 and
        // ShowPage(-1) shows page 0.
        pageNo = Mathf.Clamp(pageNo, 0, (pages.Length - 1));
        pages[curPage].SetActive(false);
        pages[pageNo].SetActive(true);
        curPage = pageNo;

    }

    public void BrowseFolderData()
    {

        SimpleFileBrowser.FileBrowser.AddQuickLink("ElviLor", fg_settings.Instance.DefaultDataPath, null);

        SimpleFileBrowser.FileBrowser.ShowSaveDialog(
            (string path) =>
            {
                // The chosen path only fills the input; it is not checked until CheckDataFolder
                // runs.
                if (FileBrowser.Success)
                {
                    input_dataDirectory.text = path;
                }
            },
            null,
            true,
            fg_settings.Instance.dataPath,
            "Data Path",
            "Select"
        );

    }

    private void Start()
    {
        // Runs once per object, so reopening the window keeps whatever folder the user last
        // entered.
        SetDefaultDataFolder();
    }

    private void OnEnable()
    {
        // OnEnable runs on every activation, so each ShowWindow lands on the first page.
        ShowPage(0);
    }

    public void InputPassOnEndEdit()
    {
        // End edit also fires when focus is lost; requiring Return means only pressing Enter
        // submits the login and moves focus.
        if(Input.GetKey(KeyCode.Return))
        {
            ClickLogin();
            tabNavigation.SimulateTab();
        }
    }

    public void OnLicenseKeyVisibilityClicked()
    {
        if (input_licenseKey.contentType == InputField.ContentType.Password)
        {
            input_licenseKey.contentType = InputField.ContentType.Standard;
            licenseKeyVisibilityIcon.sprite = visibilityOffIcon;
        }
        else
        {
            input_licenseKey.contentType = InputField.ContentType.Password;
            licenseKeyVisibilityIcon.sprite = visibilityOnIcon;
        }

        // Reassigning the text through an empty value makes the field redraw, so the characters
        // switch between masked and plain immediately.
        string keyText = input_licenseKey.text;
        input_licenseKey.text = "";
        input_licenseKey.text = keyText;
    }

    public void CheckLicenseKey(string s)
    {
        // Dashes are removed only for the local format check; for example "ABCD-EFGH" is checked
        // as "ABCDEFGH", while the activity check and the stored value keep the dashes.
        string licenseKey = input_licenseKey.text.Trim();
        string licenseKeyNoDash = licenseKey.Replace("-", "");
        LicenseManager.LType licenseType = LicenseManager.LType.TYPE_0;
        if (LicenseManager.CheckLicense(licenseKeyNoDash, out licenseType))
        {
            feedback_LicenseKey.text = "Checking License Status...";
            feedback_LicenseKey.color = color_FeedbackNormal;

            LicenseManager.IsLicenseKeyActive(licenseKey, (isActiveKey, hadError) => {
                // A failed status check is accepted with a warning and the key is still stored;
                // for a type other than TYPE_1 or TYPE_2 the key is stored but the text stays
                // "Checking License Status...".
                if (isActiveKey || hadError)
                {
                    string errortext = "";
                    feedback_LicenseKey.color = color_FeedbackGood;
                    if (hadError)
                    {
                        feedback_LicenseKey.color = color_FeedbackWarning;
                        errortext = "Key (unable to check license status)";
                    }
                    if (licenseType == LicenseManager.LType.TYPE_1)
                    {
                        feedback_LicenseKey.text = "Valid Standard License " + errortext;
                    }
                    else if (licenseType == LicenseManager.LType.TYPE_2)
                    {
                        feedback_LicenseKey.text = "Valid Ultimate License " + errortext;
                    }

                    fg_settings.TempSettings.licenseKey = licenseKey;

                }
                else
                {
                    feedback_LicenseKey.text = "License Key is not Active";
                    feedback_LicenseKey.color = color_FeedbackAlert;
                    // Clearing the stored key keeps an earlier accepted key from surviving a later
                    // rejection.
                    fg_settings.TempSettings.licenseKey = "";
                }
            });
        }
        else
        {
            feedback_LicenseKey.text = "Invalid License Key";
            feedback_LicenseKey.color = color_FeedbackAlert;
            fg_settings.TempSettings.licenseKey = "";
        }
    }

    public void ClickLogin()
    {
        // Credentials are cleared first, so any failed or pending attempt leaves none stored.
        fg_settings.TempSettings.username = "";
        fg_settings.TempSettings.passwordHash = "";

        if (string.IsNullOrEmpty(input_purchasesLogin.text))
        {
            feedback_UserLogin.text = "Username is empty.";
            feedback_UserLogin.color = color_FeedbackAlert; // red
            return;
        }

        if (string.IsNullOrEmpty(input_pass.text))
        {
            feedback_UserLogin.text = "Password is empty.";
            feedback_UserLogin.color = color_FeedbackAlert; // red
            return;
        }

        feedback_UserLogin.text = "Logging in.";
        feedback_UserLogin.color = color_FeedbackNormal;
        // Continue stays disabled after an error or a rejected login, and is enabled again only on
        // success.
        btn_page2_continue.interactable = false;

        string userName = input_purchasesLogin.text;
        // Only the MD5 hex of the password is sent.
        string hashPass = Utils.StringToMD5HashHex(input_pass.text);

        // Disabling the button component blocks a second submit until the response arrives.
        loginButton.enabled = false;
        fg_updater.Instance.GetCookie(userName, hashPass, (response, error) =>
        {
            loginButton.enabled = true;

            if (error)
            {
                feedback_UserLogin.color = color_FeedbackAlert; // red
                feedback_UserLogin.text = "Error Connecting to login server.";

                fg_log.AddError("ClickLogin", "Login Response: " + response);
                return;
            }
            
            // Success is judged by whether a cookie can be extracted, and that cookie, not the MD5
            // hash, is what gets stored as passwordHash.
            string cookie = Utils.GetCookieFromResponse(response);

            if (string.IsNullOrEmpty(cookie))
            {
                feedback_UserLogin.color = color_FeedbackAlert; // red
                feedback_UserLogin.text = "Invalid username or password.";
                input_pass.text = "";
                return;
            }

            feedback_UserLogin.color = color_FeedbackGood; // Green
            feedback_UserLogin.text = "Login Successful! \nYour purchases will be synced on next update";

            fg_settings.TempSettings.username = input_purchasesLogin.text;
            fg_settings.TempSettings.passwordHash = cookie;
            btn_page2_continue.interactable = true;

            tabNavigation.SimulateTab();
        });
    }

    public void CheckDataFolder()
    {
        string path = input_dataDirectory.text;
        string appPath = fg_settings.Instance.appPath;
        // The first stage rejects any path that Utils.IsPathInFolder places inside the application
        // folder, before anything is created on disk.
        bool wasSuccess = !Utils.IsPathInFolder(path, appPath);

        fixDirectoryLocationError.gameObject.SetActive(!wasSuccess);
        btn_page1_checkFolder.gameObject.SetActive(!wasSuccess);
        btn_page1_continue.gameObject.SetActive(wasSuccess);
        btn_page1_continue.interactable = wasSuccess;
        if (!wasSuccess)
            return;

        try
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            fg_log.AddException("CheckDataFolder", ex );

            wasSuccess = false;
        }

        // The bool &= does not short-circuit, so the write probe runs even when creating the
        // folder failed, and a failure from either step sticks.
        wasSuccess &= CheckFolderAccess(path);

        fixPermissionsError.gameObject.SetActive(!wasSuccess);
        btn_fixPermissions.gameObject.SetActive(!wasSuccess);
        btn_page1_continue.interactable = wasSuccess;

        btn_page1_checkFolder.gameObject.SetActive(!wasSuccess);
        btn_page1_continue.gameObject.SetActive(wasSuccess);

        if (wasSuccess)
        {
            // The data path reaches TempSettings only after both the location check and the write
            // check pass.
            fg_settings.TempSettings.dataPath = path;
        }
    }

    public void SetDefaultDataFolder()
    {
        input_dataDirectory.text = fg_settings.Instance.DefaultDataPath;
    }

    public void ClickFixPermissions()
    {
        string dataPath    = input_dataDirectory.text;

        // The data and application folders are both passed to GrantFullFolderPermissions, and the
        // folder check runs again from its callback to refresh page 1.
        Utils.GrantFullFolderPermissions(new string[] { dataPath, fg_settings.Instance.appPath }, () =>
        {
            CheckDataFolder();
        });
    }

    public void ClickPaste()
    {
        string str = GUIUtility.systemCopyBuffer;
        // Setting the text raises onValueChanged, which validates the pasted key straight away.
        input_licenseKey.text = str.Trim();
    }

    /// <summary>
    /// Writes an internet-shortcut text file named linkName plus ".url" inside path; for example
    /// linkName "App" and path "C:\D" give "C:\D\App.url", with backslashes in the target turned
    /// into forward slashes for the icon line.
    /// </summary>
    private void AppShortcut(string linkTarget, string linkName, string path)
    {
        using (StreamWriter writer = new StreamWriter(path + "\\" + linkName + ".url"))
        {
            writer.WriteLine("[InternetShortcut]");
            writer.WriteLine("URL=file:///" + linkTarget);
            writer.WriteLine("IconIndex=0");
            string str = linkTarget.Replace('\\', '/');
            writer.WriteLine("IconFile=" + str);
            writer.Flush();
        }
    }

    public void ClickContinueShortcuts()
    {
        if (toggleStartMenuShortcuts.isOn)
        {
            // The Start Menu subfolder is created when missing and receives shortcuts for both
            // executables, while the desktop gets only the main application.
            string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "BraveLio", "ElviLor");

            if (!Directory.Exists(programsDir))
                FileManager.DirectoryCreateSafe(programsDir);

            ShortcutHelper.CreateShortcut("ElviLor Unity", Path.Combine(fg_settings.Instance.appPath, "ElviLor.exe"), "ElviLor Unity", programsDir, fg_settings.Instance.appPath);

            ShortcutHelper.CreateShortcut("ElviLor Unity Updater", Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater.exe"), "ElviLor Unity Updater", programsDir, fg_settings.Instance.appPath);
        }

        if (toggleDesktopShortcuts.isOn)
        {
            ShortcutHelper.CreateShortcut("ElviLor Unity", Path.Combine(fg_settings.Instance.appPath, "ElviLor.exe"), "ElviLor Unity", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), fg_settings.Instance.appPath);
        }

        // Passing true tells the caller to start the update once setup ends.
        CloseWindow(true);
    }

    public void ClickLink_CreateAccount()
    {
        Application.OpenURL("https://www.vendor.example/forums/register.php");
    }

    public void ClickLink_ExistingCampaigns()
    {
        Application.OpenURL("https://www.vendor.example/forums/showthread.php?56821-Incoming-Updater-Permissions-Changes&p=500332");
    }

    public void ClickLink_LicenseKey()
    {
        Application.OpenURL("https://wiki.vendor.example/wiki/spaces/FGU/pages/819212/Installing#FindingyourLicenseKey");
    }

    /// <summary>
    /// saves the settings and optionally creates a new temporary settings.
    /// </summary>
    public void Save(bool createAgain = true)
    {
        // Saving goes ahead at once when no popup is assigned or access is granted; otherwise it
        // waits until the popup's callback runs.
        if (ui.noAccessPopup != null && !ui.noAccessPopup.CheckAccess())
        {
            ui.noAccessPopup.ShowWindow(() =>
            {
                SaveSettings(createAgain);
            });
            return;
        }

        SaveSettings(createAgain);
    }

    private void SaveSettings(bool createAgain)
    {
        fg_settings.Save();

        // A fresh temporary copy lets later edits start from the values just saved.
        if (createAgain)
            fg_settings.CreateTemporarySettings();
    }

    /// <summary>
    /// returns true if we have read/write access to the FG installation directory
    /// </summary>
    public bool CheckAccess()
    {
        // True when Utils.CheckFolderPermissions accepts the application folder; page 1 uses its
        // own write probe instead.
        return Utils.CheckFolderPermissions(fg_settings.Instance.appPath);
    }
}
