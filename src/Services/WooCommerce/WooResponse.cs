/*
 * Carries the result of one WooCommerce REST call, including status, timing, body, parsed JSON,
 * paging totals and error details, and turns it into a text block for logs through FormatDetails.
 */
using System;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

public class WooResponse
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Method { get; set; }
    public string Url { get; set; }
    public WooAuthMode AuthMode { get; set; }
    public string Body { get; set; }
    public JsonElement Json { get; set; }
    public string ErrorCode { get; set; }
    public string ErrorMessage { get; set; }
    public int? Total { get; set; }
    public int? TotalPages { get; set; }
    public int DurationMs { get; set; }
    public bool IsHtml { get; set; }
    public bool IsTimeout { get; set; }
    /// <summary>
    /// FormatDetails prints this field, not ErrorCode or ErrorMessage.
    /// </summary>
    public string Error { get; set; }

    public string FormatDetails()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{Method} {Url}");
        builder.AppendLine();
        // A StatusCode of zero or below prints "<no response>"; otherwise the line reads like
        // "HTTP 404 in 120 ms".
        builder.AppendLine(StatusCode <= 0 ? "<no response>" : $"HTTP {StatusCode} in {DurationMs} ms");

        if (!string.IsNullOrEmpty(Body))
            builder.AppendLine(WooRestClient.MaskSecrets(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            builder.AppendLine();
            builder.AppendLine($"Error: {Error}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine, and the length cap then
        // applies to the whole block, header lines included.
        return WooRestClient.Truncate(builder.ToString().TrimEnd(), WooCommerceMigrationDefaults.MaxLoggedBodyLength);
    }
}
