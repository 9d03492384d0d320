using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    /// <summary>
    /// Represents the permissions the plugin's admin pages and widgets ask for: those of its settings pages
    /// </summary>
    public static class FortnoxPermissions
    {
        /// <summary>
        /// Export orders and run their Fortnox actions
        /// </summary>
        public const string ManageSync = StandardPermission.Configuration.MANAGE_SETTINGS;

        /// <summary>
        /// See the Fortnox log
        /// </summary>
        public const string ViewLog = StandardPermission.Configuration.MANAGE_SETTINGS;
    }
}
