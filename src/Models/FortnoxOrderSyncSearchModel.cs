/*
 * Holds the filter values and drop-down options for searching synced orders in the admin panel,
 * and inherits paging fields from the nopCommerce search model base. Each selected id is paired
 * with its own list of options.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models;

/// <summary>
/// Represents an Order Sync search model
/// </summary>
public record FortnoxOrderSyncSearchModel : BaseSearchModel
{
    /// <summary>
    /// Every option list starts empty rather than null, so a view can enumerate it even when no
    /// items were added.
    /// </summary>
    public FortnoxOrderSyncSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailablePaymentStatuses = new List<SelectListItem>();
    }

    #region Properties
    /// <summary>
    /// A plain int, so a value that is not posted binds as 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Search.Store")]
    public int StoreId { get; set; } 
    public IList<SelectListItem> AvailableStores { get; set; } 
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Search.Status")]
    public int StatusId { get; set; } 
    public IList<SelectListItem> AvailableStatuses { get; set; } 
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Search.PaymentStatus")]
    public int PaymentStatusId { get; set; } 
    public IList<SelectListItem> AvailablePaymentStatuses { get; set; } 
    /// <summary>
    /// Nullable with a nullable editor hint, so the order number can be left blank instead of
    /// becoming 0.
    /// </summary>
    [UIHint("Int32Nullable")]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Search.OrderId")]
    public int? OrderId { get; set; } 
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Search.InvoiceText")]
    public string InvoiceText { get; set; } 
    /// <summary>
    /// Both date bounds are optional and independent, and nothing here requires MissingFrom to fall
    /// before MissingTo.
    /// </summary>
    [UIHint("DateNullable")]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Missing.From")]
    public DateTime? MissingFrom { get; set; } 
    [UIHint("DateNullable")]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Sync.Missing.To")]
    public DateTime? MissingTo { get; set; }
    #endregion
}
