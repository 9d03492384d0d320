// Stand-in for nopCommerce (Nop.Core.Domain.Directory): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }

    public string TwoLetterIsoCode { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

public class Currency : BaseEntity
{
    public string Name { get; set; }

    public string CurrencyCode { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
