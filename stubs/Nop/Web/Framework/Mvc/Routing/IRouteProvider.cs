// Stand-in for nopCommerce's Nop.Web.Framework.Mvc.Routing.IRouteProvider: a plug-in's named routes, registered by the host.
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public partial interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
}
