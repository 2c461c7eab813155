/*
 * Lets the SQL create-new page set its server password field.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew
{
  public interface ISqlSetupCreateNewView
  {
    void SetSqlServerPassword(string password);
  }
}
