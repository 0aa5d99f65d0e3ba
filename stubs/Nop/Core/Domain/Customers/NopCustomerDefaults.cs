// Stand-in for nopCommerce's Nop.Core.Domain.Customers.NopCustomerDefaults: system role names and customer attribute keys.
namespace Nop.Core.Domain.Customers;

public static partial class NopCustomerDefaults
{
    public const string AdministratorsRoleName = "Administrators";
    public const string RegisteredRoleName = "Registered";
    public const string GuestsRoleName = "Guests";
    public const string PasswordRecoveryTokenAttribute = "PasswordRecoveryToken";
    public const string PasswordRecoveryTokenDateGeneratedAttribute = "PasswordRecoveryTokenDateGenerated";
}
