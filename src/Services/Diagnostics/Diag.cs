using System;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Diagnostics;

/// <summary>
/// A diagnostic collected while a record is loaded and logged with the run afterwards.
/// </summary>
public record Diag(MigrationLogLevel Level, string Message)
{
    /// <summary>W024: a source file of a record could not be fetched.</summary>
    public static Diag W024Error(string entity, string sourceId, string url, Exception exception)
        => new(MigrationLogLevel.Warning, $"W024 The {entity} {url} of WooCommerce #{sourceId} could not be fetched: {exception.Message}");

    /// <summary>I007: a field of an existing nopCommerce record was updated.</summary>
    public static Diag I007Updated(string entity, string sourceId, string nopId, string value, string field, string reason)
        => new(MigrationLogLevel.Info, $"I007 The {entity} {nopId} of WooCommerce #{sourceId} was updated: {field} = {value} ({reason}).");
}
