/*
 * Tax rule for a store, country and customer type (0 = any): the VAT type, sales account and VAT
 * code an invoice row gets.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public class FortnoxTaxMapping : BaseEntity
    {
        public int StoreId { get; set; }
        public int CountryId { get; set; }
        public int CustomerTypeId { get; set; }
        public CustomerType CustomerType { get => (CustomerType)CustomerTypeId; set => CustomerTypeId = (int)value; }
        public string VatType { get; set; }
        public int SalesAccount { get; set; }
        public string VatCode { get; set; }
        public string Note { get; set; }
        public int DisplayOrder { get; set; }
    }
}
