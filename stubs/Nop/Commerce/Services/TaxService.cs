// Stand-in for nopCommerce (Nop.Services.Tax): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

/// <summary>
/// VAT rates by tax category and country (the stand-in's fixed-rate tax provider)
/// </summary>
public interface ITaxService
{
    /// <summary>
    /// The percentage for the country, else the category's rate for any country (CountryId 0), else 0
    /// </summary>
    Task<decimal> GetTaxRateAsync(int taxCategoryId, int countryId);
}

public class TaxService : ITaxService
{
    private readonly IRepository<TaxRate> _taxRateRepository;

    public TaxService(IRepository<TaxRate> taxRateRepository) => _taxRateRepository = taxRateRepository;

    public virtual async Task<decimal> GetTaxRateAsync(int taxCategoryId, int countryId)
    {
        if (taxCategoryId <= 0)
            return 0;

        var rates = await _taxRateRepository.GetAllAsync(query =>
            query.Where(r => r.TaxCategoryId == taxCategoryId && (r.CountryId == countryId || r.CountryId == 0)));

        return (rates.FirstOrDefault(r => r.CountryId == countryId && countryId != 0)
            ?? rates.FirstOrDefault(r => r.CountryId == 0))?.Percentage ?? 0;
    }
}
