// Stand-in for the ElviLor update server (a game's server, which is not rebuilt here): serves a data folder over HTTP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElviLor.UpdateServer
{
    public class Server
    {
        private readonly string[] listScripts = { "fg_getproducts2.php", "fg_getexamples2.php", "fg_getpurchases2.php", "v2/get-forge-subscriptions" };
        private readonly string[] listTypes = { "PRODUCT", "EXAMPLE", "PURCHASE", "WORKSHOP" };
        private readonly string[] manifestScripts = { "fg_getmanifest.php", "fg_getpurchasemanifest.php", "v2/get-forge-subscription-manifest" };
        private readonly string[] fileScripts = { "fg_getfile.php", "v2/get-forge-file" };
        private readonly string[] packedExtensions = { ".mod", ".pak", ".ppk", ".ext" };
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;

        public Server(string dataFolder, int port)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Close();

        private void Serve()
        {
            while (listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Handle(context));
                }
                catch (Exception)
                {
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            byte[] body;
            try
            {
                body = Answer(context.Request, response);
            }
            catch (Exception e)
            {
                body = Fail(response, 500, e.Message);
            }
            try
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            Dictionary<string, string> args = Parameters(request);
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "server.json")));
            string path = request.Url.AbsolutePath;
            JToken user = config["users"].FirstOrDefault(u => (string)u["user"] == Arg(args, "user"));
            response.ContentType = "text/plain; charset=utf-8";
            if (Is(path, "fg_getusercookie.php"))
            {
                bool valid = user != null && Arg(args, "pwhash") == Md5((string)user["password"]);
                return Encoding.UTF8.GetBytes(valid ? "<success /><cookiehash>" + Cookie(user) + "</cookiehash>" : "<failure />");
            }
            if (Is(path, "fg_getChannels.php"))
            {
                return Json(response, new JObject { ["channels"] = config["channels"] });
            }
            if (!listScripts.Concat(manifestScripts).Concat(fileScripts).Any(s => Is(path, s)))
            {
                return Fail(response, 404, "Not found");
            }
            if (user == null || Arg(args, "cookie") != Cookie(user))
            {
                return Fail(response, 401, "Unauthorized");
            }
            int list = Array.FindIndex(listScripts, s => Is(path, s));
            if (list >= 0)
            {
                IEnumerable<JObject> products = config["packages"].Where(p => (string)p["type"] == listTypes[list]).Select(p => new JObject
                {
                    ["id"] = (string)p["id"], ["name"] = (string)p["name"], ["type"] = (string)p["type"], ["location"] = (string)p["location"],
                    ["isPublic"] = false, ["isPurchase"] = (string)p["type"] == "PURCHASE",
                    ["size"] = Size(Path.Combine(dataFolder, (string)p["name"])), ["buildNums"] = p["buildNums"] ?? new JArray(),
                });
                return Json(response, new JObject { ["products"] = new JArray(products) });
            }
            JToken package = config["packages"].FirstOrDefault(p => (string)p["id"] == Arg(args, "productid"));
            if (package == null)
            {
                return Fail(response, 404, "Unknown product");
            }
            SortedDictionary<string, string> files = Collect(Path.Combine(dataFolder, (string)package["name"]));
            if (manifestScripts.Any(s => Is(path, s)))
            {
                return Json(response, new JObject
                {
                    ["name"] = (string)package["name"], ["productID"] = int.Parse((string)package["id"]),
                    ["location"] = int.Parse((string)package["location"]), ["hash"] = Hash(files),
                    ["files"] = new JObject { ["files"] = new JArray(files.Select(f => new JObject { ["name"] = f.Key, ["size"] = Size(f.Value) })) },
                    ["buildNums"] = package["buildNums"] ?? new JArray(),
                });
            }
            response.ContentType = "application/zip";
            return Zip(files);
        }

        private Dictionary<string, string> Parameters(HttpListenerRequest request)
        {
            string text = request.RawUrl.Contains("?") ? request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1) : "";
            if (request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    text += "&" + reader.ReadToEnd();
                }
            }
            var args = new Dictionary<string, string>();
            foreach (string[] pair in text.Split('&').Where(p => p.Length > 0).Select(p => p.Split(new[] { '=' }, 2)))
            {
                args[Unescape(pair[0])] = pair.Length > 1 ? Unescape(pair[1]) : "";
            }
            return args;
        }

        private SortedDictionary<string, string> Collect(string root, string folder = null, SortedDictionary<string, string> files = null)
        {
            files = files ?? new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string entry in Directory.Exists(folder ?? root) ? Directory.GetFileSystemEntries(folder ?? root) : new string[0])
            {
                if (File.Exists(entry) || packedExtensions.Any(e => entry.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    files.Add(entry.Substring(root.Length + 1).Replace('\\', '/'), entry);
                }
                else
                {
                    Collect(root, entry, files);
                }
            }
            return files;
        }

        private long Size(string path) => File.Exists(path) ? new FileInfo(path).Length : Collect(path).Values.Sum(p => Size(p));

        private string Hash(SortedDictionary<string, string> files) => Md5(string.Concat(files.Select(f => f.Key + "\0" + (File.Exists(f.Value) ? Md5(File.ReadAllBytes(f.Value)) : Hash(Collect(f.Value))) + "\n")));

        private byte[] Zip(SortedDictionary<string, string> files)
        {
            using (var zip = new ZipFile(Encoding.UTF8))
            using (var stream = new MemoryStream())
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    zip.AddEntry(file.Key, File.Exists(file.Value) ? File.ReadAllBytes(file.Value) : Zip(Collect(file.Value)));
                }
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private byte[] Json(HttpListenerResponse response, JObject json)
        {
            response.ContentType = "application/json; charset=utf-8";
            return Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        }

        private byte[] Fail(HttpListenerResponse response, int status, string message)
        {
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            return Encoding.UTF8.GetBytes(message);
        }

        private bool Is(string path, string script) => path.EndsWith("/" + script, StringComparison.OrdinalIgnoreCase);

        private string Arg(Dictionary<string, string> args, string key) => args.TryGetValue(key, out string value) ? value : "";

        private string Unescape(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        private string Cookie(JToken user) => Md5((string)user["user"] + ":" + Md5((string)user["password"]));

        private string Md5(string text) => Md5(Encoding.UTF8.GetBytes(text));

        private string Md5(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
