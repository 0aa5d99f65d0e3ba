// Stand-in for nopCommerce's CheckPermission filter: the administrator holds every permission; anyone else gets 403.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Web.Framework.Mvc.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public CheckPermissionAttribute(string permissionSystemName)
    {
        PermissionSystemName = permissionSystemName;
    }

    public string PermissionSystemName { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var services = context.HttpContext.RequestServices;
        var customer = await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();

        // The named permission is never read here; only Administrators membership decides, where
        // nopCommerce checks that permission itself.
        if (customer == null || !await services.GetRequiredService<ICustomerService>()
                .IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
            context.Result = new StatusCodeResult(403);
    }
}
