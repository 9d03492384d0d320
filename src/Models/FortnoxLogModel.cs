/*
 * Shapes the admin data for browsing sync log entries. One record describes a single log row, a
 * second carries the filter form's values plus the dropdown choices it shows, and a third holds
 * row records for a paged grid, tied to them by its type argument. Labels come from resource keys
 * rather than literal text, and the search record's constructor gives every dropdown an empty list
 * before any options are added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models
{
    /// <summary>
    /// Represents an admin model for Fortnox logs
    /// </summary>
    public record FortnoxLogModel : BaseNopEntityModel
    {
        #region Properties
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Store")]
        public string StoreName { get; set; }

        /// <summary>
        /// Holds the log type as a number, while LogType below holds its text; only the text
        /// property has a display label, so only it is labelled in views.
        /// </summary>
        public int LogTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.LogType")]
        public string LogType { get; set; }

        public int LogLevelId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.LogLevel")]
        public string LogLevel { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.OrderId")]
        public int OrderId { get; set; }

        /// <summary>
        /// Has no display label, unlike OrderId; it keeps the order number as a string beside the
        /// numeric id.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Sku")]
        public string Sku { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Message")]
        public string Message { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Details")]
        public string Details { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }
        #endregion
    }

    /// <summary>
    /// Represents a Fortnox log search model
    /// </summary>
    public record FortnoxLogSearchModel : BaseSearchModel
    {
        #region Properties
        /// <summary>
        /// Nullable so the start date may be left blank; the DateNullable hint selects an editor
        /// template that accepts an empty value.
        /// </summary>
        [UIHint("DateNullable")]
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.CreatedFrom")]
        public DateTime? CreatedFrom { get; set; }

        [UIHint("DateNullable")]
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.CreatedTo")]
        public DateTime? CreatedTo { get; set; }

        /// <summary>
        /// Not nullable, so a store filter missing from the posted form binds as 0 rather than
        /// null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.Store")]
        public int StoreId { get; set; }

        /// <summary>
        /// Options for the store dropdown; the constructor starts it empty and something else must
        /// fill it.
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.LogType")]
        public int LogTypeId { get; set; }

        public IList<SelectListItem> AvailableLogTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// Nullable, unlike the other numeric filters, so an empty order box stays null instead of
        /// becoming 0.
        /// </summary>
        [UIHint("Int32Nullable")]
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.OrderId")]
        public int? OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.Log.Search.SearchText")]
        public string SearchText { get; set; }
        #endregion

        #region Ctor
        public FortnoxLogSearchModel()
        {
            // Creating all three option lists here lets a view loop over them before any options
            // are added, instead of meeting null.
            AvailableStores = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }
        #endregion
    }

    /// <summary>
    /// Represents a Fortnox log list model
    /// </summary>
    public record FortnoxLogListModel : BasePagedListModel<FortnoxLogModel>
    {
    }
}
