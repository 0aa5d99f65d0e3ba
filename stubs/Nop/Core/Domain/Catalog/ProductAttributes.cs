// Stand-in for nopCommerce's product attributes (Nop.Core.Domain.Catalog): attributes, their mapping to products, values and combinations.
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Catalog;

public partial class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
}

public partial class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
    public bool IsRequired { get; set; }
    public int AttributeControlTypeId { get; set; }
    public int DisplayOrder { get; set; }

    [NotColumn]
    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }
}

public partial class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public int AttributeValueTypeId { get; set; }
    public string Name { get; set; }
    public decimal WeightAdjustment { get; set; }
    public int Quantity { get; set; }
    public bool IsPreSelected { get; set; }
    public int DisplayOrder { get; set; }

    /// <summary>
    /// The stub's AttributeValueType names only Simple. nopCommerce also has AssociatedToProduct,
    /// so such ids cast here to an unnamed number.
    /// </summary>
    [NotColumn]
    public AttributeValueType AttributeValueType
    {
        get => (AttributeValueType)AttributeValueTypeId;
        set => AttributeValueTypeId = (int)value;
    }
}

public partial class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public int StockQuantity { get; set; }
    public bool AllowOutOfStockOrders { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public decimal? OverriddenPrice { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public int MinStockQuantity { get; set; }
}

public partial class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }
    public int PictureId { get; set; }
}
