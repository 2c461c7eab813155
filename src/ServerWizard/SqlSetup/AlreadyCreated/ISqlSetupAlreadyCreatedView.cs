/*
 * Lets the SQL existing-database page put a password into its view.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated
{
  public interface ISqlSetupAlreadyCreatedView
  {
    void SetSqlServerPassword(string password);
  }
}
