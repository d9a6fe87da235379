/*
 * Points three web-service URL settings in two application config files under the Program Files
 * folder at new values, then restarts a background marketing agent process. Main runs the steps as
 * a chain: updateShortcutsConfig first, then updateShortcutsMarketingConfig only if that returned
 * true, then RestartMarketingAgent only if the second update also succeeded. A failed update stops
 * the chain with a message box and a log entry. Both config updaters open another program's config
 * file by mapping its path, rewrite the value XML of the matching setting elements, and save only
 * what changed. Every step writes timestamped lines through log, which appends to a file beside
 * this executable.
 */
using System;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace Gen3Update
{
    /// <summary>
    /// Holds only constants and static methods, so it keeps no state between calls other than the
    /// log file on disk.
    /// </summary>
    class Program
    {
        #region Private Members

        /// <summary>
        /// Bare file name that log joins to the executable's base directory, so each run appends to
        /// the same file.
        /// </summary>
        private const string _logFile = "Gen3Update.log";
        /// <summary>
        /// Relative to the Program Files special folder; all three path builds join this folder, so
        /// both config files and the agent executable must sit in it.
        /// </summary>
        private const string _shortcutsFolder = @"Shortcuts Software\Point Of Sale";
        private const string _onlineMarketingExe = "POSOnlineMarketing.exe";
        private const string _onlineMarketingExeConfig = "POSOnlineMarketing.exe.config";
        private const string _shortcutsExeConfig = "Shortcuts.exe.config";

        /// <summary>
        /// Names of the setting elements inside the client settings section; both updaters look up
        /// the same three keys.
        /// </summary>
        private const string _userUrlSettingKey = "Gen3URL_live_User";
        private const string _businessUrlSettingKey = "Gen3URL_live_Business";
        private const string _campaignUrlSettingKey = "Gen3URL_live_Campaign";
        /// <summary>
        /// Section group and section name that both updaters read; only updateShortcutsConfig
        /// creates them when absent.
        /// </summary>
        private const string _applicationSettingsGroup = "applicationSettings";
        private const string _scOnlinePropertiesSettingsName = "Shortcuts.Enterprise.OnlineMarketing.Properties.Settings";

        // New Urls
        private const string _newUserUrlValue = "https://marketing-api.example/WebService/User.asmx";
        /// <summary>
        /// Each URL constant is checked with IsNullOrEmpty before use, so an empty value would skip
        /// that setting in both files.
        /// </summary>
        private const string _newBusinessUrlValue = "https://marketing-api.example/WebService/Business.asmx";
        private const string _newCampaignUrlValue = "https://marketing-api.example/webservice/Campaign.asmx";

        #endregion Private Members

        #region Methods

        static void Main(string[] args)
        {
            log("#########################################");
            log("Process started. Updating GCAST URL Setting");

            // The agent's config is touched only after the main config saved without an exception,
            // so a failure here leaves the second file unchanged.
            if (updateShortcutsConfig())
            {
                if (updateShortcutsMarketingConfig())
                {
                    log("POSOnlineMarketingAgenct configuration settings updated. Attempting to restart the POSOnlineMarketing agent.");

                    // A false result shows a different message from a true one.
                    if (!RestartMarketingAgent())
                    {
                        log("PosOnlineMarketing Agent could not be restarted automatically. Please restart manually...");
                        // Reached when the agent could not be killed or started; the message asks
                        // for a machine restart instead of a Shortcuts restart.
                        MessageBox.Show("The new GCast URL Settings have been applied successfully. Please restart your machine for changes to take effect.");
                    }
                    else
                    {
                        MessageBox.Show("The new GCast URL Settings have been applied successfully\nPlease restart Shortcuts for settings to take effect.");
                    }

                    // Logged after both restart outcomes, because it sits outside the restart
                    // check.
                    log("Process Complete. The new GCast URL Settings have been applied successfully.\nPlease restart Shortcuts for settings to take effect.");
                }
                else
                {
                    MessageBox.Show("Failed updating new GCast Settings for the Online Marketing Agent. Please contact Shortcuts support.");
                    log("Failed updating the POSOnlineMarketingAgent configuration file with the new GCast URLS");
                }
            }
            else
            {
                MessageBox.Show("Failed updating new GCast Settings for Shortcuts. Please contact Shortcuts support.");
                log("Failed updating the Shortcuts.exe configuration file with the new GCast URLS");
            }

            // The trailing blank lines separate one run from the next in the appended log file.
            log("#########################################\r\n\r\n");
        }

        /// <summary>
        /// Returns true only when every step through Save ran without an exception; any exception
        /// is logged and turned into false, and the file is not saved if it was thrown before Save.
        /// Unlike the agent updater, it creates the section group, the section and any missing
        /// setting.
        /// </summary>
        public static bool updateShortcutsConfig()
        {
            try
            {
                log("Processing Shortcuts Configuration Changes");
                // Retrieve Program Files(x86) System Path
                var programFiles = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // With ProgramFiles resolving to C:\Program Files, this gives C:\Program
                // Files\Shortcuts Software\Point Of Sale\Shortcuts.exe.config.
                var exeFile = string.Format(@"{0}\{1}\{2}", programFiles, _shortcutsFolder, _shortcutsExeConfig);

                // Set Shortcuts Application Configuration File
                var configFileMap = new ExeConfigurationFileMap();
                // Mapping ExeConfigFilename lets this process open and save another program's
                // config file instead of its own.
                configFileMap.ExeConfigFilename = exeFile;

                // Open Config File
                Configuration exeConfig = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                var sCGroup = exeConfig.GetSectionGroup(_applicationSettingsGroup);
                if (sCGroup == null)
                {
                    // Reached only when the file has no applicationSettings group, so an existing
                    // group is never replaced.
                    log("No ApplicationSettings section group exists. Creating...");
                    sCGroup = new ApplicationSettingsGroup();
                    // The Type string is written into the file so that .NET knows which handler
                    // reads this group when the file is loaded later.
                    sCGroup.Type = "System.Configuration.ApplicationSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
                    exeConfig.SectionGroups.Add(_applicationSettingsGroup, sCGroup);
                    log("ApplicationSettings section group created");
                }

                // Reference the ApplicationSettings Section Group
                sCGroup = exeConfig.SectionGroups[_applicationSettingsGroup];

                // Check to see if the Shortcuts OnlineMarketing section exists
                if (sCGroup.Sections.Get(_scOnlinePropertiesSettingsName) == null)
                {
                    // An empty ClientSettingsSection is added, so the cast and lookups below
                    // always find a section once this block has run.
                    log("No Shortcuts.Enterprise.OnlineMarketing.Properties.Settings settings exists. Creating...");
                    // If it doesn't exist, add it
                    sCGroup.Sections.Add(_scOnlinePropertiesSettingsName, new ClientSettingsSection());
                    log("Shortcuts.Enterprise.OnlineMarketing.Properties.Settings created");
                }
                //then reference it
                ClientSettingsSection clientSection = (ClientSettingsSection)exeConfig.SectionGroups[_applicationSettingsGroup].Sections[_scOnlinePropertiesSettingsName];

                log("Adding/Updating config with new settings");
                // Adding new Urls
                if (!string.IsNullOrEmpty(_newUserUrlValue))
                {
                    // Get returns null when no setting with this key exists, and that null picks
                    // the add branch below.
                    var originalUser = clientSection.Settings.Get(_userUrlSettingKey);

                    if (clientSection.Settings.Get(_userUrlSettingKey) != null)
                    {
                        log("User URL Found. Updating.");
                        // The old value is logged before it is overwritten, so the log keeps a
                        // record of the previous URL.
                        log(string.Format("Old User URL: {0}", originalUser.Value.ValueXml.InnerXml));
                        log(string.Format("New User URL: {0}", _newUserUrlValue));
                        // The same element is removed, given new value XML and added back, so the
                        // key appears exactly once in the collection afterward.
                        clientSection.Settings.Remove(originalUser);
                        originalUser.Value.ValueXml.InnerXml = _newUserUrlValue;
                        clientSection.Settings.Add(originalUser);
                    }
                    else
                    {
                        // A missing setting is created as a String setting whose <value> element
                        // comes from a throwaway XmlDocument; InnerXml then sets that element's
                        // content to the URL.
                        var newUser = new SettingElement(_userUrlSettingKey, SettingsSerializeAs.String);
                        newUser.Value = new SettingValueElement();
                        System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                        newUser.Value.ValueXml = xd.CreateElement("value");
                        newUser.Value.ValueXml.InnerXml = _newUserUrlValue;
                        clientSection.Settings.Add(newUser);
                    }
                }

                // Same update-or-add steps as the User URL, applied to the Business key.
                if (!string.IsNullOrEmpty(_newBusinessUrlValue))
                {
                    var originalBusiness = clientSection.Settings.Get(_businessUrlSettingKey);
                    if (clientSection.Settings.Get(_businessUrlSettingKey) != null)
                    {
                        log("Business URL Found. Updating.");
                        log(string.Format("Old Business URL: {0}", originalBusiness.Value.ValueXml.InnerXml));
                        log(string.Format("New Business URL: {0}", _newBusinessUrlValue));
                        clientSection.Settings.Remove(originalBusiness);
                        originalBusiness.Value.ValueXml.InnerXml = _newBusinessUrlValue;
                        clientSection.Settings.Add(originalBusiness);
                    }
                    else
                    {
                        var newBusiness = new SettingElement(_businessUrlSettingKey, SettingsSerializeAs.String);
                        newBusiness.Value = new SettingValueElement();
                        System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                        newBusiness.Value.ValueXml = xd.CreateElement("value");
                        newBusiness.Value.ValueXml.InnerXml = _newBusinessUrlValue;
                        clientSection.Settings.Add(newBusiness);
                    }
                }

                // Same update-or-add steps again, applied to the Campaign key.
                if (!string.IsNullOrEmpty(_newCampaignUrlValue))
                {
                    var originalCampaign = clientSection.Settings.Get(_campaignUrlSettingKey);
                    if (clientSection.Settings.Get(_campaignUrlSettingKey) != null)
                    {
                        log("Campaign URL Found. Updating.");
                        log(string.Format("Old Campaign URL: {0}", originalCampaign.Value.ValueXml.InnerXml));
                        log(string.Format("New Campaign URL: {0}", _newCampaignUrlValue));
                        clientSection.Settings.Remove(originalCampaign);
                        originalCampaign.Value.ValueXml.InnerXml = _newCampaignUrlValue;
                        clientSection.Settings.Add(originalCampaign);
                    }
                    else
                    {
                        var newCampaign = new SettingElement(_campaignUrlSettingKey, SettingsSerializeAs.String);
                        newCampaign.Value = new SettingValueElement();
                        System.Xml.XmlDocument xd = new System.Xml.XmlDocument();
                        newCampaign.Value.ValueXml = xd.CreateElement("value");
                        newCampaign.Value.ValueXml.InnerXml = _newCampaignUrlValue;
                        clientSection.Settings.Add(newCampaign);
                    }
                }

                //Save the configuration file.
                exeConfig.Save(ConfigurationSaveMode.Modified);
                // Save with ConfigurationSaveMode.Modified writes only the settings that changed,
                // and this line is reached only after that save did not throw.
                log("Shortcuts.exe configuration settings updated");
            }
            catch (Exception ex)
            {
                // The exception message goes to the log, and Main shows the user a message box
                // when false comes back.
                log(string.Format("Error Updating shortcuts.exe.config GCAST Urls. Error: {0}", ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites only settings that already exist in the agent's config; it never creates the
        /// group, the section or a missing key. If the group or section is missing, the lookup
        /// below ends in an exception that the catch turns into false.
        /// </summary>
        public static bool updateShortcutsMarketingConfig()
        {
            try
            {
                // Retrieve Program Files(x86) System Path
                var programFiles = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // Targets the agent's config file in the same folder as Shortcuts.exe.config.
                var exeFile = string.Format(@"{0}\{1}\{2}", programFiles, _shortcutsFolder, _onlineMarketingExeConfig);

                // Set Marketing Agent Application Configuration File
                var configFileMap = new ExeConfigurationFileMap();
                configFileMap.ExeConfigFilename = exeFile;

                // Open Config File
                Configuration exeConfig = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

                //then reference it
                ClientSettingsSection clientSection = (ClientSettingsSection)exeConfig.SectionGroups[_applicationSettingsGroup].Sections[_scOnlinePropertiesSettingsName];

                // Adding new Urls
                if (!string.IsNullOrEmpty(_newUserUrlValue))
                {
                    // An absent key is left absent here, unlike in updateShortcutsConfig, which
                    // would add it.
                    var originalUser = clientSection.Settings.Get(_userUrlSettingKey);

                    if (clientSection.Settings.Get(_userUrlSettingKey) != null)
                    {
                        log("User URL Found. Updating.");
                        log(string.Format("Old User URL: {0}", originalUser.Value.ValueXml.InnerXml));
                        log(string.Format("New User URL: {0}", _newUserUrlValue));
                        clientSection.Settings.Remove(originalUser);
                        originalUser.Value.ValueXml.InnerXml = _newUserUrlValue;
                        clientSection.Settings.Add(originalUser);
                    }
                }

                // Same in-place replacement for the Business key, and only when that key already
                // exists.
                if (!string.IsNullOrEmpty(_newBusinessUrlValue))
                {
                    var originalBusiness = clientSection.Settings.Get(_businessUrlSettingKey);
                    if (clientSection.Settings.Get(_businessUrlSettingKey) != null)
                    {
                        log("Business URL Found. Updating.");
                        log(string.Format("Old Business URL: {0}", originalBusiness.Value.ValueXml.InnerXml));
                        log(string.Format("New Business URL: {0}", _newBusinessUrlValue));
                        clientSection.Settings.Remove(originalBusiness);
                        originalBusiness.Value.ValueXml.InnerXml = _newBusinessUrlValue;
                        clientSection.Settings.Add(originalBusiness);
                    }
                }

                // Same in-place replacement for the Campaign key, and only when that key already
                // exists.
                if (!string.IsNullOrEmpty(_newCampaignUrlValue))
                {
                    var originalCampaign = clientSection.Settings.Get(_campaignUrlSettingKey);
                    if (clientSection.Settings.Get(_campaignUrlSettingKey) != null)
                    {
                        log("Campaign URL Found. Updating.");
                        log(string.Format("Old Campaign URL: {0}", originalCampaign.Value.ValueXml.InnerXml));
                        log(string.Format("New Campaign URL: {0}", _newCampaignUrlValue));
                        clientSection.Settings.Remove(originalCampaign);
                        originalCampaign.Value.ValueXml.InnerXml = _newCampaignUrlValue;
                        clientSection.Settings.Add(originalCampaign);
                    }
                }

                //Save the configuration file.
                exeConfig.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                // No success line is logged in this method; Main writes the success message after
                // it returns true.
                log(string.Format("Error Updating GCAST Urls. Error: {0}", ex.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens, appends to and closes the file on each call, so no handle is held between calls.
        /// An IO error here is thrown to the caller, where a surrounding try turns it into a false
        /// result.
        /// </summary>
        private static void log(string message)
        {
            var filePath = AppDomain.CurrentDomain.BaseDirectory + "\\" + _logFile;
            // The timestamp uses a 24-hour clock with seconds, and each entry ends with CRLF so
            // every message starts on its own line.
            string log = string.Format("{0}: {1}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);
            File.AppendAllText(filePath, log);
        }

        /// <summary>
        /// Returns true once every running agent has been killed, a new one has been started, and
        /// its StartTime could be read. Any exception along the way is logged and returned as
        /// false.
        /// </summary>
        public static bool RestartMarketingAgent()
        {
            try
            {
                log("Closing any existing Online Marketing Agent");

                // Close any old agent process
                var runningProcesses = Process.GetProcessesByName("POSOnlineMarketing");
                // Every process with this name is killed, including ones started by other users'
                // sessions, before a single new one is started. Killing an already exited process
                // throws, and the catch below reports that as a failure.
                foreach (var p in runningProcesses)
                {
                    p.Kill();
                    // The name is logged after Kill, so each killed process gets one log line.
                    log(string.Format("Process Shutdown: {0}", p.ProcessName));
                }

                log("Starting up POSOnlineMarketing agent");

                // Retrieve Program Files(x86) System Path
                var programFiles = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // The agent executable is started from the same folder that holds both config
                // files.
                var exeFile = string.Format(@"{0}\{1}\{2}", programFiles, _shortcutsFolder, _onlineMarketingExe);

                // Start Marketing Agent
                var process = System.Diagnostics.Process.Start(exeFile);

                // Verify process was started successfully
                var processStarttime = process.StartTime;
                // Reading StartTime throws if Process.Start returned null or the new process could
                // not be queried, so reaching this line counts as a successful start.
                log("POSOnlineMarketing agent started successfully");
            }
            catch (Exception ex)
            {
                // The exception message is logged, and Main then falls back to asking for a manual
                // machine restart.
                log(string.Format("Error Restarting POSOnlineMarketing agent. Error: {0}", ex.Message));
                return false;
            }

            // Reached only when every kill, the start and the StartTime read completed without
            // throwing.
            return true;
        }

        #endregion Methods
    }
}
