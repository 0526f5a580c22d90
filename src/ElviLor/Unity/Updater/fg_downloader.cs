/*
 * Queues HTTP requests and runs them one at a time from a coroutine that polls every frame for the
 * lifetime of the object. Callers enqueue items through Download; the loop dequeues the oldest
 * item, appends its form data to the URL as a query string, sends it and, for file items, reports
 * byte progress to the registered listeners while waiting. After the request finishes, a 401 is
 * retried after one second up to three times before the update is cancelled, any other error is
 * retried after ten seconds, and a success passes the body to the item's callback. Cancel empties
 * the queue and raises a flag that ends the current wait and discards that result.
 */
using System.Collections.Generic;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.IO;
using ElviLor.Unity.Updater.View;
using System;

namespace ElviLor.Unity.Updater
{
    /// <summary>
    /// Downloader Class for file downloads.
    /// Add an Item to the Queue via the Download method with success callback.
    /// </summary>
    public class fg_downloader : MonoSingleton<fg_downloader>
    {
        public int      timeout			= 5;

        /// <summary>
        /// FIFO of pending requests; each item is removed before it is sent, so a retry re-enters
        /// at the tail behind anything queued since.
        /// </summary>
        Queue<fg_download_item>             downloadQueue       = new Queue<fg_download_item>();
        /// <summary>
        /// Registration skips an existing entry, so each listener gets each notification once.
        /// </summary>
        List<fg_interface_downloader>       listeners           = new List<fg_interface_downloader>();

        /// <summary>
        /// Raised by Cancel and cleared by the Start loop after it abandons a request; if raised
        /// while nothing is in flight, it stays set until Reset or until the next request's wait
        /// loop sees it at its first check.
        /// </summary>
        bool cancelled;

        /// <summary>
        /// totalBytes is the item's declared fileSize, not a size reported by the server, so the
        /// ratio listeners show depends on that value.
        /// </summary>
        public void NotifyListeners_ProgressUpdated(string fileName, ulong dlBytes, ulong totalBytes)
        {
            foreach (var l in listeners)
            {
                l.FileProgressUpdated(fileName, dlBytes, totalBytes);
            }
        }

        public void NotifyListeners_FileComplete()
        {
            foreach (var l in listeners)
            {
                l.FileComplete();
            }
        }

        public void RegisterListener(fg_interface_downloader listener)
        {
            if (!listeners.Contains(listener))
            {
                listeners.Add(listener);
            }
        }

