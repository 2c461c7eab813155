/*
 * Lets the PostgreSQL existing-database page put a password into its view.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated
{
  public interface IPostgreSqlSetupAlreadyCreatedView
  {
    void SetSqlServerPassword(string password);
  }
}
