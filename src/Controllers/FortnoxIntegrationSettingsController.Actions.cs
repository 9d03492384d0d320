/*
 * Holds the configuration page's extra actions. Disconnect and ReloadLists handle Configure form
 * posts and are told apart by the name of the submitted button. ManualRunTask answers a post with
 * JSON, GetLogFile streams the log file, and the other actions redirect back to the configuration
 * page. Of these actions, only Disconnect reads the store scope. All of them need the
 * manage-settings permission.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Models;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Controllers
{
    public partial class FortnoxIntegrationSettingsController : BaseAdminController
    {
		#region Actions

		/// <summary>
		/// FormValueRequired selects this handler for a Configure post only when the form carries a
		/// disconnect value, so one URL serves several buttons.
		/// </summary>
		[HttpPost, ActionName("Configure"), FormValueRequired("disconnect")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Disconnect()
        {
            // The disconnect targets the store scope chosen on the page.
            var storeId = (await GetStoreScopeAsync()).StoreScope;
            var (disconnected, error) = await _fortnoxIntegrationService.DisconnectAsync(storeId);

            // On failure the service's error text is shown as it is; in both cases the user
            // returns to the configuration page.
            if (!disconnected)
            {
                _notificationService.ErrorNotification(error);
                return BackToConfiguration();
            }

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("FortnoxIntegration.Connection.Disconnected"));

            return BackToConfiguration();
        }

        [HttpPost, ActionName("Configure"), FormValueRequired("reloadlists")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ReloadLists()
        {
            await _fortnoxIntegrationService.ClearCacheAsync();

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("FortnoxIntegration.Reloaded"));

            return BackToConfiguration();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ManualRunTask()
        {
            try
            {
                var runResult = await _fortnoxIntegrationService.ExportOrdersAsync(waitForRun: true);
                string summary;
                // A busy run that processed nothing reports only the busy text. For example,
                // IsBusy with Processed 0 gives that text and no counts.
                if (runResult.IsBusy && runResult.Processed == 0)
                {
                    summary = await _localizationService.GetResourceAsync("FortnoxIntegration.OrderExport.RunIgnoredBecauseBusy");
                }
                else
                {
                    // The RunResult resource takes eight placeholders, filled in this order:
                    // processed, succeeded, failed, skipped, documents sent, payments registered,
                    // refunds created and orders marked paid.
                    summary = string.Format(
                        await _localizationService.GetResourceAsync("FortnoxIntegration.OrderExport.RunResult"),
                        runResult.Processed,
                        runResult.Succeeded,
                        runResult.Failed,
                        runResult.Skipped,
                        runResult.DocumentsSent,
                        runResult.PaymentsRegistered,
                        runResult.RefundsCreated,
                        runResult.OrdersMarkedPaid);

                    // A busy run that did process orders still shows the counts, followed by the
                    // busy text.
                    if (runResult.IsBusy)
                    {
                        summary += " " + await _localizationService.GetResourceAsync("FortnoxIntegration.OrderExport.RunIgnoredBecauseBusy");
                    }
                }

                // Errors are appended, separated by spaces, and any error sets success to false
                // even when counts were shown.
                if (runResult.Errors.Any())
                {
                    summary += " " + string.Join(" ", runResult.Errors);
                }

                return Json(new
                {
                    success = !runResult.Errors.Any(),
                    message = summary
                });
            }
            catch (Exception ex)
            {
                // Any exception becomes a JSON failure carrying its message, so the caller always
                // receives a success and message pair.
                return Json(new
                {
                    success = false,
                    message = "Error: " + ex.Message
                });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RestoreDefaultResources()
        {
            try
            {
                // Reinstalls the plugin's locale resources. A failure is shown as an error notice
                // built from the exception, and the page is shown again in both cases.
                await InstallLocaleResources.InstallAsync();
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("FortnoxIntegration.ResourcesRestored"));
            }
            catch (Exception ex)
            {
                await _notificationService.ErrorNotificationAsync(ex);
            }

            return BackToConfiguration();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();

            return BackToConfiguration();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result skips the download and returns to the page. Otherwise the bytes are
            // sent with the XML content type under the file name taken from the log's path.
            var logFile = await _zendatraLogger.ReadAllBytesAsync();

            if (logFile != null)
            {
                return File(logFile, MimeTypes.TextXml, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
            }

            return BackToConfiguration();
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // When renewal fails, errors are shown only if the plugin holds some, so a failure
            // with no errors produces no notice at all.
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        _notificationService.ErrorNotification(error);
                    }
                }
            }
            else
            {
                _notificationService.SuccessNotification("International trial has been extended by 14 days");
            }

            return BackToConfiguration();
        }

		#endregion Actions
    }
}