        public void UnregisterListener(fg_interface_downloader listener)
        {
            if (listeners.Contains(listener))
            {
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// The callback runs only after a request that ends with no error and no 401, and receives
        /// a byte array for files or a string otherwise, plus false.
        /// </summary>
        public void Download(string url, Dictionary<string, string> formData, Action<object, bool> callback, bool isFile = false)
        {
            downloadQueue.Enqueue(new fg_download_item(url, formData, callback, isFile));
        }

        public void Download(fg_download_item item)
        {
            downloadQueue.Enqueue(item);
        }

        /// <summary>
        /// Only queued items are dropped; retries already scheduled on TimedCallbackHelper still
        /// enqueue their item when their delay expires.
        /// </summary>
        public void Cancel()
        {
            downloadQueue.Clear();
            cancelled = true;
        }

        public void Reset()
        {
            cancelled = false;
        }


        private void Awake()
        {
            SetInstance(this);
        }

        /// <summary>
        /// Unity runs an IEnumerator Start as a coroutine, so this loop never exits and yields once
        /// per frame whether or not work is queued.
        /// </summary>
        IEnumerator Start()
        {
            string requestMethod = "GET";
            // Numbers responses in the log; it is not advanced for a cancelled request or for the
            // final failed login, because both paths continue past the increment.
            int count = 1;
            // Shared by all items, so consecutive 401s from different requests count together;
            // reset by any success or after giving up.
            int failedAuthAttempts = 0;
            while (true)
            {
                if (downloadQueue.Count > 0)
                {
                    fg_download_item item = downloadQueue.Dequeue();

                    UnityWebRequest request;
                    if (requestMethod == "GET")
                    {
                        string url = item.url;

                        int i = 0;
                        foreach (string key in item.formData.Keys)
                        {
                            if (i == 0)
                            {
                                url += "?";
                            }
                            else
                            {
                                url += "&";
                            }
                            url += UnityWebRequest.EscapeURL(key) + "=" + UnityWebRequest.EscapeURL(item.formData[key]);

                            i++;
                        }

                        Debug.Log("REQ: " + item.url);
                        request = new UnityWebRequest(url, requestMethod);
                    }
                    else
                    {
                        WWWForm form = new WWWForm();
                        foreach (var key in item.formData.Keys)
                        {
                            if (string.IsNullOrEmpty(key))
                            {
                                Debug.LogError("Empty Key for val.");
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(item.formData[key]))
                                {
                                    Debug.LogError("Empty val for key " + key);
                                }
                                else
                                {
                                    form.AddField(key, UnityWebRequest.EscapeURL(item.formData[key]));
                                }
                            }
                        }

                        request = UnityWebRequest.Post(item.url, item.formData);
                    }

                    // The buffer keeps the whole body in memory, which is what lets the success
                    // branch read both data and text.
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.useHttpContinue = false;

                    // The file name is both the label listeners receive and the key that pairs
                    // StartTimer with StopTimer.
                    string fileName = Path.GetFileName(item.name);
                    if (item.isFile)
                    {
                        PerfTimer.Instance.StartTimer("DownloadFile-" + fileName);
                        // Reporting 0 of 1 lets listeners show the file before any bytes arrive.
                        NotifyListeners_ProgressUpdated(fileName, 0, 1);
                    }

                    request.SendWebRequest();

                    while (!request.isDone)
                    {
                        if (cancelled)
                        {
                            NotifyListeners_FileComplete();
                            break;
                        }

                        if (item.isFile)
                        {
                            NotifyListeners_ProgressUpdated(fileName, request.downloadedBytes, item.fileSize);
                        }

                        yield return 0;
                    }

                    // A cancelled request skips logging, the callback and the counter, and the
                    // flag is cleared so the next item runs normally.
                    if (cancelled)
                    {
                        cancelled = false;
                        continue;
                    }

                    if (item.isFile)
                    {
                        PerfTimer.Instance.StopTimer("DownloadFile-" + fileName);
                        NotifyListeners_ProgressUpdated(fileName, item.fileSize, item.fileSize);
                    }

    				request.GetResponseHeaders ();
                    
                    if (request.responseCode == 401)
                    {
                        fg_log.AddMessage(request.error, false);
                        // The post-increment compares the old value: the first three 401s (0, 1,
                        // 2) schedule a retry after one second, and the fourth (3 < 3 fails) gives
                        // up.
                        if(failedAuthAttempts++ < 3)
                        {
                            TimedCallbackHelper.Instance.SetCallback(1.0f, () => {
                                downloadQueue.Enqueue(item);
                            });
                        }
                        else
                        {
                            fg_log.AddMessage("Invalid username and/or password", true);
                            fg_log.AddMessage("Click the Settings button to check your credentials", true);
                            // The item is dropped, and the update in progress is stopped through
                            // the first fg_ui_updater found in the scene.
                            FindObjectOfType<fg_ui_updater>().CancelUpdate();
                            failedAuthAttempts = 0;
                            continue;
                        }
                    }
                    else if (!String.IsNullOrEmpty(request.error))
                    {
                        fg_log.AddMessage("Error: " + request.error, true);
                        fg_log.AddMessage("Retrying in 10 seconds", true);
                        TimedCallbackHelper.Instance.SetCallback(10.0f, () => {
                            downloadQueue.Enqueue(item);
                        });
                    }
                    else
                    {
                        failedAuthAttempts = 0;
                        if(item.isFile)
                        {
                            fg_log.AddMessage(count + ":  Response received: " + request.downloadedBytes, false);
                        }
                        else
                        {
                            if (!request.downloadHandler.text.Contains("cookiehash")) // Filter out cookie string (it's a security risk and it's long)
                                fg_log.AddMessage(count + " Response received: " + request.downloadHandler.text, false);
                        }

                        if (item.callback != null)
                        {
                            if (item.isFile)
                            {
                                item.callback(request.downloadHandler.data, false);
                            }
                            else
                            {
                                item.callback(request.downloadHandler.text, false);
                            }
                        }
                    }

                    count++;
                }

                yield return 0;
            }
        }
    }
}
