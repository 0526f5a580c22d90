/*
 * Holds one download request: the url to fetch, optional form fields, a callback taking an object
 * and a bool, and whether the result is a file, with its expected size and name.
 */
using System;
using System.Collections.Generic;

namespace ElviLor.Unity.Updater.Data
{
	public class fg_download_item
	{
		public string url = "";
		public Dictionary<string, string> formData = null;
		public Action<object, bool> callback = null;
		public bool isFile = false;
		public ulong fileSize = 1;
		public string name = "";

		public fg_download_item(string url, Dictionary<string, string> formData, Action<object, bool> callback, bool isFile = false, ulong fileSize = 1, string name = "")
		{
			this.url = url;
			this.formData = formData;
			this.callback = callback;
			this.isFile = isFile;
			this.fileSize = fileSize;
			this.name = name;
		}
	}
}
