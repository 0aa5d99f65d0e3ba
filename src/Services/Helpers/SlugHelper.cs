using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Services.Seo;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Slug export and migration helpers.
/// </summary>
public class SlugHelper
{
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly SeoSettings _seoSettings;

    public SlugHelper(
        IUrlRecordService urlRecordService,
        SeoSettings seoSettings)
    {
        _urlRecordService = urlRecordService;
        _seoSettings = seoSettings;
    }

    /// <summary>
    /// Stores a target slug for the entity: the source WooCommerce slug when
    /// provided, otherwise one based on the name.
    /// </summary>
    public virtual async Task<string> EnsureSlugAsync<T>(T entity, string? slug, string? name, int languageId = 0)
        where T : BaseEntity, ISlugSupported
    {
        // WooCommerce slugs may arrive percent-encoded; decode them first.
        slug = DecodeSlug(slug);

        var slugValue = CommonHelper.EnsureMaximumLength(
            string.IsNullOrWhiteSpace(slug) ? name : slug.Trim(),
            WooCommerceMigrationDefaults.NewSlugMaxLength);

        var seName = await _urlRecordService.ValidateSeNameAsync(entity, slugValue, name, true);

        await _urlRecordService.SaveSlugAsync(entity, seName, languageId);

        // Keep the original source slug as an inactive URL record when it
        // differs from the saved one, is not reserved and is still free.
        if (languageId == default &&
            !string.IsNullOrWhiteSpace(slug))
        {
            var original = slug.Trim().ToLowerInvariant();

            if (!string.Equals(seName, original, StringComparison.OrdinalIgnoreCase) &&
                original.Length <= 400 &&
                _seoSettings.ReservedUrlRecordSlugs?.Contains(original, StringComparer.OrdinalIgnoreCase) != true &&
                await _urlRecordService.GetBySlugAsync(original) is null)
            {
                await _urlRecordService.InsertUrlRecordAsync(new UrlRecord
                {
                    EntityId = entity.Id,
                    EntityName = typeof(T).Name,
                    Slug = original,
                    LanguageId = default,
                    IsActive = false
                });
            }
        }

        return seName;
    }

    public virtual async Task<string> ToSlugAsync(string? name)
    {
        var seName = await _urlRecordService.GetSeNameAsync(name ?? string.Empty, true, false);

        return string.IsNullOrEmpty(seName) ? GetShortHash(name) : seName;
    }

    protected static string GetShortHash(string? text)
    {
        var hash = WooRestClient.GetHash(text);

        return hash[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Turns a percent-encoded WooCommerce slug back into plain text.
    /// </summary>
    public static string? DecodeSlug(string? slug)
    {
        if (string.IsNullOrWhiteSpace(slug) || !slug.Contains('%'))
            return slug;

        try
        {
            return Uri.UnescapeDataString(slug);
        }
        catch (UriFormatException)
        {
            return slug;
        }
    }
}
