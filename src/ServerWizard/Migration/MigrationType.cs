/*
 * Tells a database migration apart from a server migration.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Migration
{
  public enum MigrationType
  {
    DatabaseMigration,
    ServerMigration,
  }
}
