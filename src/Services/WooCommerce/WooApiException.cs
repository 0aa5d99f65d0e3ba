using System;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Exception raised by the WordPress / WooCommerce REST client.
/// </summary>
/// <remarks>
/// The raw response is kept attached so callers can inspect the HTTP status and error code
/// of the call that triggered the failure.
/// </remarks>
public class WooApiException : Exception
{
    /// <param name="message">A short, human readable description of the failure.</param>
    /// <param name="response">The raw response that triggered the exception, if there was one.</param>
    /// <param name="innerException">An optional underlying exception.</param>
    public WooApiException(string message, WooResponse response = null, Exception innerException = null)
        : base(message, innerException)
    {
        Response = response;
    }

    /// <summary>The raw response that triggered the exception, when there was one.</summary>
    public WooResponse Response { get; }

    /// <summary>The WordPress / WooCommerce error code (for example <c>rest_no_route</c>), if present.</summary>
    public string Code => Response?.ErrorCode;

    /// <summary>The HTTP status code of the failing call, or 0 when unknown.</summary>
    public int StatusCode => Response?.StatusCode ?? 0;

    /// <summary>True for 404 responses — most commonly a missing endpoint or plugin.</summary>
    public bool IsNotFound =>
        StatusCode is 404
        || Code is "rest_no_route" or "woocommerce_rest_cannot_view" or "rest_post_invalid_id";

    /// <summary>True for credential problems (401) — a wrong Consumer Secret or a disabled API key.</summary>
    public bool IsAuthenticationError => StatusCode == 401;

    /// <summary>True for permission problems (403) — a missing read_write right, or a firewall block.</summary>
    public bool IsForbidden => StatusCode == 403;

    /// <summary>True for 5xx responses, timeouts and responses with an error but no status code.</summary>
    public bool IsServerError =>
        Response != null && (StatusCode >= 500 || Response.IsTimeout || (StatusCode == 0 && Response.Error is { Length: > 0 }));

    /// <summary>
    /// True when the body is an HTML page rather than JSON — almost always a security plugin or the
    /// server challenging the request (Wordfence, Cloudflare, mod_security) before it reached WooCommerce.
    /// </summary>
    public bool IsFirewall =>
        Response?.IsHtml == true && StatusCode is 403 or 406 or 429 or 503;
}
