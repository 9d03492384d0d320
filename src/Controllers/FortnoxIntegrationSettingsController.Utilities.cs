/*
 * Helpers for the settings controller. It builds connection health warnings from the saved
 * settings and data fetched from the accounting service. It resolves which store the admin is
 * working in, and it shows licence messages as error notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.FortnoxIntegration;
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers;

public partial class FortnoxIntegrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Returns localized warnings only for a connected account; a disconnected one gets an empty
    /// list, so no remote lookups are made.
    /// </summary>
    private async Task<IList<string>> BuildConnectionStatusWarningsAsync(FortnoxIntegrationSettings settings, bool isConnected, int storeScope)
    {
        var warnings = new List<string>();
        if (!isConnected)
        {
            return warnings;
        }

        // Warns when the refresh token's issue time plus the warning window has passed; the issue
        // time is shown in the universal sortable format.
        if (settings.RefreshTokenIssuedOnUtc is { } refreshIssued && refreshIssued.AddDays(FortnoxIntegrationDefaults.RefreshTokenWarningDays) < DateTime.UtcNow)
        {
            await AddWarningAsync(Constants.Resources.ConnectionRefreshTokenLikelyExpired, refreshIssued.ToString("u"));
        }

        if (settings.RegisterPayments && string.IsNullOrWhiteSpace(settings.DefaultModeOfPayment) && string.IsNullOrWhiteSpace(settings.PaymentModeMappings))
        {
            await AddWarningAsync(Constants.Resources.ConnectionPaymentsWithoutModeOfPaymentWarning);
        }

        if (string.Equals(settings.AccountingMethod, AccountingMethod.Accrual.ToString(), StringComparison.InvariantCultureIgnoreCase))
        {
            await AddWarningAsync(Constants.Resources.ConnectionAccrualRequiresStorePaymentDateWarning);
        }

        if (!settings.BookkeepInvoices)
        {
            await AddWarningAsync(Constants.Resources.ConnectionBookkeepingDisabledWarning);
        }

        // The scope check runs only when granted scopes are known; an empty value skips the
        // warning rather than raising it.
        if (settings.DocumentType == DocumentType.Order && !string.IsNullOrWhiteSpace(settings.GrantedScopes) && !FortnoxHttpClient.HasScope(settings.GrantedScopes, FortnoxScopes.Order))
        {
            await AddWarningAsync(Constants.Resources.ConnectionOrdersScopeMissingWarning);
        }

        var currencyCode = await _invoiceBuilder.GetPrimaryCurrencyCodeAsync();
        var primaryCurrencyIsOtherThanSek = !string.IsNullOrWhiteSpace(currencyCode)
            && !string.Equals(currencyCode, Constants.Currency.Sek, StringComparison.InvariantCultureIgnoreCase);

        // Foreign currencies are checked only for a non-SEK primary currency. If fetching the
        // currencies fails, the warning is skipped.
        if (primaryCurrencyIsOtherThanSek)
        {
            var (currencies, currencyError) = await _fortnoxIntegrationService.GetCurrenciesAsync(settings, storeScope);
            if (string.IsNullOrEmpty(currencyError) && !currencies.Any(currency => currency.Code is not null && string.Equals(currency.Code, currencyCode, StringComparison.InvariantCultureIgnoreCase)))
            {
                await AddWarningAsync(Constants.Resources.ConnectionForeignCurrencyTurnoverWarning, currencyCode);
            }
        }

        var unitCode = string.IsNullOrWhiteSpace(settings.UnitCode) ? Constants.DefaultUnitCode : settings.UnitCode.Trim();
        var (units, unitError) = await _fortnoxIntegrationService.GetUnitsAsync(settings, storeScope);
        // The unit warning needs a successful fetch and a non-empty unit list, so an account with
        // no units produces no warning.
        if (string.IsNullOrEmpty(unitError) && units.Any() && !units.Any(unit => unit.Code is not null && string.Equals(unit.Code, unitCode, StringComparison.InvariantCultureIgnoreCase)))
        {
            await AddWarningAsync(Constants.Resources.ConnectionUnitCodeMissingWarning, unitCode, Constants.DefaultUnitCode);
        }

        if (!settings.UseOss)
        {
            await AddWarningAsync(Constants.Resources.ConnectionOssDisabledWarning);
        }

        return warnings;

        // Formats only when arguments are given, so resource text containing braces is not passed
        // through string.Format.
        async Task AddWarningAsync(string resourceKey, params object[] args)
        {
            var text = await _localizationService.GetResourceAsync(resourceKey);
            warnings.Add(args.Length > 0 ? string.Format(text, args) : text);
        }
    }

    private async Task<(int StoreScope, Store CurrentStore)> GetStoreScopeAsync()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // A scope of 0, or an id with no matching store, falls back to the current store. The
        // returned scope keeps the original value, so 0 still means all stores.
        var store = storeScope <= 0 ? null : await _storeService.GetStoreByIdAsync(storeScope);
        return (storeScope, store ?? await _storeContext.GetCurrentStoreAsync());
    }

    private async Task NotifyLicenceErrorsAsync()
    {
        var error = await _testDataPlugin.GetMessageAboutLicenceAsync();

        // Only a non-empty message raises a notification.
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(error);
        }
    }
}
