// Stand-in for nopCommerce (Nop.Core.Infrastructure): written from the plugin's calls, not nopCommerce's code.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Access to the engine (the application's service provider)
/// </summary>
public static class EngineContext
{
    public static NopEngine Current { get; } = new();
}

/// <summary>
/// Resolves services from the scope in use: a scope opened with CreateScope, else the current HTTP
/// request's scope, else the application's root provider
/// </summary>
public class NopEngine
{
    private static readonly AsyncLocal<IServiceProvider> _ambientProvider = new();
    private IServiceProvider _serviceProvider;

    /// <summary>
    /// Sets the application's root service provider (called once by the host or a test after building it)
    /// </summary>
    public void ConfigureServiceProvider(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Opens a service scope that Resolve uses until it is disposed (background work, tests)
    /// </summary>
    public AsyncServiceScope CreateScope()
    {
        var scope = GetRootProvider().CreateAsyncScope();
        var previous = _ambientProvider.Value;
        _ambientProvider.Value = scope.ServiceProvider;

        return new AsyncServiceScope(new AmbientScope(scope, () => _ambientProvider.Value = previous));
    }

    protected IServiceProvider GetRootProvider()
    {
        return _serviceProvider ?? throw new InvalidOperationException("EngineContext.Current has no service provider; call ConfigureServiceProvider.");
    }

    protected virtual IServiceProvider GetServiceProvider()
    {
        if (_ambientProvider.Value is { } ambient)
            return ambient;

        var root = GetRootProvider();

        return root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? root;
    }

    public T Resolve<T>() where T : class
    {
        return GetServiceProvider().GetRequiredService<T>();
    }

    private sealed class AmbientScope : IServiceScope, IAsyncDisposable
    {
        private readonly AsyncServiceScope _scope;
        private readonly Action _restore;

        public AmbientScope(AsyncServiceScope scope, Action restore)
        {
            _scope = scope;
            _restore = restore;
        }

        public IServiceProvider ServiceProvider => _scope.ServiceProvider;

        public void Dispose()
        {
            _restore();
            _scope.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            _restore();

            return _scope.DisposeAsync();
        }
    }
}
