// Stand-in for nopCommerce's Nop.Core.Domain.Media.MediaSettings: media settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Media;

public partial class MediaSettings : ISettings
{
    public bool AllowSvgUploads { get; set; }
}
