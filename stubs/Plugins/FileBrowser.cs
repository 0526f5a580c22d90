// Stand-in for the SimpleFileBrowser asset, which can't be had here: the dialog asks for the path
// on the console (the user's answer); an empty answer takes the initial path, end of input cancels.
using System;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public delegate void OnSuccess(string path);

        public delegate void OnCancel();

        public enum Permission
        {
            Denied,
            Granted,
            ShouldAsk
        }

        public static bool Success { get; private set; }

        public static bool AskPermissions { get; set; }

        public static Permission CheckPermission()
        {
            return Permission.Granted;
        }

        public static bool AddQuickLink(string name, string path, Sprite icon = null)
        {
            return true;
        }

        public static bool ShowSaveDialog(OnSuccess onSuccess, OnCancel onCancel, bool folderMode = false, string initialPath = null, string title = "Save", string saveButtonText = "Save")
        {
            Console.WriteLine(title + " (" + saveButtonText + ") [" + initialPath + "]:");
            string answer = Console.ReadLine();
            Success = answer != null;
            if (Success)
            {
                onSuccess(answer.Trim() == "" ? initialPath : answer.Trim());
            }
            else
            {
                onCancel?.Invoke();
            }
            return true;
        }
    }
}
