// Stand-in for nopCommerce (Nop.Core): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Localization;

namespace Nop.Core;

/// <summary>
/// The context of the current work: sign-in is not rebuilt, so the current customer is the seeded
/// administrator (the first Customer row)
/// </summary>
public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();

    /// <summary>
    /// The working language: the first published language (display order, then id)
    /// </summary>
    Task<Language> GetWorkingLanguageAsync();
}

public class WorkContext : IWorkContext
{
    private readonly IRepository<Customer> _customerRepository;
    private readonly ILanguageService _languageService;
    private Customer _cachedCustomer;
    private Language _cachedLanguage;

    public WorkContext(IRepository<Customer> customerRepository, ILanguageService languageService)
    {
        _customerRepository = customerRepository;
        _languageService = languageService;
    }

    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        return _cachedCustomer ??= (await _customerRepository.GetAllAsync(query => query.OrderBy(c => c.Id).Take(1)))
            .FirstOrDefault();
    }

    public virtual async Task<Language> GetWorkingLanguageAsync()
    {
        return _cachedLanguage ??= (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();
    }
}
