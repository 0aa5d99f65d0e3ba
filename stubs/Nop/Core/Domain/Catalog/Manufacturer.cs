// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.Manufacturer: a brand.
using System;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public partial class Manufacturer : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    /// <summary>
    /// Unlike nopCommerce's Manufacturer, this stub has no MetaKeywords, MetaDescription or
    /// DisplayOrder.
    /// </summary>
    public string Name { get; set; }
    public string Description { get; set; }
    public int ManufacturerTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
