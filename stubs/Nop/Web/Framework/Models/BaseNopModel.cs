// Stand-in for nopCommerce (Nop.Web.Framework.Models): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base of the admin models (a record, as the plugin's models are records deriving from it)
/// </summary>
public record BaseNopModel
{
}

/// <summary>
/// Base of a model that shows an entity
/// </summary>
public record BaseNopEntityModel : BaseNopModel
{
    public int Id { get; set; }
}
