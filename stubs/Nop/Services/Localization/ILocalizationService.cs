// Stand-in for nopCommerce's Nop.Services.Localization.ILocalizationService: texts by resource key.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nop.Services.Localization;

public partial interface ILocalizationService
{
    /// <summary>
    /// Gets the text of a resource key in the working language; the key itself when there is none
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Adds resources or updates their texts, for one language or (null) for every language
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    Task DeleteLocaleResourcesAsync(IList<string> resourceNames);

    Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
}
