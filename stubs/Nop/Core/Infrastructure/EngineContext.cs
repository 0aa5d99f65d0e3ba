// Stand-in for nopCommerce's Nop.Core.Infrastructure.EngineContext: resolves services where no constructor can take them.
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public partial class EngineContext
{
    public static EngineContext Current { get; } = new();

    /// <summary>
    /// Gets or sets the host's root service provider
    /// </summary>
    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>
    /// Resolves a service from the current request's services, or from the root provider outside a request
    /// </summary>
    public T Resolve<T>() where T : class
    {
        var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? ServiceProvider;
        return provider.GetRequiredService<T>();
    }
}
