// Stand-in for nopCommerce's countries and their states (Nop.Core.Domain.Directory), looked up by code for addresses.
namespace Nop.Core.Domain.Directory;

public partial class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public partial class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
}
