using System.IO;
using UnityEngine;

namespace ElviLor.Unity.Updater.Data
{
	public static class PrefManager
	{
		public static bool initialized = false;

		public static string SettingsPath
		{
			get { return Path.Combine(Application.persistentDataPath, "settings.json"); }
		}

		/// <summary>
		/// Creates the persistent data folder so that writing SettingsPath cannot fail because the
		/// directory is missing.
		/// </summary>
		public static void Init()
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			initialized = true;
		}

		public static bool BaseSettingsExist()
		{
			return File.Exists(SettingsPath);
		}

		public static void ClearSettings()
		{
			File.Delete(SettingsPath);
		}
	}
}
