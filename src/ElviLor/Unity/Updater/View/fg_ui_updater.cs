/*
 * Drives the updater's main window: it shows download and update progress, switches the Update
 * button between starting and canceling an update, and runs the uninstall prompt. Start registers
 * this component as an updater listener and a downloader listener on fg_updater and as a listener
 * on fg_downloader, and OnDestroy removes those registrations; the callbacks then drive the
 * progress bars and button states. Startup runs a chain of popups: the tutorial when no base
 * settings exist, then the no-access check, then the close prompt, whose callback starts a web
 * update only if the tutorial asked for one.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.IO;
using System.Diagnostics;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;


namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_updater : MonoBehaviour, fg_interface_downloader, fg_interface_updater
	{
		public fg_ui_simpleModal modalPopup;
		public fg_ui_tutorial tutorialPopup;
		public fg_ui_noaccess noAccessPopup;
		public fg_ui_closeFGU closeFGUPopup;

		public int windowSize_x = 553;
		public int windowSize_y = 815;

		public SpriteState alertState;
		public SpriteState normalState;
		public Sprite alertImage;
		public Sprite normalButtonImage;

		public Button btnSettings;

		public Button btnUpdate;
		public Button btnLaunch;

		public Text usernameText;
		public Text versionText;

		[Header("Uninstall Prompt")]
		public Text uninstallProgressText;
		public Image uninstallProgressBar;
		public Button uninstallButton;
		public Text uninstallButtonText;
		public Button quitButton;
		public Button finalizeButton;
		public Text uninstallerText;

		[Header("Popups")]
		public GameObject firstLaunchCheck;
		public GameObject noUsernameCheck;
		public GameObject noLicenseKeyCheck;
		public GameObject noSteamLinkCheck;
		public GameObject downloadTextParent;
		public GameObject uninstallPromptParent;

		[Header("Main Screen")]
		public Image 		updateProgressFillBar;
		public Text 		updateFeedback;
		public Image 		fileProgressFillBar;
		public Text 		fileFeedback;

		public GameObject 	settingsWindow;

		public void UpdateProgress(int current, int total, float bytesDL, float bytesTotal )
		{			
			// Fraction of packages done, e.g. current 3 of total 12 gives 0.25.
			float completion = (float)current / (float)total;
			updateProgressFillBar.fillAmount = completion;
		}

		public void UpdateFile(int bytesDL, int bytesTotal)
		{
			// Same ratio for the bytes of the current file: 512 of 2048 fills the bar to 0.25.
			float completion = (float)bytesDL / (float)bytesTotal;
			fileProgressFillBar.fillAmount = completion;
		}

		public void OpenLog()
		{
			Process.Start(fg_log.LogFilePath);
		}

		public void LaunchFG()
		{
			// Launches only when the updater allows it; the executable is expected in appPath, the
			// updater quits after a successful start, and a failed start is logged while the
			// window stays open.
			if (fg_updater.Instance.CanLaunchGame)
			{
				string executablePath = Path.Combine(fg_settings.Instance.appPath, "ElviLor.exe");
				try 
				{
					Process.Start(executablePath);
					Application.Quit();
				}
				catch (Exception)
				{
					fg_log.AddMessage("Failed to launch ElviLor.", true);
				}
			}
		}

		public void Click_Settings()
		{
			if (settingsWindow != null)
			{
				settingsWindow.gameObject.SetActive(true);
			}
		}

		public void ClickUpdate()
		{
			fg_log.AddMessage("Beginning Update", true);
			fg_updater.Instance.UpdateFromWeb(false);
		}

		public void Click_Close()
		{
			Application.Quit();
		}

		public void ClearUpdateState()
		{			
			// Idle state: Update is enabled only with a non-empty username, and its listeners are
			// cleared before ClickUpdate is added, so one click never triggers both update and
			// cancel.
			btnLaunch.interactable = fg_updater.Instance.CanLaunchGame;
			btnSettings.interactable = true;
			btnUpdate.interactable = (fg_settings.Instance.username != string.Empty);
			btnUpdate.GetComponentInChildren<Text>().text = "Update";
			btnUpdate.onClick.RemoveAllListeners();
			btnUpdate.onClick.AddListener(ClickUpdate);
		}

		public void CancelUpdate()
		{
			// The button stays disabled until UpdateComplete calls ClearUpdateState.
			btnUpdate.GetComponentInChildren<Text>().text = "Canceling";
			btnUpdate.interactable = false;
			fg_updater.Instance.RequestCancel(delegate() { });
		}

		public void SetUpdateState()
		{			
			// Busy state: launch and settings are locked and the same Update button now cancels.
			btnLaunch.interactable = false;
			btnSettings.interactable = false;
			btnUpdate.GetComponentInChildren<Text>().text = "Cancel";
			btnUpdate.onClick.RemoveAllListeners();
			btnUpdate.onClick.AddListener(CancelUpdate);
		}

		void Awake()
		{
			if (settingsWindow != null)
			{
				settingsWindow.gameObject.SetActive(false);
			}
			// Hides every check panel and restores the normal settings sprite before Start runs.
			ClearCheck();
		}

		// Use this for initialization
		void Start () 
		{			
			ClearUpdateState();

			fg_updater.Instance.RegisterListener((fg_interface_updater)this);
			fg_updater.Instance.RegisterListener((fg_interface_downloader)this);
			fg_downloader.Instance.RegisterListener(this);
			fileProgressFillBar.fillAmount = 0;
			updateProgressFillBar.fillAmount = 0;

			String sVersion = "v" + Application.version;
			Version thisVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
			// Appends a build date taken from the assembly version: Build counts days and Revision
			// counts two-second steps after the fixed base date, so Build 10 with Revision 100
			// gives 10 days and 200 seconds later.
			DateTime baseDate = new DateTime(2000, 1, 1, 0, 0, 0);
			TimeSpan days = new TimeSpan(thisVersion.Build, 0, 0, thisVersion.Revision * 2);
			DateTime buildDate = baseDate.Add(days);
			sVersion += " (" + buildDate.ToString("yyyy-MM-dd") + ")";
			UnityEngine.Debug.Log(sVersion);
			versionText.text = sVersion;

			// On first run (no saved base settings) the tutorial's result decides whether an
			// update starts after the later popups; otherwise no update starts automatically.
			if (!PrefManager.BaseSettingsExist())
			{
				tutorialPopup.ShowWindow((startUpdate)=>
				{
					this.CheckNoAccess(startUpdate);
				});
			}
			else
			{
				this.CheckNoAccess(false);
			}

			
		}

		public void CheckNoAccess(bool startUpdate)
		{
			// The no-access popup is skipped when it is unassigned or when access passes; either
			// way the close prompt follows with the same flag.
			if ((noAccessPopup != null) && (!noAccessPopup.CheckAccess()))
			{					
				noAccessPopup.ShowWindow(()=>
					{
						CheckCloseFGU(startUpdate);
					});
			}
			else
			{
				CheckCloseFGU(startUpdate);
			}
		}

		void CheckCloseFGU(bool startUpdate)
		{
			// The close prompt is always shown, and the update starts from its callback only when
			// startUpdate is true.
			closeFGUPopup.ShowWindow(()=>
				{
					if (startUpdate)
					{
						fg_updater.Instance.UpdateFromWeb(false);
					}
				});
		}

		void OnDestroy()
		{
			// Each singleton is checked for null before this component unregisters from it.
			if (fg_downloader.Instance != null)
			{
				fg_downloader.Instance.UnregisterListener(this);
			}
			if (fg_updater.Instance != null)
			{
				fg_updater.Instance.UnregisterListener((fg_interface_downloader)this);
				fg_updater.Instance.UnregisterListener((fg_interface_updater)this);
			}
		}

		void Update()
		{
			String sUsername = fg_settings.Instance.username;
			// Refreshed every frame so login changes show without an event; a null or empty name
			// shows LOG IN.
			usernameText.text = (string.IsNullOrEmpty(sUsername)) ? "LOG IN" : sUsername;
		}

		#region fg_interface_downloader implementation

		void fg_interface_downloader.FileProgressUpdated (string fileName, ulong bytesDL, ulong bytesTotal)
		{
			String sProgress = "";

			// Integer division picks the unit: totals of at least 1 MiB show MB and smaller ones
			// KB, e.g. 250000 of 500000 bytes reads "244.1 / 488.3KB".
			if ((bytesTotal / (1024*1024)) > 0)
			{
				float fDL = ((float)bytesDL / (1024*1024));
				float fTotal = ((float)bytesTotal / (1024*1024));
				sProgress = ": (" + fDL.ToString("F1") + " / " + fTotal.ToString("F1") + "MB)";
			}
			else
			{
				float fDL = ((float)bytesDL / (1024));
				float fTotal = ((float)bytesTotal / (1024));

				sProgress = ": (" + fDL.ToString("F1") + " / " + fTotal.ToString("F1") + "KB)";
			}
			fileFeedback.text = "Downloading " + fileName + sProgress;

			float completion = (float)bytesDL / (float)bytesTotal;
			fileProgressFillBar.fillAmount = completion;
		}

		void fg_interface_downloader.UpdateProgressUpdated (string packageName, int numFiles, int totalFiles)
		{
			updateFeedback.text = "Update Progress (" + packageName + "): ("+numFiles+"/"+totalFiles+")";

			// Package-level bar, e.g. file 4 of 8 fills it halfway.
			float completion = (float)numFiles / (float)totalFiles;
			updateProgressFillBar.fillAmount = completion;
		}

		void fg_interface_downloader.FileComplete ()
		{
			fileFeedback.text = "";
			fileProgressFillBar.fillAmount = 0;
		}

		void fg_interface_downloader.UpdateComplete(bool wasCanceled)
		{
			// Runs for both finished and canceled updates; the overall bar is set full either way,
			// and ClearUpdateState returns the buttons to idle.
			btnLaunch.interactable = fg_updater.Instance.CanLaunchGame;
			updateFeedback.text = wasCanceled ? "Update Canceled" : "Update Complete";
			fileFeedback.text = "";
			fileProgressFillBar.fillAmount = 0;
			updateProgressFillBar.fillAmount = 1;

			ClearUpdateState();
		}

		public void UpdateStarted()
		{			
			updateFeedback.text = "";
			fileFeedback.text = "";
			fileProgressFillBar.fillAmount = 0;
			updateProgressFillBar.fillAmount = 0;

			SetUpdateState();
		}


		#endregion

		#region fg_interface_updater implementation

		void fg_interface_updater.Uninstall(Action cancelCallback)
		{
			// With a cancel callback the quit button becomes Cancel, which hides the prompt and
			// invokes the callback; with null it becomes Quit and closes the application. Old
			// listeners are removed first so that only one action is bound.
			uninstallPromptParent.gameObject.SetActive(true);
			uninstallProgressBar.fillAmount = 0;

			quitButton.onClick.RemoveAllListeners();
			if (cancelCallback != null)
			{
				quitButton.GetComponentInChildren<Text>().text = "Cancel";
				quitButton.onClick.AddListener(()=>{Uninstall_Cancel(cancelCallback);});
			}
			else
			{
				quitButton.GetComponentInChildren<Text>().text = "Quit";
				quitButton.onClick.AddListener(Uninstall_Quit);
			}
		}

		void fg_interface_updater.UninstallComplete()
		{
			finalizeButton.gameObject.SetActive(true);
			uninstallerText.text = "Uninstall complete. Click Finish to clean up remaining files.";
		}

		public void FinalizeUninstall()
		{
			// The remaining lines still run after Application.Quit. A null appPath, or one
			// containing a double quote or a percent sign, either of which would change the
			// meaning of the cmd line built below, ends the method without deleting anything.
			Application.Quit();
			
			string appPath = fg_settings.Instance.appPath;
			if (appPath == null || appPath.IndexOfAny(new char[] { '"', '%' }) >= 0)
			{
				return;
			}

			ProcessStartInfo info = new ProcessStartInfo();
			// cmd waits three seconds through choice with default Y, then rmdir deletes the
			// FGUpdaterEngine folder under appPath, giving the updater time to exit first.
			info.Arguments = "/C choice /C Y /N /D Y /T 3 & rmdir /S /Q \"" + appPath  + "\\FGUpdaterEngine\"";
			info.WindowStyle = ProcessWindowStyle.Hidden;
			info.CreateNoWindow = true;
			info.FileName = "cmd.exe";
			info.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			Process.Start(info);

		}

		public void Uninstall_Cancel(Action cancelCallback)
		{
			uninstallPromptParent.gameObject.SetActive(false);
			cancelCallback.Invoke();
		}

		public void Uninstall_Quit()
		{
			Application.Quit();
		}

		public void Uninstall_Confirm()
		{
			// Hides the quit button and locks the uninstall button so the uninstall cannot be
			// abandoned or started twice; progress arrives through UpdateUninstallProgress.
			quitButton.gameObject.SetActive(false);
			uninstallButton.interactable = false;
			uninstallButtonText.text = "Uninstalling...";
			fg_updater.Instance.DoUninstall(UpdateUninstallProgress);
		}

		public void UpdateUninstallProgress(float progress)
		{
			// Clamped to 0..1 and truncated for the label, so 0.456 shows 45% and 1.3 shows 100%.
			progress = Mathf.Clamp01(progress);
			String sProgress = ((int)(progress * 100)) + "%";

			uninstallProgressBar.fillAmount = progress;
			uninstallProgressText.text = sProgress;
		}

		#endregion

		public void CheckUpdateButton()
		{
			btnUpdate.interactable = (fg_settings.Instance.username != string.Empty);
		}

		public void ShowCheck(fg_updater.UpdaterCheckType checkType)
		{
			// For each of the four listed check types exactly one panel is left active; the
			// settings button then takes its alert sprite and the download text is hidden, all of
			// which ClearCheck reverses.
			CheckUpdateButton();
			switch (checkType)
			{
			case fg_updater.UpdaterCheckType.FirstTime:
				noUsernameCheck.gameObject.SetActive(false);
				noLicenseKeyCheck.gameObject.SetActive(false);
				noSteamLinkCheck.gameObject.SetActive(false);
				firstLaunchCheck.gameObject.SetActive(true);
				break;
			case fg_updater.UpdaterCheckType.NoUsername:
				noUsernameCheck.gameObject.SetActive(true);
				noLicenseKeyCheck.gameObject.SetActive(false);
				noSteamLinkCheck.gameObject.SetActive(false);
				firstLaunchCheck.gameObject.SetActive(false);
				break;
			case fg_updater.UpdaterCheckType.NoLicenseKey:
				noLicenseKeyCheck.gameObject.SetActive(true);
				noUsernameCheck.gameObject.SetActive(false);
				noSteamLinkCheck.gameObject.SetActive(false);
				firstLaunchCheck.gameObject.SetActive(false);
				break;
			case fg_updater.UpdaterCheckType.NoSteamLink:
				noSteamLinkCheck.gameObject.SetActive(true);
				noUsernameCheck.gameObject.SetActive(false);
				noLicenseKeyCheck.gameObject.SetActive(false);
				firstLaunchCheck.gameObject.SetActive(false);
				break;
			}

			btnSettings.spriteState = alertState;
			btnSettings.image.sprite = alertImage;

			downloadTextParent.gameObject.SetActive(false);
		}

		public void ClearCheck()
		{			
			btnUpdate.interactable = (fg_settings.Instance.username != string.Empty);
			firstLaunchCheck.gameObject.SetActive(false);
			noLicenseKeyCheck.gameObject.SetActive(false);
			noUsernameCheck.gameObject.SetActive(false);
			noSteamLinkCheck.gameObject.SetActive(false);
			downloadTextParent.gameObject.SetActive(true);
			btnSettings.spriteState = normalState;
			btnSettings.image.sprite = normalButtonImage;
		}

		public void OpenSettings()
		{
			Click_Settings();
		}

		public void LaunchGame()
		{
			LaunchFG();
		}

		public void Link_LicenseKey()
		{
			Application.OpenURL("https://wiki.vtt-updater.example/installing#finding-your-license-key");
		}

		public void Link_ElviLor()
		{
			Application.OpenURL("http://www.vtt-updater.example");
		}

		public void Link_Register()
		{
			Application.OpenURL("https://www.vtt-updater.example/forums/register.php");
		}

		public void ShowModal(string title, string message, string buttonText, System.Action callback = null)
		{
			modalPopup.ShowModal(title, message, buttonText, callback);			
		}

		public void ShowModal(string title, string message, string button1Text, string button2Text, System.Action button1Callback, System.Action button2Callback)
		{
			modalPopup.ShowModal(title, message, button1Text, button2Text, button1Callback, button2Callback);			
		}

		public void OpenTutorial(System.Action<bool> callback)
		{
			tutorialPopup.ShowWindow((startUpdate)=>{
				// The null-conditional call lets a null callback be passed.
				callback?.Invoke(startUpdate);
			});
		}
	}
}
