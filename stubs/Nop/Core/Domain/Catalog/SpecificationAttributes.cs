// Stand-in for nopCommerce's specification attributes (Nop.Core.Domain.Catalog): attributes, their options and their values on products.
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Catalog;

public partial class SpecificationAttribute : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class SpecificationAttributeOption : BaseEntity
{
    public int SpecificationAttributeId { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductSpecificationAttribute : BaseEntity
{
    public int ProductId { get; set; }
    /// <summary>
    /// Uses the stub's numbering, where CustomText is 1, and nopCommerce gives CustomText 10.
    /// </summary>
    public int AttributeTypeId { get; set; }
    public int SpecificationAttributeOptionId { get; set; }
    public string CustomValue { get; set; }
    public bool AllowFiltering { get; set; }
    public bool ShowOnProductPage { get; set; }
    public int DisplayOrder { get; set; }

    [NotColumn]
    public SpecificationAttributeType AttributeType
    {
        get => (SpecificationAttributeType)AttributeTypeId;
        set => AttributeTypeId = (int)value;
    }
}
