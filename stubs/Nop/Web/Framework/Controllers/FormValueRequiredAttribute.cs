// Stand-in for nopCommerce's FormValueRequired: picks an action by the name of the submit button posted with the form.
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

[AttributeUsage(AttributeTargets.Method)]
public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    protected readonly string[] _submitButtonNames;

    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        _submitButtonNames = submitButtonNames;
    }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        return request.HasFormContentType && _submitButtonNames.Any(name => request.Form.ContainsKey(name));
    }
}
