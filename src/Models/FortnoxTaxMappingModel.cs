/*
 * Edit and display model for one tax mapping that pairs a store, country, customer type and VAT
 * type with a sales account and VAT code. The int ids and VatType hold the selected values, the
 * matching Name properties carry display text, and each Available list supplies options for one
 * dropdown.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Models
{
    public record FortnoxTaxMappingModel : BaseNopEntityModel
    {
        /// <summary>
        /// Lists start empty rather than null, so a view can bind the dropdowns before any options
        /// are added.
        /// </summary>
        public FortnoxTaxMappingModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableCountries = new List<SelectListItem>();
            AvailableCustomerTypes = new List<SelectListItem>();
            AvailableVatTypes = new List<SelectListItem>();
        }

        /// <summary>
        /// The label is looked up from this locale resource key, so the key must exist in the
        /// plugin's resources to show readable text.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.Store")]
        public int StoreId { get; set; }
        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.Country")]
        public int CountryId { get; set; }
        public string CountryName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.CustomerType")]
        public int CustomerTypeId { get; set; }
        public string CustomerTypeName { get; set; }

        /// <summary>
        /// Held as a string, unlike the int ids above.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.VatType")]
        public string VatType { get; set; }
        public string VatTypeName { get; set; }

        /// <summary>
        /// A numeric account number, not a reference to another entity.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.SalesAccount")]
        public int SalesAccount { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.VatCode")]
        public string VatCode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.Note")]
        public string Note { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.FortnoxIntegration.TaxMapping.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }
        public IList<SelectListItem> AvailableCountries { get; set; }
        public IList<SelectListItem> AvailableCustomerTypes { get; set; }
        public IList<SelectListItem> AvailableVatTypes { get; set; }
    }
}
