// Stand-in for nopCommerce's Nop.Core.Domain.Common.Address: a postal address of a customer or an order.
using System;

namespace Nop.Core.Domain.Common;

public partial class Address : BaseEntity
{
    /// <summary>
    /// Unlike nopCommerce's Address, this stub has no FaxNumber or CustomAttributes.
    /// </summary>
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public int? CountryId { get; set; }
    public int? StateProvinceId { get; set; }
    public string County { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
