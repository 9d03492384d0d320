// Stand-in for nopCommerce (Nop.Services.Security): written from the plugin's calls, not nopCommerce's code.
using Nop.Core;

namespace Nop.Services.Security;

/// <summary>
/// Permission checks: sign-in is not rebuilt, so they pass for the current customer (the seeded administrator)
/// </summary>
public interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

public class PermissionService : IPermissionService
{
    private readonly IWorkContext _workContext;

    public PermissionService(IWorkContext workContext)
    {
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
    {
        return !string.IsNullOrEmpty(permissionSystemName) && await _workContext.GetCurrentCustomerAsync() != null;
    }
}

/// <summary>
/// Permission system names
/// </summary>
public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }
}
