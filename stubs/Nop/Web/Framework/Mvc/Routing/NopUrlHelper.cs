// Stand-in for nopCommerce's Nop.Web.Framework.Mvc.Routing.NopUrlHelper: the path of a named route, in or outside a request.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public partial class NopUrlHelper : INopUrlHelper
{
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly LinkGenerator _linkGenerator;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
    {
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
    }

    public virtual string RouteUrl(string routeName)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        return httpContext != null
            ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, null)
            : _linkGenerator.GetPathByRouteValues(routeName, null);
    }
}
