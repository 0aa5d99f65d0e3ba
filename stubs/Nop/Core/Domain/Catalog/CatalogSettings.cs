// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.CatalogSettings: catalog settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog;

public partial class CatalogSettings : ISettings
{
    public int DefaultCategoryPageSize { get; set; }
    public string DefaultCategoryPageSizeOptions { get; set; }
    public int DefaultManufacturerPageSize { get; set; }
    public string DefaultManufacturerPageSizeOptions { get; set; }
    public int ProductUrlStructureTypeId { get; set; }
}
