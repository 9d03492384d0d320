// Stand-in for nopCommerce (Nop.Services.Payments): written from the plugin's calls, not nopCommerce's code.
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>
/// A payment method plugin
/// </summary>
public interface IPaymentMethod : IPlugin
{
}

/// <summary>
/// The payment methods registered in DI
/// </summary>
public interface IPaymentPluginManager
{
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync();

    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
}

public class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IEnumerable<IPaymentMethod> _paymentMethods;

    public PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods) => _paymentMethods = paymentMethods;

    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync() =>
        Task.FromResult<IList<IPaymentMethod>>(_paymentMethods.ToList());

    public virtual Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
        Task.FromResult(_paymentMethods.FirstOrDefault(method =>
            string.Equals(method.PluginDescriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));
}

/// <summary>
/// A plain payment method of the stand-in shop (nothing is charged)
/// </summary>
public class StandInPaymentMethod : BasePlugin, IPaymentMethod
{
    public StandInPaymentMethod(string systemName, string friendlyName) =>
        PluginDescriptor = new PluginDescriptor { SystemName = systemName, FriendlyName = friendlyName };
}
