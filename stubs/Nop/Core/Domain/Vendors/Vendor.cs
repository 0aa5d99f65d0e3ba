// Stand-in for nopCommerce's vendors (Nop.Core.Domain.Vendors): a vendor and the vendor settings.
using Nop.Core.Configuration;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Vendors;

public partial class Vendor : BaseEntity, ISlugSupported
{
    /// <summary>
    /// Unlike nopCommerce's Vendor, this stub has no AddressId, DisplayOrder or MetaKeywords.
    /// </summary>
    public string Name { get; set; }
    public string Email { get; set; }
    public string Description { get; set; }
    public int PictureId { get; set; }
    public string AdminComment { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public string MetaTitle { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
}

public partial class VendorSettings : ISettings
{
    public string DefaultVendorPageSizeOptions { get; set; }
}
