// Stand-in for nopCommerce's product link entities (Nop.Core.Domain.Catalog): categories, brands, pictures, tags, related and cross-sell products of a product.
namespace Nop.Core.Domain.Catalog;

public partial class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public bool IsFeaturedProduct { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public bool IsFeaturedProduct { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductProductTagMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductTagId { get; set; }
}

public partial class RelatedProduct : BaseEntity
{
    public int ProductId1 { get; set; }
    public int ProductId2 { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class CrossSellProduct : BaseEntity
{
    public int ProductId1 { get; set; }
    public int ProductId2 { get; set; }
}
