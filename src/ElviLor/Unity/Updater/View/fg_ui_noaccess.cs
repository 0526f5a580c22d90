using System;
using UnityEngine;
using ElviLor.Unity.Updater.Data;

namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_noaccess : MonoBehaviour
	{
		private Action callback;

		public bool CheckAccess()
		{
			return Utils.CheckFolderPermissions(fg_settings.Instance.appPath);
		}

		public void ShowWindow(Action callback)
		{
			this.callback = callback;
			gameObject.SetActive(true);
		}

		public void ClickGrantPermissions()
		{
			// The window stays open, and the callback waits, until the grant routine reports
			// completion.
			Utils.GrantFullFolderPermissions(new[] { fg_settings.Instance.appPath }, () =>
			{
				gameObject.SetActive(false);
				callback?.Invoke();
			});
		}
	}
}
