using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Tolerant reader over the dynamic JSON a WooCommerce store can return.
///
/// Woo REST is inconsistent about scalar types: prices and counts
/// arrive either as JSON <c>"19.99"</c> or <c>19.99</c>, booleans as either
/// <c>true</c> or <c>"true"</c>, and GMT timestamps can arrive with or without
/// a zone designator. Each accessor here normalises one of those axes so the
/// mappers stay straight-line code.
///
/// Navigation accepts dot paths over nested objects, e.g.
/// <c>json.Get("sale_price.amount")</c>.
/// </summary>
public static class WooJson
{
    /// <summary>The object type of orders kept in the HPOS order tables.</summary>
    public const string HposObjectType = "hpos";

    /// <summary>Names of the WordPress id and link kept beside a migrated policy.</summary>
    public const string MediaId = "id";
    public const string Link = "link";

    /// <summary>
    /// Navigates a dot-path and returns <c>true</c> only when the member exists
    /// and does not explicitly hold JSON <c>null</c>.
    /// </summary>
    public static bool TryGet(this JsonElement element, string path, out JsonElement value)
    {
        value = element;

        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return false;

        if (string.IsNullOrEmpty(path))
            return true;

        foreach (var part in path.Split('.'))
        {
            if (value.ValueKind != JsonValueKind.Object
                || !value.TryGetProperty(part, out var next)
                || next.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            {
                value = default;
                return false;
            }

            value = next;
        }

        return true;
    }

    /// <summary>Nullable counterpart to <see cref="TryGet(JsonElement,string,out JsonElement)"/>.</summary>
    public static JsonElement? Get(this JsonElement element, string path)
        => element.TryGet(path, out var value) ? value : null;

    /// <summary>
    /// String accessor. Blank strings yield <c>null</c>; numbers, booleans,
    /// objects and arrays are rendered as their raw JSON text.
    /// </summary>
    public static string? Str(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()) ? null : value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => value.GetRawText()
        };
    }

    /// <summary>Decimal accessor accepting JSON numbers and invariant numeric strings.</summary>
    public static decimal? Dec(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var numeric))
            return numeric;

        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(
                value.GetString(),
                NumberStyles.Number | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var parsed))
            return parsed;

        return null;
    }

    /// <summary>Decimal accessor defaulting to zero for absent monetary fields.</summary>
    public static decimal Money(this JsonElement element, string path)
        => element.Dec(path) ?? 0M;

    /// <summary>Integer accessor accepting JSON numbers and numeric strings.</summary>
    public static int? Int(this JsonElement element, string path)
    {
        var value = element.Dec(path);
        if (value is null)
            return null;

        return value.Value > int.MaxValue ? int.MaxValue
            : value.Value < int.MinValue ? int.MinValue
            : (int)Math.Round(value.Value);
    }

    /// <summary>Integer64 accessor accepting JSON numbers and numeric strings.</summary>
    public static long? Long(this JsonElement element, string path)
    {
        var value = element.Dec(path);
        return value is null ? null : (long)Math.Round(value.Value);
    }

    /// <summary>Boolean accessor accepting real booleans plus <c>"true"</c> and <c>"false"</c> strings.</summary>
    public static bool? BoolN(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value))
            return null;

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) ? parsed : (bool?)null,
            _ => null
        };
    }

    /// <summary>Boolean convenience for flags that merely need a default value.</summary>
    public static bool Bool(this JsonElement element, string path, bool defaultValue = false)
        => element.BoolN(path) ?? defaultValue;

    /// <summary>
    /// GMT timestamp accessor. Values without a zone designator are assumed
    /// to be UTC, and the result is a UTC-kinded <see cref="DateTime"/>.
    /// </summary>
    public static DateTime? Date(this JsonElement element, string path)
        => ParseDate(element.Str(path));

    /// <summary>Shared WooCommerce timestamp parser reused by mappers that read entity columns.</summary>
    public static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
            return null;

        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>Array accessor over direct JSON arrays; missing or scalar paths yield an empty sequence.</summary>
    public static IEnumerable<JsonElement> Arr(this JsonElement element, string path)
    {
        return element.TryGet(path, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Resolves an array that is either bare or wrapped as
    /// <c>{ "Records": [...] }</c> / <c>{ "records": [...] }</c>, so callers
    /// need not repeat the check.
    /// </summary>
    public static IList<JsonElement> Nodes(this JsonElement element, string path = null)
    {
        if (!element.TryGet(path, out var value))
            return new List<JsonElement>();

        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().ToList();

        if (value.TryGet("Records", out var wrapped) && wrapped.ValueKind == JsonValueKind.Array)
            return wrapped.EnumerateArray().ToList();

        if (value.TryGet("records", out var lower) && lower.ValueKind == JsonValueKind.Array)
            return lower.EnumerateArray().ToList();

        return new List<JsonElement>();
    }

    /// <summary>Array-of-strings accessor that silently drops nulls and blank items.</summary>
    public static IList<string> Strings(this JsonElement element, string path)
        => element.Arr(path)
            .Where(item => item.ValueKind != JsonValueKind.Null)
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToList()!;

    /// <summary>
    /// Parses raw text into a detached <see cref="JsonElement"/>; blank text
    /// yields an undefined element.
    ///
    /// The clone detaches the result from the <see cref="JsonDocument"/>, which
    /// owns a pooled buffer and must not outlive the call.
    /// </summary>
    public static JsonElement Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return default;

        using var document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }

    /// <summary>Serialises a JSON fragment back to compact JSON text for storage in raw columns.</summary>
    public static string? ToJson(this JsonElement element)
        => element.ValueKind == JsonValueKind.Undefined ? null : element.GetRawText();

    /// <summary>First element accessor for array fields.</summary>
    public static JsonElement? First(this JsonElement element, string path)
    {
        if (!element.TryGet(path, out var value) || value.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var item in value.EnumerateArray())
            return item;

        return null;
    }

    /// <summary>
    /// Numeric-id array accessor accepting JSON numbers and numeric strings;
    /// anything else and non-positive ids are dropped.
    /// </summary>
    public static IList<long> Ids(this JsonElement element, string path)
        => element.Arr(path)
            .Select(item =>
            {
                if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var numeric))
                    return numeric;

                return item.ValueKind == JsonValueKind.String && long.TryParse(item.GetString(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
            })
            .Where(id => id > 0)
            .ToList();

    /// <summary>
    /// Case-sensitive meta accessor over <c>meta_data</c>; keys are compared ordinally.
    /// </summary>
    public static JsonElement? Meta(this JsonElement element, string key)
    {
        foreach (var meta in element.Arr("meta_data"))
        {
            if (string.Equals(meta.Str("key"), key, StringComparison.Ordinal) && meta.TryGet("value", out var value))
                return value;
        }

        return null;
    }

    /// <summary>Meta accessor rendered as text rather than a JSON fragment.</summary>
    public static string? MetaStr(this JsonElement element, string key)
    {
        var value = element.Meta(key);
        return value?.ValueKind is JsonValueKind.String
            ? value.Value.GetString()
            : value?.GetRawText();
    }
}
