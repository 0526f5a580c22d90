using System;
using System.Collections;
using System.Threading.Tasks;
using ElviLor.Unity.Updater.Data;

namespace ElviLor.Unity.Updater
{
    /// <summary>
    /// Runs unzips on a worker thread and reports the result back on the main thread.
    /// </summary>
    public class fg_async_unzip : MonoSingleton<fg_async_unzip>
    {
        public void UnzipProductAsync(fg_product product, byte[] productZip, Action<bool> callback)
        {
            StartCoroutine(CallWhenDone(Task.Run(() => FileManager.UnzipProduct(product, productZip)), callback));
        }

        public void UnzipAsync(string zipPath, string destFolder, Action<bool> callback)
        {
            StartCoroutine(CallWhenDone(Task.Run(() => FileManager.UnzipToFolder(zipPath, destFolder)), callback));
        }

        public void Cancel()
        {
            // Stops only the polling. A running unzip continues, but its callback is never
            // invoked.
            StopAllCoroutines();
        }

        /// <summary>
        /// Polls once per frame, so the callback runs from the coroutine on the main thread.
        /// </summary>
        IEnumerator CallWhenDone(Task<bool> task, Action<bool> callback)
        {
            while (!task.IsCompleted)
            {
                yield return null;
            }

            if (task.IsFaulted)
            {
                fg_log.AddException("fg_async_unzip", task.Exception);
            }

            // Short-circuiting keeps Result from being read on a faulted task, where it would
            // throw. A fault reports false.
            callback(!task.IsFaulted && task.Result);
        }

        private void Awake()
        {
            SetInstance(this);
        }
    }
}
