/*
 * Constants that name the plugin: its system name, variants with a suffix, its folder path and
 * release number. The scheduled task uses SystemName for its install check.
 */
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    public static class PluginLog
    {
        public static string SystemName => "MelveVo.Misc.FortnoxIntegration";

        public static string SystemName2 => SystemName + ".2";

        /// <summary>
        /// Recomputed on each access, giving MelveVo.Misc.FortnoxIntegration.*
        /// </summary>
        public static string SystemName2All => SystemName + ".*";

        public static string SystemName3 => SystemName + ".3";

        public static string Folder => "Plugins/MelveVo.Plugin.Misc.FortnoxIntegration/";

        public const int ReleaseVersion = 101;

        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
