// Stand-in for nopCommerce's URL record service: slugs per entity and language, stored through a repository.
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Data;

namespace Nop.Services.Seo;

public partial interface IUrlRecordService
{
    Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0);
    Task<UrlRecord> GetBySlugAsync(string slug);
    Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported;
    Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported;
    Task InsertUrlRecordAsync(UrlRecord urlRecord);
    Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls);
}

public partial class UrlRecordService : IUrlRecordService
{
    /// <summary>Longest slug kept</summary>
    protected const int SeNameMaxLength = 200;

    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly SeoSettings _seoSettings;

    public UrlRecordService(IRepository<UrlRecord> urlRecordRepository, SeoSettings seoSettings)
    {
        _urlRecordRepository = urlRecordRepository;
        _seoSettings = seoSettings;
    }

    public virtual async Task<string> GetActiveSlugAsync(int entityId, string entityName, int languageId = 0)
    {
        var urlRecord = await _urlRecordRepository.Table
            .Where(ur => ur.EntityId == entityId && ur.EntityName == entityName && ur.LanguageId == languageId && ur.IsActive)
            .OrderByDescending(ur => ur.Id).FirstOrDefaultAsync();

        return urlRecord?.Slug ?? string.Empty;
    }

    public virtual Task<UrlRecord> GetBySlugAsync(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return Task.FromResult<UrlRecord>(null);

        return _urlRecordRepository.Table.Where(ur => ur.Slug == slug)
            .OrderByDescending(ur => ur.IsActive).ThenBy(ur => ur.Id).FirstOrDefaultAsync();
    }

    /// <summary>A slug made from seName (or name), free of reserved words and of other entities' slugs ("-2", "-3"… appended)</summary>
    public virtual async Task<string> ValidateSeNameAsync<T>(T entity, string seName, string name, bool ensureNotEmpty) where T : BaseEntity, ISlugSupported
    {
        if (string.IsNullOrWhiteSpace(seName) && !string.IsNullOrWhiteSpace(name))
            seName = name;

        // Both conversion flags are fixed here. nopCommerce's service reads them from the SEO
        // settings (ConvertNonWesternChars, AllowUnicodeCharsInUrls).
        seName = await GetSeNameAsync(seName, true, false);
        if (seName.Length > SeNameMaxLength)
            seName = seName[..SeNameMaxLength];

        if (string.IsNullOrEmpty(seName))
        {
            if (!ensureNotEmpty)
                return seName;

            seName = entity.Id.ToString();
        }

        var entityName = typeof(T).Name;
        var candidate = seName;
        for (var i = 2; ; i++)
        {
            var urlRecord = await GetBySlugAsync(candidate);
            var taken = urlRecord != null && !(urlRecord.EntityId == entity.Id && urlRecord.EntityName == entityName);
            var reserved = _seoSettings.ReservedUrlRecordSlugs?.Contains(candidate, System.StringComparer.OrdinalIgnoreCase) == true;
            if (!taken && !reserved)
                return candidate;

            candidate = $"{seName}-{i}";
        }
    }

    /// <summary>Makes the slug the entity's active one for the language, keeping earlier slugs inactive</summary>
    public virtual async Task SaveSlugAsync<T>(T entity, string slug, int languageId) where T : BaseEntity, ISlugSupported
    {
        var entityName = typeof(T).Name;
        var records = await _urlRecordRepository.Table
            .Where(ur => ur.EntityId == entity.Id && ur.EntityName == entityName && ur.LanguageId == languageId).ToListAsync();
        var active = records.Where(ur => ur.IsActive).OrderByDescending(ur => ur.Id).FirstOrDefault();

        if (string.IsNullOrWhiteSpace(slug))
        {
            if (active != null)
            {
                active.IsActive = false;
                await _urlRecordRepository.UpdateAsync(active);
            }

            return;
        }

        if (active != null && string.Equals(active.Slug, slug, System.StringComparison.OrdinalIgnoreCase))
            return;

        if (active != null)
        {
            active.IsActive = false;
            await _urlRecordRepository.UpdateAsync(active);
        }

        var earlier = records.FirstOrDefault(ur => !ur.IsActive && string.Equals(ur.Slug, slug, System.StringComparison.OrdinalIgnoreCase));
        if (earlier != null)
        {
            earlier.IsActive = true;
            await _urlRecordRepository.UpdateAsync(earlier);
        }
        else
            await InsertUrlRecordAsync(new UrlRecord { EntityId = entity.Id, EntityName = entityName, Slug = slug, LanguageId = languageId, IsActive = true });
    }

    public virtual Task InsertUrlRecordAsync(UrlRecord urlRecord) => _urlRecordRepository.InsertAsync(urlRecord);

    /// <summary>Lower-case letters, digits, "-" and "_"; spaces become "-"; accents dropped when converting non-western characters</summary>
    public virtual Task<string> GetSeNameAsync(string name, bool convertNonWesternChars, bool allowUnicodeCharsInUrls)
    {
        if (string.IsNullOrEmpty(name))
            return Task.FromResult(name ?? string.Empty);

        var text = name.Trim().ToLowerInvariant();
        if (convertNonWesternChars)
            text = new string(text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

        var sb = new StringBuilder();
        foreach (var c in text)
        {
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' || allowUnicodeCharsInUrls && char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (char.IsWhiteSpace(c))
                sb.Append('-');
        }

        return Task.FromResult(Regex.Replace(Regex.Replace(sb.ToString(), "-{2,}", "-"), "_{2,}", "_"));
    }
}
