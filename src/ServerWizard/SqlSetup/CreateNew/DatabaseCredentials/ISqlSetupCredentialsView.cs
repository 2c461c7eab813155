/*
 * Lets the SQL credentials page set the password shown in its view.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials
{
  public interface ISqlSetupCredentialsView
  {
    void SetPassword(string password);
  }
}
