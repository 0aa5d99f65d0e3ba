/*
 * Holds the English texts of failed downloads: full sentences that end in a full stop, and
 * openings that end in a space so a value can be put after them.
 */
namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Message parts of failed downloads
/// </summary>
public static class DownloadMessages
{
    public const string EmptyUrl = "The address is empty";
    /// <summary>
    /// Ends in a space, so appending a status of 404 gives "The server answered with HTTP status
    /// 404".
    /// </summary>
    public const string StatusCodeError = "The server answered with HTTP status ";
    /// <summary>
    /// Joined with a limit of 5 and then ImageMegabytes, it reads "The image is larger than 5MB",
    /// with no space between number and unit.
    /// </summary>
    public const string ExceedsImageSize = "The image is larger than ";
    public const string ImageMegabytes = "MB";
    public const string WrongFileType = "The file type ";
    public const string NotAnImage = "is not an image";
    public const string NoType = "no content type";
    public const string ServerReturned = "The server returned ";
    public const string EmptyDownload = "The download is empty.";
    public const string DownloadTimedOut = "The download timed out.";
    public const string DownloadInvalidAddress = "The download address is not a valid absolute URL.";
    public const string ArchiveEndpointReplied = "The download address answered with HTTP status ";
    public const string DownloadOverLimit = "The file is larger than ";
    public const string ReportedHTML = "The server answered with an HTML page instead of the file.";
    public const string DownloadArchiveEmpty = "The downloaded file is empty.";
    public const string DownloadArchiveTimedOut = "The file download timed out.";
}
