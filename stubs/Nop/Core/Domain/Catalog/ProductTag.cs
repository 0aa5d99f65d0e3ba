// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.ProductTag: a tag products are linked to.
namespace Nop.Core.Domain.Catalog;

public partial class ProductTag : BaseEntity
{
    public string Name { get; set; }
}
