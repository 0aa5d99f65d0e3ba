// Stand-in for nopCommerce's currency and measure settings (Nop.Core.Domain.Directory).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public partial class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}

public partial class MeasureSettings : ISettings
{
    public int BaseDimensionId { get; set; }
    public int BaseWeightId { get; set; }
}
