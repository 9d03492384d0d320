// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core;

/// <summary>
/// Base class for entities; Id is the table's identity key
/// </summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
}
