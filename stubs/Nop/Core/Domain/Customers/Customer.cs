// Stand-in for nopCommerce's Nop.Core.Domain.Customers.Customer: a customer account.
using System;

namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    /// <summary>
    /// Unlike nopCommerce's Customer, this stub lacks members such as Gender, DateOfBirth, VendorId
    /// and FailedLoginAttempts.
    /// </summary>
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string StreetAddress { get; set; }
    public string StreetAddress2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string City { get; set; }
    public string Phone { get; set; }
    public int CountryId { get; set; }
    public int StateProvinceId { get; set; }
    public int? LanguageId { get; set; }
    public string AdminComment { get; set; }
    public bool MustChangePassword { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public int RegisteredInStoreId { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }
}
