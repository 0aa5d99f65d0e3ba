// Stand-in for nopCommerce's measures (Nop.Core.Domain.Directory): length and weight units.
namespace Nop.Core.Domain.Directory;

public partial class MeasureDimension : BaseEntity
{
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; }
}

public partial class MeasureWeight : BaseEntity
{
    public string SystemKeyword { get; set; }
}
