/*
 * A base fixture gives every test a fresh temporary tree with app, data and server folders,
 * cleared preferences and settings, empty log paths and a console that is captured. Helpers save
 * known settings, start the bundled update server on a free loopback port and point the updater at
 * it through an environment variable, build the scene, and pump frames until a condition or an
 * output line appears. Output is read from a synchronized writer because background threads also
 * write to the console. Dispose unloads the scene, stops the server and restores the console and
 * the environment variable. The assembly attribute turns off parallel test runs, because all tests
 * share these static settings, the console, the environment variable and one temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;
using ElviLor.UpdateServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElviLorUpdater.Tests
{
    public abstract class UpdaterTest : IDisposable
    {
        /// <summary>
        /// Every test reuses this one fixed root, and the constructor deletes it first.
        /// </summary>
        protected static readonly string Root = Path.Combine(Path.GetTempPath(), "ElviLorUpdaterTests");
        protected static readonly string AppPath = Path.Combine(Root, "app");
        protected static readonly string DataPath = Path.Combine(Root, "data");
        protected static readonly string ServerData = Path.Combine(Root, "server");
        protected const string User = "sampleuser";
        protected const string Password = "samplepass";
        /// <summary>
        /// This is the cookie the sample server accepts for User, built with CookieFor from the
        /// shared password.
        /// </summary>
        protected static readonly string Cookie = CookieFor(User);

        /// <summary>
        /// The real console writer is captured as each test object is created, so Dispose can put
        /// it back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// This wraps output with TextWriter.Synchronized; Output and ClearOutput lock on the same
        /// wrapper while they read or clear the underlying StringWriter.
        /// </summary>
        private readonly TextWriter synchronizedOutput;
        private Server server;

        protected UpdaterTest()
        {
            // Any scene left by an earlier test is unloaded before its folders are deleted.
            Player.Unload();
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(AppPath);
            // The sample server data is copied from the test binaries' "sample" folder into a
            // fresh server folder, so tests can rewrite server.json freely.
            CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample"), ServerData);
            PrefManager.ClearSettings();
            fg_settings.ClearTemporarySettings();
            fg_settings.Instance.LoadFromDisk();
            // Reflection sets the private static fields path and prevPath of fg_log to empty, so
            // the previous test's log locations are not carried over.
            typeof(fg_log).GetField("path", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            typeof(fg_log).GetField("prevPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            synchronizedOutput = TextWriter.Synchronized(output);
            Console.SetOut(synchronizedOutput);
        }

        public void Dispose()
        {
            Player.Unload();
            PrefManager.ClearSettings();
            // The server is null in tests that never call StartServer.
            server?.Stop();
            Environment.SetEnvironmentVariable("ELVILOR_UPDATE_SERVER", null);
            Console.SetOut(console);
        }

        protected string Output
        {
            get
            {
                lock (synchronizedOutput)
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>
        /// The cookie is the MD5 hex of the user, a colon and the MD5 hex of the shared Password;
        /// the password is the same for every user.
        /// </summary>
        protected static string CookieFor(string user)
        {
            return Utils.StringToMD5HashHex(user + ":" + Utils.StringToMD5HashHex(Password));
        }

        /// <summary>
        /// A null cookie falls back to Cookie, so SaveSettings("") still stores User's cookie while
        /// leaving the username empty.
        /// </summary>
        protected static void SaveSettings(string user = User, string cookie = null, string licenseKey = "")
        {
            fg_settings.Instance.username = user;
            fg_settings.Instance.passwordHash = cookie ?? Cookie;
            fg_settings.Instance.licenseKey = licenseKey;
            fg_settings.Instance.appPath = AppPath;
            fg_settings.Instance.dataPath = DataPath;
            fg_settings.Save();
        }

        protected void ClearOutput()
        {
            lock (synchronizedOutput)
            {
                output.GetStringBuilder().Clear();
            }
        }

        protected void StartServer()
        {
            // Binding to port 0 asks the OS for a free port, which is then released for the server
            // to bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new Server(ServerData, port);
            server.Start();
            Environment.SetEnvironmentVariable("ELVILOR_UPDATE_SERVER", "http://127.0.0.1:" + port);
        }

        protected Scene StartScene(string command = null)
        {
            Scene scene = Scene.Build();
            // The command is set before the first frame so startup reads the requested mode.
            fg_updater.commandArgs = command;
            Player.RunFrame();
            return scene;
        }

        protected Scene StartAndUpdate(string licenseKey = "")
        {
            StartServer();
            SaveSettings(licenseKey: licenseKey);
            Scene scene = StartScene();
            scene.ui.ClickUpdate();
            RunUntilOutput("products checked");
            return scene;
        }

        protected void RunUntil(Func<bool> condition, int seconds = 30)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // The condition is checked before each frame, so a condition that already holds
            // returns without running a frame.
            while (!condition())
            {
                // On timeout the assertion message includes all captured output to show how far
                // the updater got.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out; output:\n" + Output);
                Player.RunFrame();
                // The short sleep gives background download and server threads time to run between
                // frames.
                Thread.Sleep(2);
            }
        }

        protected void RunUntilOutput(string text, int seconds = 30)
        {
            RunUntil(() => Output.Contains(text), seconds);
        }

        protected static void CopyFolder(string source, string destination)
        {
            // Folders are created first because File.Copy needs the target folder to exist, and it
            // fails on existing files, which the constructor's delete prevents.
            foreach (string folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                // Replace swaps every occurrence of the source path in the string, not just the
                // leading prefix.
                Directory.CreateDirectory(folder.Replace(source, destination));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, file.Replace(source, destination));
            }
        }
    }
}
