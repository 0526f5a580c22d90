/*
 * Shows fg_log lines in a scrolling TextMeshPro view: it registers as a listener in Start, appends
 * each new line and, while autoScroll is on, pins the scroll to the bottom. A session end turns
 * autoScroll off at the end of that frame, so the last lines still scroll into view.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_log : MonoBehaviour, fg_interface_log
	{
		public ScrollRect scrollRect;

		public TextMeshProUGUI logView;

		private float lastScroll;

		public bool autoScroll;

		/// <summary>
		/// Set by LogUpdated and reset in LateUpdate, so scroll events raised by a log append in
		/// the same frame are ignored.
		/// </summary>
		private bool logUpdateThisFrame = false;

		// Start is called before the first frame update
		void Start()
		{
			logView.text = "";
			fg_log.Instance.RegisterListener(this);
			scrollRect.onValueChanged.AddListener(ScrollUpdate);
			scrollRect.verticalNormalizedPosition = 0f;
			autoScroll = true;
		}

		void OnDestroy()
		{
			if(fg_log.Instance != null)
			{
				fg_log.Instance.UnregisterListener(this);
			}
		}

		private void LateUpdate()
		{
			logUpdateThisFrame = false;
		}

		void ScrollUpdate(Vector2 scroll)
		{
			if (logUpdateThisFrame)
				return;

			if(autoScroll)
			{
				lastScroll = scroll.y;
				Canvas.ForceUpdateCanvases();
				// A normalized position of zero is the bottom of the content, where the newest
				// line is.
				scrollRect.verticalNormalizedPosition = 0f;
				Canvas.ForceUpdateCanvases();
			}
		}

		public void LogUpdated(string newText)
		{
			logUpdateThisFrame = true;
			string total = logView.text;

			//append with a new line for all text, except the first
			//this isn't great, but it should be OK for now
			Debug.Log("fg_log: " + newText);
			if (!string.IsNullOrEmpty(total))
			{
				total = total + "\n" + newText;
			}
			else
			{
				total = newText;
			}

			if (autoScroll)
			{
				Canvas.ForceUpdateCanvases();
				scrollRect.verticalNormalizedPosition = 0f;
				Canvas.ForceUpdateCanvases();
			}

			logView.text = total;
			Canvas.ForceUpdateCanvases();
		}

		public void LogCleared()
		{
			if (logView != null)
			{
				logView.text = "";
			}
		}

		public void LogSessionStart()
		{
			autoScroll = true;
		}

		public void LogSessionEnd()
		{
			//works: end of frame
			StartCoroutine(TurnOffAutoScroll());
		}

		IEnumerator TurnOffAutoScroll()
		{
			yield return new WaitForEndOfFrame();
			autoScroll = false;
		}
	}
}
