// Stand-in for nopCommerce's localized enum names: resource "Enums.{enum type}.{value}", else the value's name.
using System.Threading.Tasks;

namespace Nop.Services.Localization;

public static class LocalizationServiceExtensions
{
    public static async Task<string> GetLocalizedEnumAsync<TEnum>(this ILocalizationService localizationService, TEnum enumValue)
        where TEnum : struct
    {
        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var text = await localizationService.GetResourceAsync(key);

        return string.IsNullOrEmpty(text) || text == key ? enumValue.ToString() : text;
    }
}
