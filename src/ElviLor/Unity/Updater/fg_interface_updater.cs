using System;
using ElviLor.Unity.Updater.Control;

namespace ElviLor.Unity.Updater
{
    public interface fg_interface_updater
    {
        void ShowCheck(fg_updater.UpdaterCheckType checkType);
        void ClearCheck();
        void OpenSettings();
        /// <summary>
        /// The callback receives true when an update should start afterwards.
        /// </summary>
        void OpenTutorial(Action<bool> callback);
        /// <summary>
        /// A null cancelCallback means the uninstall cannot be backed out of, only quit.
        /// </summary>
        void Uninstall(Action cancelCallback);
        void UninstallComplete();
        void LaunchGame();
        void UpdateStarted();
    }
}
