// Stand-in for nopCommerce's Nop.Web.Framework.Mvc.Routing.INopUrlHelper: URLs of named routes.
namespace Nop.Web.Framework.Mvc.Routing;

public partial interface INopUrlHelper
{
    string RouteUrl(string routeName);
}
