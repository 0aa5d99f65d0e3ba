// Stand-in for nopCommerce's Nop.Core.MimeTypes: MIME type names.
namespace Nop.Core;

public static partial class MimeTypes
{
    public const string ApplicationJavascript = "application/javascript";
    public const string ApplicationJson = "application/json";
    public const string ApplicationOctetStream = "application/octet-stream";
    public const string Binary = "binary/octet-stream";
    public const string ImageBmp = "image/bmp";
    public const string ImageGif = "image/gif";
    public const string ImageJpeg = "image/jpeg";
    public const string ImagePng = "image/png";
    public const string ImageSvg = "image/svg+xml";
    public const string ImageSvgXml = "image/svg+xml";
    public const string ImageWebp = "image/webp";
    public const string ImageXAvif = "image/x-avif";
    public const string ImageXIcon = "image/x-icon";
    public const string ImageXWebm = "image/x-webm";
    public const string TextCsv = "text/csv";
    public const string TextHtml = "text/html";
    public const string TextPlain = "text/plain";
    public const string TextXlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    public const string TextXml = "text/xml";
}
