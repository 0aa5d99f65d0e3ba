/*
 * Fetches remote files for the migration over one shared HttpClient: DownloadAsync pulls product
 * images and DownloadFileAsync pulls export archives, each trying up to three times. Each attempt
 * gets its own timeout token linked to the caller's token, so only a per-attempt timeout counts as
 * a retryable failure, while the caller's cancellation ends the loop. Image downloads pass through
 * GetImageMimeType on the response headers, then the size limits, then LooksLikeImage on the body.
 * Archive downloads reject HTML bodies and take a file name from the response headers or the URL.
 */
using System.Buffers; 
using System.Net; 
using System.Net.Http; 
using System.Net.Http.Headers; 
using System.Net.Mime; 
using System.Threading; 
using Nop.Core;
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
/// <summary>Downloads store images and export archives over HTTP with retries</summary>
public class WooFileDownloader    
{
    #region Fields	
	/// <summary>
	/// Is used by both download methods. The constructor changes its timeout and default headers,
	/// so those changes affect every request sent through this instance.
	/// </summary>
	protected readonly HttpClient _httpClient;
    //Only image types Woo produces; anything else gets rejected instead of imported
    static readonly Dictionary<string, string> _extensionMimeTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = MimeTypes.ImagePng, [".webm"] = MimeTypes.ImageXWebm, [".jpeg"] = MimeTypes.ImageJpeg,
            [".jpg"] = MimeTypes.ImageJpeg, [".gif"] = MimeTypes.ImageGif, [".webp"] = MimeTypes.ImageWebp,
            [".bmp"] = MimeTypes.ImageBmp, [".svg"] = MimeTypes.ImageSvgXml, [".ico"] = MimeTypes.ImageXIcon,
            [".avif"] = MimeTypes.ImageXAvif
        };
    #endregion

    #region Ctor

    /// <summary>
    /// Setting Timeout on an HttpClient that has already sent a request throws, so the client must
    /// be passed in before it is used. The User-Agent is added to whatever default headers the
    /// client already has.
    /// </summary>
    public WooFileDownloader(HttpClient httpClient)
    {
        //image sizes can be large: never let httpclient cut a big download short itself, budget per attempt is handled below
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", WooCommerceMigrationDefaults.UserAgent);
        _httpClient = httpClient;
    }
    #endregion

    #region Methods

    #region Static Methods[INTERNAL]

    protected static string GetImageMimeType(MediaTypeHeaderValue contentType, string url)
    {
        var mediaType = contentType?.MediaType?.ToLowerInvariant();
        //some hosts serve images as text or javascript; treat them as jpeg and let the content check decide
        if (mediaType is MimeTypes.TextPlain or MimeTypes.ApplicationJavascript)
            mediaType = MimeTypes.ImageJpeg;
        // Text and JavaScript responses reach this point as JPEG, so LooksLikeImage will later
        // require JPEG leading bytes from them.
        if (!string.IsNullOrEmpty(mediaType) && mediaType.StartsWith(MediaTypeNames.Image.Jpeg[..6]))
            return mediaType;

        if (!string.IsNullOrEmpty(mediaType) && mediaType != MimeTypes.ApplicationOctetStream &&
            mediaType != MimeTypes.Binary && mediaType != MimeTypes.TextXml)
            return null;

        //no or a generic content type, so trust the extension
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        // An unknown or missing extension gives null from the map, which the caller reports as a
        // wrong file type.
        var extension = Path.GetExtension(path ?? string.Empty);
        return _extensionMimeTypes.GetValueOrDefault(extension);
    }
    /// <summary>
    /// Checks the leading bytes against the signature of the declared type. Any body under 4 bytes
    /// fails, SVG included.
    /// </summary>
    protected static bool LooksLikeImage(byte[] bytes, string mimeType)
    {
        if (bytes == null || bytes.Length < 4)
            return false;
        switch (mimeType)
        {
            case MimeTypes.ImageJpeg:
                return bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
            case MimeTypes.ImagePng:
                return bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            case MimeTypes.ImageGif:
                return bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46;
            case MimeTypes.ImageWebp:
                // WebP has to be at least 12 bytes because bytes 8 to 11 are checked as well as
                // the first four.
                return bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                       bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;
            case MimeTypes.ImageBmp:
                return bytes[0] == 0x42 && bytes[1] == 0x4D;
        }
        //svg is the only non binary type here, anything else masquerading as an image is HTML (an error or login page)
        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // Because && binds tighter than ||, a leading doctype is accepted only if the SVG literal
        // also appears within the first 512 bytes.
        if (mimeType == MimeTypes.ImageSvgXml)
            return head.StartsWith(FileSignatures.Svg.Literal, StringComparison.OrdinalIgnoreCase) ||
                   head.StartsWith(FileSignatures.Svg.Xml, StringComparison.OrdinalIgnoreCase) ||
                   head.StartsWith(FileSignatures.Svg.Doctype, StringComparison.OrdinalIgnoreCase) && head.Contains(FileSignatures.Svg.Literal, StringComparison.OrdinalIgnoreCase);
        return !head.StartsWith('<');
    }
    #endregion
            
    #region Public Methods

    /// <summary>Downloads an image with retries, checking its size, type and content</summary>
    public virtual async Task<(byte[] Bytes, string MimeType, string Error)> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(url))
            return (null, null, $"{DownloadMessages.EmptyUrl}.");
        string error = null;
        // Errors from a failed attempt are kept in error and overwritten by later attempts, so
        // only the last failure is reported.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // The linked source puts a 60-second limit on each attempt, covering both the
                // headers and the body read. It also still cancels when the caller's token does.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(60));
                // Reading only the headers first means an oversized declared length can be
                // rejected before the body is downloaded.
                using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    error = $"{DownloadMessages.StatusCodeError}{(int)response.StatusCode}";
                    //a 403, 404 or 410 is final for that URL
                    if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
                        return (null, null, error);
                }
                else
                {
                    // When Content-Length is absent the lifted comparison is false, so only the
                    // check after reading enforces the limit. A maxBytes of zero or less turns off
                    // both checks.
                    if (maxBytes > 0 && response.Content.Headers.ContentLength > maxBytes)
                        return (null, null, $"{DownloadMessages.ExceedsImageSize}{maxBytes / 1024 / 1024} {DownloadMessages.ImageMegabytes}.");
                    // Size is checked before type, so an oversized non-image is reported as too
                    // large.
                    var mimeType = GetImageMimeType(response.Content.Headers.ContentType, url);
                    if (string.IsNullOrEmpty(mimeType))
                        return (null, null, $"{DownloadMessages.WrongFileType}{response.Content.Headers.ContentType?.MediaType} {DownloadMessages.NotAnImage}.");
                    var bytes = await response.Content.ReadAsByteArrayAsync(attemptCts.Token);
                    // The megabyte figure uses integer division: 5,242,880 shows as 5, while
                    // 1,000,000 shows as 0.
                    if (maxBytes > 0 && bytes.Length > maxBytes)
                        return (null, null, $"{DownloadMessages.ExceedsImageSize}{maxBytes / 1024 / 1024} {DownloadMessages.ImageMegabytes}.");
                    if (bytes.Length == 0)
                        //a redirect to nothing or a truncated connection, fail rather than importing garbage
                        return (null, null, DownloadMessages.EmptyDownload);
                    if (!LooksLikeImage(bytes, mimeType))
                        return (null, null, $"{DownloadMessages.ServerReturned}{(response.Content.Headers.ContentType?.MediaType ?? DownloadMessages.NoType)} {DownloadMessages.NotAnImage}.");
                    return (bytes, mimeType, null);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's own cancellation is not caught here and propagates out of the
                // method.
                error = DownloadMessages.DownloadTimedOut;
            }
            catch (HttpRequestException exception)
            {
                error = exception.Message;
            }
            // Other error statuses such as 500, timeouts and transport errors fall through to this
            // wait and are retried. Cancelling the wait also throws to the caller.
            if (attempt < 3)
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken); //2s then 4s between attempts
        }
        return (null, null, error);
    }

    /// <summary>Downloads an export archive with retries, optionally with basic authorization</summary>
    public virtual async Task<(byte[] Bytes, string ContentType, string FileName, string Error)> DownloadFileAsync(string url, long maxBytes, string basicAuthorization, CancellationToken cancellationToken)
    {
        // The parsed uri is reused for the request and for the fallback file name.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return (null, null, null, DownloadMessages.DownloadInvalidAddress);
        string error = null;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Archives get 300 seconds per attempt instead of 60.
                attemptCts.CancelAfter(TimeSpan.FromSeconds(300));
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                // The header value is sent as given after the Basic scheme, so the caller must
                // provide the already-encoded credentials.
                if (!string.IsNullOrEmpty(basicAuthorization))
                    request.Headers.Authorization = new AuthenticationHeaderValue(DownloadAuthSchemes.Basic, basicAuthorization);
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                if (!response.IsSuccessStatusCode)
                {
                    error = $"{DownloadMessages.ArchiveEndpointReplied}{(int)response.StatusCode}";
                    //auth and missing endpoint errors never improve on retry
                    if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
                        return (null, null, null, error);
                }
                else
                {
                    // The same limit rules apply as for images: zero or less means no limit, and a
                    // missing length defers the check until after the read.
                    if (maxBytes > 0 && response.Content.Headers.ContentLength > maxBytes)
                        return (null, null, null, $"{DownloadMessages.DownloadOverLimit}{maxBytes / 1024 / 1024} {DownloadMessages.ImageMegabytes}.");
                    // A missing content type is treated as octet-stream, so only an explicit HTML
                    // type is rejected here.
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? MimeTypes.ApplicationOctetStream;
                    if (contentType.StartsWith(MimeTypes.TextHtml, StringComparison.OrdinalIgnoreCase))
                        //several security plugins answer a blocked request with a 200 html page instead of a 403
                        return (null, null, null, DownloadMessages.ReportedHTML);
                    var bytes = await response.Content.ReadAsByteArrayAsync(attemptCts.Token);
                    if (maxBytes > 0 && bytes.Length > maxBytes)
                        return (null, null, null, $"{DownloadMessages.DownloadOverLimit}{maxBytes / 1024 / 1024} {DownloadMessages.ImageMegabytes}.");
                    if (bytes.Length == 0)
                        return (null, null, null, DownloadMessages.DownloadArchiveEmpty);
                    // The RFC 5987 FileNameStar is preferred over the plain FileName.
                    var fileName = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName;
                    // The fallback takes the last unescaped URL segment, so
                    // "/exports/my%20store.zip" gives "my store.zip". A path ending in "/" gives
                    // an empty name.
                    fileName = string.IsNullOrWhiteSpace(fileName) ? Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)) : fileName.Trim('"');
                    return (bytes, contentType, fileName, null);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                error = DownloadMessages.DownloadArchiveTimedOut;
            }
            catch (HttpRequestException exception)
            {
                error = exception.Message;
            }
            // This uses the same 2-second and then 4-second backoff as image downloads.
            if (attempt < 3)
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
        }
        // This is reached only after three attempts have failed without a final status.
        return (null, null, null, error);
    }
    
    #endregion
    #endregion
}
