/*
 * A named connection value per store (0 = shared), read and written through IFortnoxStateService.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Domain
{
    public class FortnoxState : BaseEntity
    {
        public string Name { get; set; }
        public int StoreId { get; set; }
        public string Value { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }
}
