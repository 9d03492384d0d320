/*
 * One integration log entry. Type and level are kept as the int ids the log search filters on
 * (IFortnoxLogService); OrderId 0 and a null Sku mean no order or product.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public class FortnoxLog : BaseEntity
    {
        public int StoreId { get; set; }
        public int LogTypeId { get; set; }
        public int LogLevelId { get; set; }
        public int OrderId { get; set; }
        public string Sku { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
