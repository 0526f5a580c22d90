/*
 * Central logger for the updater: static Add methods write each entry to the Unity console and to
 * a log file under the settings data path, and visible entries are also kept in memory and pushed
 * to registered fg_interface_log listeners. Most in-memory and listener work is skipped until an
 * instance has run Awake, while file operations catch their own exceptions and report them to the
 * console. Rotating moves the current file to a single previous-log file, and a settings summary
 * kept at the top of the file is replaced rather than repeated.
 */
using System.IO;
using System;
using System.Collections.Generic;
using UnityEngine;
using ElviLor.Unity.Updater.Data;

namespace ElviLor.Unity.Updater
{
    public class fg_log : MonoSingleton<fg_log>
    {
		public static string LogFilePath
		{
			get
			{
				// The path is built once from fg_settings.Instance.dataPath and cached, so later
				// changes to dataPath don't move the log.
				if(string.IsNullOrEmpty(path))
				{
					path = Path.Combine(fg_settings.Instance.dataPath, logFileName);
				}

				return path;
			}
		}
		public static string PrevLogFilePath
		{
			get
			{
				if (string.IsNullOrEmpty(prevPath))
				{
					prevPath = Path.Combine(fg_settings.Instance.dataPath, prevFileName);
				}

				return prevPath;
			}
		}
		public void RegisterListener(fg_interface_log listener)
		{
			// A listener registered twice is kept once and notified once per event.
			if (!listeners.Contains(listener))
			{
				listeners.Add(listener);
			}
		}
		public void UnregisterListener(fg_interface_log listener)
		{
			if(listeners.Contains(listener))
			{
				listeners.Remove(listener);
			}
		}

		public static void AddInstallEntry(string file)
		{
			if (!Instance.installEntries.Contains(file))
			{
				Instance.installEntries.Add(file);
			}
			// Install entries are written to the file with an "i: " prefix but are not sent to
			// listeners.
			AppendToLogFile("i: " + file);
		}

		public static void AddException(string s, Exception e)
		{
			if (Instance)
			{
				// Listeners get a colored rich-text version, while exceptionLines keeps the plain
				// text.
				string exceptionLine = "<color=#B09A2B>Exception: \n    -" + s + ": " + e + "</color>";
				Instance.logLines.Add(exceptionLine);
				Instance.NotifyListeners_LogUpdated(exceptionLine);
				Instance.exceptionLines.Add(s + ": " + e);
				Debug.LogError("Exception: " + s + ": " + e);
				AppendToLogFile("Exception: " + s + ": " + e);
			}
		}

		public static void AddMessage(string newLogLine, bool visible = true)
		{
			if(Instance)
			{
				Debug.Log(newLogLine);
				AppendToLogFile(newLogLine);
				// Hidden messages still reach the console and file; only the in-memory list and
				// listeners skip them.
				if (visible)
				{
					Instance.logLines.Add(newLogLine);
					Instance.NotifyListeners_LogUpdated(newLogLine);
				}
			}
		}

		public static void AddError(string function, string message, bool visible = true)
		{
			// Console and file output happen even when no instance exists; only the visible
			// in-memory part needs one.
			Debug.LogError(function + " - " + message);
			AppendToLogFile("e: " + function + " - " + message);
			if (Instance)
			{
				if(visible)
				{
					string errorLine = "<color=#B71818>Error: " + function + " - " + message + "</color>";
					Instance.logLines.Add(errorLine);
					Instance.NotifyListeners_LogUpdated(errorLine);
					Instance.errorLines.Add(function + " - " + message);
				}
			}
		}

		public static void CreateLogFile(bool clear = false)
		{
			Debug.Log("Create log file: " + LogFilePath);
			try
			{
				// A missing file is just created; an existing one is rotated only when clear is
				// true, replacing any older previous log.
				if (!File.Exists(LogFilePath))
				{
					File.Create(LogFilePath).Dispose();
				}
				else if(clear)
				{
					//move the current log to prev

					if(File.Exists(PrevLogFilePath))
					{
						File.Delete(PrevLogFilePath);
					}
					File.Move(LogFilePath, PrevLogFilePath);

					File.Create(LogFilePath).Dispose();
				}
			}
			catch(Exception e)
			{
				Debug.LogError("Could not create Log File: " + e.ToString());
			}
		}

		public static void PrependSettingsInfo()
		{
			// The closing dash line is what RemoveSettingsInfo looks for to strip this block the
			// next time.
			string settingsInfo = "-----Settings-----" + Environment.NewLine
				+ "License: " + MaskSecret(fg_settings.Instance.licenseKey) + Environment.NewLine
				+ "Username: " + fg_settings.Instance.username + Environment.NewLine
				+ "App Path: " + fg_settings.Instance.appPath + Environment.NewLine
				+ "Data Path: " + fg_settings.Instance.dataPath + Environment.NewLine
				+ "Channel: " + fg_settings.Instance.DataChannel + Environment.NewLine + "-----------------" + Environment.NewLine;

			Debug.Log(settingsInfo);
			PrependToLogFile(settingsInfo);
		}

		static string MaskSecret(string secret)
		{
			if (string.IsNullOrEmpty(secret))
			{
				return secret;
			}
			if (secret.Length <= 4)
			{
				return new string('*', secret.Length);
			}
			// Everything but the last four characters is starred, e.g. ABCDEFGH becomes ****EFGH;
			// four or fewer characters are all starred, and null or empty is returned as is.
			return new string('*', secret.Length - 4) + secret.Substring(secret.Length - 4);
		}

