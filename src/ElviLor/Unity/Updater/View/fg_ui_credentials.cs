/*
 * Drives a login panel: the buttons switch as the fields fill, the password is MD5-hashed and sent
 * through fg_updater to get a cookie, and on success the user and cookie go into
 * fg_settings.TempSettings, the completion callback runs and the panel hides. OnEnable clears the
 * form, including the callback, so SetOnComplete has to be called after the panel is activated.
 */
using UnityEngine;
using UnityEngine.UI;
using ElviLor.Unity.Updater.Data;
using ElviLor.Unity.Updater.Control;
using System;

namespace ElviLor.Unity.Updater.View
{
	public class fg_ui_credentials : MonoBehaviour
	{
		public InputField input_username;
		public InputField input_password;
		public Button okButton;
		public Button loginButton;
		public Text credentialsFeedback;

		private Action<string> callback;

		public void ClickClose()
		{
			gameObject.SetActive(false);
		}

		public void ClickOk()
		{
			ClickClose();
		}

		public void ClickLogin()
		{
			SetCredentialFeedback("Checking Credentials...", Color.black);
			string user = input_username.text;
			// The password is sent as its hex MD5 hash, not as typed.
			string hash = Utils.StringToMD5HashHex(input_password.text);

			fg_updater.Instance.GetCookie(user, hash, (response, error) =>
			{
				string cookieResult = Utils.GetCookieFromResponse(response);
				// A null or empty cookie from the response is the only failure case checked here.
				if(string.IsNullOrEmpty(cookieResult))
				{
					SetCredentialFeedback("Invalid username or password!", Color.red);
				}
				else
				{
					//valid

					//need to store the "cookieResult" here, as it is the cookiehash for the PHP, which we will need
					//whenever we want to use any PHP first party tools
					SetCredentialFeedback("Login Successful!", Color.black);

					fg_settings.TempSettings.username = user;
					// The cookie from the response, not the hash of the typed password, is what
					// gets kept as passwordHash.
					fg_settings.TempSettings.passwordHash = cookieResult;
					callback?.Invoke(user);
					ClickClose();
				}
			});
		}

		public void ClickClear()
		{
			ClearForm();
		}

		public void CheckLoginButton()
		{
			// Ok shows while either field is empty and Login once both have text, so only one of
			// the two buttons is visible.
			bool valid = !string.IsNullOrEmpty(input_username.text) && !string.IsNullOrEmpty(input_password.text);

			okButton.gameObject.SetActive(!valid);
			loginButton.gameObject.SetActive(valid);
		}

		public void SetOnComplete(Action<string> callback)
		{
			this.callback = callback;
		}

		void SetCredentialFeedback(string text, Color color)
		{
			credentialsFeedback.gameObject.SetActive(!(text == ""));
			credentialsFeedback.text = text;
			credentialsFeedback.color = color;
		}

		void ClearForm()
		{
			callback = null;
			SetCredentialFeedback("", Color.black);
			input_username.text = "";
			input_password.text = "";
			CheckLoginButton();
		}

		void OnEnable()
		{
			ClearForm();
			if(fg_settings.Instance.username != "")
			{
				input_username.text = fg_settings.Instance.username;
			}
		}
	}
}
