// Stand-in for nopCommerce (Nop.Services): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

/// <summary>
/// Extensions
/// </summary>
public static class Extensions
{
    /// <summary>
    /// A select list of the enum's members (value = the member's int, text = its localized name)
    /// </summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("An enumeration type is required.", nameof(enumObj));

        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
        var items = new List<SelectListItem>();
        foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
        {
            var id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            if (valuesToExclude?.Contains(id) == true)
                continue;

            items.Add(new SelectListItem
            {
                Value = id.ToString(CultureInfo.InvariantCulture),
                Text = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString()
            });
        }

        var selected = markCurrentAsSelected ? Convert.ToInt32(enumObj, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : null;

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selected);
    }
}
