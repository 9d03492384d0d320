using MelveVo.Plugin.Misc.FortnoxIntegration.Api;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services
{
    /// <summary>
    /// Represents the integration service
    /// </summary>
    public partial class FortnoxIntegrationService : IFortnoxIntegrationService
    {
        #region Methods

        /// <summary>
        /// Registers the payment of an already invoiced order again, on request
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        /// <returns>
        /// The order sync record and an error message, or null when the payment was registered
        /// </returns>
        public virtual async Task<(FortnoxOrderSync, string)> RegisterPaymentManuallyAsync(int orderId)
        {
            var orderSync = await _orderSyncService.GetByOrderIdAsync(orderId);
            if (orderSync == null || orderSync.Status != FortnoxSyncStatus.Uploaded || !orderSync.HasInvoice())
                return (orderSync, "");

            if (orderSync.PaymentSyncStatus == FortnoxPaymentSyncStatus.Registered)
                return (orderSync, "");

            var settings = await _stateService.LoadSettingsAsync(orderSync.StoreId);
            if (!IsEnabledAndConfigured(settings))
                return (orderSync, "");

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (orderSync, licenseError);

            var storeLock = GetStoreLock(orderSync.StoreId);
            if (!await storeLock.WaitAsync(FortnoxIntegrationDefaults.ManualRunWait))
                return (orderSync, "");

            try
            {
                //reload the record, it may have changed while waiting for the lock
                orderSync = await _orderSyncService.GetByOrderIdAsync(orderId);
                if (orderSync == null || !orderSync.HasInvoice())
                    return (orderSync, "");

                if (orderSync.PaymentSyncStatus == FortnoxPaymentSyncStatus.Registered)
                    return (orderSync, "");

                if (orderSync.PaymentSyncStatus != FortnoxPaymentSyncStatus.Failed)
                    orderSync.PaymentAttempts = 0;
                orderSync.PaymentSyncStatus = FortnoxPaymentSyncStatus.Pending;

                var (registered, _, error) = await ProcessPaymentAsync(orderSync, null, settings,
                    await CreateConnectionAsync(settings, orderSync.StoreId));

                if (orderSync.PaymentSyncStatus == FortnoxPaymentSyncStatus.Registered)
                    return (orderSync, null);

                return (orderSync, registered == true ? null : error ?? orderSync.PaymentLastError ?? "");
            }
            finally
            {
                storeLock.Release();
            }
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Saves the company information received from Fortnox
        /// </summary>
        /// <param name="storeScope">Store scope (0 = all stores)</param>
        /// <param name="ownConnection">Whether the store scope has its own connection</param>
        /// <param name="company">Company information</param>
        /// <param name="vatNumber">Company VAT number</param>
        /// <param name="accountingMethod">Accounting method</param>
        /// <returns>A task representing the asynchronous operation</returns>
        protected async Task SaveCompanyInformationAsync(int storeScope, bool ownConnection,
            FortnoxCompanyInformation company, string vatNumber, string accountingMethod)
        {
            var settings = await _settingService.LoadSettingAsync<FortnoxIntegrationSettings>(storeScope);
            var tokenStoreId = ownConnection ? storeScope : await GetTokenStoreIdAsync(storeScope);

            settings.CompanyName = company?.CompanyName ?? string.Empty;
            settings.OrganizationNumber = company?.OrganizationNumber ?? string.Empty;
            settings.CompanyVatNumber = vatNumber ?? string.Empty;
            settings.DatabaseNumber = company?.DatabaseNumber ?? 0;
            settings.AccountingMethod = accountingMethod ?? string.Empty;

            await _settingService.SaveSettingAsync(settings, x => x.CompanyName, tokenStoreId, false);
            await _settingService.SaveSettingAsync(settings, x => x.OrganizationNumber, tokenStoreId, false);
            await _settingService.SaveSettingAsync(settings, x => x.CompanyVatNumber, tokenStoreId, false);
            await _settingService.SaveSettingAsync(settings, x => x.DatabaseNumber, tokenStoreId, false);
            await _settingService.SaveSettingAsync(settings, x => x.AccountingMethod, tokenStoreId, false);

            await _settingService.ClearCacheAsync();
        }

        #endregion
    }
}
