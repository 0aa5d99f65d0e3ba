// Stand-in for nopCommerce's currencies (Nop.Core.Domain.Directory): a currency and how its amounts are rounded.
using System;
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Directory;

public partial class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public string DisplayLocale { get; set; }
    public string CustomFormatting { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public int RoundingTypeId { get; set; }

    [NotColumn]
    public RoundingType RoundingType
    {
        get => (RoundingType)RoundingTypeId;
        set => RoundingTypeId = (int)value;
    }
}

/// <summary>
/// nopCommerce's RoundingType has further modes beside Rounding001.
/// </summary>
public enum RoundingType
{
    Rounding001 = 0
}
