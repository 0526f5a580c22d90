// Stand-in for Unity's UnityWebRequest, which is not rebuilt here: real HTTP off the main thread.
// The setting ELVILOR_UPDATE_SERVER (e.g. http://127.0.0.1:8080) sends every request to that
// server, keeping its path and query, since the URLs in the scripts name outside hosts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }

        public string text
        {
            get { return data == null ? "" : Encoding.UTF8.GetString(data); }
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone
        {
            get { return request.isDone; }
        }
    }

    public class WWWForm
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        public void AddField(string fieldName, string value)
        {
            fields[fieldName] = value;
        }
    }

    public class UnityWebRequest
    {
        private readonly string url;
        private readonly string method;
        private byte[] body;
        private Dictionary<string, string> responseHeaders;
        private volatile bool done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public ulong downloadedBytes { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public bool isDone
        {
            get { return done; }
        }

        public static UnityWebRequest Post(string uri, string postData)
        {
            return new UnityWebRequest(uri, "POST") { body = Encoding.UTF8.GetBytes(postData), downloadHandler = new DownloadHandlerBuffer() };
        }

        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            return Post(uri, string.Join("&", formFields.Select(f => EscapeURL(f.Key) + "=" + EscapeURL(f.Value))));
        }

        public static string EscapeURL(string s)
        {
            return Uri.EscapeDataString(s);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // The request runs at once on a thread-pool thread, and its results are written from
            // that thread. In Unity, a request's fields change only on the main thread.
            ThreadPool.QueueUserWorkItem(state => Send());
            return new UnityWebRequestAsyncOperation(this);
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return responseHeaders;
        }

        private void Send()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Redirect(url));
                request.Method = method;
                request.ServicePoint.Expect100Continue = useHttpContinue;
                if (body != null)
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = (HttpWebResponse)e.Response;
                }
                using (response)
                {
                    responseCode = (long)response.StatusCode;
                    responseHeaders = response.Headers.AllKeys.ToDictionary(k => k, k => response.Headers[k]);
                    MemoryStream received = new MemoryStream();
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[65536];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            received.Write(buffer, 0, read);
                            downloadedBytes += (ulong)read;
                        }
                    }
                    if (downloadHandler != null)
                    {
                        downloadHandler.data = received.ToArray();
                    }
                    if (responseCode >= 400)
                    {
                        error = "HTTP/1.1 " + responseCode + " " + response.StatusDescription;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            // done is written last and is volatile, so a caller that sees isDone true also sees
            // the response fields set above.
            done = true;
        }

        private static string Redirect(string url)
        {
            string server = Environment.GetEnvironmentVariable("ELVILOR_UPDATE_SERVER");
            return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
    }
}
