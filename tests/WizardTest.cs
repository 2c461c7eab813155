/*
 * Gives wizard tests a shared fixture. The constructor puts the stubs folder first on PATH, points
 * the stub log variable at a fresh temp file, deletes settings files, the install marker and data
 * folders under the target server folder, and resets the static selections on CommonSetupHelper. A
 * test then calls StartWizard, or only BuildShell, and moves through pages with Next and Back.
 * Each of these polls until the page changes, an error shows or the window closes. Results are
 * checked through SetupLogText or StubCalls. PATH, CommonSetupHelper state and the target folder
 * are process-wide, so tests in the assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Final;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FirewallSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.HttpsSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Initial;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Migration;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials;
using Oblatix.ManicTime.ServerWizard.ServerWizard.ServerShutdownNotification;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials;
using Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation;
using Oblatix.ManicTime.ServerWizard.SetupLogs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    /// <summary>
    /// Builds the wizard through ShellViewModel's own constructor, with the pages and the one
    /// shared setup log and preloader that the container hands it (the container's module reads
    /// the view types, which need WPF), and plays the views' part: attaching each page as it
    /// becomes current. The server folder is the parent of the test output's Setup folder, where
    /// the build puts the stand-ins of stubs/.
    /// </summary>
    public abstract class WizardTest : IDisposable
    {
        /// <summary>
        /// Taken from CommonSetupHelper, so tests clean and inspect the same folder the wizard
        /// writes to, shared by every test.
        /// </summary>
        protected static readonly string Target = CommonSetupHelper.TargetManicTimeServerDirectory;
        /// <summary>
        /// GetTempFileName creates the file empty, so StubCalls can read it before anything has
        /// been written.
        /// </summary>
        protected readonly string StubLog = Path.GetTempFileName();
        protected readonly string WorkDir = Directory.CreateTempSubdirectory("wizard").FullName;
        protected readonly FakeView View = new FakeView();
        /// <summary>
        /// Set by the callback StartWizard installs; it stays null while the window is open, and
        /// Press treats a non-null value as one of its stop conditions.
        /// </summary>
        protected bool? ClosedWith;

        protected WizardTest()
        {
            var stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
            // The prefix check stops PATH from gaining another stubs entry per test, since the
            // environment persists across the whole run.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
            // StubCalls reads this same file back after commands have run.
            Environment.SetEnvironmentVariable("WIZARD_STUB_LOG", StubLog);

            // An absent file is not an error for File.Delete, though Target itself must exist for
            // these deletes to succeed.
            foreach (var file in new[] { "ManicTimeServerSettings.json", "ManicTimeServer.exe.config", "ManicTimeServer.exe.old.config", ".install" })
            {
                File.Delete(Path.Combine(Target, file));
            }
            DeleteDirectory(Path.Combine(Target, "Data"));
            DeleteDirectory(CommonSetupHelper.MsiConfigDir);
            DeleteDirectory(Path.GetDirectoryName(CommonSetupHelper.MigrationConfigurationPath));

            // These statics outlive each test, so every value a page may set is put back, with
            // CreateNew as the starting feature.
            CommonSetupHelper.SelectedFeature = FeatureEnum.CreateNew;
            CommonSetupHelper.ServerConfiguration = null;
            CommonSetupHelper.MigrationSettings = null;
            CommonSetupHelper.Port = CommonSetupHelper.Protocol = null;
            CommonSetupHelper.Server = CommonSetupHelper.ServerUsername = CommonSetupHelper.ServerPassword = null;
            CommonSetupHelper.DatabaseIsWindowsAuthentication = CommonSetupHelper.IsWindowsAuthentication = false;
        }

        protected ShellViewModel Shell { get; private set; }
        protected ServerWizardViewModel Wizard => Shell.ServerWizardViewModel;
        protected WizardPage Page => Wizard.CurrentWizardPage;
        protected string SetupLogText => Shell.SetupLog.SetupLogText;

        /// <summary>
        /// Builds the shell through the container and attaches the wizard and its first page.
        /// </summary>
        protected void StartWizard()
        {
            BuildShell();
            // Records the close result in place of closing a real window.
            Wizard.CloseWindowCallback = result => ClosedWith = result;
            // Any object serves as the wizard's view; only the current page receives the FakeView.
            Wizard.ViewAttached(new object());
            Page.ViewAttached(View);
        }

        protected void BuildShell()
        {
            var log = new SetupLog();
            var preloaders = new IDataPreloader[] { new SqlDataPreloader() };
            var wizard = new ServerWizardViewModel();
            Shell = new ShellViewModel(wizard, log, new FeatureSelectionViewModel(log), new UpgradeValidationViewModel(log),
                new InitialViewModel(log), new SqlSetupAlreadyCreatedViewModel(log, preloaders), new SqlSetupCreateNewViewModel(log, preloaders),
                new SqlSetupCredentialsViewModel(log), new ServerShutdownNotificationViewModel(log), new PostgreSqlSetupAlreadyCreatedViewModel(log),
                new PostgreSqlSetupCreateNewViewModel(log), new PostgreSqlSetupCredentialsViewModel(log), new DatabaseStructureCreationViewModel(log),
                new MigrationViewModel(log), new AuthenticationSetupViewModel(log), new HttpsSetupViewModel(log), new FirewallSetupViewModel(log),
                new FinalViewModel(log), preloaders);
            // Setting this explicitly makes Wizard return the instance built here, whatever the
            // constructor stored.
            Shell.ServerWizardViewModel = wizard;
        }

        protected T PageOf<T>() where T : WizardPage
        {
            // Single throws when the page type is absent or appears twice, so a wrongly built
            // wizard fails the test at once.
            return Wizard.WizardPages.OfType<T>().Single();
        }

        /// <summary>
        /// Presses Next and waits until the page changes, an error shows or the window closes;
        /// the new page's view is attached as WPF would attach it.
        /// </summary>
        protected void Next()
        {
            Press(Wizard.MoveNextCommand);
        }

        protected void Back()
        {
            Press(Wizard.MovePreviousCommand);
        }

        private void Press(System.Windows.Input.ICommand command)
        {
            // Clears any error left by an earlier press; otherwise ErrorVisibility would already
            // be true and the wait below would end immediately.
            Wizard.ErrorOkCommand.Execute(null);
            var before = Page;
            command.Execute(null);
            // Example: pressing Next on a page whose action fails leaves Page unchanged and shows
            // the error, so the wait ends without attaching anything.
            WaitFor(() => Page != before || Wizard.ErrorVisibility || ClosedWith != null);
            if (Page != before)
            {
                // The old page is detached before the new one is attached, so at most one page
                // holds the view at a time.
                before.ViewDetached();
                Page.ViewAttached(View);
            }
        }

        /// <summary>
        /// Runs a page action as Next would, and returns whether it let the user leave.
        /// </summary>
        protected static bool Apply(WizardPage page)
        {
            // GetResult blocks until the action finishes and rethrows its exception directly
            // rather than wrapped in an AggregateException.
            return page.ApplyAction().GetAwaiter().GetResult();
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // With the default of 60 seconds and a 20 ms sleep, the loop checks the condition
            // about 3000 times before giving up.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
            // The condition is checked once more after the loop, so one that becomes true right at
            // the deadline still passes.
            Assert.True(condition(), "condition not met in time");
        }

        protected string StubCalls => File.ReadAllText(StubLog);

        protected static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>
        /// Returns the full path of the written file so the test can hand that location on.
        /// </summary>
        protected string WriteSettings(string directory, string json)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "ManicTimeServerSettings.json");
            File.WriteAllText(path, json);
            return path;
        }

        /// <summary>
        /// Writes one appSettings PortNumber entry and one connection string named Db; for port
        /// "8080" the value attribute becomes 8080.
        /// </summary>
        protected static void WriteOldConfiguration(string directory, string port)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "ManicTimeServer.exe.config"),
                $"<?xml version=\"1.0\"?><configuration><appSettings><add key=\"PortNumber\" value=\"{port}\" /></appSettings>" +
                "<connectionStrings><add name=\"Db\" connectionString=\"Data Source=old.db\" /></connectionStrings></configuration>");
        }

        public virtual void Dispose()
        {
            // Only the install marker, MSI config folder, work folder and stub log are removed
            // here; settings files and the Data folder are cleared by the next test's constructor.
            File.Delete(Path.Combine(Target, ".install"));
            DeleteDirectory(CommonSetupHelper.MsiConfigDir);
            DeleteDirectory(WorkDir);
            File.Delete(StubLog);
        }
    }
}
