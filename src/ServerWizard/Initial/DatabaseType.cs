/*
 * Database engines the wizard knows, with Undefined as the zero default.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Initial
{
  public enum DatabaseType
  {
    Undefined,
    SQLite,
    MsSql,
    PostgreSql,
  }
}
