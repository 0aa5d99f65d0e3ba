// Stand-in for nopCommerce's pictures (Nop.Core.Domain.Media): a picture, its bytes and the kinds of default picture.
namespace Nop.Core.Domain.Media;

public partial class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
    public string TitleAttribute { get; set; }
    public bool IsNew { get; set; }
}

public partial class PictureBinary : BaseEntity
{
    public int PictureId { get; set; }
    public byte[] BinaryData { get; set; }
}

public enum PictureType
{
    Entity = 1
}
