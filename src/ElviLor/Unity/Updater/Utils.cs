using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;

namespace ElviLor.Unity.Updater
{
	public static class Utils
	{
		public static string StringToHashHex(string s)
		{
			return StreamToHashHex(new MemoryStream(Encoding.UTF8.GetBytes(s)));
		}

		public static string StreamToHashHex(Stream stream)
		{
			using (SHA256 sha = SHA256.Create())
			{
				return ToHex(sha.ComputeHash(stream));
			}
		}

		public static string StringToMD5HashHex(string s)
		{
			using (MD5 md5 = MD5.Create())
			{
				return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
			}
		}

		private static string ToHex(byte[] hash)
		{
			// Lowercase hex with no separators, so {0xAB, 0x01} becomes "ab01".
			return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
		}

		public static string GetCookieFromResponse(string response)
		{
			// Returns an empty string when the response is empty or lacks the success marker or
			// the cookiehash tag.
			if(string.IsNullOrEmpty(response))
			{
				return "";
			}
			if(response.Contains("<success />") && response.Contains("<cookiehash>"))
			{
				int index_start = response.IndexOf("<cookiehash>") + "<cookiehash>".Length;
				int index_end = response.IndexOf("</cookiehash>");

				return response.Substring(index_start, index_end - index_start);
			}

			return "";
		}

		public static bool CheckFolderPermissions(string path)
		{
			try
			{
				// A random name keeps the probe from overwriting an existing file. Any failure,
				// such as a missing folder or denied access, gives false.
				string testFile = Path.Combine(path, Path.GetRandomFileName());
				File.WriteAllText(testFile, "");
				File.Delete(testFile);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void GrantFullFolderPermissions(string[] paths, Action callback = null)
		{
			foreach (string path in paths)
			{
				try
				{
					DirectorySecurity security = Directory.GetAccessControl(path);
					security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
						InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
					Directory.SetAccessControl(path, security);
				}
				catch (Exception e)
				{
					fg_log.AddException("GrantFullFolderPermissions " + path, e);
				}
			}

			callback?.Invoke();
		}

		public static string FormatPath(string path)
		{
			return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
		}

		public static bool IsPathInFolder(string path, string folder)
		{
			string separator = Path.DirectorySeparatorChar.ToString();
			// Both sides end with a separator, so "C:\Game2" does not count as inside "C:\Game".
			// The comparison is ordinal and case-sensitive.
			return (FormatPath(path).TrimEnd(Path.DirectorySeparatorChar) + separator).StartsWith(FormatPath(folder).TrimEnd(Path.DirectorySeparatorChar) + separator, StringComparison.Ordinal);
		}

		public static void FixShortcuts()
		{
			string programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "BraveLio", "ElviLor");
			string desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

			FixShortcut(programsDir, fg_updater.FG_SHORTCUT_NAME, fg_updater.FG_EXE_NAME, fg_updater.FG_SHORTCUT_DESC);
			FixShortcut(programsDir, fg_updater.FG_UPDATER_SHORTCUT_NAME, fg_updater.FG_UPDATER_EXE_NAME, fg_updater.FG_UPDATER_SHORTCUT_DESC);
			FixShortcut(desktopDir, fg_updater.FG_SHORTCUT_NAME, fg_updater.FG_EXE_NAME, fg_updater.FG_SHORTCUT_DESC);
		}

		private static void FixShortcut(string folder, string name, string exeName, string description)
		{
			// Only shortcuts that already exist are rewritten to point at the current appPath.
			// Missing ones are never created.
			if (File.Exists(Path.Combine(folder, name + ".lnk")))
			{
				ShortcutHelper.CreateShortcut(name, Path.Combine(fg_settings.Instance.appPath, exeName), description, folder, fg_settings.Instance.appPath);
			}
		}
	}
}
