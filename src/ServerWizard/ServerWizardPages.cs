/*
 * Static lookup from each Pages value to the view model type that implements that wizard step. The
 * table is filled once by the static constructor on first use of the class, and GetPage only reads
 * it, so the mapping does not change at runtime. The types are the same ones ShellViewModel lists
 * in AvailableNextPages.
 */
using System;
using System.Collections.Generic;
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

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
  public static class ServerWizardPages
  {
    /// <summary>
    /// Keyed by enum value and only read after the static constructor finishes.
    /// </summary>
    static readonly Dictionary<Pages, Type> PagesToType;

    static ServerWizardPages()
    {
      // Sixteen entries, one per Pages value added here; Dictionary.Add throws on a repeated key,
      // which would make the type initializer fail and every later use of the class throw
      // TypeInitializationException.
      PagesToType = new Dictionary<Pages, Type>();
      PagesToType.Add(Pages.FeatureSelection, typeof(FeatureSelectionViewModel));
      PagesToType.Add(Pages.ServerShutdown, typeof(ServerShutdownNotificationViewModel));
      PagesToType.Add(Pages.UpgradeValidation, typeof(UpgradeValidationViewModel));
      PagesToType.Add(Pages.InitialPage, typeof(InitialViewModel));
      PagesToType.Add(Pages.SqlSetupCreateNew, typeof(SqlSetupCreateNewViewModel));
      PagesToType.Add(Pages.SqlSetupCredentials, typeof(SqlSetupCredentialsViewModel));
      PagesToType.Add(Pages.SqlSetupAlreadyCreated, typeof(SqlSetupAlreadyCreatedViewModel));
      PagesToType.Add(Pages.PostgreSqlSetupCreateNew, typeof(PostgreSqlSetupCreateNewViewModel));
      PagesToType.Add(Pages.PostgreSqlSetupCredentials, typeof(PostgreSqlSetupCredentialsViewModel));
      PagesToType.Add(Pages.PostgreSqlSetupAlreadyCreated, typeof(PostgreSqlSetupAlreadyCreatedViewModel));
      PagesToType.Add(Pages.DatabaseStructureCreation, typeof(DatabaseStructureCreationViewModel));
      PagesToType.Add(Pages.Migration, typeof(MigrationViewModel));
      PagesToType.Add(Pages.AuthenticationSetup, typeof(AuthenticationSetupViewModel));
      PagesToType.Add(Pages.HttpsSetup, typeof(HttpsSetupViewModel));
      PagesToType.Add(Pages.FirewallSetup, typeof(FirewallSetupViewModel));
      PagesToType.Add(Pages.FinalPage, typeof(FinalViewModel));
    }

    /// <summary>
    /// Example: GetPage(Pages.Migration) returns typeof(MigrationViewModel); a Pages value not
    /// added above makes the indexer throw KeyNotFoundException instead of returning null.
    /// </summary>
    public static Type GetPage(Pages page)
    {
      return PagesToType[page];
    }
  }
}
