using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Attachments;

/// <summary>
/// Fetches the image file of a product picture.
/// </summary>
public static class ProductImageFetcher
{
    /// <summary>The fetched file, or the reason it could not be fetched.</summary>
    public record Result(bool Ok, byte[] Content, string Error, string MimeType = null);

    public static async Task<Result> FetchAsync(WooFileDownloader downloader, string url, CancellationToken cancellationToken = default)
    {
        var (bytes, mimeType, error) = await downloader.DownloadAsync(url, 0, cancellationToken);

        return new Result(bytes != null, bytes, error, mimeType);
    }
}
