// Stand-in for nopCommerce (Nop.Data.Migrations): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Data.Migrations;

/// <summary>
/// Why migrations are applied
/// </summary>
public enum MigrationProcessType
{
    Installation,
    Update
}
