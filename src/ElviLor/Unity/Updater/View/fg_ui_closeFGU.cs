using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;

namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_closeFGU : MonoBehaviour
	{
		public void ShowWindow(Action callback)
		{
			// With no ElviLor process running, the callback runs at once and the window never
			// opens.
			if (!IsElviLorRunning())
			{
				callback?.Invoke();
				return;
			}

			gameObject.SetActive(true);
			StartCoroutine(WaitForElviLorClosed(callback));
		}

		/// <summary>
		/// Checks once a second and only hides the window when no process named ElviLor remains.
		/// </summary>
		IEnumerator WaitForElviLorClosed(Action callback)
		{
			while (IsElviLorRunning())
			{
				yield return new WaitForSeconds(1);
			}

			gameObject.SetActive(false);
			callback?.Invoke();
		}

		static bool IsElviLorRunning()
		{
			return Process.GetProcessesByName("ElviLor").Length > 0;
		}
	}
}
