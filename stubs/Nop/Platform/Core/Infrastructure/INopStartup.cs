// Stand-in for nopCommerce (Nop.Core.Infrastructure): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// A plugin's start-up: registers its services and middleware
/// </summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    void Configure(IApplicationBuilder application);

    int Order { get; }
}
