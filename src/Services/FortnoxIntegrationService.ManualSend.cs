using MelveVo.Plugin.Misc.FortnoxIntegration.Domain;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Services;

/// <summary>
/// Synchronizes orders and refunds with Fortnox
/// </summary>
public partial class FortnoxIntegrationService : IFortnoxIntegrationService
{
    #region Methods

    /// <summary>
    /// Uploads the document for an order on demand, serialized with the scheduled task through
    /// a store-wide lock with a bounded wait
    /// </summary>
    /// <param name="orderId">Nop order identifier</param>
    /// <returns>No error on success; otherwise a description of why the order was not uploaded</returns>
    public async Task<(FortnoxOrderSync, string)> SendDocumentManuallyAsync(int orderId)
    {
        var row = await _orderSyncService.GetByOrderIdAsync(orderId);
        if (row is null || row.Status != FortnoxSyncStatus.Uploaded || !row.HasInvoice())
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotUploaded");

        //the settings gate applies to manual uploads exactly as to the scheduled task
        var settings = await _stateService.LoadSettingsAsync(row.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotConfigured");

        var cannotUpload = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(cannotUpload))
            return (row, cannotUpload);

        //the store-wide lock keeps manual uploads and the scheduled task apart, while the bounded wait keeps
        //a web request from stalling - if the lock is taken, the caller is told to retry
        var gate = GetStoreLock(row.StoreId);
        if (!await gate.WaitAsync(FortnoxIntegrationDefaults.ManualRunWait))
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.Busy");

        try
        {
            row = await _orderSyncService.GetByOrderIdAsync(orderId);
            if (row is null || row.Status != FortnoxSyncStatus.Uploaded || !row.HasInvoice())
                return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotUploaded");

            var connection = await CreateConnectionAsync(settings, row.StoreId);
            var result = await SendDocumentAsync(row, null, settings, connection, true);

            return (row, !result.Success || !string.IsNullOrEmpty(result.Error) ? result.Error ?? "n/a" : null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Uploads a return's credit document on demand, serialized with the scheduled task and manual order retry
    /// through the same store-wide lock
    /// </summary>
    /// <param name="refundId">Refund sync row identifier</param>
    /// <returns>Null on success; otherwise a description of why the document could not be sent</returns>
    public async Task<(FortnoxRefundSync, string)> SendRefundManuallyAsync(int refundId)
    {
        var row = await _orderSyncService.GetRefundByIdAsync(refundId);
        if (row is null)
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotUploaded");

        //a Created row cannot be uploaded manually
        if (row.Status == FortnoxRefundStatus.Created)
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.RefundCreated");

        //the settings gate applies to manual uploads exactly as to the scheduled task
        var settings = await _stateService.LoadSettingsAsync(row.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotConfigured");

        var cannotUpload = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(cannotUpload))
            return (row, cannotUpload);

        var gate = GetStoreLock(row.StoreId);
        if (!await gate.WaitAsync(FortnoxIntegrationDefaults.ManualRunWait))
            return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.Busy");

        try
        {
            row = await _orderSyncService.GetRefundByIdAsync(refundId);
            if (row is null)
                return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.NotUploaded");

            //re-checked under the lock
            if (row.Status == FortnoxRefundStatus.Created)
                return (row, "Plugins.MelveVo.FortnoxIntegration.Upload.RefundCreated");

            if (row.Status != FortnoxRefundStatus.Failed)
                row.Attempts = 0;

            //a manual upload always moves the row to Pending before sending it
            row.Status = FortnoxRefundStatus.Pending;

            var connection = await CreateConnectionAsync(settings, row.StoreId);
            var result = await SendRefundAsync(row, settings, connection, UploadSource.Manual);

            return (row, result.success == true ? null : row.LastError ?? "n/a");
        }
        finally
        {
            gate.Release();
        }
    }

    #endregion
}
