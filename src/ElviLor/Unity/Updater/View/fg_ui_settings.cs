/*
 * Drives an updater settings panel whose controls edit fg_settings.TempSettings, which OnEnable
 * creates before it fills the controls from fg_settings.Instance and requests the channel list for
 * a dropdown. Browsers, the login call, the slider, the toggle and the dropdown write into that
 * temporary copy as they change. Cancel discards the copy; Save copies the text fields in, may
 * pass an access popup, and then, for a non-Live channel with no folder yet, copies Live data on a
 * worker thread behind a wait modal before persisting. Troubleshooting actions export logs to a
 * zip, delete manifests, clear preferences or delete the channel vault.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;
using ElviLor.Patch.Data;
using FG;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_settings : MonoBehaviour
	{
		/// <summary>
		/// Used by Save for its access popup and by GatherLogs for the completion modal; the
		/// Troubleshoot_ confirmation actions look up an fg_ui_updater in the scene instead.
		/// </summary>
		public fg_ui_updater ui;
		/// <summary>
		/// Shown by CopyBuildChannelModal and hidden by WaitForCopyChannel once the copy thread
		/// clears copyChannel.
		/// </summary>
		public GameObject waitModal;
		public Text waitModalTitle;
		public Text waitModalText;
		public Image basicTab;
		public GameObject basicParent;
		public Button loginButton;
		public Image accountTab;
		public GameObject accountParent;
		public Image advancedTab;
		public GameObject advancedParent;
		public Image troubleshootTab;
		/// <summary>
		/// Both feedback labels are colored from the four color_Feedback values: normal while a
		/// check or login is pending, good on success, warning when the license server could not be
		/// reached, alert on failure.
		/// </summary>
		public Text feedback_LicenseKey;
		public Text feedback_UserLogin;
		public Toggle toggle_AdvancedLogging;
		public Button cancelButton;
		public Button saveButton;
		public Color color_FeedbackNormal;
		public Color color_FeedbackGood;
		public Color color_FeedbackWarning;
		public Color color_FeedbackAlert;
		public Sprite basicEnabled;
		public Sprite basicDisabled;
		public Sprite accountEnabled;
		public Sprite accountDisabled;
		public Sprite advancedEnabled;
		public Sprite advancedDisabled;
		public Sprite troubleshootEnabled;
		public Sprite troubleshootDisabled;

		public Sprite visibilityOnIcon;
		public Sprite visibilityOffIcon;

		public Image licenseKeyVisibilityIcon;

		public InputField input_purchasesLogin;

		public InputField input_pass;

		public InputField input_licenseKey;

		public InputField input_appDirectory;
		public InputField input_dataDirectory;
		public Text directoryNote;

		public Slider displaySizeSlider;
		public Text displaySizeText;

		public fg_ui_credentials credentials;
		public Dropdown dropdown_shortcut;
		/// <summary>
		/// Filled by HandleChannels in server order, so a dropdown index maps directly to an entry
		/// here.
		/// </summary>
		private List<fg_channel> channels;

		public TabNavigation tabNavigation;

		/// <summary>
		/// Both delegates point at CheckLicenseKeyValidity, so every keystroke and the end of an
		/// edit re-run the license check.
		/// </summary>
		private UnityEngine.Events.UnityAction<string> onLicenseKeyValueChanged;
		private UnityEngine.Events.UnityAction<string> onLicenseKeyEndEdit;

		/// <summary>
		/// Static, so it is shared by every instance; the copy thread sets it false when done and
		/// WaitForCopyChannel polls it from the main thread.
		/// </summary>
		static bool copyChannel = false;

        private void Awake()
        {
            onLicenseKeyValueChanged = CheckLicenseKeyValidity;
            onLicenseKeyEndEdit = CheckLicenseKeyValidity;
            input_licenseKey.onValueChanged.AddListener(onLicenseKeyValueChanged);            
            input_licenseKey.onEndEdit.AddListener(onLicenseKeyEndEdit);
        }
        /// <summary>
        /// Polls the flag once per frame, so the modal is hidden and the callback runs on Unity's
        /// main thread, where SaveSettings' callback can touch settings and GameObjects.
        /// </summary>
        public IEnumerator WaitForCopyChannel(Action callback)
        {
            while (copyChannel)
                yield return 0;

            waitModal.gameObject.SetActive(false);

            callback?.Invoke();
        }

        public void CopyBuildChannelModal(Action callback)
        {
            // The Live channel is the copy source, so it never needs copying; other channels are
            // copied only when their folder does not exist yet.
            if (fg_settings.TempSettings.DataChannel != "Live")
            {
                if (!Directory.Exists(fg_settings.TempSettings.DataChannelPath))
                {
                    waitModal.gameObject.SetActive(true);
                    waitModalTitle.text = "Copy Channel";
                    waitModalText.text = "This appears to be your first time on the <b>" + fg_settings.TempSettings.DataChannel + "</b> channel. We are copying data from <b>Live</b>. This may take a moment.";

                    // Must be set before StartCoroutine, which runs the coroutine up to its first
                    // yield at once; with the flag still false the callback would fire before any
                    // copying.
                    copyChannel = true;

                    StartCoroutine(WaitForCopyChannel(callback));

                    Thread t = new Thread(delegate ()
                    {
                        try
                        {
                            Directory.CreateDirectory(fg_settings.TempSettings.DataChannelPath);
                            // Clones each top-level folder of the main data path into the channel
                            // path, creating the target folder first.
                            foreach (string dir in Directory.GetDirectories(fg_settings.TempSettings.dataPath))
                            {
                                string dirName = Path.GetFileName(dir);
                                //don't copy channels, will recursivly copy everything
                                if (!dir.Contains("channels"))
                                {
                                    Directory.CreateDirectory(Path.Combine(fg_settings.TempSettings.DataChannelPath, dirName));
                                    FileManager.CloneDirectory(Path.Combine(fg_settings.TempSettings.dataPath, dirName), Path.Combine(fg_settings.TempSettings.DataChannelPath, dirName));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // The exception is only logged; the flag is still cleared below, so
                            // the modal closes and the save callback runs after a failed copy too.
                            fg_log.AddException("CopyBuildChannelModal", e);
                        }

                        copyChannel = false;
                    });

                    t.Start();
                }
                else
                {
                    callback?.Invoke();
                }
            }
            else
            {
                callback?.Invoke();
            }
        }

		public void ResolvePaths()
		{
		}

		/// <summary>
		/// The argument is ignored; the field text is read instead. For input " AB-CD " the local
		/// format check gets "ABCD" while the remote activity check gets "AB-CD".
		/// </summary>
		public void CheckLicenseKeyValidity(string s)
		{
			var licenseKey = input_licenseKey.text.Trim();
			var licenseKeyNoDash = licenseKey.Replace("-", "");

			LicenseManager.LType type = LicenseManager.LType.TYPE_0;

			if (LicenseManager.CheckLicense(licenseKeyNoDash, out type))
			{
				this.feedback_LicenseKey.text = "Checking License Status...";
				this.feedback_LicenseKey.color = color_FeedbackNormal;
				// The result arrives later through this callback, so "Checking License Status..."
				// stays shown until it does.
				LicenseManager.IsLicenseKeyActive(licenseKey, delegate (bool isActiveKey, bool hadError)
				{
					// A failed status check is treated like an active key but with the warning
					// color; if the type is neither TYPE_1 nor TYPE_2, only the color changes and
					// the checking text remains.
					if (isActiveKey || hadError)
					{
						string warningText = "";
						this.feedback_LicenseKey.color = color_FeedbackGood;
						if (hadError)
						{
							this.feedback_LicenseKey.color = color_FeedbackWarning;
							// Appended after the license name, giving e.g. "Valid Standard License
							// Key (unable to check license status)".
							warningText = "Key (unable to check license status)";
						}
						if (type == LicenseManager.LType.TYPE_1)
						{
							this.feedback_LicenseKey.text = "Valid Standard License " + warningText;
							return;
						}
						if (type == LicenseManager.LType.TYPE_2)
						{
							this.feedback_LicenseKey.text = "Valid Ultimate License " + warningText;
							return;
						}
					}
					else
					{
						this.feedback_LicenseKey.text = "License Key is not Active";
						this.feedback_LicenseKey.color = color_FeedbackAlert;
					}
				});
				return;
			}
			this.feedback_LicenseKey.text = "Invalid License Key";
			this.feedback_LicenseKey.color = color_FeedbackAlert;
		}

		/// <summary>
		/// Logs in only when Return is held as editing ends, so clicking out of the password field
		/// does not trigger a login.
		/// </summary>
		public void InputPassOnEndEdit()
		{
			if (Input.GetKey(KeyCode.Return))
			{
				this.ClickLogin();
				this.tabNavigation.SimulateTab();
			}
		}

		public void ClickLogin()
		{
			// Stored credentials are wiped first, so an empty, failed or rejected attempt leaves
			// no login saved.
			fg_settings.TempSettings.username = "";
			fg_settings.TempSettings.passwordHash = "";
			if (string.IsNullOrEmpty(this.input_purchasesLogin.text))
			{
				this.feedback_UserLogin.text = "Username is empty.";
				this.feedback_UserLogin.color = color_FeedbackAlert;
				return;
			}
			if (string.IsNullOrEmpty(this.input_pass.text))
			{
				this.feedback_UserLogin.text = "Password is empty.";
				this.feedback_UserLogin.color = color_FeedbackAlert;
				return;
			}
			this.feedback_UserLogin.text = "Logging in.";
			this.feedback_UserLogin.color = color_FeedbackNormal;
			string username = this.input_purchasesLogin.text;
			// Only the MD5 hex of the password is passed to GetCookie.
			string passHash = Utils.StringToMD5HashHex(this.input_pass.text);
			// Login, Cancel and Save stay disabled until the response callback re-enables them, so
			// the panel cannot be saved or closed mid-login.
			loginButton.enabled = false;
			SettingsButtonActive(false);
			fg_updater.Instance.GetCookie(username, passHash, delegate (string response, bool error)
			{
				loginButton.enabled = true;
				SettingsButtonActive(true);
				if (error)
				{
					this.feedback_UserLogin.color = color_FeedbackAlert;
					this.feedback_UserLogin.text = "Error Connecting to login server.";
					fg_log.AddError("ClickLogin", "Login Response: " + response, false);
					return;
				}
				string cookie = Utils.GetCookieFromResponse(response);
				// No cookie in the response means the server rejected the credentials; the
				// password field is cleared for a retry.
				if (string.IsNullOrEmpty(cookie))
				{
					this.feedback_UserLogin.color = color_FeedbackAlert;
					this.feedback_UserLogin.text = "Invalid username or password.";
					this.input_pass.text = "";
					return;
				}
				this.feedback_UserLogin.color = color_FeedbackGood;
				this.feedback_UserLogin.text = "Login Successful! \nYour purchases will be synced on next update";
				fg_settings.TempSettings.username = this.input_purchasesLogin.text;
				// The passwordHash setting receives the session cookie, not the MD5 hash computed
				// above.
				fg_settings.TempSettings.passwordHash = cookie;
				this.tabNavigation.SimulateTab();
			});
		}

		/// <summary>
		/// These link handlers open web pages in the system browser through Application.OpenURL.
		/// </summary>
		public void CreateAccountLink()
		{
			Application.OpenURL("https://www.tabletop-vtt.example/forums/register.php");
		}

		public void SteamLink()
		{
			Application.OpenURL("https://www.tabletop-vtt.example/store/syncSteamAccount.xcp");
		}

		public void PaizoLink()
		{
			Application.OpenURL("https://www.tabletop-vtt.example/store/syncPaizoAccount.xcp");
		}

		public void OpenTroubleshootPost()
		{
			Application.OpenURL("https://www.tabletop-vtt.example/forums/showthread.php?58655-Updater-Troubleshooting-Tools&p=515348#post515348");
		}

		public void ToggleAdvanceLogging(bool toggle)
		{
			// Only the temporary copy changes; it is persisted by Save and thrown away by Cancel.
			fg_settings.TempSettings.debugMode = toggle;
		}

		/// <summary>
		/// Each tab handler disables the other three sprites and moves every tab to the last
		/// sibling, the chosen one last, so it ends up drawn on top. Here the final order is
		/// troubleshoot, advanced, account, basic. The content parents are not toggled here.
		/// </summary>
		public void ClickBasicTab()
		{
			this.troubleshootTab.sprite = this.troubleshootDisabled;
			this.troubleshootTab.transform.SetAsLastSibling();

			this.advancedTab.sprite = this.advancedDisabled;
			this.advancedTab.transform.SetAsLastSibling();

			this.accountTab.sprite = this.accountDisabled;
			this.accountTab.transform.SetAsLastSibling();

			this.basicTab.sprite = this.basicEnabled;
			this.basicTab.transform.SetAsLastSibling();

		}

		/// <summary>
		/// Same pattern as ClickBasicTab, with the account tab moved last.
		/// </summary>
		public void ClickAccountTab()
		{
			this.troubleshootTab.sprite = this.troubleshootDisabled;
			this.troubleshootTab.transform.SetAsLastSibling();

			this.advancedTab.sprite = this.advancedDisabled;
			this.advancedTab.transform.SetAsLastSibling();

			this.basicTab.sprite = this.basicDisabled;
			this.basicTab.transform.SetAsLastSibling();

			this.accountTab.sprite = this.accountEnabled;
			this.accountTab.transform.SetAsLastSibling();
		}

		/// <summary>
		/// Same pattern, with the advanced tab moved last.
		/// </summary>
		public void ClickAdvancedTab()
		{
			this.troubleshootTab.sprite = this.troubleshootDisabled;
			this.troubleshootTab.transform.SetAsLastSibling();

			this.accountTab.sprite = this.accountDisabled;
			this.accountTab.transform.SetAsLastSibling();

			this.basicTab.sprite = this.basicDisabled;
			this.basicTab.transform.SetAsLastSibling();

			this.advancedTab.sprite = this.advancedEnabled;
			this.advancedTab.transform.SetAsLastSibling();

		}

		/// <summary>
		/// Same pattern, with the troubleshoot tab moved last.
		/// </summary>
		public void ClickTroubleshootTab()
		{
			this.accountTab.sprite = this.accountDisabled;
			this.accountTab.transform.SetAsLastSibling();

			this.basicTab.sprite = this.basicDisabled;
			this.basicTab.transform.SetAsLastSibling();

			this.advancedTab.sprite = this.advancedDisabled;
			this.advancedTab.transform.SetAsLastSibling();


			this.troubleshootTab.sprite = this.troubleshootEnabled;
			this.troubleshootTab.transform.SetAsLastSibling();
		}

		/// <summary>
		/// Stages the log files in a timestamped folder inside the chosen folder, zips it next to
		/// that folder, deletes the staging folder, then reveals the zip in Explorer.
		/// </summary>
		private void GatherLogs(string folder)
		{
			var dt = System.DateTime.Now;
			// Uses the saved settings, not the temporary copy; an empty username becomes "NoUser".
			var username = fg_settings.Instance.username == "" ? "NoUser" : fg_settings.Instance.username;
			// Date and time parts are not zero-padded, so nine o'clock appears as "9" in the name.
			var exportDir = Path.Combine(folder, $"{username}_Logs_{dt.Year}-{dt.Month}-{dt.Day}_{dt.Hour}-{dt.Minute}-{dt.Second}");
			var fileName = exportDir + ".zip";

			var exportFileList = new List<(string FilePath, string FileName)>()
			{
				(Path.Combine(fg_settings.Instance.appPath, "ElviLorUpdater.log"), "ElviLorUpdater.log"),
				(Path.Combine(fg_settings.Instance.dataPath, "FGUpdaterEngine.log"), "FGUpdaterEngine.log"),
				(Path.Combine(fg_settings.Instance.dataPath, "FGUpdaterEngine_Prev.log"), "FGUpdaterEngine_Prev.log"),
				(Path.Combine(fg_settings.Instance.dataPath, "console.log"), "console.log"),
				(Path.Combine(fg_settings.Instance.dataPath, "network.log"), "network.log"),
				(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "BraveLio", "ElviLor", "Player.log"), "ElviLor_Player.log"),
				(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "BraveLio", "ElviLor", "Player_Prev.log"), "ElviLor_Player_Prev.log"),
				(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "BraveLio", "FGUpdaterEngine", "Player.log"), "FGUpdaterEngine_Player.log"),
				(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "BraveLio", "FGUpdaterEngine", "Player_Prev.log"), "FGUpdaterEngine_Player_Prev.log")
			};

			if (!Directory.Exists(exportDir))
				Directory.CreateDirectory(exportDir);

			foreach (var item in exportFileList)
			{
				// Missing logs are skipped, so the zip holds only the files that exist.
				if (!File.Exists(item.FilePath)) continue;
				var destinationFilePath = Path.Combine(exportDir, item.FileName);
				File.Copy(item.FilePath, destinationFilePath);
			}

			var fileNames = Directory.GetFiles(exportDir);

			using (var zip = new Ionic.Zip.ZipFile(fileName))
			{
				foreach (string file in fileNames)
				{
					// An empty directory path in the archive puts every file at the zip root.
					zip.AddFile(file, "");
				}
				zip.Save();
			}

			// The staging copies are removed once the zip is saved, leaving only the zip.
			Directory.Delete(exportDir, true);

			// Explorer's "/select," argument opens the containing folder with the zip highlighted;
			// this and the AppData log paths assume Windows.
			var prc = new Process { StartInfo = { FileName = "explorer.exe", Arguments = "/select," + fileName, }, };
			prc.Start();

			if (ui != null)
			{
				ui.ShowModal("Logs Exported", "Logs have been saved to " + fileName, "Continue");
			}
		}

		public void Troubleshoot_GatherLogs()
		{
			var initialPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			//Ensure file browse permissions are set
			if (FileBrowser.CheckPermission() == FileBrowser.Permission.ShouldAsk)
			{
				FileBrowser.AskPermissions = true;
			}
			// The true argument makes the dialog pick a folder, starting on the desktop;
			// GatherLogs runs only when FileBrowser.Success reports a choice.
			FileBrowser.ShowSaveDialog(delegate (string path)
			{
				if (FileBrowser.Success)
				{
					GatherLogs(path);
				}
			}, null, true, initialPath, "Choose Export Directory", "Export Logs");
		}

		/// <summary>
		/// Deletes the two manifest files under the main data path's vault, not the channel path,
		/// then calls Cancel so temporary edits are dropped and the panel hides before the web
		/// update starts.
		/// </summary>
		public void Troubleshoot_ForceAppUpdate()
		{
			var targetManifestPath = Path.Combine(fg_settings.Instance.dataPath, "vault", "ElviLor.dat");
			var targetManifestPath_Updater = Path.Combine(fg_settings.Instance.dataPath, "vault", "ElviLorUpdater.dat");
			if (File.Exists(targetManifestPath))
			{
				File.Delete(targetManifestPath);
			}
			if (File.Exists(targetManifestPath_Updater))
            {
				File.Delete(targetManifestPath_Updater);
            }
			Cancel();
			fg_updater.Instance.UpdateFromWeb();
		}

		public void Troubleshoot_ClearSettings()
		{
			// A confirmation modal is shown; ClearSettings runs only from the Continue button's
			// callback.
			fg_ui_updater ui = UnityEngine.Object.FindObjectOfType<fg_ui_updater>();
			if (ui != null)
			{
				ui.ShowModal("Clear Settings", "Are you sure you want to clear your settings?", "Continue", "Cancel", delegate ()
				{
					this.ClearSettings();
				}, null);
				return;
			}
			fg_log.AddError("Troubleshoot_ClearSettings", "Cannot find fg_ui_updater in scene", false);
		}

		/// <summary>
		/// Preferences are cleared and reloaded before the setup flow opens, so it starts from the
		/// reset values.
		/// </summary>
		private void ClearSettings()
		{
			PrefManager.ClearSettings();
			fg_settings.Instance.LoadFromDisk();
			Troubleshoot_ShowSetup();
		}

		public void Troubleshoot_ShowSetup()
		{
			fg_ui_updater ui = UnityEngine.Object.FindObjectOfType<fg_ui_updater>();
			if (ui != null)
			{
				// Cancel closes the panel first; the tutorial callback starts a web update only
				// when it passes true.
				Cancel();
				ui.OpenTutorial(delegate (bool startUpdate)
				{
					if (startUpdate)
					{
						fg_updater.Instance.UpdateFromWeb();
					}
				});
				return;
			}
			fg_log.AddError("Troubleshoot_ShowSetup", "Could not open setup panel", true);
			fg_log.AddError("Troubleshoot_ShowSetup", "Could not find instance of fg_ui_updater", false);
		}

		public void Troubleshoot_ClearVault()
		{
			fg_ui_updater ui = UnityEngine.Object.FindObjectOfType<fg_ui_updater>();
			if (ui != null)
			{
				// The warning names the saved channel, which is the one whose vault ClearVault
				// deletes.
				ui.ShowModal("Clear Vault", "Warning: This will clear all of your vault data for the current branch (<b>" + fg_settings.Instance.DataChannel + "</b>) and will force a re-download of all content. Are you sure you want to proceed?", "Continue", "Cancel", delegate ()
				{
					this.ClearVault();
				}, null);
				return;
			}
			fg_log.AddError("Troubleshoot_ClearVault", "Cannot find fg_ui_updater in scene", false);
		}

		private void ClearVault()
		{
			// Deletes the vault under the current channel's data path, recursively; a missing
			// vault is only logged.
			string vaultPath = System.IO.Path.Combine(fg_settings.Instance.DataChannelPath, "vault");
            Debug.Log("ClearVault: " + vaultPath);
			if (Directory.Exists(vaultPath))
			{
                Debug.Log("Vault exists");
				FileManager.DirectoryDeleteRecursive(vaultPath, true);
			}
            else
            {
                Debug.Log("Vault doesn't exist");
            }
		}

		/// <summary>
		/// Nested paths block saving; unwritable paths only show a warning. For app path C:\A and
		/// data path C:\A\data the save button is disabled and the error note shown. The button is
		/// re-enabled only by a later call that finds no nesting.
		/// </summary>
		public void CheckDirectories()
		{
			bool isSettingsValid = true;

			if (Utils.IsPathInFolder(fg_settings.TempSettings.dataPath, fg_settings.TempSettings.appPath) ||
				Utils.IsPathInFolder(fg_settings.TempSettings.appPath, fg_settings.TempSettings.dataPath))
			{
				isSettingsValid = false;
				this.directoryNote.text = "Error: Data path and Application path should not be children of each other. Please change one to an alternate location.";
				this.directoryNote.gameObject.SetActive(true);
			}

			saveButton.interactable = isSettingsValid;

			if (!isSettingsValid)
				return;

			isSettingsValid = Utils.CheckFolderPermissions(fg_settings.TempSettings.appPath);
			// Short-circuits: the data path is not tested when the application path already
			// failed.
			isSettingsValid = isSettingsValid && Utils.CheckFolderPermissions(fg_settings.TempSettings.dataPath);

			if (!isSettingsValid)
			{
				directoryNote.text = "Warning: Your data or application path is currently not writeable. When saving, you may be prompted for Administrator permission to change folder permissions.";
			}
			this.directoryNote.gameObject.SetActive(!isSettingsValid);
		}

		public void BrowseFolderApp()
		{
			// The dialog starts at the saved path, not at an unsaved choice; a successful pick
			// updates the temporary settings and the field, then re-validates both paths.
			FileBrowser.AddQuickLink("ElviLor", fg_settings.Instance.DefaultAppPath);
			FileBrowser.ShowSaveDialog(delegate (string path)
			{
				if (FileBrowser.Success)
				{
					fg_settings.TempSettings.appPath = path;
					this.input_appDirectory.text = path;
					CheckDirectories();
				}
			}, null, true, fg_settings.Instance.appPath, "Application Path", "Select");
		}

		public void BrowseFolderData()
		{
			// Same as BrowseFolderApp, for the data path.
			FileBrowser.AddQuickLink("ElviLor", fg_settings.Instance.DefaultDataPath);
			FileBrowser.ShowSaveDialog(delegate (string path)
			{
				if (FileBrowser.Success)
				{
					fg_settings.TempSettings.dataPath = path;
					this.input_dataDirectory.text = path;
					CheckDirectories();
				}
			}, null, true, fg_settings.Instance.dataPath, "Data Path", "Select");
		}

		/// <summary>
		/// The credentials panel's completion callback fills only the username field.
		/// </summary>
		public void ManageCredentials()
		{
			this.credentials.gameObject.SetActive(true);
			this.credentials.SetOnComplete(delegate (string username)
			{
				this.input_purchasesLogin.text = username;
			});
		}

		public void UpdateSlider()
		{
			// The slider value is truncated toward zero, so 1.7 becomes 1, and is stored only in
			// the temporary settings.
			int val = (int)(this.displaySizeSlider.value);
			Debug.Log("UpdateSlider: " + val);
			this.displaySizeText.text = val.ToString();
			fg_settings.TempSettings.displayScale = val;
		}
		/// <summary>
		/// The panel hides while uninstall listeners run and reappears when they call back.
		/// </summary>
		public void ClickUninstall()
		{
			this.gameObject.SetActive(false);
			fg_updater.Instance.NotifyListeners_Uninstall(delegate ()
			{
				this.gameObject.SetActive(true);
			});
		}

		public void OnLicenseKeyVisibilityClicked()
		{
			// The visibility-off icon is shown while the key is readable, and the visibility-on
			// icon while it is masked.
			if (input_licenseKey.contentType == UnityEngine.UI.InputField.ContentType.Password)
			{
				input_licenseKey.contentType = UnityEngine.UI.InputField.ContentType.Standard;
				licenseKeyVisibilityIcon.sprite = visibilityOffIcon;
			}
			else
			{
				input_licenseKey.contentType = UnityEngine.UI.InputField.ContentType.Password;
				licenseKeyVisibilityIcon.sprite = visibilityOnIcon;
			}

			// refresh input field to show the format changes
			string val = input_licenseKey.text;
			// Each assignment raises onValueChanged, so the license check from Awake runs again
			// for the restored text.
			input_licenseKey.text = "";
			input_licenseKey.text = val;
		}

		/// <summary>
		/// Discards the temporary settings and lets the updater re-check the saved ones before the
		/// panel hides.
		/// </summary>
		public void Cancel()
		{
			fg_settings.ClearTemporarySettings();
			fg_updater.Instance.CheckSettings();
			this.gameObject.SetActive(false);
		}

		public void Save()
		{
			// Only these three text fields are copied here; the other controls wrote into the
			// temporary settings as they changed. The login fields are cleared because the cookie
			// is already stored.
			fg_settings.TempSettings.licenseKey = this.input_licenseKey.text;
			fg_settings.TempSettings.appPath = this.input_appDirectory.text;
			fg_settings.TempSettings.dataPath = this.input_dataDirectory.text;
			input_purchasesLogin.text = "";
			input_pass.text = "";

			// When access fails, saving is deferred to the popup's callback; without a popup it
			// proceeds at once.
			if (this.ui.noAccessPopup != null)
			{
				if (!this.ui.noAccessPopup.CheckAccess())
				{
					this.ui.noAccessPopup.ShowWindow(delegate ()
					{
						SaveSettings();
					});
					return;
				}
				SaveSettings();

			}
			else
			{
				SaveSettings();
			}
		}

		private void SaveSettings()
		{
			// Persisting waits for any channel copy, so settings naming a new channel are saved
			// only after its folder has been filled.
			CopyBuildChannelModal(delegate ()
			{
				fg_settings.Save();

				fg_updater.Instance.CheckSettings();
				this.gameObject.SetActive(false);
			});
		}

		public void SetDataFolderPermissions()
		{
			// Works on the saved data path: the folder is created if absent, and full permissions
			// are requested only when it is not writable.
			string dataDirectory = fg_settings.Instance.dataPath;
			if (!Directory.Exists(dataDirectory))
			{
				Directory.CreateDirectory(dataDirectory);
			}
			if (!Utils.CheckFolderPermissions(dataDirectory))
			{
				Utils.GrantFullFolderPermissions(new[] { dataDirectory });
			}
		}

		private void SettingsButtonActive(bool active)
		{
			cancelButton.enabled = active;
			saveButton.enabled = active;
		}

		private void ChooseChannel(fg_channel channel)
		{
			fg_settings.TempSettings.DataChannel = channel.channelName;
		}

		private void PopulateSettings()
		{
			// Controls are filled from the saved settings, while edits go to the temporary copy.
			displaySizeSlider.value = fg_settings.Instance.displayScale;
			displaySizeText.text = fg_settings.Instance.displayScale.ToString();
			toggle_AdvancedLogging.isOn = fg_settings.Instance.debugMode;

			input_licenseKey.text = fg_settings.Instance.licenseKey;
			input_appDirectory.text = fg_settings.Instance.appPath;
			input_dataDirectory.text = fg_settings.Instance.dataPath;

            if (!string.IsNullOrEmpty(fg_settings.Instance.username))
            {
				// A row of asterisks stands in when a username is saved, to show a login exists;
				// it is not the password.
				input_pass.text = "********************";
            }
            else
            {
				input_pass.text = "";
            }
			input_purchasesLogin.text = fg_settings.Instance.username;

			//fill in the dropdown UI
			string address = "https://update.tabletop-vtt.example/patch3/fg_getChannels.php";
			Dictionary<string, string> formData = new Dictionary<string, string>();
			// The channel list arrives asynchronously through HandleChannels with an empty form;
			// on error the dropdown stays hidden from OnEnable.
			fg_downloader.Instance.Download(address, formData, HandleChannels);
		}

		private void HandleChannels(object response, bool error)
		{
			if (error)
				return;

			var options = new List<Dropdown.OptionData>();
			channels = new List<fg_channel>();

			fg_channels newChannels = JsonUtility.FromJson<fg_channels>((string)response);
			Debug.Log("Found Channels: " + newChannels.channels.Length);
			int currentChannel = 0;
			foreach (var channel in newChannels.channels)
			{
				options.Add(new Dropdown.OptionData(channel.channelName));
				channels.Add(channel);

				// Names are trimmed on both sides, so a saved "Test " matches "Test"; with no
				// match the first channel, index 0, is selected.
				if (channel.channelName.Trim() == fg_settings.Instance.DataChannel.Trim())
				{
					currentChannel = channels.Count - 1;
				}
			}

			fg_settings.TempSettings.DataChannel = channels[currentChannel].channelName;


			if (dropdown_shortcut != null)
			{
				dropdown_shortcut.ClearOptions();
				dropdown_shortcut.AddOptions(options);
				dropdown_shortcut.gameObject.SetActive(true);

				// Listeners are removed before setting value, because the Dropdown value setter
				// raises onValueChanged, and re-added after, so only user choices reach
				// ChooseChannel.
				dropdown_shortcut.onValueChanged.RemoveAllListeners();
				dropdown_shortcut.value = currentChannel;
				dropdown_shortcut.onValueChanged.AddListener(delegate (int index)
				{
					this.ChooseChannel(channels[index]);
				});
			}
		}

		/// <summary>
		/// The dropdown hides until fresh channels arrive, and temporary settings are created
		/// before PopulateSettings so HandleChannels writes its channel into the new copy.
		/// </summary>
		private void OnEnable()
		{
			if (dropdown_shortcut) dropdown_shortcut.gameObject.SetActive(false);

			fg_settings.CreateTemporarySettings();

			PopulateSettings();
		}
	}
}
