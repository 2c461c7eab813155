/*
 * Lets the PostgreSQL create-new page set its server password field.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew
{
  public interface IPostgreSqlSetupCreateNewView
  {
    void SetSqlServerPassword(string password);
  }
}
