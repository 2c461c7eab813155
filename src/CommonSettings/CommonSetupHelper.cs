/*
 * Keeps the wizard's shared choices in static properties and derives setup, server, configuration,
 * data and migrator paths from two roots. One root is SourceManicTimeServerDirectory, which
 * callers set. The other is the folder holding the running assembly, whose parent is the target
 * server folder. A root counts as an MSI install when it holds a .install file, and its
 * configuration then lives under the common application data folder instead. The same state feeds
 * the helpers that read legacy XML settings, run cmd.exe or ManicTimeServer.exe as child
 * processes, and save the server configuration as JSON. Source paths throw from Path.Combine until
 * SourceManicTimeServerDirectory is set.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.CommonSettings
{
    public class CommonSetupHelper
    {
        public static WizardMode SelectedWizardMode { get; set; }
        public static FeatureEnum SelectedFeature { get; set; }

        /// <summary>
        /// Every choice except CreateNew counts as an upgrade, UseExisting included. Before any
        /// assignment the property holds Upgrade (0), so this starts out true.
        /// </summary>
        public static bool IsUpgrade { get { return SelectedFeature != FeatureEnum.CreateNew; } }

        public static string Port { get; set; }

        public static string Protocol { get; set; }

        public static string ManicTimeServerFilePath { get; set; }

        public static string SourceSetupDirectory
        {
            get { return Path.Combine(SourceManicTimeServerDirectory, "Setup"); }
        }

        public static string TargetSetupDirectory
        {
            // Folder of the running assembly: with the assembly in ...\Server\Setup this is
            // ...\Server\Setup, and TargetManicTimeServerDirectory is ...\Server.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static string SourceManicTimeServerDirectory { get; set; }

        public static string TargetManicTimeServerDirectory
        {
            get
            {
                // GetParent returns null when the setup folder is a drive root, and reading
                // FullName then throws.
                return Directory.GetParent(TargetSetupDirectory).FullName;
            }
        }

        public static string MigratorDirectory { get { return Path.Combine(TargetSetupDirectory, "Migrator"); } }

        /// <summary>
        /// Cached on first read. Unlike the TempConfigDir folder, the name here is fixed, so every
        /// call gives the same settings file under the temp folder.
        /// </summary>
        private static string _migratorTempConfigPath;

        public static string MigrationConfigurationPath
        {
            get
            {
                if (_migratorTempConfigPath == null)
                {
                    _migratorTempConfigPath = Path.Combine(Path.GetTempPath(), "ManicTime", "Server", "Migrator");
                }
                return Path.Combine(_migratorTempConfigPath, "ManicTimeServerMigratorSettings.json");
            }
        }

        public static string SourceNewServerConfigurationPath
        {
            get { return GetNewServerConfigurationPath(SourceConfigDir); }
        }

        public static string TempNewServerConfigurationPath
        {
            get { return GetNewServerConfigurationPath(TempConfigDir); }
        }

        public static string GetNewServerConfigurationPath(string configDir)
        {
            return Path.Combine(configDir, "ManicTimeServerSettings.json");
        }

        public static string SourceOldServerConfigurationDir { get { return SourceConfigDir; } }

        public static string TempOldServerConfigurationDir { get { return TempConfigDir; } }

        /// <summary>
        /// Returns the first legacy XML config that exists and has no line containing
        /// &lt;assemblyBinding, or null when neither file qualifies. ManicTimeServer.exe.old.config
        /// is checked before ManicTimeServer.exe.config. For example, if the .old.config holds an
        /// assemblyBinding line and the plain config does not, the plain config is returned.
        /// </summary>
        [CanBeNull]
        public static string OldConfigurationFile(string oldConfigurationDir)
        {
            var oldFileOld = Path.Combine(oldConfigurationDir, "ManicTimeServer.exe.old.config");
            if (File.Exists(oldFileOld))
            {
                // ReadLines is lazy, so Any stops reading at the first matching line instead of
                // loading the whole file.
                if (!File.ReadLines(oldFileOld).Any(line => line.Contains("<assemblyBinding")))
                {
                    return oldFileOld;
                }
            }
            string oldFile = Path.Combine(oldConfigurationDir, "ManicTimeServer.exe.config");
            if (File.Exists(oldFile))
            {
                if (!File.ReadLines(oldFile).Any(line => line.Contains("<assemblyBinding")))
                {
                    return oldFile;
                }
            }
            return null;
        }

        public static string MsiConfigDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ManicTime", "Server"); }
        }

        /// <summary>
        /// For an MSI install this is the shared application data folder, else the server folder
        /// itself. The MSI check looks at the disk on every read.
        /// </summary>
        public static string TargetConfigDir { get { return IsTargetMsi ? MsiConfigDir : TargetManicTimeServerDirectory; } }

        public static string SourceConfigDir { get { return IsSourceMsi ? MsiConfigDir : SourceManicTimeServerDirectory; } }

        /// <summary>
        /// Random folder name chosen once per process; the folder itself is not created here.
        /// </summary>
        private static string _tempDataPathWithRandomName;

        public static string TempConfigDir
        {
            get
            {
                if (_tempDataPathWithRandomName == null)
                {
                    _tempDataPathWithRandomName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                }
                // For an MSI target the temp config sits under the random temp folder, as in
                // %TEMP%\<random>\ManicTime\Server. Otherwise it is the target config folder
                // itself, so anything written here lands directly in place.
                return IsTargetMsi ? Path.Combine(_tempDataPathWithRandomName, "ManicTime", "Server") : TargetConfigDir;
            }
        }

        public static string TargetDataDir { get { return Path.Combine(TargetConfigDir, "Data"); } }

        public static string SourceDataDir { get { return Path.Combine(SourceConfigDir, "Data"); } }

        public static string TempDataDir { get { return Path.Combine(TempConfigDir, "Data"); } }

        public static string Server { get; set; }

        public static int ServerPort { get; set; }

        public static string ServerUsername { get; set; }

        public static string ServerPassword { get; set; }

        public static bool DatabaseIsWindowsAuthentication { get; set; }

        public static bool IsWindowsAuthentication { get; set; }

        public static bool IsWinVistaOrHigher()
        {
            var os = Environment.OSVersion;
            return (os.Platform == PlatformID.Win32NT) && !(os.Version.Major < 6);
        }

        public static string ReadConfigurationFileSetting(string configFilePath, string xmlParentNodeName,
            string xmlNodeName)
        {
            var isAppSetting = xmlParentNodeName == "appSettings";
            var doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the file loads.
            doc.XmlResolver = null;
            doc.Load(configFilePath);
            var node =
                doc.SelectSingleNode(string.Format("/configuration/{0}/add[@{2}='{1}']", xmlParentNodeName, xmlNodeName,
                    isAppSetting ? "key" : "name"));
            if (node != null && node.Attributes != null)
            {
                var valueAttribute = node.Attributes[isAppSetting ? "value" : "connectionString"];
                if (valueAttribute != null) return valueAttribute.Value;
            }
            return null;
        }

        /// <summary>
        /// Runs a command through cmd.exe and blocks until it ends. /K followed by &amp; exit runs
        /// the command and then closes the shell. The runas verb applies only when UseShellExecute
        /// is true, which here means Vista or later. The exit code is not returned.
        /// </summary>
        public static void ExecuteCmdCommand(string command, string workingDir = "")
        {
            using var cmd = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "cmd.exe",
                    UseShellExecute = IsWinVistaOrHigher(),
                    Verb = "runas",
                    Arguments = string.Format(" /K {0} & exit", command),
                    WorkingDirectory = workingDir
                }
            };
            cmd.Start();
            cmd.WaitForExit();
        }

        /// <summary>
        /// Starts ManicTimeServer.exe from dir with the given argument and returns its exit code
        /// once it ends. Cancelling the token ends only the wait: the await throws
        /// TaskCanceledException and the process is left running.
        /// </summary>
        public static async Task<int> ExecuteManicTimeServerCommand(string dir, string argument,
                                                                    CancellationToken cancellationToken = new CancellationToken())
        {
            var manicTimeServerPath = Path.Combine(dir, "ManicTimeServer.exe");
            using var manicTimeServer = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = manicTimeServerPath,
                    UseShellExecute = false,
                    Verb = "runas",
                    Arguments = argument,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = dir
                }
            };
            manicTimeServer.Start();
            // The output is read and dropped, so the server program never stalls on a full pipe.
            manicTimeServer.BeginOutputReadLine();
            await WaitForExitAsync(manicTimeServer, cancellationToken);
            return manicTimeServer.ExitCode;
        }

        /// <summary>
        /// Turns the Exited event into a task. TrySetResult and TrySetCanceled let whichever comes
        /// first win and make the other a no-op.
        /// </summary>
        private static Task WaitForExitAsync(Process process,
                                     CancellationToken cancellationToken = new CancellationToken())
        {
            var tcs = new TaskCompletionSource<object>();
            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) => tcs.TrySetResult(null);
            // A default token is never registered, so the task then completes only on process
            // exit. The registration ends with the task, so a later cancel finds nothing to do.
            if (cancellationToken != default(CancellationToken))
            {
                var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
                tcs.Task.ContinueWith(task => registration.Dispose());
            }
            return tcs.Task;
        }

        public static DynamicSettings MigrationSettings { get; set; }

        private static DynamicSettings _serverConfiguration;
        public static DynamicSettings ServerConfiguration
        {
            // Created on first read with an error callback that writes to ApplicationLog.
            // Assigning null makes the next read build a fresh instance.
            get { return _serverConfiguration ?? (_serverConfiguration = new DynamicSettings(err => ApplicationLog.WriteError(err))); }
            set { _serverConfiguration = value; }
        }

        /// <summary>
        /// The server configuration's value for the key, else its default.
        /// </summary>
        public static string GetServerConfigurationValue(string key)
        {
            // DefaultSettings matches either the dotted key or the legacy name. So when the
            // configuration returns null for web.host.portNumber, the result is 8080.
            return ServerConfiguration.GetValue(key) ?? DefaultSettings.GetDefaultValueEntry(key);
        }

        public static string UpgradeProvider { get; set; }

        public static string UpgradeConnectionString { get; set; }

        public static string IssuerName { get; set; }

        public static void SaveServerConfiguration()
        {
            // Always writes under TargetConfigDir, not TempConfigDir, so for an MSI target the
            // file goes to the shared application data folder.
            SaveConfiguration(Path.Combine(TargetConfigDir, "ManicTimeServerSettings.json"), ServerConfiguration);
        }

        /// <summary>
        /// A null settings object means no file, so an existing file at path is deleted. Otherwise
        /// the folder is created if needed and the file is replaced with the serialized settings
        /// after RemoveNullValues.
        /// </summary>
        public static void SaveConfiguration(string path, DynamicSettings settings)
        {
            if (settings == null)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            else
            {
                var directory = Path.GetDirectoryName(path);
                // GetDirectoryName returns null for a root path such as C:\, which leaves no
                // folder to create.
                if (directory == null)
                {
                    throw new ArgumentException($"Unable to find directory of path '{path}'");
                }
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(path, settings.RemoveNullValues().Serialize());
            }
        }

        public static bool IsSourceMsi
        {
            get { return IsMsiFolder(SourceManicTimeServerDirectory); }
        }

        public static bool IsTargetMsi
        {
            get { return IsMsiFolder(TargetManicTimeServerDirectory); }
        }

        /// <summary>
        /// A null path throws from Path.Combine.
        /// </summary>
        public static bool IsMsiFolder(string path)
        {
            return File.Exists(Path.Combine(path, ".install"));
        }
    }
}
