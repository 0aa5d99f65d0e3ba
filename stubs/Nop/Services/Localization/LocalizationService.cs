// Stand-in for nopCommerce's Nop.Services.Localization.LocalizationService: LocaleStringResource rows, the first language being the working one.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial class LocalizationService : ILocalizationService
{
    protected static readonly CacheKey _resourcesCacheKey = new("Nop.localestringresource.all.", "Nop.localestringresource.");

    protected readonly IRepository<Language> _languageRepository;
    protected readonly IRepository<LocaleStringResource> _lsrRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public LocalizationService(IRepository<Language> languageRepository,
        IRepository<LocaleStringResource> lsrRepository,
        IStaticCacheManager staticCacheManager)
    {
        _languageRepository = languageRepository;
        _lsrRepository = lsrRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    /// <summary>
    /// Gets the texts of the working language (the published language first by display order) by lower-case key
    /// </summary>
    protected virtual Task<Dictionary<string, string>> GetWorkingLanguageResourcesAsync() =>
        _staticCacheManager.GetAsync(_resourcesCacheKey, async () =>
        {
            var language = await _languageRepository.Table.OrderByDescending(item => item.Published)
                .ThenBy(item => item.DisplayOrder).ThenBy(item => item.Id).FirstOrDefaultAsync();
            var resources = await _lsrRepository.Table.Where(resource => resource.LanguageId == (language == null ? 0 : language.Id)).ToListAsync();

            return resources.GroupBy(resource => resource.ResourceName.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().ResourceValue);
        });

    protected virtual async Task<IList<int>> GetLanguageIdsAsync(int? languageId) =>
        languageId.HasValue ? new List<int> { languageId.Value } : await _languageRepository.Table.Select(language => language.Id).ToListAsync();

    #endregion

    #region Methods

    public virtual async Task<string> GetResourceAsync(string resourceKey)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return string.Empty;

        var resources = await GetWorkingLanguageResourcesAsync();

        return resources.TryGetValue(resourceKey.Trim().ToLowerInvariant(), out var value) ? value : resourceKey;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        foreach (var id in await GetLanguageIdsAsync(languageId))
        {
            var existing = (await _lsrRepository.Table.Where(resource => resource.LanguageId == id).ToListAsync())
                .GroupBy(resource => resource.ResourceName.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var (name, value) in resources)
            {
                if (!existing.TryGetValue(name.ToLowerInvariant(), out var resource))
                    await _lsrRepository.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                else if (resource.ResourceValue != value)
                {
                    resource.ResourceValue = value;
                    await _lsrRepository.UpdateAsync(resource);
                }
            }
        }

        await _staticCacheManager.RemoveByPrefixAsync(_resourcesCacheKey.Prefixes[0]);
    }

    public virtual async Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
    {
        var names = resourceNames.Select(name => name.ToLowerInvariant()).ToList();
        await _lsrRepository.DeleteAsync(resource => names.Contains(resource.ResourceName.ToLower()));
        await _staticCacheManager.RemoveByPrefixAsync(_resourcesCacheKey.Prefixes[0]);
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
    {
        await _lsrRepository.DeleteAsync(resource => resource.ResourceName.StartsWith(resourceNamePrefix));
        await _staticCacheManager.RemoveByPrefixAsync(_resourcesCacheKey.Prefixes[0]);
    }

    #endregion
}
