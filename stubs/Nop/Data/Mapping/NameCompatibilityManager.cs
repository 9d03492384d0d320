// Stand-in for nopCommerce (Nop.Data.Mapping): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Data.Mapping;

/// <summary>
/// Names of the tables entities are stored in
/// </summary>
public static class NameCompatibilityManager
{
    public static string GetTableName(Type type) => type.Name;
}
