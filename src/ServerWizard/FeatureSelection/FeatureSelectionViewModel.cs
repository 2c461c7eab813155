/*
 * First wizard page: inspects the machine for an earlier server install, picks a FeatureEnum from
 * what it finds, and routes the wizard from that choice. CheckForManicTimeServerFiles may repoint
 * the source folder at the installed service's folder. It then tests for settings files in a fixed
 * order to set FoundFeature. SelectFeature stores the feature in CommonSetupHelper and sets the
 * next page. On leaving, MoveNext builds CommonSetupHelper.ServerConfiguration for the selected
 * feature; later pages update and save that configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection
{
    /// <summary>
    /// First page. It finds what an earlier install left and picks the feature from it; the user
    /// may keep the found feature or create a new configuration instead.
    /// </summary>
    public class FeatureSelectionViewModel : WizardPage
    {
        private FeatureEnum _foundFeature;
        private bool _createNew;

        public FeatureEnum FoundFeature
        {
            get { return _foundFeature; }
            private set
            {
                // There is no equality check here, so setting the same feature still raises both
                // notifications.
                _foundFeature = value;
                OnPropertyChanged(nameof(FoundFeature));
                OnPropertyChanged(nameof(IsFeatureFound));
            }
        }

        public bool IsFeatureFound => FoundFeature != FeatureEnum.CreateNew;

        public bool CreateNew
        {
            get { return _createNew; }
            set
            {
                if (_createNew == value) return;

                _createNew = value;
                OnPropertyChanged(nameof(CreateNew));
                // Unchecking goes back to whatever was found, so the choice can be toggled without
                // scanning again.
                SelectFeature(_createNew ? FeatureEnum.CreateNew : FoundFeature);
            }
        }

        public FeatureSelectionViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            IsInitialPage = true;
            Action = MoveNext;
            Title = "ManicTime Server Setup";
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Skipped when arriving by going back, so the user's earlier CreateNew choice
            // survives.
            if (!HasMovedBackwards)
            {
                CheckForManicTimeServerFiles();
            }
        }

        /// <summary>
        /// Where the server's Windows service runs from another folder, that folder becomes the
        /// source; where the service can't be read, the source stays as it is.
        /// </summary>
        public void CheckForManicTimeServerFiles()
        {
            var service = FindServerService(DefaultSettings.GetDefaultValueEntry("service.name"));
            // When the found service fails the PathEquals check against the target folder's
            // executable, the folder of the service's path becomes the source.
            if (service != null && !service.PathEquals(Path.Combine(CommonSetupHelper.TargetManicTimeServerDirectory, "ManicTimeServer.exe")))
            {
                CommonSetupHelper.SourceManicTimeServerDirectory = Path.GetDirectoryName(service.Path);
            }

            // Order decides the feature. A separate source folder with a new settings file wins
            // over a settings file in the target. That in turn wins over an old configuration, and
            // nothing found means CreateNew.
            if (!DirectoryHelper.PathEquals(CommonSetupHelper.SourceConfigDir, CommonSetupHelper.TargetConfigDir)
                && File.Exists(CommonSetupHelper.SourceNewServerConfigurationPath))
            {
                FoundFeature = FeatureEnum.ServiceUpgrade;
            }
            else if (File.Exists(CommonSetupHelper.GetNewServerConfigurationPath(CommonSetupHelper.TargetConfigDir)))
            {
                FoundFeature = FeatureEnum.UseExisting;
            }
            else if (CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.SourceOldServerConfigurationDir) != null)
            {
                FoundFeature = FeatureEnum.Upgrade;
            }
            else
            {
                FoundFeature = FeatureEnum.CreateNew;
            }

            // The field is set directly so the CreateNew setter's SelectFeature call is skipped,
            // while the notification still refreshes the checkbox.
            _createNew = false;
            OnPropertyChanged(nameof(CreateNew));
            SelectFeature(FoundFeature);
            SetupLog.WriteInfo("Found setup: {0} (source folder '{1}')", FoundFeature, CommonSetupHelper.SourceManicTimeServerDirectory);
        }

        private void SelectFeature(FeatureEnum feature)
        {
            CommonSetupHelper.SelectedFeature = feature;
            switch (feature)
            {
                case FeatureEnum.CreateNew:
                    // CreateNew starts at the initial page and UseExisting goes straight to
                    // database structure creation. Every other feature, ServiceUpgrade and Upgrade
                    // among them, goes to the server shutdown page.
                    SelectedNextPage = ServerWizardPages.GetPage(Pages.InitialPage);
                    break;
                case FeatureEnum.UseExisting:
                    SelectedNextPage = ServerWizardPages.GetPage(Pages.DatabaseStructureCreation);
                    break;
                default:
                    SelectedNextPage = ServerWizardPages.GetPage(Pages.ServerShutdown);
                    break;
            }
        }

        /// <summary>
        /// Loads the server configuration for the chosen feature: from the source settings file
        /// where there is one, for an upgrade from the old configuration file.
        /// </summary>
        private bool MoveNext()
        {
            try
            {
                if (CommonSetupHelper.SelectedFeature == FeatureEnum.CreateNew)
                {
                    // A new configuration starts empty; parse errors of these settings go to the
                    // application log.
                    CommonSetupHelper.ServerConfiguration = new DynamicSettings(err => ApplicationLog.WriteError(err));
                }
                else if (CommonSetupHelper.SelectedFeature == FeatureEnum.Upgrade)
                {
                    CommonSetupHelper.ServerConfiguration = ReadOldConfiguration(CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.SourceOldServerConfigurationDir));
                }
                else
                {
                    // UseExisting reads the target folder's settings file; the remaining case,
                    // ServiceUpgrade among them, reads the source folder's.
                    var settingsPath = CommonSetupHelper.SelectedFeature == FeatureEnum.UseExisting
                        ? CommonSetupHelper.GetNewServerConfigurationPath(CommonSetupHelper.TargetConfigDir)
                        : CommonSetupHelper.SourceNewServerConfigurationPath;
                    CommonSetupHelper.ServerConfiguration = new DynamicSettings(File.ReadAllText(settingsPath), err => ApplicationLog.WriteError(err));
                }
            }
            catch (Exception e)
            {
                // A failure to read the file keeps the user on this page.
                ShowError(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each legacy key's value, else its default.
        /// </summary>
        private static DynamicSettings ReadOldConfiguration(string oldConfigurationFile)
        {
            var settings = new DynamicSettings(err => ApplicationLog.WriteError(err));
            foreach (var entry in DefaultSettings.Entries)
            {
                string value;
                // Item1 is the legacy key and Item2 the dotted new key; a missing or null legacy
                // value falls back to the default in entry.Value.
                if (!DefaultSettings.TryGetOldConfigurationEntry(oldConfigurationFile, entry.Key.Item1, out value) || value == null)
                {
                    value = entry.Value;
                }
                // Update returns a new settings object each time, so the result must be reassigned
                // or the entry is lost.
                settings = settings.Update(entry.Key.Item2, value);
            }
            return settings;
        }

        /// <summary>
        /// The server's Windows service, or null where there is none or it can't be read (as
        /// off Windows).
        /// </summary>
        private static WindowsServiceInfo FindServerService(string serviceName)
        {
            try
            {
                // WQL query for the service by exact name; single quotes are backslash-escaped to
                // keep the name inside the string literal.
                using (var searcher = new ManagementObjectSearcher($"SELECT Name, PathName FROM Win32_Service WHERE Name = '{serviceName.Replace("'", "\\'")}'"))
                {
                    var service = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
                    if (service == null) return null;

                    var pathName = ((string)service["PathName"]).Trim();
                    // PathName is a command line: a quoted path ends at the next quote, an
                    // unquoted one at the first space. "\"C:\S\a.exe\" -x" gives path C:\S\a.exe
                    // and parameters -x. C:\S\a.exe with no space gives the whole string and empty
                    // parameters, Math.Min keeping the start inside the string.
                    var pathEnd = pathName.StartsWith("\"") ? pathName.IndexOf('"', 1) : pathName.IndexOf(' ');
                    if (pathEnd < 0) pathEnd = pathName.Length;
                    var path = pathName.Substring(0, pathEnd).Trim('"');
                    var commandLineParams = pathName.Substring(Math.Min(pathEnd + 1, pathName.Length)).Trim();

                    Version version;
                    // TryParse leaves version null when the file version is missing or can't be
                    // parsed.
                    Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version);
                    return new WindowsServiceInfo(serviceName, path, commandLineParams, version);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as WMI being unavailable, is logged and treated as no service.
                ApplicationLog.WriteInfo($"Service '{serviceName}' not read: {e.Message}");
                return null;
            }
        }
    }
}
