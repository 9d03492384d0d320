// Stand-in for nopCommerce (Nop.Services.Localization): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>
/// Languages
/// </summary>
public interface ILanguageService
{
    /// <summary>
    /// Languages by display order; only published ones unless showHidden (stores are not mapped: storeId is ignored)
    /// </summary>
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);

    Task<Language> GetLanguageByIdAsync(int languageId);
}

public class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        return await _languageRepository.GetAllAsync(query => query
            .Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));
    }

    public virtual Task<Language> GetLanguageByIdAsync(int languageId) =>
        _languageRepository.GetByIdAsync(languageId);
}
