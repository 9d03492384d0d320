/*
 * Runs on the nopCommerce scheduler: it confirms the plugin is installed, then exports orders
 * through the integration service, then deletes old log records. Each step has its own try block,
 * so an export failure is logged and cleanup still runs. A failed install check stops the whole
 * run.
 */
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    public class FortnoxIntegrationTask : IScheduleTask
    {
        public FortnoxIntegrationTask(IPluginService pluginService,
            IFortnoxIntegrationService fortnoxIntegrationService,
            IFortnoxLogService logService,
            ILogger logger)
        {
            _pluginService = pluginService;
            _fortnoxIntegrationService = fortnoxIntegrationService;
            _logService = logService;
            _logger = logger;
        }

        #region Fields

        /// <summary>
        /// The plugin lookup feeds the install check, and the two services do the work. _logger
        /// receives the exception from every catch in ExecuteAsync.
        /// </summary>
        private readonly IPluginService _pluginService;
        private readonly IFortnoxIntegrationService _fortnoxIntegrationService;
        private readonly IFortnoxLogService _logService;
        private readonly ILogger _logger;

        #endregion 

        #region Methods

        public async Task ExecuteAsync()
        {
            try
            {
                // Check that the plugin is installed before we do anything.

                var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

                // A null descriptor and one whose Installed is false both return before any export
                // or cleanup.
                if (plugin == null || !plugin.Installed)
                    return;
            } 
            catch (Exception exc)
            {
                await _logger.ErrorAsync("Fortnox Integration: Exception caught in scheduled task.", exc);

                return;
            }    

            try
            {
                // Export

                await _fortnoxIntegrationService.ExportOrdersAsync(null, false);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("Fortnox Integration: Exception caught in scheduled task.", exc);
            }            

            try
            {
                // Remove old logs.

                await _logService.DeleteOldRecordsAsync();
            }
            catch (Exception exc)
            {
                // This catch has its own message, whereas the install-check and export catches
                // share one, so only cleanup failures can be told apart in the log.
                await _logger.ErrorAsync("Fortnox Integration: Exception caught while deleting old log records.", exc);
            }
        }

        #endregion
    }
}
