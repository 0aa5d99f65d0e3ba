// Stand-in for nopCommerce's tax types (Nop.Core.Domain.Tax): tax categories, tax settings, how prices are shown.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public partial class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class TaxSettings : ISettings
{
    public bool PricesIncludeTax { get; set; }
}

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 1
}
