// Stand-in for nopCommerce (Nop.Data.Migrations): written from the plugin's calls, not nopCommerce's code.
using System.Reflection;

namespace Nop.Data.Migrations;

/// <summary>
/// Applies an assembly's migrations to the database
/// </summary>
public interface IMigrationManager
{
    /// <summary>
    /// Runs Up of the assembly's migrations that are not applied yet, oldest first
    /// </summary>
    void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation);
}
