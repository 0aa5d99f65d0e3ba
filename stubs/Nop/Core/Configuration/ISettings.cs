// Stand-in for nopCommerce's Nop.Core.Configuration.ISettings: marks a class stored through the setting service.
namespace Nop.Core.Configuration;

public partial interface ISettings
{
}
