// Stand-in for nopCommerce (Nop.Core.Domain.Common): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Common;

/// <summary>
/// A key/value attached to an entity (KeyGroup = entity type name)
/// </summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }

    public string KeyGroup { get; set; }

    public string Key { get; set; }

    public string Value { get; set; }
}
