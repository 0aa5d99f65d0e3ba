// Stand-in for nopCommerce's enum select-list helper: one item per enum value (value = number, text = localized name).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services;

public static class ExtensionMethods
{
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
        int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
    {
        var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
        {
            var id = Convert.ToInt32(value);
            if (valuesToExclude?.Contains(id) == true)
                continue;

            // Without localization the text here is the value's bare ToString, whereas nopCommerce
            // splits the enum name into separate words.
            var text = localizationService != null ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
            items.Add(new SelectListItem(text, id.ToString()));
        }

        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}
