// Stand-in for nopCommerce (Nop.Web.Framework.Infrastructure.Extensions): written from the plugin's calls, not nopCommerce's code.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class HttpClientBuilderExtensions
{
    /// <summary>
    /// Would route the client through the store's configured proxy; no proxy is configured here
    /// </summary>
    public static IHttpClientBuilder WithProxy(this IHttpClientBuilder httpClientBuilder)
    {
        return httpClientBuilder;
    }
}
