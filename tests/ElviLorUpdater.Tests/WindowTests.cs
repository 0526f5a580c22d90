/*
 * Window tests open the updater's settings, setup, credentials, modal, uninstall, no-access and
 * close-game windows and drive them by setting UI component values and calling their handlers
 * directly. Login flows talk to the local update server and wait, frame by frame, for their
 * feedback text. Folder pickers read their answer from Console input, so tests queue a path, or an
 * empty line to stand for a cancelled dialog. Edits go to fg_settings.TempSettings until a save;
 * tests then reload or inspect fg_settings.Instance. Tests that create shortcuts on the real
 * desktop or start menu remove them in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using ElviLor.Unity.Updater.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ElviLorUpdater.Tests
{
    public class WindowTests : UpdaterTest
    {
        /// <summary>
        /// Settings are opened after the first frame, so startup has already finished.
        /// </summary>
        private Scene OpenSettings()
        {
            Scene scene = StartScene();
            scene.ui.Click_Settings();
            return scene;
        }

        [Fact]
        public void SettingsLoginKeepsTheCookieForTheNextSave()
        {
            StartServer();
            SaveSettings("");
            Scene scene = OpenSettings();
            // The shortcut dropdown fills in later frames, so the test waits for it before using
            // the window.
            RunUntil(() => scene.settings.dropdown_shortcut.options.Count > 0);

            scene.settings.input_purchasesLogin.text = User;
            scene.settings.input_pass.text = Password;
            scene.settings.ClickLogin();
            RunUntil(() => scene.settings.feedback_UserLogin.text.StartsWith("Login Successful!"));
            // Save both closes the window and copies the login's username and cookie into the
            // saved settings.
            scene.settings.Save();

            Assert.False(scene.settings.gameObject.activeSelf);
            Assert.Equal(User, fg_settings.Instance.username);
            Assert.Equal(Cookie, fg_settings.Instance.passwordHash);
        }

        [Fact]
        public void LoginNeedsAUserNameAndAPasswordThatTheServerKnows()
        {
            StartServer();
            SaveSettings("");
            Scene scene = OpenSettings();

            // Empty fields are rejected in order, username first and then password, before
            // anything is sent to the server.
            scene.settings.ClickLogin();
            Assert.Equal("Username is empty.", scene.settings.feedback_UserLogin.text);
            scene.settings.input_purchasesLogin.text = User;
            scene.settings.ClickLogin();
            Assert.Equal("Password is empty.", scene.settings.feedback_UserLogin.text);
            scene.settings.input_pass.text = "wrong";
            scene.settings.ClickLogin();
            RunUntil(() => scene.settings.feedback_UserLogin.text == "Invalid username or password.");

            // A refused login clears the password box and the pending cookie.
            Assert.Equal("", scene.settings.input_pass.text);
            Assert.Equal("", fg_settings.TempSettings.passwordHash);
        }

        [Fact]
        public void EnterInThePasswordFieldLogsInAndMovesTheFocusOn()
        {
            StartServer();
            SaveSettings("");
            Scene scene = StartScene();
            scene.ui.OpenTutorial(null);
            scene.tutorial.input_purchasesLogin.text = User;
            scene.tutorial.input_pass.text = Password;
            scene.tutorial.input_pass.Select();

            // Holding Return while onEndEdit fires is how the field tells Enter apart from focus
            // simply leaving it.
            Player.HeldKeys.Add(KeyCode.Return);
            scene.tutorial.input_pass.onEndEdit.Invoke(Password);
            RunUntil(() => scene.tutorial.btn_page2_continue.interactable);

            Assert.Equal(Cookie, fg_settings.TempSettings.passwordHash);
            // After the login, focus must have moved off the password field.
            Assert.NotEqual(scene.tutorial.input_pass.gameObject, EventSystem.current.currentSelectedGameObject);
        }

        [Fact]
        public void CredentialsDialogLogsInAndHandsTheUserToTheSettings()
        {
            // A space and an ampersand in the name check that login sends such characters intact;
            // every "sampleuser" in server.json is replaced, so the server knows only this name.
            string user = "sample user&co";
            string config = Path.Combine(ServerData, "server.json");
            File.WriteAllText(config, File.ReadAllText(config).Replace(User, user));
            StartServer();
            SaveSettings("");
            Scene scene = OpenSettings();
            scene.settings.ManageCredentials();
            // The dialog shows only the OK button while empty, and the login button once both
            // fields are filled.
            Assert.True(scene.credentials.okButton.gameObject.activeSelf);

            scene.credentials.input_username.text = user;
            scene.credentials.input_password.text = Password;
            Assert.True(scene.credentials.loginButton.gameObject.activeSelf);
            scene.credentials.ClickLogin();
            RunUntil(() => !scene.credentials.gameObject.activeSelf);

            Assert.Equal(user, scene.settings.input_purchasesLogin.text);
            Assert.Equal(CookieFor(user), fg_settings.TempSettings.passwordHash);
        }

        [Fact]
        public void LicenceKeysAreRefusedInSettingsAndSetup()
        {
            SaveSettings(licenseKey: "OLD-KEY");
            Scene scene = OpenSettings();

            // Setting the text alone runs the validation, with no button press.
            scene.settings.input_licenseKey.text = "ABCD-EFGH-IJKL";
            Assert.Equal("Invalid License Key", scene.settings.feedback_LicenseKey.text);

            scene.settings.Cancel();
            scene.ui.OpenTutorial(null);
            GUIUtility.systemCopyBuffer = " ABCD-EFGH-IJKL ";
            // Pasting trims the clipboard, so " ABCD-EFGH-IJKL " becomes "ABCD-EFGH-IJKL", which
            // is still refused.
            scene.tutorial.ClickPaste();
            Assert.Equal("ABCD-EFGH-IJKL", scene.tutorial.input_licenseKey.text);
            Assert.Equal("Invalid License Key", scene.tutorial.feedback_LicenseKey.text);
            // The refused key is not kept in the pending settings.
            Assert.Equal("", fg_settings.TempSettings.licenseKey);
        }

        [Fact]
        public void SettingsSaveTheEditsAndCopyLiveIntoANewChannel()
        {
            StartServer();
            SaveSettings();
            Directory.CreateDirectory(Path.Combine(DataPath, "docs"));
            File.WriteAllText(Path.Combine(DataPath, "docs", "notes.txt"), "notes");
            Scene scene = OpenSettings();
            Assert.Equal(AppPath, scene.settings.input_appDirectory.text);
            RunUntil(() => scene.settings.dropdown_shortcut.options.Count == 2);

            // Index 1 selects the "Test" channel, as the reload below confirms, and changing
            // channel copies the live data into it.
            scene.settings.dropdown_shortcut.value = 1;
            scene.settings.displaySizeSlider.value = 150;
            scene.settings.toggle_AdvancedLogging.isOn = true;
            scene.settings.Save();
            // The wait modal stays up while the live data is copied, and the window closes once
            // the copy is done.
            Assert.True(scene.settings.waitModal.activeSelf);
            RunUntil(() => !scene.settings.gameObject.activeSelf);

            Assert.True(File.Exists(Path.Combine(DataPath, "channels", "Test", "docs", "notes.txt")));
            // Reloading from disk proves that the values were saved, not just kept in memory.
            fg_settings.Instance.LoadFromDisk();
            Assert.Equal("Test", fg_settings.Instance.DataChannel);
            Assert.Equal(150, fg_settings.Instance.displayScale);
            Assert.True(fg_settings.Instance.debugMode);
        }

        [Fact]
        public void SettingsAreSavedWhenCopyingLiveIntoANewChannelFails()
        {
            StartServer();
            SaveSettings();
            // A plain file sits where the channel folder would go, so copying live data into it
            // fails.
            File.WriteAllText(Path.Combine(DataPath, "channels", "Test"), "");
            Scene scene = OpenSettings();
            RunUntil(() => scene.settings.dropdown_shortcut.options.Count == 2);

            scene.settings.dropdown_shortcut.value = 1;
            scene.settings.Save();
            RunUntil(() => !scene.settings.gameObject.activeSelf);

            // Even after the failed copy, the wait modal is hidden and the channel choice is
            // saved.
            Assert.False(scene.settings.waitModal.activeSelf);
            fg_settings.Instance.LoadFromDisk();
            Assert.Equal("Test", fg_settings.Instance.DataChannel);
        }

        [Fact]
        public void SettingsCancelDropsTheEdits()
        {
            SaveSettings();
            Scene scene = OpenSettings();

            scene.settings.displaySizeSlider.value = 150;
            scene.settings.Cancel();

            Assert.False(scene.settings.gameObject.activeSelf);
            // Cancel drops the slider edit, and the saved scale remains 100.
            Assert.Equal(100, fg_settings.Instance.displayScale);
        }

        [Fact]
        public void BrowsedFoldersAreCheckedAndACancelledDialogChangesNothing()
        {
            SaveSettings();
            Scene scene = OpenSettings();

            // The chosen data folder lies inside the app folder, so it is stored as pending but
            // reported as an error and saving is disabled.
            Console.SetIn(new StringReader(Path.Combine(AppPath, "data") + "\n"));
            scene.settings.BrowseFolderData();
            Assert.Equal(Path.Combine(AppPath, "data"), fg_settings.TempSettings.dataPath);
            Assert.StartsWith("Error: Data path and Application path should not be children", scene.settings.directoryNote.text);
            Assert.False(scene.settings.saveButton.interactable);

            // An empty answer stands for a cancelled dialog and leaves the app path unchanged.
            Console.SetIn(new StringReader(""));
            scene.settings.BrowseFolderApp();
            Assert.Equal(AppPath, fg_settings.TempSettings.appPath);

            // AppPath + "Data" gives the sibling folder "appData", which shares the text prefix
            // "app" but is not inside "app", so saving is allowed again.
            Console.SetIn(new StringReader(AppPath + "Data\n"));
            scene.settings.BrowseFolderData();
            Assert.True(scene.settings.saveButton.interactable);
        }

        [Fact]
        public void FirstTimeSetupSavesTheSettingsCreatesShortcutsAndStartsTheUpdate()
        {
            StartServer();
            SaveSettings("");
            // The "-i" mode opens setup on its first page without a click.
            Scene scene = StartScene("-i");
            Player.RunFrame();
            Assert.True(scene.tutorial.pages[0].activeSelf);

            // A data folder with a space in its name, outside the app folder, passes the check and
            // shows the continue button.
            scene.tutorial.input_dataDirectory.text = Path.Combine(Root, "setup data");
            scene.tutorial.CheckDataFolder();
            Assert.True(scene.tutorial.btn_page1_continue.gameObject.activeSelf);
            // Pages are jumped to directly; the licence-key page is skipped.
            scene.tutorial.ShowPage(1);
            scene.tutorial.input_purchasesLogin.text = User;
            scene.tutorial.input_pass.text = Password;
            scene.tutorial.ClickLogin();
            RunUntil(() => scene.tutorial.btn_page2_continue.interactable);
            scene.tutorial.ShowPage(3);
            scene.tutorial.toggleDesktopShortcuts.isOn = true;
            // This is the program group under the user's start-menu Programs folder where setup
            // puts its two shortcuts.
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "BraveLio", "ElviLor");
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ElviLor Unity.lnk");
            try
            {
                // Finishing the shortcut page saves the settings, closes setup and starts an
                // update, as the checks after the cleanup show.
                scene.tutorial.ClickContinueShortcuts();

                Assert.True(File.Exists(Path.Combine(programs, "ElviLor Unity.lnk")));
                Assert.True(File.Exists(Path.Combine(programs, "ElviLor Unity Updater.lnk")));
                Assert.True(File.Exists(desktop));
            }
            finally
            {
                Directory.Delete(programs, true);
                File.Delete(desktop);
            }
            Assert.False(scene.tutorial.gameObject.activeSelf);
            Assert.Equal(Path.Combine(Root, "setup data"), fg_settings.Instance.dataPath);
            Assert.Equal(User, fg_settings.Instance.username);
            Assert.True(PrefManager.BaseSettingsExist());
            // The update needs the test server, and this line only waits for it to begin fetching
            // products.
            RunUntilOutput("Getting products...");
        }

        [Fact]
        public void SetupRefusesADataFolderInsideTheAppFolder()
        {
            SaveSettings("");
            Scene scene = StartScene();
            scene.ui.OpenTutorial(null);

            scene.tutorial.input_dataDirectory.text = Path.Combine(AppPath, "data");
            // The check refuses a folder inside the app folder and does not create it.
            scene.tutorial.CheckDataFolder();

            Assert.True(scene.tutorial.fixDirectoryLocationError.gameObject.activeSelf);
            Assert.False(scene.tutorial.btn_page1_continue.gameObject.activeSelf);
            Assert.False(Directory.Exists(Path.Combine(AppPath, "data")));
        }

        [Fact]
        public void GatherLogsZipsTheLogsIntoTheChosenFolder()
        {
            SaveSettings();
            Scene scene = OpenSettings();
            string export = Path.Combine(Root, "export");
            Directory.CreateDirectory(export);

            // The export folder is given as the picker's answer, and exactly one zip must appear
            // in it.
            Console.SetIn(new StringReader(export + "\n"));
            scene.settings.Troubleshoot_GatherLogs();

            string zip = Assert.Single(Directory.GetFiles(export, "*.zip"));
            using (Ionic.Zip.ZipFile logs = Ionic.Zip.ZipFile.Read(zip))
            {
                Assert.NotNull(logs["FGUpdaterEngine.log"]);
            }
            // A single-button notice confirms the export, so the second button stays hidden.
            Assert.True(scene.modal.gameObject.activeSelf);
            Assert.Equal("Logs Exported", scene.modal.titleText.text);
            Assert.False(scene.modal.button2.gameObject.activeSelf);
        }

        [Fact]
        public void ClearSettingsAfterConfirmingRemovesThemAndShowsTheSetup()
        {
            SaveSettings();
            Scene scene = OpenSettings();

            // Only a confirmation prompt appears at first, and the settings remain until button1
            // confirms.
            scene.settings.Troubleshoot_ClearSettings();
            Assert.True(PrefManager.BaseSettingsExist());
            scene.modal.button1.onClick.Invoke();

            // Clearing empties the username, closes settings and reopens setup as on a first run.
            Assert.False(PrefManager.BaseSettingsExist());
            Assert.Equal("", fg_settings.Instance.username);
            Assert.False(scene.settings.gameObject.activeSelf);
            Assert.True(scene.tutorial.gameObject.activeSelf);
        }

        [Fact]
        public void ClearVaultActsOnlyAfterItsConfirmation()
        {
            SaveSettings();
            Directory.CreateDirectory(Path.Combine(DataPath, "vault"));
            File.WriteAllText(Path.Combine(DataPath, "vault", "Old.dat"), "");
            Scene scene = OpenSettings();
            bool cancelled = false;

            scene.settings.Troubleshoot_ClearVault();
            // Declining the prompt with button2 leaves the vault in place.
            scene.modal.button2.onClick.Invoke();
            Assert.True(Directory.Exists(Path.Combine(DataPath, "vault")));
            // A modal shown directly with a cancel action checks that button2 runs the action it
            // was given.
            scene.ui.ShowModal("Clear Vault", "", "Continue", "Cancel", null, () => cancelled = true);
            scene.modal.button2.onClick.Invoke();
            Assert.True(cancelled);

            scene.settings.Troubleshoot_ClearVault();
            // Confirming deletes the whole vault folder and closes the modal.
            scene.modal.button1.onClick.Invoke();
            Assert.False(Directory.Exists(Path.Combine(DataPath, "vault")));
            Assert.False(scene.modal.gameObject.activeSelf);
        }

        [Fact]
        public void ForceAppUpdateInstallsTheProgramAgain()
        {
            Scene scene = StartAndUpdate();
            // Only the exe is removed, while every other package is still current, so a forced
            // update must reinstall it anyway.
            File.Delete(Path.Combine(AppPath, "ElviLor.exe"));
            scene.ui.Click_Settings();
            RunUntil(() => scene.settings.dropdown_shortcut.options.Count > 0);
            ClearOutput();

            scene.settings.Troubleshoot_ForceAppUpdate();
            RunUntilOutput("products checked");

            Assert.True(File.Exists(Path.Combine(AppPath, "ElviLor.exe")));
            Assert.False(scene.settings.gameObject.activeSelf);
        }

        [Fact]
        public void UninstallRemovesWhatTheUpdateInstalledThenFinishQuits()
        {
            StartAndUpdate();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // A desktop shortcut to the installed exe gives the uninstall a shortcut to remove.
            ElviLor.Unity.Updater.ShortcutHelper.CreateShortcut("ElviLor Unity", Path.Combine(AppPath, "ElviLor.exe"), "ElviLor Unity", desktop, AppPath);
            Player.Unload();
            Scene scene = StartScene("-uninstall");
            Player.RunFrame();
            // Opened from the command line, the prompt's second button reads "Quit"; opened from
            // settings, the same button returns to settings.
            Assert.Equal("Quit", scene.ui.quitButton.GetComponentInChildren<Text>().text);

            scene.ui.Uninstall_Confirm();
            RunUntil(() => scene.ui.finalizeButton.gameObject.activeSelf);

            Assert.Equal("100%", scene.ui.uninstallProgressText.text);
            Assert.StartsWith("Uninstall complete.", scene.ui.uninstallerText.text);
            Assert.False(File.Exists(Path.Combine(AppPath, "ElviLor.exe")));
            Assert.False(File.Exists(Path.Combine(DataPath, "docs", "ElviLor Readme.txt")));
            // Vault .dat files are removed, but the vault folder itself may remain.
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(DataPath, "vault")), file => file.EndsWith(".dat"));
            Assert.False(File.Exists(Path.Combine(desktop, "ElviLor Unity.lnk")));
            scene.ui.FinalizeUninstall();
            // Only FinalizeUninstall requests the quit, not the uninstall itself.
            Assert.True(Player.QuitRequested);
        }

        [Fact]
        public void UninstallPromptCancelReturnsToTheSettings()
        {
            SaveSettings();
            Scene scene = OpenSettings();

            scene.settings.ClickUninstall();
            Assert.True(scene.ui.uninstallPromptParent.activeSelf);
            Assert.False(scene.settings.gameObject.activeSelf);
            // Opened from settings, the quit button closes the prompt and brings settings back
            // without quitting.
            scene.ui.quitButton.onClick.Invoke();

            Assert.False(scene.ui.uninstallPromptParent.activeSelf);
            Assert.True(scene.settings.gameObject.activeSelf);
            Assert.False(Player.QuitRequested);
        }

        [Fact]
        public void NoAccessPopupGrantsThePermissionsThenGoesOn()
        {
            SaveSettings();
            // An app path under /proc cannot be written, so startup shows the no-access popup.
            fg_settings.Instance.appPath = "/proc/ElviLor";
            fg_settings.Save();
            Scene scene = StartScene();
            Assert.True(scene.noAccess.gameObject.activeSelf);
            bool wentOn = false;
            // ShowWindow is called again to attach a continuation the test can observe.
            scene.noAccess.ShowWindow(() => wentOn = true);

            scene.noAccess.ClickGrantPermissions();

            Assert.True(wentOn);
            Assert.False(scene.noAccess.gameObject.activeSelf);
        }

        [Fact]
        public void CloseElviLorPopupWaitsForTheRunningGame()
        {
            SaveSettings();
            Scene scene = StartScene();
            // A copy of /bin/sleep named ElviLor runs for 30 seconds, so the popup sees the game
            // running.
            string game = Path.Combine(Root, "ElviLor");
            File.Copy("/bin/sleep", game);
            Process running = Process.Start(game, "30");
            bool wentOn = false;
            try
            {
                scene.closeFGU.ShowWindow(() => wentOn = true);
                Player.RunFrame();
                Assert.True(scene.closeFGU.gameObject.activeSelf);
                Assert.False(wentOn);
            }
            finally
            {
                // The process is killed and reaped even if an assertion fails.
                running.Kill();
                running.WaitForExit();
            }

            // Once the game is gone, the popup is expected to hide and run its continuation within
            // 5 seconds.
            RunUntil(() => wentOn, 5);
            Assert.False(scene.closeFGU.gameObject.activeSelf);
        }
    }
}