		public static void ClearLogFile()
		{
			try
			{
				if(File.Exists(LogFilePath))
				{
					//move the current log to prev
					if(File.Exists(PrevLogFilePath))
					{
						File.Delete(PrevLogFilePath);
					}
					File.Move(LogFilePath, PrevLogFilePath);

					File.Delete(LogFilePath);
				}

				File.Create(LogFilePath).Dispose();
			}
			catch (Exception e)
			{
				Debug.LogError("Could not clear Log File: " + e.ToString());
			}
		}

		public static bool CreateFileSafe(string path)
		{
			//first, ensure that the folder exists
			string dir = Path.GetDirectoryName(path);
			if(!Directory.Exists(dir))
			{
				FileManager.DirectoryCreateSafe(dir);
			}
			if(!File.Exists(path))
			{
				File.Create(path).Dispose();
				// True only when this call created the file; an existing file is left untouched.
				return true;
			}
			return false;
		}

		public static bool CanLog()
		{
			//only attempt to log if we have created the settings object,
			//as we reference things there to do the logging, and
			//we do not want to end up causing another object to be
			//created if we don't already have an instance
			return fg_settings.InstanceCreated;
		}

		public static void PrependToLogFile(string text)
		{
			if (!CanLog())
			{
				return;
			}

			try
			{
				//of the things we are prepending, make sure we aren't somehow already prepending it
				RemoveSettingsInfo();
				// Read after RemoveSettingsInfo rewrote the file, so the old settings block is no
				// longer in content.
				string content = File.ReadAllText(LogFilePath);

				text = text + Environment.NewLine + content;
				File.WriteAllText(LogFilePath, text);
			}
			catch (Exception e)
			{
				Debug.LogError("Could not write to Log File: " + e.ToString());
			}

		}
		 
		public static void RemoveSettingsInfo()
		{
			if (!CanLog())
			{
				return;
			}

			string content = "";
			try
			{
				content = File.ReadAllText(LogFilePath);

				if(content.Length == 0)
				{
					return;
				}

				// The header line has only five-dash runs, so this finds the closing line of the
				// block; a match at index 0 is not treated as a block.
				int index = content.IndexOf("----------------");
				if (index > 0)
				{
					// Skips the 16 matched dashes plus two more characters, then TrimStart drops
					// any line-break characters left before the log body.
					index += "----------------".Length + 2;
					content = content.Substring(index, content.Length - index);
					content = content.TrimStart();
				}
			}
			catch(UnauthorizedAccessException)
			{
				return;
			}
			catch(IOException)
			{
				return;
			}

			// Outside the try, so a write failure propagates to the caller; PrependToLogFile's
			// catch reports it.
			File.WriteAllText(LogFilePath, content);
		}

		public static void AppendToLogFile(string text)
		{
			try
			{
				if (!File.Exists(LogFilePath))
				{
					File.Create(LogFilePath).Dispose();
				}

				// Each call opens, appends one line and closes the file, so nothing stays buffered
				// between calls.
				using (StreamWriter sw = File.AppendText(LogFilePath))
				{
					sw.WriteLine(text);
				}
			}
			catch(Exception e)
			{
				Debug.LogError("Could not write to Log File: " + e.ToString());
			}
		}

		public static void ClearLog(bool clearFileLog = false)
		{
			if(Instance)
			{
				Instance.logLines.Clear();
				// Only the in-memory lines and listeners are cleared; the file is left as is.
				Instance.NotifyListeners_Cleared();
			}
		}

		public static void BeginLogSession(bool clearLog = true)
		{
			//don't clear the logs every instance, as we want
			//to keep the previous log info as a backup for 
			//support/information purposes
			if (Instance)
			{
				Instance.NotifyListeners_LogSessionStart();
			}
		}

		public static void EndLogSession()
		{
			if (Instance)
			{
				// fg_ui_log responds by turning auto-scroll off at the end of the frame.
				Instance.NotifyListeners_LogSessionEnd();
			}
		}

		void Awake()
		{
			// The first fg_log to wake becomes Instance; later ones have this component destroyed.
			SetInstance(this);
		}

		void NotifyListeners_LogUpdated(string newLine)
		{
			foreach(fg_interface_log listener in listeners)
			{
				listener.LogUpdated(newLine);
			}
		}

		void NotifyListeners_Cleared()
		{
			foreach (fg_interface_log listener in listeners)
			{
				listener.LogCleared();
			}
		}

		void NotifyListeners_LogSessionStart()
		{
			foreach (fg_interface_log listener in listeners)
			{
				listener.LogSessionStart();
			}
		}

		void NotifyListeners_LogSessionEnd()
		{
			foreach (fg_interface_log listener in listeners)
			{
				listener.LogSessionEnd();
			}
		}

		List<fg_interface_log> listeners = new List<fg_interface_log>();
		/// <summary>
		/// Visible lines as shown, including color tags; errorLines and exceptionLines hold the
		/// untagged text.
		/// </summary>
		List<string> logLines = new List<string>();
		List<string> errorLines = new List<string>();
		List<string> exceptionLines = new List<string>();
		List<string> installEntries = new List<string>();

		public const string logFileName = "FGUpdaterEngine.log";
		public const string prevFileName = "FGUpdaterEngine_Prev.log";
		static string path = "";
		static string prevPath = "";
	}
}
