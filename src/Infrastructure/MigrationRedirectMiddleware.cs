/*
 * Answers GET and HEAD requests for old shop paths of the current store with a redirect from
 * MigrationRedirectService and passes every other request on. The settings decide whether it runs
 * and which status code applies when the row has none. A matched request ends here, after its hit
 * is counted.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Infrastructure;

/// <summary>
/// Answers the old WooCommerce URLs of the current store with their redirect; every other request passes on
/// </summary>
public class MigrationRedirectMiddleware
{
    protected readonly RequestDelegate _next;

    public MigrationRedirectMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IStoreContext storeContext, ISettingService settingService, MigrationRedirectService redirectService)
    {
        var request = context.Request;
        // Other methods, such as form posts, are never redirected.
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
        {
            await _next(context);
            return;
        }

        // With no current store, id 0 loads the settings shared by all stores.
        var storeId = (await storeContext.GetCurrentStoreAsync())?.Id ?? 0;
        var settings = await settingService.LoadSettingAsync<WooCommerceMigrationSettings>(storeId);
        if (!settings.RedirectsEnabled)
        {
            await _next(context);
            return;
        }

        // Stored paths are matched without the language prefix, and the prefix is handed back to
        // BuildTargetUrl.
        var (languagePrefix, path) = await redirectService.SplitLanguagePrefixAsync(request.Path.Value, storeId);
        var match = await redirectService.FindAsync(storeId, path, request.Query);
        if (match == null)
        {
            await _next(context);
            return;
        }

        //the row's own status, else the setting's; "program setting" (0) answers 301 Moved Permanently
        var statusCode = match.StatusCode is 301 or 302 ? match.StatusCode
            : settings.RedirectStatusCode is 301 or 302 ? settings.RedirectStatusCode
            : StatusCodes.Status301MovedPermanently;

        context.Response.StatusCode = statusCode;
        context.Response.Headers.Location = MigrationRedirectService.BuildTargetUrl(match, languagePrefix, request.QueryString, settings.RedirectPreserveQueryString);

        // Nothing calls _next after this, so the redirect response is final.
        await redirectService.IncrementHitAsync(match);
    }
}
