/*
 * Update tests run the updater against the local update server and assert on the installed files,
 * the captured console output and the UI state. Most of them start the server through the base
 * class, save the credentials, start the scene and click Update. They then pump frames until a
 * known output line appears, because the download work finishes over later frames. Two tests point
 * the update-server environment variable at a hand-made listener or at an unused port to drive the
 * retry path. Self-update tests add an updater package to the sample server configuration before
 * the server starts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.Control;
using ElviLor.Unity.Updater.Data;
using Ionic.Zip;
using UnityEngine;
using Xunit;

namespace ElviLorUpdater.Tests
{
    public class UpdateTests : UpdaterTest
    {
        [Fact]
        public void UpdateInstallsEveryListedPackageThenFindsThemUpToDate()
        {
            // With no licence key this run installs every package except the vault package, which
            // gives the counts checked below.
            Scene scene = StartAndUpdate();

            Assert.True(File.Exists(Path.Combine(AppPath, "ElviLor.exe")));
            Assert.True(File.Exists(Path.Combine(AppPath, "UnityPlayer.dll")));
            Assert.True(File.Exists(Path.Combine(DataPath, "docs", "ElviLor Readme.txt")));
            Assert.True(File.Exists(Path.Combine(DataPath, "vault", "ElviLor.dat")));
            // Without a licence key, SampleRuleset is the one skipped product, so three are
            // updated and one is skipped; with a key the next test expects four updated.
            Assert.Contains("Found 1 examples", Output);
            Assert.Contains("Skipping vault package SampleRuleset", Output);
            Assert.Contains("Unable to create vault. Check your license key setting.", Output);
            Assert.Contains("3 products updated", Output);
            Assert.Contains("1 product skipped", Output);
            // Each installed file is written to the log file with an "i: " prefix followed by its
            // full path.
            Assert.Contains("i: " + Path.Combine(AppPath, "ElviLor.exe"), File.ReadAllText(fg_log.LogFilePath));
            Assert.Contains("FullUpdate: ", File.ReadAllText(fg_log.LogFilePath));
            Assert.Equal("Update Complete", scene.ui.updateFeedback.text);
            Assert.Equal(1f, scene.ui.updateProgressFillBar.fillAmount);
            // After a run that installed something, the updater asks the player to quit.
            Assert.True(Player.QuitRequested);

            // The scene is torn down and the captured output cleared, so the "products checked"
            // line from the first run cannot end the wait for the second run.
            Player.Unload();
            ClearOutput();
            scene = StartScene();
            scene.ui.ClickUpdate();
            RunUntilOutput("products checked");

            Assert.Contains("3 products up to date", Output);
            // The second run finds nothing to install and does not ask to quit.
            Assert.False(Player.QuitRequested);
        }

        [Fact]
        public void UpdateWithALicenceKeyExplodesVaultFilesIntoTheEncryptedVault()
        {
            StartAndUpdate("ABCD-EFGH");

            // The vault is a zip opened with DotNetZip; module and portrait entries must carry
            // PkzipWeak encryption, while the ruleset entry only has to be present.
            using (ZipFile vault = ZipFile.Read(Path.Combine(DataPath, "vault", "SampleRuleset.dat")))
            {
                Assert.Equal(EncryptionAlgorithm.PkzipWeak, vault["modules/SampleModule/db.xml"].Encryption);
                Assert.NotNull(vault["rulesets/SampleRuleset/base.xml"]);
                Assert.Equal(EncryptionAlgorithm.PkzipWeak, vault["portraits/sample.txt"].Encryption);
            }
            Assert.Contains("4 products updated", Output);
        }

        [Fact]
        public void UpdateRemovesVaultPackagesThatAreNoLongerListed()
        {
            // Setting the channel before the update makes everything install under channels/Test
            // instead of the live data folder.
            fg_settings.Instance.DataChannel = "Test";
            Scene scene = StartAndUpdate("ABCD-EFGH");
            string channelPath = Path.Combine(DataPath, "channels", "Test");
            Assert.True(File.Exists(Path.Combine(channelPath, "extensions", "SampleExtension.txt")));
            // A file with the same relative path is placed in the live data folder, so the test
            // can prove that removal stays inside the channel.
            Directory.CreateDirectory(Path.Combine(DataPath, "extensions"));
            File.WriteAllText(Path.Combine(DataPath, "extensions", "SampleExtension.txt"), "Live");
            string config = Path.Combine(ServerData, "server.json");
            // The server configuration is rewritten so SampleExtension's type changes from
            // WORKSHOP to RETIRED, and the next update no longer sees it as listed; the match
            // needs this exact spacing in server.json.
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"SampleExtension\", \"type\": \"WORKSHOP\"", "\"SampleExtension\", \"type\": \"RETIRED\""));
            ClearOutput();

            // UpdateFromWeb starts the second update directly, without going through the UI
            // button.
            scene.updater.UpdateFromWeb();
            RunUntilOutput("products checked");

            Assert.False(File.Exists(Path.Combine(channelPath, "vault", "SampleExtension.dat")));
            Assert.False(File.Exists(Path.Combine(channelPath, "extensions", "SampleExtension.txt")));
            // The live copy survives, and the other vault file in the channel is kept.
            Assert.True(File.Exists(Path.Combine(DataPath, "extensions", "SampleExtension.txt")));
            Assert.True(File.Exists(Path.Combine(channelPath, "vault", "ElviLorCoreData.dat")));
        }

        [Fact]
        public void UpdateNeedsAUserNameAndCookie()
        {
            // An empty username makes UpdateFromWeb refuse at once, so no server is needed.
            SaveSettings("");
            Scene scene = StartScene();

            scene.updater.UpdateFromWeb();

            Assert.Contains("Username or password must be entered in settings before you can update.", Output);
            Assert.False(fg_updater.IsInProgress());
        }

        [Fact]
        public void UnparsableAnswerIsRetried()
        {
            // This listener answers only the first request, with an HTML page the updater cannot
            // parse as a product list; the fixed port has to be free on the test machine.
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18765/");
            listener.Start();
            ThreadPool.QueueUserWorkItem(state =>
            {
                // GetContext blocks on a pool thread until the updater's request arrives, then the
                // page is written and the response closed.
                HttpListenerContext context = listener.GetContext();
                byte[] page = Encoding.UTF8.GetBytes("<html>maintenance</html>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            });
            Environment.SetEnvironmentVariable("ELVILOR_UPDATE_SERVER", "http://127.0.0.1:18765");
            SaveSettings();
            Scene scene = StartScene();

            scene.updater.UpdateFromWeb();
            RunUntilOutput("Retrying in 10 seconds");
            // The listener is closed once the retry is scheduled, so the retry does not block the
            // test.
            listener.Close();

            Assert.Contains("Could not parse products: <html>maintenance</html>", Output);
        }

        [Fact]
        public void HttpErrorIsRetried()
        {
            // Port 1 on loopback is expected to have no listener, so the request fails and the
            // error path runs.
            Environment.SetEnvironmentVariable("ELVILOR_UPDATE_SERVER", "http://127.0.0.1:1");
            SaveSettings();
            Scene scene = StartScene();

            scene.updater.UpdateFromWeb();
            RunUntilOutput("Retrying in 10 seconds");

            Assert.Contains("Error: ", Output);
            // While the retry is waiting, the update still counts as in progress.
            Assert.True(fg_updater.IsInProgress());
        }

        [Fact]
        public void RefusedCookieIsRetriedThreeTimesThenCancelsTheUpdate()
        {
            StartServer();
            // A wrong cookie makes the server answer "401 Unauthorized".
            SaveSettings(cookie: "wrong");
            Scene scene = StartScene();

            scene.ui.ClickUpdate();
            RunUntilOutput("Invalid username and/or password");

            // Splitting on the phrase gives one more piece than there are matches, so four
            // responses (the first try plus three retries) yield five pieces, and 5 - 1 = 4.
            Assert.Equal(4, Output.Split(new[] { "401 Unauthorized" }, StringSplitOptions.None).Length - 1);
            Assert.Equal("Update Canceled", scene.ui.updateFeedback.text);
            Assert.False(fg_updater.IsInProgress());
        }

        [Fact]
        public void CancelStopsTheUpdate()
        {
            StartServer();
            SaveSettings();
            Scene scene = StartScene();
            scene.ui.ClickUpdate();
            // The test waits until checking has begun, so the same button now acts as cancel.
            RunUntilOutput("Checking for updates...");

            scene.ui.btnUpdate.onClick.Invoke();

            Assert.Contains("Update cancelled", Output);
            // Any single digit passes, because how many packages remain unchecked depends on how
            // far the update got.
            Assert.Matches(@"\d packages were not checked", Output);
            Assert.Equal("Update Canceled", scene.ui.updateFeedback.text);
            Assert.Equal("Update", scene.ui.btnUpdate.GetComponentInChildren<UnityEngine.UI.Text>().text);
        }

        [Fact]
        public void CommandLineUpdateLaunchesTheGame()
        {
            StartServer();
            SaveSettings();
            File.WriteAllText(Path.Combine(AppPath, "UnityPlayer.dll"), "");
            // The "-c" mode starts an update at startup without a click, so the test only waits
            // for it to finish.
            StartScene("-c");

            RunUntilOutput("products checked");

            Assert.True(File.Exists(Path.Combine(AppPath, "ElviLor.exe")));
            // Quit is requested once the update ends, which is how the test sees the launch.
            Assert.True(Player.QuitRequested);
        }

        [Fact]
        public void LaunchStartsTheGameOnlyWhenItIsInstalled()
        {
            SaveSettings();
            Scene scene = StartScene();
            // The app folder starts empty, so launching is disabled, and calling LaunchFG anyway
            // requests no quit.
            Assert.False(scene.ui.btnLaunch.interactable);

            scene.ui.LaunchFG();
            Assert.False(Player.QuitRequested);

            // The game exe and UnityPlayer.dll are put in place by hand, and the scene is rebuilt
            // so startup evaluates the launch button again.
            File.Copy(Path.Combine(ServerData, "ElviLor", "ElviLor.exe"), Path.Combine(AppPath, "ElviLor.exe"));
            File.WriteAllText(Path.Combine(AppPath, "UnityPlayer.dll"), "");
            Player.Unload();
            scene = StartScene();
            Assert.True(scene.ui.btnLaunch.interactable);

            scene.ui.LaunchFG();
            Assert.True(Player.QuitRequested);
        }

        [Fact]
        public void SelfUpdateInstallsTheNewUpdaterAndRelaunchesIt()
        {
            AddUpdaterPackage();
            StartServer();
            SaveSettings();
            Scene scene = StartScene();

            scene.ui.ClickUpdate();
            // Self-update ends by requesting a quit so the new updater can take over, and the test
            // waits for exactly that.
            RunUntil(() => Player.QuitRequested);
            Player.Shutdown();

            Assert.Contains("Relaunching...", Output);
            Assert.True(File.Exists(Path.Combine(AppPath, "ElviLorUpdater.exe")));
            Assert.True(Directory.Exists(Path.Combine(AppPath, "ElviLorUpdater_NEW")));
            // The staged ".dat.new" download is gone, while the unpacked ElviLorUpdater_NEW folder
            // is kept.
            Assert.False(File.Exists(Path.Combine(AppPath, "ElviLorUpdater.dat.new")));
            Assert.DoesNotContain("Could not start self update", Output);
        }

        [Fact]
        public void SelfUpdateThatCannotBeUnzippedGoesOnWithTheCurrentUpdater()
        {
            AddUpdaterPackage();
            StartServer();
            SaveSettings();
            Scene scene = StartScene();
            // A directory is created where the new updater exe would be unzipped, so extraction
            // fails and the current updater carries on.
            Directory.CreateDirectory(Path.Combine(AppPath, "ElviLorUpdater_NEW", "ElviLorUpdater.exe"));

            scene.ui.ClickUpdate();
            RunUntil(() => Player.QuitRequested);

            Assert.Contains("Could not unzip updater!", Output);
            Assert.Contains("products checked", Output);
        }

        [Fact]
        public void StartAfterASelfUpdateResumesTheUpdateWithoutTheUpdater()
        {
            AddUpdaterPackage();
            StartServer();
            SaveSettings();
            // An existing ElviLorUpdater_NEW folder at startup marks a run that follows a self
            // update, so the update resumes without any click.
            Directory.CreateDirectory(Path.Combine(AppPath, "ElviLorUpdater_NEW"));

            StartScene();
            RunUntilOutput("products checked");

            // The resumed run deletes the marker folder and skips the updater package, so it does
            // not loop into another self update.
            Assert.False(Directory.Exists(Path.Combine(AppPath, "ElviLorUpdater_NEW")));
            Assert.Contains("Resuming Update", Output);
            Assert.Contains("Skipping ElviLor Updater", Output);
        }

        /// <summary>
        /// The game exe is reused as the updater payload, and a package entry is spliced in at the
        /// front of the packages array by matching the literal text "\"packages\": [" in
        /// server.json.
        /// </summary>
        private static void AddUpdaterPackage()
        {
            Directory.CreateDirectory(Path.Combine(ServerData, "ElviLorUpdater"));
            File.Copy(Path.Combine(ServerData, "ElviLor", "ElviLor.exe"), Path.Combine(ServerData, "ElviLorUpdater", "ElviLorUpdater.exe"));
            string config = Path.Combine(ServerData, "server.json");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"packages\": [", "\"packages\": [ { \"id\": \"9\", \"name\": \"ElviLorUpdater\", \"type\": \"PRODUCT\", \"location\": \"0\", \"buildNums\": [ 1 ] },"));
        }
    }
}
