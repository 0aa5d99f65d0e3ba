// Stand-in for nopCommerce's customer passwords (Nop.Core.Domain.Customers): a stored password and the formats it is kept in.
using System;
using LinqToDB.Mapping;

namespace Nop.Core.Domain.Customers;

public partial class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    [NotColumn]
    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }
}

public enum PasswordFormat
{
    Clear = 0,
    Hashed = 1,
    Encrypted = 2
}
