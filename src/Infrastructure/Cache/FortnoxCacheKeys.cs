using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure.Cache;

/// <summary>
/// Static cache keys for Fortnox Integration plugin
/// </summary>
public static class FortnoxCacheKeys
{
    /// <summary>
    /// Key for caching Fortnox-related data
    /// </summary>
    public const string FortnoxPrefix = "MelveVo.FortnoxIntegration.Fortnox.";

    /// <summary>
    /// Key for tax mapping
    /// </summary>
    public const string TaxMappingPrefix = "MelveVo.FortnoxIntegration.TaxMapping.";

    /// <summary>
    /// Key for caching payment terms list from Fortnox
    /// </summary>
    public static CacheKey TermsOfPaymentsCacheKey
        => new CacheKey(FortnoxPrefix + "TermsOfPayments.{0}");

    /// <summary>
    /// Key for caching payment modes list from Fortnox
    /// </summary>
    public static CacheKey ModesOfPaymentsCacheKey
        => new CacheKey(FortnoxPrefix + "ModesOfPayments.{0}");

    /// <summary>
    /// Key for caching currencies list from Fortnox
    /// </summary>
    public static CacheKey CurrenciesCacheKey
        => new CacheKey(FortnoxPrefix + "Currencies.{0}");

    /// <summary>
    /// Key for caching units of measurement list from Fortnox
    /// </summary>
    public static CacheKey UnitsCacheKey
        => new CacheKey(FortnoxPrefix + "Units.{0}");

    /// <summary>
    /// Key for caching print templates list from Fortnox
    /// </summary>
    public static CacheKey PrintTemplatesCacheKey
        => new CacheKey(FortnoxPrefix + "PrintTemplates.{0}");

    /// <summary>
    /// Key for caching pre-defined accounts list from Fortnox
    /// </summary>
    public static CacheKey PreDefinedAccountsCacheKey
    => new CacheKey(FortnoxPrefix + "PreDefinedAccounts.{0}");

    /// <summary>
    /// Key for caching Fortnox CustomerNumberCache
    /// </summary>
    public static CacheKey CustomerNumberCacheKey
        => new CacheKey(FortnoxPrefix + "CustomerNumberCache.{0}.{1}");

    /// <summary>
    /// Key for caching Fortnox ArticleNumberCache
    /// </summary>
    public static CacheKey ArticleNumberCacheKey
        => new CacheKey(FortnoxPrefix + "ArticleNumberCache.{0}.{1}");

    /// <summary>
    /// Key for caching Fortnox TaxMappingCache
    /// </summary>
    public static CacheKey TaxMappingAllCacheKey
      => new CacheKey(TaxMappingPrefix + "All");
}
