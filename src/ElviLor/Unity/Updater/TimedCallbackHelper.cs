using System;
using System.Collections;
using UnityEngine;

namespace ElviLor.Unity.Updater
{
    public class TimedCallbackHelper : MonoSingleton<TimedCallbackHelper>
    {
        public void SetCallback(float seconds, Action callback)
        {
            StartCoroutine(CallAfter(seconds, callback));
        }

        public void Clear()
        {
            // This cancels every pending callback, since each SetCallback call starts its own
            // coroutine.
            StopAllCoroutines();
        }

        IEnumerator CallAfter(float seconds, Action callback)
        {
            // WaitForSeconds uses scaled time.
            yield return new WaitForSeconds(seconds);
            callback();
        }

        private void Awake()
        {
            SetInstance(this);
        }
    }
}
