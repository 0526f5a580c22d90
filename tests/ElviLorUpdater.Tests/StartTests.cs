/*
 * Startup tests build the updater scene through the shared base class, run frames, and then check
 * what the first frames produced. They cover the log files, which window opens for each saved
 * state and each command-line mode, shortcut repair, and the on-screen log panel. Two tests
 * instead exercise a standalone download component and the XML parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ElviLor.Unity.Updater;
using ElviLor.Unity.Updater.Data;
using UnityEngine;
using Xunit;

namespace ElviLorUpdater.Tests
{
    public class StartTests : UpdaterTest
    {
        [Fact]
        public void StartUpOnAFreshUserFolderCreatesTheLogAndOpensTheSetup()
        {
            // The first frame runs inside StartScene, and this extra frame lets startup work that
            // waits a frame finish before anything is checked.
            Scene scene = StartScene();
            Player.RunFrame();

            // The current log sits under the default data path because no settings were saved, so
            // the updater has no data folder of its own yet.
            Assert.True(File.Exists(Path.Combine(fg_settings.Instance.DefaultDataPath, "FGUpdaterEngine.log")));
            // The previous-run log, not the current one, is expected to hold the "ARGS: " line.
            Assert.Contains("ARGS: ", File.ReadAllText(Path.Combine(fg_settings.Instance.DefaultDataPath, "FGUpdaterEngine_Prev.log")));
            Assert.True(scene.tutorial.gameObject.activeSelf);
            Assert.True(scene.ui.noUsernameCheck.activeSelf);
            // The version label must read exactly "v1.0 (YYYY-MM-DD)", for example "v1.0
            // (2024-05-17)", with nothing before or after.
            Assert.Matches(@"^v1\.0 \(\d{4}-\d{2}-\d{2}\)$", scene.ui.versionText.text);
            Assert.DoesNotContain("2000-01-01", scene.ui.versionText.text);
            Assert.Equal(554, Screen.width);
            Assert.Equal(600, Screen.height);
        }

        [Fact]
        public void CheckSettingsShowsTheFirstLaunchNoticeWithoutALicenceKeyAndClearsItWithOne()
        {
            // Saved settings with the default user and an empty licence key keep the setup window
            // closed, so the first-launch notice is what shows.
            SaveSettings();
            Scene scene = StartScene();

            Assert.True(scene.ui.firstLaunchCheck.activeSelf);
            Assert.False(scene.tutorial.gameObject.activeSelf);

            fg_settings.Instance.licenseKey = "KEY";
            // CheckSettings is called again by hand because the key is only set after startup has
            // already run it once.
            scene.updater.CheckSettings();
            Assert.False(scene.ui.firstLaunchCheck.activeSelf);
            Assert.True(scene.ui.downloadTextParent.activeSelf);
        }

        [Fact]
        public void StartPointsExistingShortcutsAtTheCurrentAppFolder()
        {
            SaveSettings();
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string shortcut = Path.Combine(desktop, "ElviLor Unity.lnk");
            // An existing desktop shortcut is planted pointing at a stale "/old" target, so the
            // test can see whether startup rewrites it.
            ShortcutHelper.CreateShortcut("ElviLor Unity", "/old/ElviLor.exe", "ElviLor Unity", desktop, "/old");
            try
            {
                StartScene();

                // The .lnk file is binary, but it stores the target path as text, so a plain
                // substring search finds the new target.
                string link = Encoding.Default.GetString(File.ReadAllBytes(shortcut));
                Assert.Contains(Path.Combine(AppPath, "ElviLor.exe"), link);
                Assert.DoesNotContain("/old", link);
            }
            finally
            {
                // The shortcut lives on the real desktop, so it is deleted even when an assertion
                // fails.
                File.Delete(shortcut);
            }
        }

        [Theory]
        [InlineData("-s")]
        [InlineData("-i")]
        [InlineData("-uninstall")]
        public void CommandLineModesOpenTheirWindow(string command)
        {
            SaveSettings();
            Scene scene = StartScene(command);
            Player.RunFrame();

            // Each mode must open only its own window; for "-s", for example, settings is active
            // while setup and the uninstall prompt are both inactive.
            Assert.Equal(command == "-s", scene.settings.gameObject.activeSelf);
            Assert.Equal(command == "-i", scene.tutorial.gameObject.activeSelf);
            Assert.Equal(command == "-uninstall", scene.ui.uninstallPromptParent.activeSelf);
        }

        [Fact]
        public void LogPanelShowsVisibleLinesAndIsClearedWhenAnUpdateStarts()
        {
            // An empty username is saved first, so nothing starts an update until the test saves
            // the default user again before clicking Update.
            SaveSettings("");
            Scene scene = StartScene();

            fg_log.AddMessage("shown line");
            // Passing false as the second argument writes the message without putting it on the
            // panel.
            fg_log.AddMessage("hidden line", false);
            Assert.Contains("shown line", scene.log.logView.text);
            Assert.DoesNotContain("hidden line", scene.log.logView.text);
            fg_log.AddError("Test", "shown error");
            fg_log.AddException("shown exception", new Exception());
            Assert.Contains("shown error", scene.log.logView.text);
            Assert.Contains("shown exception", scene.log.logView.text);
            Player.RunFrame();
            scene.log.scrollRect.verticalNormalizedPosition = 0.5f;
            // Firing the scroll event by hand with a mid position checks that the handler snaps
            // the view back to 0, which is the bottom in Unity's normalized scrolling.
            scene.log.scrollRect.onValueChanged.Invoke(new Vector2 { y = 0.5f });
            Assert.Equal(0f, scene.log.scrollRect.verticalNormalizedPosition);

            SaveSettings();
            // Starting an update wipes the panel, so the earlier lines disappear and only the
            // update's own first line remains.
            scene.ui.ClickUpdate();
            Assert.DoesNotContain("shown line", scene.log.logView.text);
            Assert.Contains("Beginning Update", scene.log.logView.text);
        }

        [Fact]
        public void TestDLPostsAManifestRequestAndLogsTheData()
        {
            StartServer();
            // The component is attached to a new GameObject and does its work on its own as frames
            // run; the test only waits for its console output.
            new GameObject("TestDL").AddComponent<TestDL>();

            RunUntilOutput("DATA: ");
        }

        [Fact]
        public void ParseXMLReturnsTheElementsAsADictionary()
        {
            // Nested elements become nested dictionaries and leaf text stays a string, so the
            // build number comes back as "3", not the integer 3.
            Dictionary<string, object> parsed = fg_xml_parse.ParseXML("<root><name>ElviLor</name><build><number>3</number></build></root>");

            Assert.Equal("ElviLor", parsed["name"]);
            Assert.Equal("3", ((Dictionary<string, object>)parsed["build"])["number"]);
        }
    }
}
