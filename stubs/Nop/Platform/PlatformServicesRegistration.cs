// Stand-in for nopCommerce (Nop): written from the plugin's calls, not nopCommerce's code.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.FileProviders;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;

namespace Nop;

/// <summary>
/// Registers the platform part of the stand-in (H3)
/// </summary>
public static class PlatformServicesRegistration
{
    /// <summary>
    /// Adds the platform services (cache and file provider singletons, the rest scoped) and the
    /// stand-in's own settings classes
    /// </summary>
    public static IServiceCollection AddNopPlatformServices(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();

        services.TryAddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.TryAddSingleton<INopFileProvider>(provider =>
            new NopFileProvider(provider.GetService<IHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));

        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();

        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<NotificationService>();
        services.AddScoped<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();

        // Only the ISettings classes in the assembly that declares ISettings are registered here.
        // nopCommerce registers every settings class it finds in its loaded assemblies. A plugin's
        // own settings class therefore needs a separate AddNopSettings call with the plugin's
        // assembly before it can be injected.
        return services.AddNopSettings(typeof(ISettings).Assembly);
    }

    /// <summary>
    /// Registers every ISettings class of the assembly as a scoped service loaded for the current store
    /// </summary>
    public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            types = exception.Types.Where(type => type != null).ToArray();
        }

        foreach (var type in types.Where(type => type.IsClass && !type.IsAbstract && typeof(ISettings).IsAssignableFrom(type)))
        {
            services.AddScoped(type, provider =>
            {
                var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;

                return provider.GetRequiredService<ISettingService>().LoadSettingAsync(type, storeId).GetAwaiter().GetResult();
            });
        }

        return services;
    }
}
