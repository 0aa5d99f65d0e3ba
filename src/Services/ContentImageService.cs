/*
 * Rewrites image addresses inside page and post HTML so they point at nop pictures instead of the
 * woo site. ProcessAsync extracts the addresses, makes each absolute with Resolve and keeps only
 * those IsSiteImage accepts. An address already in the migration map with a live picture reuses
 * that picture's URL. The rest are downloaded once per map key under a parallelism limit, inserted
 * as pictures and saved to the map, so later calls for the same store reuse them. All chosen URLs
 * gather in one dictionary keyed by the address as written, which is applied to the HTML at the
 * end.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// Brings the images that woo writes inline in page and post content into nop.
/// </summary>
public class ContentImageService
{
    protected readonly IPictureService _pictureService;
    protected readonly MediaSettings _mediaSettings;
    protected readonly MigrationMapService _mapService;
    protected readonly WooFileDownloader _fileDownloader;

    public ContentImageService(
        IPictureService pictureService,
        MediaSettings mediaSettings,
        MigrationMapService mapService,
        WooFileDownloader fileDownloader)
    {
        _pictureService = pictureService;
        _mediaSettings = mediaSettings;
        _mapService = mapService;
        _fileDownloader = fileDownloader;
    }

    protected static Uri Resolve(string url, string siteUrl)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (url.StartsWith(@"//", StringComparison.Ordinal))
        {
            url = (siteUrl.StartsWith(@"https:", StringComparison.OrdinalIgnoreCase) ? @"https:" : @"http:") + url;
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            return absolute;
        }

        return Uri.TryCreate(siteUrl + @"/", UriKind.Absolute, out var siteRoot) &&
            Uri.TryCreate(siteRoot, url, out var relative)
                ? relative
                : null;
    }

    /// <summary>
    /// True only when the image host equals the site host once a leading WwwPrefix is dropped from
    /// both, ignoring case, or when the host ends with ".woocommerce.com". A null image, which
    /// Resolve returns on failure, gives false, so unresolved addresses are filtered out here.
    /// </summary>
    protected static bool IsSiteImage(Uri image, string siteUrl)
    {
        static string Bare(string host) =>
            host.StartsWith(WooCommerceMigrationDefaults.WwwPrefix, StringComparison.OrdinalIgnoreCase) ? host[WooCommerceMigrationDefaults.WwwPrefix.Length..] : host;

        if (image == null || !Uri.TryCreate(siteUrl, UriKind.Absolute, out var site))
        {
            return false;
        }

        return string.Equals(Bare(image.Host), Bare(site.Host), StringComparison.OrdinalIgnoreCase) ||
            image.Host.EndsWith(@".woocommerce.com", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the HTML with each woo image address replaced by its nop address.
    /// </summary>
    public virtual async Task<string> ProcessAsync(MigrationContext context, string html, string name)
    {
        var settings = context.Settings;
        if (string.IsNullOrEmpty(html) || settings.ContentImagesMode != ContentImagesMode.Download)
        {
            return html ?? string.Empty;
        }

        // The store's home URL wins; the configured site URL is used only when the store or its
        // HomeUrl is null.
        var siteUrl = MigrationSettingsService.NormalizeSiteUrl(context.Store?.HomeUrl ?? settings.SiteUrl);

        // Both forms are kept because replacement must match the text exactly as written, while
        // map keys and downloads use the resolved URL.
        var images = HtmlHelper.ExtractImageUrls(html)
            .Select(url => (Written: url, Url: Resolve(url, siteUrl)))
            .Where(image => IsSiteImage(image.Url, siteUrl))
            .ToList();
        if (images.Count == 0)
        {
            return html;
        }

        var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
        var toDownload = new List<(string Written, string Url, string Key)>();

        foreach (var image in images)
        {
            var url = image.Url.ToString();
            var key = WooKey.ForImage(url);

            //an image already recovered while migrating this store is reused rather than fetched again
            var map = await _mapService.GetAsync(context.StoreId, key);
            // A map entry whose picture no longer exists counts as missing, so the image is
            // downloaded again.
            var picture = map == null ? null : await _pictureService.GetPictureByIdAsync(map.NopEntityId);
            if (picture != null)
            {
                replacements[image.Written] = await _pictureService.GetPictureUrlAsync(picture.Id, showDefaultPicture: false);
                continue;
            }

            toDownload.Add((image.Written, url, key));
        }

        if (toDownload.Count > 0)
        {
            //one download per image, not per place it appears
            var unique = toDownload.GroupBy(item => item.Key, StringComparer.Ordinal).ToList();
            // Megabytes become bytes as a long, so 5 gives 5,242,880; a setting of zero or less
            // passes 0.
            var maxBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0;

            // The setting is clamped, so 0 allows one download at a time and 40 allows 16.
            using var gate = new SemaphoreSlim(Math.Clamp(settings.ImageDownloadParallelism, 1, 16));

            async Task<(IGrouping<string, (string Written, string Url, string Key)> Group, (byte[] Bytes, string Mime, string Error) Result)> RecoverAsync(
                IGrouping<string, (string Written, string Url, string Key)> group)
            {
                await gate.WaitAsync(context.CancellationToken);
                try
                {
                    return (group, await _fileDownloader.DownloadAsync(group.First().Url, maxBytes, context.CancellationToken));
                }
                finally
                {
                    gate.Release();
                }
            }

            // Results are handled one group at a time after every download has finished; an
            // exception from any download faults the whole call.
            foreach (var (group, result) in await Task.WhenAll(unique.Select(RecoverAsync)))
            {
                // Addresses whose download failed get no replacement and keep pointing at woo.
                if (result.Bytes == null)
                {
                    continue;
                }

                var (bytes, mime, _) = result;

                var isSvg = string.Equals(mime, MimeTypes.ImageSvg, StringComparison.OrdinalIgnoreCase);
                // SVG is skipped unless uploads allow it, and when kept it is inserted without
                // binary validation.
                if (isSvg && !_mediaSettings.AllowSvgUploads)
                {
                    continue;
                }

                var item = group.First();
                // Every picture from one piece of content gets an SE name built from the same
                // name, cut to 100 characters, with "image" used when the name is null.
                var seName = await _pictureService.GetPictureSeNameAsync(CommonHelper.EnsureMaximumLength(name ?? @"image", 100));
                var picture = await _pictureService.InsertPictureAsync(
                    bytes,
                    mime,
                    seName,
                    validateBinary: !isSvg);

                await _mapService.SaveAsync(context.StoreId, Domain.WooEntityType.SiteFile, item.Key, WooEntityMap.Picture,
                    picture.Id, context.Run.Id, true, extraJson: JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        [@"src"] = item.Url
                    }));

                var url = await _pictureService.GetPictureUrlAsync(picture.Id, showDefaultPicture: false);
                foreach (var (written, _, _) in group)
                {
                    replacements[written] = url;
                }
            }
        }

        return HtmlHelper.ReplaceImageUrls(html, replacements);
    }
}
