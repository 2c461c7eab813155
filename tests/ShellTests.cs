/*
 * Tests the shell and the wizard frame around the pages: startup mode and logging, Next and Back
 * navigation, the error, info and busy overlays, and the bindings declared in the XAML views. The
 * binding test reads view files from the source tree and matches them with regular expressions, so
 * it checks the markup text, not a running interface.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Initial;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    public class ShellTests : WizardTest
    {
        /// <summary>
        /// The log lives in the user's temp folder and persists across runs and tests.
        /// </summary>
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ManicTime", "Server", "Logs", "Wizard.log");

        [Fact]
        public void StartShowsFeatureSelectionAndWritesTheStartupEntry()
        {
            // The log length before startup is kept, so only the text this run appends is checked.
            var logLength = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

            StartWizard();

            Assert.Equal(WizardMode.Regular, CommonSetupHelper.SelectedWizardMode);
            Assert.IsType<FeatureSelectionViewModel>(Page);
            Assert.Contains("-> ManicTime Server Setup page", SetupLogText);
            var written = File.ReadAllText(LogFile).Substring((int)logLength);
            Assert.Contains("Startup: application 1.0", written);
            Assert.Contains("-> ManicTime Server Setup page", written);
        }

        [Fact]
        public void NextFollowsTheChosenPageAndBackKeepsWhatWasEntered()
        {
            StartWizard();
            Next();
            var initial = Assert.IsType<InitialViewModel>(Page);
            Assert.True(Wizard.CanMovePrevious);

            // Back must return to the same page instances with their entries intact, and Next must
            // return to the same PostgreSQL page rather than a new one.
            initial.SelectedDatabase = DatabaseType.PostgreSql;
            Next();
            var server = Assert.IsType<PostgreSqlSetupCreateNewViewModel>(Page);
            server.Host = "db.example";

            Back();
            Assert.Same(initial, Page);
            Assert.Equal(DatabaseType.PostgreSql, initial.SelectedDatabase);
            Next();
            Assert.Same(server, Page);
            Assert.Equal("db.example", server.Host);
            Back();
            Back();
            Assert.IsType<FeatureSelectionViewModel>(Page);
            Assert.False(Wizard.CanMovePrevious);
        }

        [Fact]
        public void OverlaysFollowOnlyTheCurrentPage()
        {
            StartWizard();
            var other = PageOf<InitialViewModel>();

            // Only the current page's error and info reach the wizard overlays. The same calls
            // from another page leave them hidden.
            other.ShowError("not shown");
            Assert.False(Wizard.ErrorVisibility);

            Page.ShowError("shown");
            Assert.True(Wizard.ErrorVisibility);
            Assert.Equal("shown", Wizard.ErrorText);
            Wizard.ErrorOkCommand.Execute(null);
            Assert.False(Wizard.ErrorVisibility);

            var help = new HelpInfo("help text", "http://help.example/");
            other.ShowInfo(help);
            Assert.False(Wizard.InfoVisibility);
            Page.ShowInfo(help);
            Assert.True(Wizard.InfoVisibility);
            Assert.Same(help, Wizard.HelpInfo);
            Wizard.InfoOkCommand.Execute(null);
            Assert.False(Wizard.InfoVisibility);

            // Setting BusyText on the current page turns on the wizard's busy state and shows that
            // text.
            Page.BusyText = "working";
            Assert.True(Wizard.IsBusy);
            Assert.Equal("working", Wizard.BusyText);
        }

        [Fact]
        public void ViewsBindTheMembersOfTheirViewModels()
        {
            // Four levels up from the test output folder is taken as the repository root that
            // holds src.
            var src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src"));
            var wizardView = File.ReadAllText(Path.Combine(src, "ServerWizard", "ServerWizardView.xaml"));
            foreach (var member in new[] { "CurrentWizardPage", "MovePreviousCommand", "CanMovePrevious", "MoveNextCommand", "CanMoveNext", "IsBusy", "BusyText",
                "CurrentWizardPage.TaskCancellationCommand", "CurrentWizardPage.AllowsCurrentRunningTaskCancellation", "ErrorVisibility", "ErrorText",
                "ErrorOkCommand", "InfoVisibility", "HelpInfo.HelpMessage", "HelpInfo.HelpUrl", "NavigateUrlCommand", "InfoOkCommand" })
            {
                // Accepts "{Binding Member" or "{Binding Path=Member" followed by a comma, closing
                // brace or space, so a longer name that only starts with the member doesn't count.
                // Regex.Escape keeps the dots in paths literal.
                Assert.Matches($"\\{{Binding (Path=)?{Regex.Escape(member)}[,}} ]", wizardView);
            }

            var shellView = File.ReadAllText(Path.Combine(src, "ShellView.xaml"));
            Assert.Matches(@"\{Binding (Path=)?ServerWizardViewModel\}", shellView);
            Assert.Matches(@"\{Binding (Path=)?SetupLog\.SetupLogText[,}]", shellView);

            // Each database radio button sets SelectedDatabase to its own value.
            var initialView = File.ReadAllText(Path.Combine(src, "ServerWizard", "Initial", "InitialView.xaml"));
            foreach (var (name, value) in new[] { ("choiceSqlite", "SQLite"), ("choicePostgre", "PostgreSql"), ("choiceMs", "MsSql") })
            {
                // Each named radio button must bind IsChecked to SelectedDatabase through a
                // converter whose parameter is that button's own value. The [^>]* part keeps the
                // match inside the button's tag.
                Assert.Matches($"x:Name=\"{name}\"[^>]*IsChecked=\"\\{{Binding SelectedDatabase, Converter=[^}}]*\\}}, ConverterParameter={value}\\}}\"", initialView);
            }
        }
    }
}
