/*
 * Tests drive Program's three static entry points against real files in the installed folder:
 * updating the Shortcuts settings file, updating the marketing agent's settings file, and
 * restarting the marketing agent process. Each config test first writes a settings file built by
 * Config and Setting, then calls Program and reads the result back as XML through SettingIn. Log
 * checks use NewLog, which returns only the text appended to Program's log since the current
 * test's instance was built. The restart tests need the agent executable to be present in the
 * installed folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Gen3Update.Tests
{
    // All tests share the installed folder and the log, so they stay in this one class and run in turn.
    public class ProgramTests
    {
        // The folder as Program formats it; under Mono with MONO_IOMAP=all it lies at the file system root.
        private static readonly string _folder = string.Format(@"{0}\{1}\", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Shortcuts Software\Point Of Sale");
        private static readonly string _shortcutsConfig = _folder + "Shortcuts.exe.config";
        private static readonly string _marketingConfig = _folder + "POSOnlineMarketing.exe.config";
        private static readonly string _marketingExe = _folder + "POSOnlineMarketing.exe";
        /// <summary>
        /// NewLog reads the log from the directory the test assembly runs from, so the assertions
        /// only hold if Program writes its log there too.
        /// </summary>
        private static readonly string _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Gen3Update.log");

        private const string _newUserUrl = "https://marketing-api.example/WebService/User.asmx";
        private const string _newBusinessUrl = "https://marketing-api.example/WebService/Business.asmx";
        private const string _newCampaignUrl = "https://marketing-api.example/webservice/Campaign.asmx";

        /// <summary>
        /// xUnit builds a new instance for each test, so this captures the log length just before
        /// that test runs. For example, if the log holds 120 characters, NewLog returns the text
        /// from index 120 on. A missing log counts as 0.
        /// </summary>
        private readonly int _logStart = File.Exists(_logFile) ? File.ReadAllText(_logFile).Length : 0;

        // A settings file; settings null leaves out the applicationSettings group.
        private static string Config(string settings)
        {
            if (settings == null)
            {
                return "<configuration />";
            }

            const string version = "Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            // The configSections entry declares the group and the section, so the configuration
            // system accepts the applicationSettings element that follows. The section name must
            // match the element that SettingIn looks up.
            return "<configuration><configSections>"
                + "<sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System, " + version + "\">"
                + "<section name=\"Shortcuts.Enterprise.OnlineMarketing.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System, " + version + "\" />"
                + "</sectionGroup></configSections><applicationSettings><Shortcuts.Enterprise.OnlineMarketing.Properties.Settings>"
                + settings
                + "</Shortcuts.Enterprise.OnlineMarketing.Properties.Settings></applicationSettings></configuration>";
        }

        private static string Setting(string name, string serializeAs, string value)
        {
            // The value is inserted as it is, without XML escaping, so callers pass only plain
            // URLs.
            return string.Format("<setting name=\"{0}\" serializeAs=\"{1}\"><value>{2}</value></setting>", name, serializeAs, value);
        }

        private static XElement SettingIn(string file, string name)
        {
            // SingleOrDefault gives null when the named setting is absent, which the marketing
            // test relies on. It throws when the name occurs twice, so a duplicated setting also
            // fails the test.
            return XDocument.Load(file).Root.Element("applicationSettings").Element("Shortcuts.Enterprise.OnlineMarketing.Properties.Settings")
                .Elements("setting").SingleOrDefault(s => (string)s.Attribute("name") == name);
        }

        private string NewLog()
        {
            return File.ReadAllText(_logFile).Substring(_logStart);
        }

        [Fact]
        public void ShortcutsConfigWithoutGroupGetsGroupSectionAndNewUrls()
        {
            File.WriteAllText(_shortcutsConfig, Config(null));

            Assert.True(Program.updateShortcutsConfig());

            Assert.Equal(_newUserUrl, SettingIn(_shortcutsConfig, "Gen3URL_live_User").Value);
            Assert.Equal(_newBusinessUrl, SettingIn(_shortcutsConfig, "Gen3URL_live_Business").Value);
            Assert.Equal(_newCampaignUrl, SettingIn(_shortcutsConfig, "Gen3URL_live_Campaign").Value);
            // The multiline pattern requires a whole log line made of a timestamp of four, two and
            // two digits, then time digits, a colon and the message, ending in a carriage return.
            // This means log lines must end with CRLF.
            Assert.Matches(@"(?m)^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d: ApplicationSettings section group created\r$", NewLog());
        }

        [Fact]
        public void ShortcutsConfigWithOldUrlsGetsNewUrlsAndKeepsSerializeAs()
        {
            File.WriteAllText(_shortcutsConfig, Config(Setting("Gen3URL_live_User", "String", "http://old.example/User.asmx")
                + Setting("Gen3URL_live_Business", "Xml", "http://old.example/Business.asmx")
                + Setting("Gen3URL_live_Campaign", "String", "http://old.example/Campaign.asmx")));

            Assert.True(Program.updateShortcutsConfig());

            Assert.Equal(_newUserUrl, SettingIn(_shortcutsConfig, "Gen3URL_live_User").Value);
            Assert.Equal(_newCampaignUrl, SettingIn(_shortcutsConfig, "Gen3URL_live_Campaign").Value);
            var business = SettingIn(_shortcutsConfig, "Gen3URL_live_Business");
            Assert.Equal(_newBusinessUrl, business.Value);
            // Only the value is replaced. The setting's existing serializeAs attribute must
            // survive the update.
            Assert.Equal("Xml", (string)business.Attribute("serializeAs"));
        }

        [Fact]
        public void ShortcutsConfigThatIsNotXmlFailsAndStaysUnchanged()
        {
            File.WriteAllText(_shortcutsConfig, "not xml");

            Assert.False(Program.updateShortcutsConfig());

            // On failure the file must be left exactly as written, not emptied or partly
            // rewritten.
            Assert.Equal("not xml", File.ReadAllText(_shortcutsConfig));
            Assert.Contains("Error Updating shortcuts.exe.config GCAST Urls.", NewLog());
        }

        [Fact]
        public void MarketingConfigRewritesOnlyTheKeysItHolds()
        {
            File.WriteAllText(_marketingConfig, Config(Setting("Gen3URL_live_User", "String", "http://old.example/User.asmx")
                + Setting("Gen3URL_live_Business", "String", "http://old.example/Business.asmx")));

            Assert.True(Program.updateShortcutsMarketingConfig());

            Assert.Equal(_newUserUrl, SettingIn(_marketingConfig, "Gen3URL_live_User").Value);
            Assert.Equal(_newBusinessUrl, SettingIn(_marketingConfig, "Gen3URL_live_Business").Value);
            // A key the file did not hold stays absent. The marketing update does not add the
            // group or missing settings the way the Shortcuts update does.
            Assert.Null(SettingIn(_marketingConfig, "Gen3URL_live_Campaign"));
        }

        [Fact]
        public void MarketingConfigWithoutApplicationSettingsFails()
        {
            File.WriteAllText(_marketingConfig, Config(null));

            // With no applicationSettings group there is nothing to rewrite, and the marketing
            // update reports failure.
            Assert.False(Program.updateShortcutsMarketingConfig());
        }

        [Fact]
        public void RestartMarketingAgentKillsTheRunningAgentAndStartsANewOne()
        {
            // Starts the agent from the installed folder so that RestartMarketingAgent has a
            // running process to find and kill.
            var old = Process.Start(_marketingExe);
            try
            {
                Assert.True(Program.RestartMarketingAgent());

                // Allows the old process up to 10000 ms, that is 10 seconds, to exit after being
                // killed.
                Assert.True(old.WaitForExit(10000));
                // A process with the agent's name but a different Id shows that a new agent was
                // started.
                Assert.Contains(Process.GetProcessesByName("POSOnlineMarketing"), p => p.Id != old.Id);
            }
            finally
            {
                // A leftover agent would keep the test run from finishing.
                foreach (var p in Process.GetProcessesByName("POSOnlineMarketing"))
                {
                    p.Kill();
                }
            }
        }

        [Fact]
        public void RestartMarketingAgentWithoutItsExecutableFails()
        {
            // With the executable moved away, the start step cannot succeed. Moving it back in
            // finally keeps the other restart test working, since all tests share the folder.
            File.Move(_marketingExe, _marketingExe + ".aside");
            try
            {
                Assert.False(Program.RestartMarketingAgent());

                Assert.Contains("Error Restarting POSOnlineMarketing agent.", NewLog());
            }
            finally
            {
                File.Move(_marketingExe + ".aside", _marketingExe);
            }
        }
    }
}
