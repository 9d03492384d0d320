/*
 * Decides, for each nopCommerce admin widget zone, whether to render Fortnox sync UI for orders.
 * The order list zone only checks the ManageSync permission. The order details buttons zone goes
 * through GetOrderDetailsButtonsAsync, which hides the button once the order's sync record reports
 * it as exported. The order details block zone loads the sync record and refunds, builds a
 * FortnoxOrderSyncModel through the model factory and sets the permission and payment flags on it.
 * Each failed check or unhandled zone yields empty content rather than an error, and exceptions
 * inside the try blocks are logged only when the store's showDebugInfo setting is on.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;
using MelveVo.Plugin.Misc.FortnoxIntegration.Factories;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Components;

/// <summary>
/// Renders a button group on the admin order list (bulk synk) and order detail
/// (statusfält + åtgärdsknappar).
/// </summary>
[ViewComponent(Name = "FortnoxIntegration")]
public class FortnoxIntegrationViewComponent : NopViewComponent
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly FortnoxModelFactory _modelFactory;
    private readonly IFortnoxIntegrationService _integrationService;
    private readonly IFortnoxLogService _logService;
    private readonly IFortnoxOrderSyncService _orderSyncService;
    private readonly IFortnoxStateService _stateService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderService _orderService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;

    public FortnoxIntegrationViewComponent(ZENDATRALogger zendatraLogger,
        FortnoxModelFactory modelFactory,
        IFortnoxIntegrationService fortnoxIntegrationService,
        IFortnoxLogService logService,
        IFortnoxOrderSyncService orderSyncService,
        IFortnoxStateService stateService,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        IPermissionService permissionService,
        ISettingService settingService,
        IStoreService storeService,
        IWorkContext workContext)
    {
        _zendatraLogger = zendatraLogger;
        _modelFactory = modelFactory;
        _integrationService = fortnoxIntegrationService;
        _logService = logService;
        _orderSyncService = orderSyncService;
        _stateService = stateService;
        _genericAttributeService = genericAttributeService;
        _orderService = orderService;
        _permissionService = permissionService;
        _settingService = settingService;
        _storeService = storeService;
        _workContext = workContext;
    }

    /// <summary>
    /// Returns empty content unless the user has ManageSync, the order exists and its store's
    /// settings are enabled and configured; settings are loaded with order.StoreId, so each order
    /// is judged by its own store's configuration.
    /// </summary>
    protected virtual async Task<IViewComponentResult> GetOrderDetailsButtonsAsync(int orderId)
    {
        if (!await _permissionService.AuthorizeAsync(FortnoxPermissions.ManageSync))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order is null)
            return Content(string.Empty);

        var settings = await _stateService.LoadSettingsAsync(order.StoreId);
        if (!_integrationService.IsEnabledAndConfigured(settings))
            return Content(string.Empty);

        // Ordern finns redan i Fortnox — inget att synka här (visas i status- och åtgärdsblocket).
        try
        {
            // Any exception from the lookup or the view falls to the catch and ends in empty
            // content, so a failure hides the button instead of breaking the order page.
            if ((await _orderSyncService.GetByOrderIdAsync(order.Id)).IsExported())
                return Content(string.Empty);
            return View(FortnoxDefaults.ORDER_DETAILS_BUTTONS_VIEW_COMPONENT, order.Id);
        }
        catch (Exception ex)
        {
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Fortnox - couldn't load buttons for order {order.Id}: {ex.Message}");
        }

        return Content(string.Empty);
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData = null)
    {
        if (widgetZone.Equals(AdminWidgetZones.OrderListButtons))
        {
            if (!await _permissionService.AuthorizeAsync(FortnoxPermissions.ManageSync))
                return Content(string.Empty);

            return View(FortnoxDefaults.ORDER_LIST_BUTTONS_VIEW_COMPONENT);
        }

        if (widgetZone.Equals(AdminWidgetZones.OrderDetailsButtons))
        {
            // The admin OrderModel arrives as additionalData; anything else, or a model with Id 0,
            // renders nothing.
            if (additionalData is not OrderModel model || model.Id == 0)
                return Content(string.Empty);

            return await GetOrderDetailsButtonsAsync(model.Id);
        }

        // Any zone other than the three handled here renders nothing.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock))
            return Content(string.Empty);

        if (additionalData is not OrderModel orderModel || orderModel.Id == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(FortnoxPermissions.ManageSync))
            return Content(string.Empty);

        var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
        if (order is null)
            return Content(string.Empty);

        // isEnabled is kept instead of returning early: with the plugin disabled, the block still
        // shows when a sync record exists, while every action gated on isEnabled is switched off.
        var settings = await _stateService.LoadSettingsAsync(order.StoreId);
        var isEnabled = _integrationService.IsEnabledAndConfigured(settings);

        try
        {
            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            // Pluginet avstängt eller ej konfigurerat och ingen synkpost finns → ingen visning.
            if (!isEnabled && record is null)
                return Content(string.Empty);

            var canEdit = await _permissionService.AuthorizeAsync(FortnoxPermissions.ManageSync);
            var canViewLog = await _permissionService.AuthorizeAsync(FortnoxPermissions.ViewLog);

            var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);

            // With a record, the factory builds the full model, including the store name (null
            // when the store lookup finds nothing) and the refunds; without one, the model carries
            // only the order id and custom order number.
            var detailsModel = record is not null
                ? await _modelFactory.PrepareSyncModelAsync(record, order, (await _storeService.GetStoreByIdAsync(record.StoreId))?.Name, refunds)
                : new FortnoxOrderSyncModel { OrderId = order.Id, CustomOrderNumber = order.CustomOrderNumber };

            detailsModel.IsEnabled = isEnabled;
            detailsModel.CanEdit = canEdit;
            detailsModel.CanViewLog = canViewLog;
            // The log count is only queried for users with ViewLog; everyone else gets 0.
            detailsModel.LogCount = canViewLog ? await _logService.CountByOrderAsync(order.Id) : 0;
            // Payment registration is offered only when all of these hold: edit right, plugin
            // enabled, record Uploaded with an invoice, the order counted as paid by
            // FortnoxInvoiceBuilder.IsPaid, and payment not already Registered. A null record
            // fails the status comparison, so record.HasInvoice() is never reached with null.
            detailsModel.CanRegisterPayment = canEdit && isEnabled && record?.Status == FortnoxSyncStatus.Uploaded
                                              && record.HasInvoice()
                                              && FortnoxInvoiceBuilder.IsPaid(order)
                                              && record.PaymentSyncStatus != FortnoxPaymentSyncStatus.Registered;

            // Every refund model gets the same flag, canEdit && isEnabled, so refund actions
            // disappear while the plugin is disabled.
            foreach (var refund in refunds)
                detailsModel.Refunds.Add(await _modelFactory.PrepareRefundModelAsync(refund, canEdit && isEnabled));

            // The flag is read from a bool generic attribute on the current admin customer, stored
            // under NopCustomerDefaults.AdminAreaGeneralAttribute.
            ViewBag.ShowAccountNumber = await _genericAttributeService
                .GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaGeneralAttribute);

            return View(FortnoxDefaults.ORDER_DETAILS_VIEW_COMPONENT, detailsModel);
        }
        catch (Exception ex)
        {
            // settings was loaded before the try, so it is available here; without showDebugInfo
            // the exception is dropped without a log entry and the block is simply not shown.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"Fortnox - couldn't load order sync block for order {order.Id}: {ex.Message}");
        }

        return Content(string.Empty);
    }
}
