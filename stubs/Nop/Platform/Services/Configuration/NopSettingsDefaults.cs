// Stand-in for nopCommerce (Nop.Services.Configuration): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    /// <summary>
    /// Cache key of all settings (name → rows), kept by SettingService
    /// </summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary");
}
