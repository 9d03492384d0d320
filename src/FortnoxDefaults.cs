namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    /// <summary>
    /// Represents the views of the plugin's widgets
    /// </summary>
    public static class FortnoxDefaults
    {
        /// <summary>
        /// The order list buttons (export the selected orders)
        /// </summary>
        public const string ORDER_LIST_BUTTONS_VIEW_COMPONENT = FortnoxIntegrationDefaults.ViewsPath + "OrderListButtons" + FortnoxIntegrationDefaults.ViewFileExtension;

        /// <summary>
        /// The order details buttons (export this order)
        /// </summary>
        public const string ORDER_DETAILS_BUTTONS_VIEW_COMPONENT = FortnoxIntegrationDefaults.ViewsPath + "OrderDetailsButtons" + FortnoxIntegrationDefaults.ViewFileExtension;

        /// <summary>
        /// The order details block (sync status, refunds and actions)
        /// </summary>
        public const string ORDER_DETAILS_VIEW_COMPONENT = FortnoxIntegrationDefaults.ViewsPath + "OrderDetailsBlock" + FortnoxIntegrationDefaults.ViewFileExtension;
    }
}
