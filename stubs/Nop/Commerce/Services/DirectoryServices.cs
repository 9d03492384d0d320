// Stand-in for nopCommerce (Nop.Services.Directory): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);

    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);

    /// <summary>
    /// Countries by display order then name; unpublished ones only when showHidden
    /// </summary>
    Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false);
}

public class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

    public virtual Task<Country> GetCountryByIdAsync(int countryId) =>
        _countryRepository.GetByIdAsync(countryId);

    public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
            return null;

        var code = twoLetterIsoCode.Trim().ToUpperInvariant();
        return (await _countryRepository.GetAllAsync(query => query.Where(c => c.TwoLetterIsoCode.ToUpper() == code).Take(1)))
            .FirstOrDefault();
    }

    /// <summary>
    /// In this stub the method takes no language id and sorts by the stored name only, while
    /// nopCommerce's GetAllCountriesAsync also takes a language id.
    /// </summary>
    public virtual async Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false) =>
        await _countryRepository.GetAllAsync(query =>
            (showHidden ? query : query.Where(c => c.Published)).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name));
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
}

public class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository) => _currencyRepository = currencyRepository;

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) =>
        _currencyRepository.GetByIdAsync(currencyId);
}
