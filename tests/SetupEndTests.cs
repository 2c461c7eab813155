/*
 * Covers the pages after the database choice, mostly by observing their side effects. Calls to
 * external programs are recorded by the base class as lines in StubCalls, and the setup log and
 * the settings file written under the target configuration folder are read back. Some tests reach
 * structure creation with Next from a fresh start. Others build the shell, set the shared setup
 * helper by hand to the state that earlier pages would leave, and attach a single page.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Final;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FirewallSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.HttpsSetup;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    /// <summary>
    /// The pages after the database: structure creation, authentication, firewall, HTTPS and the
    /// final page, which run the stand-ins of the server program and cmd.exe.
    /// </summary>
    public class SetupEndTests : WizardTest
    {
        /// <summary>
        /// A property, so each read uses the current TargetConfigDir.
        /// </summary>
        private static string SettingsFile => Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json");

        /// <summary>
        /// A new install that has chosen SQLite and arrives at structure creation.
        /// </summary>
        private void StartAtStructureCreation()
        {
            // From feature selection, two Next steps reach structure creation. The wait then lasts
            // until the page has stopped processing and has a finished status, because the server
            // run is asynchronous.
            StartWizard();
            Next();
            Next();
            Assert.IsType<DatabaseStructureCreationViewModel>(Page);
            WaitFor(() => !Page.IsProcessing && PageOf<DatabaseStructureCreationViewModel>().TristateMessageStatus >= TristateMessageStatus.Success);
        }

        [Fact]
        public void StructureCreationRunsTheServerProgramThenGoesToAuthentication()
        {
            StartAtStructureCreation();

            Assert.Equal(TristateMessageStatus.Success, PageOf<DatabaseStructureCreationViewModel>().TristateMessageStatus);
            // The call record must hold the server call with the target folder, the updatedatabase
            // command and a console log-level override, in exactly this form.
            Assert.Contains($"server {Target} updatedatabase Logging:Console:LogLevel:Default=None -> 0", StubCalls);
            Assert.True(File.Exists(SettingsFile));
            Next();
            Assert.IsType<AuthenticationSetupViewModel>(Page);
        }

        [Fact]
        public void AFailedStructureCreationIsRefusedUntilARetrySucceeds()
        {
            BuildShell();
            // Use-existing with an MsSql provider and no connection string makes the server run
            // fail. The page ends in Error with retry available, and cancelling still leaves Apply
            // refused.
            CommonSetupHelper.SelectedFeature = FeatureEnum.UseExisting;
            CommonSetupHelper.ServerConfiguration = new DynamicSettings(null).Update("database.provider", "MsSql");
            var page = PageOf<DatabaseStructureCreationViewModel>();

            page.ViewAttached(View);
            WaitFor(() => page.TristateMessageStatus == TristateMessageStatus.Error && !page.IsProcessing);
            Assert.Contains("exit code 2", page.ErrorText);
            Assert.True(page.RetryCommand.CanExecute);
            page.TaskCancellationCommand.Execute(null);
            Assert.False(Apply(page));

            // Adding a connection string and retrying reaches Success, and for this feature the
            // next page is the final page.
            CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", "Server=.");
            page.RetryCommand.Execute(null);
            WaitFor(() => page.TristateMessageStatus == TristateMessageStatus.Success && !page.IsProcessing);
            Assert.True(Apply(page));
            Assert.Equal(typeof(FinalViewModel), page.GetNextPage());
        }

        [Fact]
        public async Task AServerCommandEndsHoweverMuchTheServerPrints()
        {
            var server = Path.Combine(WorkDir, "ManicTimeServer.exe");
            // Copying the real executable first and then overwriting its text keeps the copied
            // file, so it can still be run. The script prints 1,000,000 "x" characters and exits
            // with 3, which is more than a pipe buffer holds, so the run only finishes if that
            // output is read while the process runs.
            File.Copy(Path.Combine(Target, "ManicTimeServer.exe"), server);
            File.WriteAllText(server, "#!/bin/sh\nhead -c 1000000 /dev/zero | tr '\\0' x\nexit 3\n");

            var run = CommonSetupHelper.ExecuteManicTimeServerCommand(WorkDir, "updatedatabase");

            // WhenAny returns the first task to finish, so getting run back shows it ended within
            // 30 seconds. Its result is the script's exit code.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(30))));
            Assert.Equal(3, await run);
        }

        [Fact]
        public void InstallerUpgradeGoesFromStructureCreationToTheFinalPage()
        {
            // The ".install" file and the settings in MsiConfigDir prepare the target that this
            // path reads. The port 8383 set there must reach the final page's address.
            File.WriteAllText(Path.Combine(Target, ".install"), "");
            WriteSettings(CommonSetupHelper.MsiConfigDir, "{\"web\":{\"host\":{\"portNumber\":\"8383\"}}}");
            BuildShell();
            // Only an "msiupgrade" argument chooses this path; it is built here as ShellViewModel
            // builds it.
            CommonSetupHelper.SelectedWizardMode = WizardMode.MsiUpgrade;
            // The feature page's file check runs as it would in this mode, and the server
            // configuration is then loaded from the new-configuration source path.
            PageOf<FeatureSelectionViewModel>().CheckForManicTimeServerFiles();
            CommonSetupHelper.ServerConfiguration = new DynamicSettings(File.ReadAllText(CommonSetupHelper.SourceNewServerConfigurationPath), null);
            var structure = PageOf<DatabaseStructureCreationViewModel>();
            // Only two pages are registered: structure creation as the first page and the final
            // page with no next pages, so Next on the final page finishes and closes the window.
            structure.AvailableNextPages = new[] { typeof(FinalViewModel) };
            structure.IsInitialPage = true;
            var final = PageOf<FinalViewModel>();
            final.AvailableNextPages = null;
            Wizard.WizardPages = new WizardPage[] { structure, final };
            // The close callback stores the result so the test can check that the wizard closed
            // with true.
            Wizard.CloseWindowCallback = result => ClosedWith = result;
            Wizard.ViewAttached(new object());
            Page.ViewAttached(View);
            WaitFor(() => structure.TristateMessageStatus == TristateMessageStatus.Success && !structure.IsProcessing);

            Next();
            Assert.Same(final, Page);
            Assert.Equal("http://localhost:8383/", final.ServerUrl);
            Next();
            Assert.True(ClosedWith);
            Assert.Contains($"server {Target} start -> 0", StubCalls);
        }

        [Fact]
        public void WindowsAuthenticationIsWrittenAndLeadsToTheFirewall()
        {
            StartAtStructureCreation();
            Next();
            var page = Assert.IsType<AuthenticationSetupViewModel>(Page);
            // Windows is the starting mode. Next writes it into the settings file and sets the
            // helper's Windows-authentication flag.
            Assert.Equal(AuthenticationMode.Windows, page.AuthenticationMode);

            Next();

            Assert.IsType<FirewallSetupViewModel>(Page);
            Assert.Contains("\"type\": \"Windows\"", File.ReadAllText(SettingsFile));
            Assert.True(CommonSetupHelper.IsWindowsAuthentication);
        }

        [Fact]
        public void ManicTimeAuthenticationNeedsMatchingPasswordsAndCreatesTheAdministrator()
        {
            StartAtStructureCreation();
            Next();
            var page = Assert.IsType<AuthenticationSetupViewModel>(Page);
            page.AuthenticationMode = AuthenticationMode.ManicTime;

            // Next checks passwords in order, an empty password first and then a mismatch. Each
            // shows as the wizard error while the page stays current.
            Next();
            Assert.Equal("Password can't be empty.", Wizard.ErrorText);
            page.SetPassword("first");
            page.SetConfirmPassword("second");
            Next();
            Assert.Equal("Passwords do not match.", Wizard.ErrorText);
            Assert.Same(page, Page);

            // Detaching and re-attaching the view must put both entered passwords back into it, so
            // a page that is shown again keeps what was typed.
            page.ViewDetached();
            page.ViewAttached(View);
            Assert.Equal(("first", "second"), (View.Password, View.ConfirmPassword));

            page.SetConfirmPassword("first");
            Next();
            Assert.IsType<FirewallSetupViewModel>(Page);
            Assert.Contains("\"type\": \"ManicTime\"", File.ReadAllText(SettingsFile));
            Assert.False(CommonSetupHelper.IsWindowsAuthentication);
            // Creating the administrator is an adduser call whose password is recorded only as
            // ***.
            Assert.Contains($"server {Target} adduser admin *** ", StubCalls);
        }

        [Fact]
        public void FirewallRuleIsAddedForTheConfiguredPortOnlyWhereChosen()
        {
            BuildShell();
            var page = PageOf<FirewallSetupViewModel>();
            page.ViewAttached(View);

            // With the box cleared, Apply makes no cmd call. With it checked, Apply adds an
            // inbound TCP rule for port 8080, and the next page is HTTPS.
            page.AddFirewallRule = false;
            Assert.True(Apply(page));
            Assert.DoesNotContain("cmd", StubCalls);

            page.AddFirewallRule = true;
            Assert.True(Apply(page));
            Assert.Contains("cmd netsh advfirewall firewall add rule name=ManicTime Server dir=in action=allow protocol=TCP localport=8080 -> 0", StubCalls);
            Assert.Equal(typeof(HttpsSetupViewModel), page.GetNextPage());
        }

        [Fact]
        public void HttpsIsOfferedOnlyWithACertificate()
        {
            BuildShell();
            var page = PageOf<HttpsSetupViewModel>();
            page.ViewAttached(View);
            // The machine's personal store can't be opened here, so only HTTP is offered.
            Assert.Empty(page.Certificates);

            Assert.True(Apply(page));
            Assert.Equal("http", CommonSetupHelper.ServerConfiguration.GetValue("web.host.protocol"));

            // HTTPS with no selected certificate is refused. Adding a one-day self-signed RSA
            // certificate and selecting it lets Apply write the https protocol and the certificate
            // thumbprint, and sets the helper's protocol and port.
            page.UseHttps = true;
            Assert.False(Apply(page));
            using (var key = RSA.Create(2048))
            {
                var certificate = new CertificateRequest("CN=wizard.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
                page.Certificates.Add(new CertificateOption { Title = "wizard.test", Certificate = certificate });
                page.SelectedCertificate = page.Certificates[0];

                Assert.True(Apply(page));

                var settings = File.ReadAllText(SettingsFile);
                Assert.Contains("\"protocol\": \"https\"", settings);
                Assert.Contains(certificate.Thumbprint, settings);
                Assert.Equal("https", CommonSetupHelper.Protocol);
                Assert.Equal("8080", CommonSetupHelper.Port);
                Assert.Equal(typeof(FinalViewModel), page.GetNextPage());
            }
        }

        [Fact]
        public void FinishStartsTheServerOpensItsAddressAndCloses()
        {
            CommonSetupHelper.Protocol = "https";
            CommonSetupHelper.Port = "8443";
            StartAtStructureCreation();
            var final = PageOf<FinalViewModel>();
            Wizard.CurrentWizardPage = final;
            final.ViewAttached(View);
            Assert.Equal("https://localhost:8443/", final.ServerUrl);
            Assert.False(Wizard.CanMoveNext);

            // With the settings file deleted, starting fails with exit code 2 in the error and the
            // window stays open. Saving the configuration again lets the second attempt start the
            // server, log its address and close with true.
            File.Delete(SettingsFile);
            Next();
            Assert.Null(ClosedWith);
            Assert.Contains("exit code 2", Wizard.ErrorText);

            CommonSetupHelper.SaveServerConfiguration();
            Next();
            Assert.True(ClosedWith);
            Assert.Contains($"server {Target} start -> 0", StubCalls);
            Assert.Contains("Server started at https://localhost:8443/", SetupLogText);
        }
    }
}
