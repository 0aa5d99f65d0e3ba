// Stand-in for nopCommerce's catalog templates (Nop.Core.Domain.Catalog): the views products, categories and brands are shown with.
namespace Nop.Core.Domain.Catalog;

public partial class ProductTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public string IgnoredProductTypes { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class CategoryTemplate : BaseEntity
{
    public string Name { get; set; }
}

public partial class ManufacturerTemplate : BaseEntity
{
    public string Name { get; set; }
}
