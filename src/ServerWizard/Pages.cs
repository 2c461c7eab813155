/*
 * Names the wizard's pages: feature selection, server shutdown, upgrade validation, SQL and
 * PostgreSQL database setup, structure creation, migration, authentication, HTTPS, firewall and
 * final page.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
    public enum Pages
    {
        FeatureSelection,
        ServerShutdown,
        UpgradeValidation,
        InitialPage,
        SqlSetupCreateNew,
        SqlSetupCredentials,
        SqlSetupAlreadyCreated,
        PostgreSqlSetupCreateNew,
        PostgreSqlSetupCredentials,
        PostgreSqlSetupAlreadyCreated,
        DatabaseStructureCreation,
        Migration,
        AuthenticationSetup,
        HttpsSetup,
        FirewallSetup,
        FinalPage,
    }
}
