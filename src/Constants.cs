namespace MelveVo.Plugin.Misc.FortnoxIntegration;

/// <summary>
/// Constants of the admin pages
/// </summary>
public static class Constants
{
    /// <summary>
    /// The unit code the setup warnings check when the settings name none
    /// </summary>
    public const string DefaultUnitCode = FortnoxIntegrationDefaults.DefaultUnit;

    /// <summary>
    /// The resource keys of the setup warnings on the configuration page
    /// </summary>
    public static class Resources
    {
        public const string ConnectionRefreshTokenLikelyExpired = "Plugins.MelveVo.FortnoxIntegration.Connection.RefreshTokenLikelyExpired";
        public const string ConnectionPaymentsWithoutModeOfPaymentWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.PaymentsWithoutModeOfPayment";
        public const string ConnectionAccrualRequiresStorePaymentDateWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.AccrualRequiresStorePaymentDate";
        public const string ConnectionBookkeepingDisabledWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.BookkeepingDisabled";
        public const string ConnectionOrdersScopeMissingWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.OrdersScopeMissing";
        public const string ConnectionForeignCurrencyTurnoverWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.ForeignCurrencyTurnover";
        public const string ConnectionUnitCodeMissingWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.UnitCodeMissing";
        public const string ConnectionOssDisabledWarning = "Plugins.MelveVo.FortnoxIntegration.Connection.OssDisabled";
    }

    /// <summary>
    /// The URLs of the plugin's admin pages (the admin menu's entries) and the menu's system name
    /// </summary>
    public static class Routes
    {
        public const string MenuSystemName = "MelveVo.FortnoxIntegration.Admin.Menu.Plugin";
        public const string Configure = "/Admin/FortnoxIntegrationSettings/Configure";
        public const string Log = "/Admin/FortnoxIntegrationLog/List";
        public const string TaxMapping = "/Admin/FortnoxIntegrationTaxMapping/List";
        public const string State = "/Admin/FortnoxIntegrationState/List";
    }

    /// <summary>
    /// The permissions of the plugin's admin pages
    /// </summary>
    public static class Permissions
    {
        public const string ManageAccess = Nop.Services.Security.StandardPermission.Configuration.MANAGE_SETTINGS;
    }

    /// <summary>
    /// Currency codes
    /// </summary>
    public static class Currency
    {
        public const string Sek = FortnoxIntegrationDefaults.HomeCurrency;
    }
}

/// <summary>
/// The Fortnox scopes the admin pages check
/// </summary>
public static class FortnoxScopes
{
    public const string Order = "order";
}

/// <summary>
/// The Fortnox accounting methods (the financial year's AccountingMethod)
/// </summary>
public enum AccountingMethod
{
    Accrual
}
