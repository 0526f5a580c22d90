using System;
using System.IO;
using UnityEngine;

namespace ElviLor.Unity.Updater.Data
{
	[Serializable]
	public class fg_settings
	{
		private static fg_settings instance;
		public static fg_settings TempSettings;

		public string	username			= "";
		public string	passwordHash		= "";
		public string	licenseKey			= "";
		public string	licenseHash			= "";
		public string	vaultHash			= "";
		public bool		debugMode			= false;
		public int		displayScale		= 100;
		public bool		examplesInstalled	= false;
		public string	updateProductHash	= "";
		public string	updatePurchaseHash	= "";
		public string	appPath				= "";
		public string	dataPath			= "";
		public string	DataChannel			= "Live";

		/// <summary>
		/// Creates and loads the shared settings lazily on first access. InstanceCreated lets
		/// callers check for an instance without triggering a disk load.
		/// </summary>
		public static fg_settings Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new fg_settings();
					instance.LoadFromDisk();
				}
				return instance;
			}
		}

		public static bool InstanceCreated
		{
			get { return instance != null; }
		}

		public string DefaultAppPath
		{
			get { return Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Parent.FullName; }
		}

		public string DefaultDataPath
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraveLio", "ElviLor"); }
		}

		public string DataChannelPath
		{
			// The Live channel uses dataPath directly. Any other channel lives under
			// dataPath/channels/<name>.
			get { return DataChannel == "Live" ? dataPath : Path.Combine(dataPath, "channels", DataChannel); }
		}

		public string VaultPath
		{
			get { return Path.Combine(DataChannelPath, "vault"); }
		}

		public string VaultPathLive
		{
			get { return Path.Combine(dataPath, "vault"); }
		}

		public void LoadFromDisk()
		{
			// With no settings file, the JSON of a default object is applied, so fields take their
			// initializer values before the empty-path fallbacks below run.
			JsonUtility.FromJsonOverwrite(PrefManager.BaseSettingsExist() ? File.ReadAllText(PrefManager.SettingsPath) : JsonUtility.ToJson(new fg_settings()), this);

			if (string.IsNullOrEmpty(appPath))
			{
				appPath = DefaultAppPath;
			}
			if (string.IsNullOrEmpty(dataPath))
			{
				dataPath = DefaultDataPath;
			}
			CreateDataFolders();
		}

		public static void CreateTemporarySettings()
		{
			// This is a shallow copy. All fields are value types or strings, so edits to
			// TempSettings stay apart from Instance until Save swaps them in.
			TempSettings = (fg_settings)Instance.MemberwiseClone();
		}

		public static void ClearTemporarySettings()
		{
			TempSettings = null;
		}

		public static void Save()
		{
			if (TempSettings != null)
			{
				// Pending temporary edits replace the live instance before writing, so the file
				// receives the edited values.
				instance = TempSettings;
				TempSettings = null;
			}
			WriteToDisk();
			Instance.CreateDataFolders();
		}

		public static void UpdateDownloadHashes()
		{
			WriteToDisk();
		}

		public static void ComputeLicenseHash()
		{
			// Surrounding whitespace and dashes are removed, so formatted and bare keys give the
			// same hashes. An empty key clears both hashes.
			string key = Instance.licenseKey.Trim().Replace("-", "");

			Instance.licenseHash = string.IsNullOrEmpty(key) ? "" : Utils.StringToHashHex(key);
			Instance.vaultHash = string.IsNullOrEmpty(key) ? "" : Utils.StringToHashHex("vault:" + key);
		}

		private static void WriteToDisk()
		{
			if (!PrefManager.initialized)
			{
				PrefManager.Init();
			}
			File.WriteAllText(PrefManager.SettingsPath, JsonUtility.ToJson(Instance, true));
		}

		private void CreateDataFolders()
		{
			FileManager.DirectoryCreateSafe(Path.Combine(dataPath, "channels"));
		}
	}
}
