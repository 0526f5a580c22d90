using System;
using UnityEngine;
using UnityEngine.UI;

namespace ElviLor.Unity.Updater.View
{
	/// <summary>
	/// Reusable popup with up to two buttons. A button whose text is null is hidden.
	/// </summary>
	public class fg_ui_simpleModal : MonoBehaviour
	{
		public Text titleText;
		public Text messageText;
		public Button button1;
		public Button button2;

		public void ShowModal(string title, string message, string buttonText, Action callback)
		{
			ShowModal(title, message, buttonText, null, callback, null);
		}

		public void ShowModal(string title, string message, string button1Text, string button2Text, Action button1Callback, Action button2Callback)
		{
			titleText.text = title;
			messageText.text = message;
			SetButton(button1, button1Text, button1Callback);
			SetButton(button2, button2Text, button2Callback);
			gameObject.SetActive(true);
		}

		void SetButton(Button button, string text, Action callback)
		{
			// The true argument also finds the label when an earlier call left this button
			// inactive.
			button.GetComponentInChildren<Text>(true).text = text;
			// Clearing first keeps each reuse of the modal from stacking earlier callbacks.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() =>
			{
				// Hiding before the callback runs lets the callback call ShowModal again and have
				// the new modal stay visible.
				gameObject.SetActive(false);
				callback?.Invoke();
			});
			button.gameObject.SetActive(text != null);
		}
	}
}
