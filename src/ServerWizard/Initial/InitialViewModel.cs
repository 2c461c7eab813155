/*
 * Backs the first wizard page, where the user picks SQLite, Microsoft SQL Server or PostgreSQL
 * and, for the server databases, whether to create a new database. Every change to the choice or
 * to either create-new flag goes through PickChanged, which sets SelectedNextPage. On a forward
 * visit the choice is reset to SQLite when the view is attached. Moving on with SQLite rewrites
 * the shared configuration in CommonSetupHelper, and on an upgrade also writes the migration
 * settings that the migrator is later run with.
 */
using System;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.SetupLogs;
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Initial  
{
    public class InitialViewModel : WizardPage
    {
        private bool _isUpgrade;
        private bool _postgreCreateNewDatabase;
        private bool _mssqlCreateNewDatabase;
        private DatabaseType _selectedDatabase;

        public Type[] AvailableContinuationOptions { get; set; }

        /// <summary>
        /// Copied from CommonSetupHelper.IsUpgrade on each view attach; PickChanged and MoveNext
        /// read the helper directly, not this property.
        /// </summary>
        public bool IsUpgrade
        {
            get { return _isUpgrade; }
            set
            {
                if (_isUpgrade == value) return;

                _isUpgrade = value;
                OnPropertyChanged(nameof(IsUpgrade));
            }
        }

        /// <summary>
        /// This flag affects the next page only while PostgreSQL is selected, but PickChanged runs
        /// for the current choice on each change, so SelectedNextPage stays in step when the flag
        /// is toggled after the database was picked.
        /// </summary>
        public bool PostgreCreateNewDatabase
        {
            get { return _postgreCreateNewDatabase; }
            set
            {
                if (_postgreCreateNewDatabase == value) return;

                _postgreCreateNewDatabase = value;
                PickChanged(SelectedDatabase);
                OnPropertyChanged(nameof(PostgreCreateNewDatabase));
            }
        }

        /// <summary>
        /// Same as PostgreCreateNewDatabase, for the Microsoft SQL Server branch.
        /// </summary>
        public bool MsSqlCreateNewDatabase
        {
            get { return _mssqlCreateNewDatabase; }
            set
            {
                if (_mssqlCreateNewDatabase == value) return;

                _mssqlCreateNewDatabase = value;
                PickChanged(SelectedDatabase);
                OnPropertyChanged(nameof(MsSqlCreateNewDatabase));
            }
        }

        public DatabaseType SelectedDatabase
        {
            get { return _selectedDatabase; }
            set
            {
                if (_selectedDatabase == value) return;

                _selectedDatabase = value;
                PickChanged(_selectedDatabase);
                OnPropertyChanged(nameof(SelectedDatabase));
            }
        }

        public InitialViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "ManicTime Server Setup";

            // Undefined matches no case in PickChanged, so this does not set SelectedNextPage;
            // both flags then start as true, which points each server database at its create-new
            // page.
            SelectedDatabase = DatabaseType.Undefined;
            PostgreCreateNewDatabase = true;
            MsSqlCreateNewDatabase = true;
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            IsUpgrade = CommonSetupHelper.IsUpgrade;
            // On a forward visit the choice is reset; after coming back from a later page the
            // user's earlier choice is kept.
            if (!HasMovedBackwards)
            {
                // Going through Undefined first makes the SQLite assignment a real change, so the
                // setter's equality guard cannot skip PickChanged; without it, a page already on
                // SQLite would keep a next page computed for an older upgrade state.
                SelectedDatabase = DatabaseType.Undefined;
                SelectedDatabase = DatabaseType.SQLite;      
            }
        }

        /// <summary>
        /// Only SQLite does work here: any other choice returns true without touching
        /// configuration, and false comes only from a failed SQLite configuration write.
        /// </summary>
        bool MoveNext()
        {
            return SelectedDatabase != DatabaseType.SQLite || SQLiteModifyConfigurationFile(CommonSetupHelper.IsUpgrade);
        }

        /// <summary>
        /// SQLite goes to Migration on an upgrade and to DatabaseStructureCreation otherwise; MsSql
        /// and PostgreSql go to their create-new or already-created page by their flag. Undefined,
        /// or any other value, leaves SelectedNextPage as it was.
        /// </summary>
        private void PickChanged(DatabaseType databaseType)
        {
            switch (databaseType)
            {
                case DatabaseType.SQLite:
                    SelectedNextPage = ServerWizardPages.GetPage(CommonSetupHelper.IsUpgrade ? Pages.Migration : Pages.DatabaseStructureCreation);
                    break;
                case DatabaseType.MsSql:
                    SelectedNextPage = MsSqlCreateNewDatabase
                                           ? ServerWizardPages.GetPage(Pages.SqlSetupCreateNew)
                                           : ServerWizardPages.GetPage(Pages.SqlSetupAlreadyCreated);

                    break;
                case DatabaseType.PostgreSql:
                    SelectedNextPage = PostgreCreateNewDatabase
                                           ? ServerWizardPages.GetPage(Pages.PostgreSqlSetupCreateNew)
                                           : ServerWizardPages.GetPage(Pages.PostgreSqlSetupAlreadyCreated);

                    break;
            }
        }

        /// <summary>
        /// Each Update result is assigned back to the same property, so every change builds on the
        /// previous one. Any exception is shown to the user and turned into false.
        /// </summary>
        private bool SQLiteModifyConfigurationFile(bool isUpgrade)
        {
            try
            {
                var selectedDatabaseProvider = "SQLite";

                // On an upgrade the migration target is a SQLite file under TempConfigDir; a
                // TempConfigDir of X gives Data Source=X\Data\ManicTimeCore.db. The settings
                // object is created when none exists, saved to MigrationConfigurationPath, and
                // provider and connection string are also kept in UpgradeProvider and
                // UpgradeConnectionString.
                if (isUpgrade)
                {
                    var connectionString = $@"Data Source={System.IO.Path.Combine(CommonSetupHelper.TempConfigDir, @"Data\ManicTimeCore.db")}";

                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new DynamicSettings(err => ApplicationLog.WriteError(err));
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.provider", selectedDatabaseProvider);
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.connectionString", connectionString);

                    CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);

                    CommonSetupHelper.UpgradeProvider = selectedDatabaseProvider;
                    CommonSetupHelper.UpgradeConnectionString = connectionString;
                }

                // All six server and reporting database entries are set to null, so no earlier
                // database settings remain in the server configuration.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.provider", null);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", null);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.name", null);

                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.provider", null);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.connectionString", null);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.name", null);

                // On an upgrade the server configuration is not saved here; the migration page
                // saves it once its steps succeed.
                if (!isUpgrade)
                {
                    CommonSetupHelper.SaveServerConfiguration();
                }

                SetupLog.WriteInfo($"Set configuration entry [database.provider=\"{selectedDatabaseProvider}\"]");
            }
            catch (Exception e)
            {
                ShowError(e);
                return false;
            }

            return true;
        }
    }
}
