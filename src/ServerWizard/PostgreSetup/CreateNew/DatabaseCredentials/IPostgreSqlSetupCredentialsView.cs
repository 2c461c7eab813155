/*
 * Lets the PostgreSQL credentials page set the password shown in its view.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials
{
  public interface IPostgreSqlSetupCredentialsView
  {
    void SetPassword(string password);
  }
}
