/*
 * Builds the wizard when the shell is resolved. The constructor sets up logging and system info,
 * picks the wizard mode from the command line, then gives each injected page view model its
 * AvailableNextPages and collects the pages into ServerWizardViewModel.WizardPages. Because
 * ServerWizardViewModel and SetupLog are registered as single instances, the wizard configured
 * here and the log exposed here are the ones every other consumer receives. The page objects
 * configured here are exactly those handed to the wizard, so any page reached through the wizard
 * carries this wiring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Infrastructure;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging.LogEntries;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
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

namespace Oblatix.ManicTime.ServerWizard
{
  public class ShellViewModel : ViewModel
  {
    public SetupLog SetupLog { get; set; }
    public ServerWizardViewModel ServerWizardViewModel { get; set; }

    public ShellViewModel(
        ServerWizardViewModel serverWizardViewModel,
        SetupLog setupLog,
        FeatureSelectionViewModel featureSelectionViewModel,
        UpgradeValidationViewModel upgradeValidationViewModel,
        InitialViewModel initialViewModel,
        SqlSetupAlreadyCreatedViewModel sqlSetupAlreadyCreatedViewModel,
        SqlSetupCreateNewViewModel sqlSetupCreateNewViewModel,
        SqlSetupCredentialsViewModel sqlSetupCredentialsViewModel,
        ServerShutdownNotificationViewModel serverShutdownNotificationViewModel,
        PostgreSqlSetupAlreadyCreatedViewModel postgreSqlSetupAlreadyCreatedViewModel,
        PostgreSqlSetupCreateNewViewModel postgreSqlSetupCreateNewViewModel,
        PostgreSqlSetupCredentialsViewModel postgreSqlSetupCredentialsViewModel,
        DatabaseStructureCreationViewModel databaseStructureCreationViewModel,
        MigrationViewModel migrationViewModel,
        AuthenticationSetupViewModel authenticationSetupViewModel,
        HttpsSetupViewModel httpsSetupViewModel,
        FirewallSetupViewModel firewallSetupViewModel,
        FinalViewModel finalViewModel,
        IDataPreloader[] preloaders)
    {
      // Logging is set up first so every later step, including mode selection below, can write to
      // it; with a temp path of C:\Temp\, the file is C:\Temp\ManicTime\Server\Logs\Wizard.log.
      ApplicationLog.Initialize(Path.Combine(Path.GetTempPath(), "ManicTime", "Server", "Logs", "Wizard.log"), LogEntryType.Info);
      SystemInfo.Current = new WindowsSystemInfo(null, null, new Version(1, 0));
      ApplicationLog.WriteStartupInfo();

      SetupLog = setupLog;

      // Source and target server directories start out the same; anything needing a different
      // source must change it later.
      CommonSetupHelper.SourceManicTimeServerDirectory = CommonSetupHelper.TargetManicTimeServerDirectory;
      CommonSetupHelper.SelectedWizardMode = WizardMode.Regular;
      
      // Array Contains is an exact, case-sensitive match on a whole argument, so "msiupgrade"
      // switches mode but "/msiupgrade" or "MsiUpgrade" leaves it Regular.
      var args = Environment.GetCommandLineArgs();
      if (args.Any() && args.Contains("msiupgrade"))
      {
        CommonSetupHelper.SelectedWizardMode = WizardMode.MsiUpgrade;
      }

      List<WizardPage> wizardPages = new List<WizardPage>();
      switch (CommonSetupHelper.SelectedWizardMode)
      {
        // Upgrade mode has only two pages, database structure creation then final, and starts no
        // preloaders.
        case WizardMode.MsiUpgrade:
          featureSelectionViewModel.CheckForManicTimeServerFiles();
          // The server configuration comes from the new configuration file when it exists,
          // otherwise DynamicSettings is built without file text; in both cases its errors go to
          // the application log.
          CommonSetupHelper.ServerConfiguration = System.IO.File.Exists(CommonSetupHelper.SourceNewServerConfigurationPath)
              ? new DynamicSettings(System.IO.File.ReadAllText(CommonSetupHelper.SourceNewServerConfigurationPath), err => ApplicationLog.WriteError(err))
              : new DynamicSettings(err => ApplicationLog.WriteError(err));

          // Here database structure creation leads only to the final page and is flagged as the
          // initial page, unlike regular mode, where it can also lead to authentication setup.
          databaseStructureCreationViewModel.AvailableNextPages = new[] { typeof(FinalViewModel) };
          databaseStructureCreationViewModel.IsInitialPage = true;
          wizardPages.Add(databaseStructureCreationViewModel);
          // The final page gets null rather than an empty array for its next pages, in both modes.
          finalViewModel.AvailableNextPages = null;
          wizardPages.Add(finalViewModel);
          break;

        default:
          // Preloaders start before the page graph is built, so their loading runs in the
          // background while the user works through the first pages.
          foreach (var preloader in preloaders)
          {
            preloader.StartLoading();
          }

          // Feature selection branches three ways: a fresh setup through the initial page, an
          // update through the shutdown notice, or straight to database structure creation.
          featureSelectionViewModel.AvailableNextPages = new[] 
          { 
            typeof(InitialViewModel),
            typeof(ServerShutdownNotificationViewModel),
            typeof(DatabaseStructureCreationViewModel)
           };

          // The update branch runs shutdown notice, then upgrade validation, which goes back to
          // the initial page or on to migration.
          serverShutdownNotificationViewModel.AvailableNextPages = new[]
          {
            typeof(UpgradeValidationViewModel)
          };

          upgradeValidationViewModel.AvailableNextPages = new[]
          {
            typeof(InitialViewModel),
            typeof(MigrationViewModel)
          };

          wizardPages.Add(featureSelectionViewModel);
          wizardPages.Add(serverShutdownNotificationViewModel);
          wizardPages.Add(upgradeValidationViewModel);

          // The initial page picks the database route; for example a new SQL Server database runs
          // initial, SQL create-new, SQL credentials, then migration or structure creation.
          initialViewModel.AvailableNextPages = new[] 
          { 
            typeof(MigrationViewModel),  
            typeof(DatabaseStructureCreationViewModel),  
            typeof(SqlSetupAlreadyCreatedViewModel),
            typeof(SqlSetupCreateNewViewModel),
            typeof(PostgreSqlSetupAlreadyCreatedViewModel),
            typeof(PostgreSqlSetupCreateNewViewModel)
          };

          wizardPages.Add(initialViewModel);

          sqlSetupAlreadyCreatedViewModel.AvailableNextPages = new[] 
          { 
            typeof(MigrationViewModel),  
            typeof(DatabaseStructureCreationViewModel)
          };

          wizardPages.Add(sqlSetupAlreadyCreatedViewModel);

          sqlSetupCreateNewViewModel.AvailableNextPages = new[] 
          {
            typeof(SqlSetupCredentialsViewModel)
          };

          wizardPages.Add(sqlSetupCreateNewViewModel);

          sqlSetupCredentialsViewModel.AvailableNextPages = new[] 
          {
            typeof(MigrationViewModel),
            typeof(DatabaseStructureCreationViewModel)
          };

          wizardPages.Add(sqlSetupCredentialsViewModel);

          // The PostgreSQL pages mirror the SQL Server ones: create-new goes through credentials,
          // while already-created and credentials both lead to migration or structure creation.
          postgreSqlSetupCreateNewViewModel.AvailableNextPages = new[]
          {
            typeof(PostgreSqlSetupCredentialsViewModel)
          };

          wizardPages.Add(postgreSqlSetupCreateNewViewModel);

          postgreSqlSetupAlreadyCreatedViewModel.AvailableNextPages = new[]
          {
            typeof(MigrationViewModel),
            typeof(DatabaseStructureCreationViewModel)
          };

          wizardPages.Add(postgreSqlSetupAlreadyCreatedViewModel);

          postgreSqlSetupCredentialsViewModel.AvailableNextPages = new[]
          {
            typeof(MigrationViewModel),
            typeof(DatabaseStructureCreationViewModel)
          };

          wizardPages.Add(postgreSqlSetupCredentialsViewModel);

          // Migration always continues to database structure creation.
          migrationViewModel.AvailableNextPages = new[] 
          { 
            typeof(DatabaseStructureCreationViewModel) 
          };

          wizardPages.Add(migrationViewModel);

          // After structure creation the regular path runs authentication, firewall, HTTPS and
          // final, or jumps straight to final.
          databaseStructureCreationViewModel.AvailableNextPages = new[] 
          { 
            typeof(AuthenticationSetupViewModel),
            typeof(FinalViewModel)
          };

          wizardPages.Add(databaseStructureCreationViewModel);

          authenticationSetupViewModel.AvailableNextPages = new[]
          {
            typeof(FirewallSetupViewModel)
          };

          wizardPages.Add(authenticationSetupViewModel);

          firewallSetupViewModel.AvailableNextPages = new[]
          {
            typeof(HttpsSetupViewModel)
          };

          wizardPages.Add(firewallSetupViewModel);

          httpsSetupViewModel.AvailableNextPages = new[]
          {
            typeof(FinalViewModel)
          };

          wizardPages.Add(httpsSetupViewModel);

          finalViewModel.AvailableNextPages = null;
          wizardPages.Add(finalViewModel);

          break;
      }

      // The list order is the order the pages were added; it does not encode the navigation graph,
      // which lives in each page's AvailableNextPages.
      serverWizardViewModel.WizardPages = wizardPages.ToArray();
    }

    /// <summary>
    /// The shutdown entry is written before the base detach logic runs.
    /// </summary>
    protected override void OnViewDetached()
    {
      ApplicationLog.WriteShutdownInfo();
      
      base.OnViewDetached();
    }
  }
}
