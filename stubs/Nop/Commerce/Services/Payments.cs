// Stand-in for nopCommerce (Nop.Services.Payments): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>
/// A payment method plugin
/// </summary>
public interface IPaymentMethod : IPlugin
{
}

/// <summary>
/// The payment methods registered in DI; the active ones are those in PaymentSettings.ActivePaymentMethodSystemNames of the store
/// </summary>
public interface IPaymentPluginManager
{
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);

    Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);

    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
}

public class PaymentPluginManager : IPaymentPluginManager
{
    private readonly IEnumerable<IPaymentMethod> _paymentMethods;
    private readonly ISettingService _settingService;

    public PaymentPluginManager(IEnumerable<IPaymentMethod> paymentMethods, ISettingService settingService)
    {
        _paymentMethods = paymentMethods;
        _settingService = settingService;
    }

    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
        Task.FromResult<IList<IPaymentMethod>>(_paymentMethods.ToList());

    public virtual async Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0)
    {
        var active = (await _settingService.LoadSettingAsync<PaymentSettings>(storeId)).ActivePaymentMethodSystemNames ?? new List<string>();
        return _paymentMethods
            .Where(method => active.Contains(method.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase))
            .ToList();
    }

    public virtual Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
        Task.FromResult(_paymentMethods.FirstOrDefault(method =>
            string.Equals(method.PluginDescriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));
}

/// <summary>
/// A plain payment method of the stand-in shop (nothing is charged)
/// </summary>
public class StandInPaymentMethod : BasePlugin, IPaymentMethod
{
    public const string CheckMoneyOrder = "Payments.CheckMoneyOrder";
    public const string Manual = "Payments.Manual";

    public StandInPaymentMethod(string systemName, string friendlyName) =>
        PluginDescriptor = new PluginDescriptor { SystemName = systemName, FriendlyName = friendlyName };
}
