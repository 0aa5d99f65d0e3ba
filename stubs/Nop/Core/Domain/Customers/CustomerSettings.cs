// Stand-in for nopCommerce's Nop.Core.Domain.Customers.CustomerSettings: customer settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

public partial class CustomerSettings : ISettings
{
    public bool UsernamesEnabled { get; set; }
    public PasswordFormat DefaultPasswordFormat { get; set; }
    public string HashedPasswordFormat { get; set; }
}
