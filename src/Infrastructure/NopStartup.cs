using MelveVo.Plugin.Misc.FortnoxIntegration.Factories;
using MelveVo.Plugin.Misc.FortnoxIntegration.Logger;
using MelveVo.Plugin.Misc.FortnoxIntegration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace MelveVo.Plugin.Misc.FortnoxIntegration.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    #region Methods

    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration root of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        //Fortnox addresses: the host's configuration (section "Fortnox") overrides the defaults
        var fortnox = configuration.GetSection("Fortnox");
        FortnoxIntegrationDefaults.ApiBaseUrl = fortnox["ApiUrl"] ?? FortnoxIntegrationDefaults.ApiBaseUrl;
        FortnoxIntegrationDefaults.AuthorizeUrl = fortnox["AuthorizeUrl"] ?? FortnoxIntegrationDefaults.AuthorizeUrl;
        FortnoxIntegrationDefaults.TokenUrl = fortnox["TokenUrl"] ?? FortnoxIntegrationDefaults.TokenUrl;
        FortnoxIntegrationDefaults.LicenceServerUrl = fortnox["LicenceServerUrl"] ?? FortnoxIntegrationDefaults.LicenceServerUrl;

        //http client
        services.AddHttpClient<FortnoxHttpClient>().WithProxy();

        services.AddScoped<IFortnoxIntegrationService, FortnoxIntegrationService>();
        services.AddScoped<IFortnoxOrderSyncService, FortnoxOrderSyncService>();
        services.AddScoped<IFortnoxLogService, FortnoxLogService>();
        services.AddScoped<IFortnoxTaxMappingService, FortnoxTaxMappingService>();
        services.AddScoped<IFortnoxStateService, FortnoxStateService>();
        services.AddScoped<FortnoxInvoiceBuilder>();
        services.AddScoped<FortnoxModelFactory>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000; 

    #endregion Methods
}
