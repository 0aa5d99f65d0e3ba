/*
 * Turns allow-listed WooCommerce product meta entries into nopCommerce product specification
 * attributes that carry custom text values. CreateRows stages one row per allowed key per product,
 * keyed "productKey:key". LoadAsync later replays those rows through LoadMetaAsync once the parent
 * product has a mapped nop id. Values are only formatted, never evaluated: PHP-serialized strings
 * are parsed and flattened into pipe-separated text. Each meta key resolves to one specification
 * attribute and its first option, found through the map service or by name, and cached in the
 * context under "product-meta-options".
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports selected WooCommerce product meta rows as styling-neutral specification attributes.
/// </summary>
public class ProductMetaMigrator : EntityMigratorBase
{
    protected readonly ISpecificationAttributeService _specificationAttributeService;

    public ProductMetaMigrator(MigrationServices services, ISpecificationAttributeService specificationAttributeService) : base(services)
    {
        _specificationAttributeService = specificationAttributeService;
    }

    /// <summary>
    /// Formats a simple meta value or serialized meta value without evaluating it.
    /// </summary>
    public static string FormatValue(JsonElement value)
    {
        // A null result means "no value", and callers skip such entries; this covers empty arrays,
        // empty objects, JSON null and undefined. Numbers use the invariant culture, so 1.5 gives
        // "1.5". A number that does not fit a decimal falls back to its raw JSON text. Booleans
        // give "True" or "False".
        return value.ValueKind switch
        {
            JsonValueKind.String => FormatText(value.GetString()),
            JsonValueKind.Number => value.TryGetDecimal(out var decimalValue) ? decimalValue.ToString(CultureInfo.InvariantCulture) : value.GetRawText(),
            JsonValueKind.True => true.ToString(),
            JsonValueKind.False => false.ToString(),
            JsonValueKind.Array => value.GetArrayLength() == 0 ? null : value.GetRawText(),
            JsonValueKind.Object => value.EnumerateObject().Any() ? value.GetRawText() : null,
            _ => null
        };
    }

    /// <summary>
    /// Formats a string payload, expanding serialized arrays or objects when present.
    /// </summary>
    protected static string? FormatText(string? text)
    {
        // Blank or whitespace-only text returns null, so the meta entry counts as empty.
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        if (!PhpSerializedHelper.IsSerialized(text)) return text;
        var parsed = PhpSerializedHelper.Parse(text);
        // If parsing returns null, the trimmed serialized text is kept as is. A structure that
        // flattens to blank text returns null.
        var formatted = parsed == null ? text : FormatNode(parsed);
        return string.IsNullOrWhiteSpace(formatted) ? null : formatted;
    }

    /// <summary>
    /// Recursively flattens a deserialized primitive, array, or object node into text.
    /// </summary>
    protected static string FormatNode(JsonNode? node)
    {
        switch (node)
        {
            case null:
                return string.Empty;

            case JsonArray array:
                // Empty items are dropped, so ["a", null, "b"] gives "a | b".
                return string.Join(" | ", array.Select(FormatNode).Where(item => !string.IsNullOrEmpty(item)));

            case JsonObject obj:
                // Object entries are kept even when their value is empty, so {"w":"10","h":null}
                // gives "w: 10 | h: ".
                return string.Join(" | ", obj.Select(pair => pair.Key + ": " + FormatNode(pair.Value)));

            case JsonValue value:
                // String values come out unquoted. Other primitives use their JSON text, so 5
                // gives "5" and true gives "true".
                return value.TryGetValue<string>(out var text) ? text : value.ToJsonString();

            default:
                return node.ToJsonString();
        }
    }

    /// <summary>
    /// Returns the configured allow-list in stable, de-duplicated order.
    /// </summary>
    public static string[] GetMetaKeys(WooCommerceMigrationSettings settings)
    {
        // With the setting off, the list is empty, so CreateRows stages nothing and LoadMetaAsync
        // skips every row.
        if (!settings.ImportProductMeta) return Array.Empty<string>();
        // Keys may be separated by commas, semicolons, spaces or line breaks, and they are matched
        // case-sensitively. "color, size;color" gives ["color", "size"]. The first occurrence
        // wins, so a key's index (used as DisplayOrder) stays stable.
        return (settings.ProductMetaKeys ?? string.Empty)
            .Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Stages allow-listed product meta rows that carry a non-empty value.
    /// </summary>
    public static IList<MigrationStaging> CreateRows(MigrationContext context, JsonElement product, string productKey)
    {
        var keys = GetMetaKeys(context.Settings);
        if (keys.Length == 0) return new List<MigrationStaging>();
        var rows = new List<MigrationStaging>();
        // Only the first meta entry for each key is staged. Later entries with the same key in the
        // same product are ignored.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var meta in WooJson.Arr(product, "meta_data"))
        {
            var key = WooJson.Str(meta, "key");
            // The raw meta JSON is stored, and the value is formatted again at load time. The sort
            // order is the key's index in the allow-list.
            if (!string.IsNullOrEmpty(key) && keys.Contains(key, StringComparer.Ordinal) && seen.Add(key) &&
                meta.TryGetProperty("value", out var value) && FormatValue(value) != null)
                rows.Add(NewRow(context, WooEntityType.ProductMeta, productKey + ":" + key, productKey, Array.IndexOf(keys, key), meta.GetRawText(), MigrationStepType.ProductMeta));
        }
        return rows;
    }

    /// <summary>
    /// Resolves or creates the styling-neutral key-value option for an allow-listed meta key.
    /// </summary>
    protected async Task<int> GetOptionIdAsync(MigrationContext context, string key)
    {
        // Maps each meta key to its option id, so repeated keys skip the database lookups.
        var cache = await context.GetOrAddAsync("product-meta-options", () => Task.FromResult(new Dictionary<string, int>(StringComparer.Ordinal)));
        if (cache.TryGetValue(key, out var cachedId)) return cachedId;

        // Truncated to 400 characters. The same truncated text names both the attribute and the
        // option.
        var name = CommonHelper.EnsureMaximumLength(key, 400);
        var mapKey = WooCommerceMigrationDefaults.MetaKeyPrefix + key;
        var map = await _services.MapService.GetAsync(context.StoreId, mapKey);
        // A mapping that points to a deleted attribute returns null here, so the attribute is
        // resolved again below.
        var attribute = map == null ? null : await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId);
        if (attribute == null)
        {
            var candidates = await _specificationAttributeService.GetSpecificationAttributesByNameAsync(name, 0, int.MaxValue);
            // The name query is filtered to a case-insensitive exact match. An existing attribute
            // is reused, and its mapping is saved with createdByPlugin false.
            attribute = candidates.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            var createdByPlugin = attribute == null;
            if (attribute == null)
            {
                attribute = new SpecificationAttribute { Name = name, DisplayOrder = 0 };
                await _specificationAttributeService.InsertSpecificationAttributeAsync(attribute);
            }
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductMeta, mapKey, nameof(SpecificationAttribute), attribute.Id, context.Run.Id, createdByPlugin, key);
        }
        var options = await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(attribute.Id);
        // The first option is reused whatever its name. An option is created only when the
        // attribute has none.
        var option = options.FirstOrDefault();
        if (option == null)
        {
            option = new SpecificationAttributeOption { SpecificationAttributeId = attribute.Id, Name = name, DisplayOrder = 0 };
            await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(option);
        }
        cache[key] = option.Id;
        return option.Id;
    }

    /// <summary>
    /// Attaches a simple label/value custom attribute, updating the value when it differs.
    /// </summary>
    protected async Task<LoadResult> LoadMetaAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var key = WooJson.Str(json, "key");
        // The allow-list is read again at load, so a key removed from settings after staging is
        // skipped.
        if (string.IsNullOrEmpty(key) || !GetMetaKeys(context.Settings).Contains(key, StringComparer.Ordinal)) return LoadResult.Skipped("Meta key is not allow-listed.", 0);
        var productId = await _services.MapService.GetNopIdAsync(context.StoreId, row.ParentKey);
        // A zero id means the parent product has no mapping yet.
        if (productId == 0) return LoadResult.Skipped("Parent not loaded.", 0);
        var value = json.TryGetProperty("value", out var valueElement) ? FormatValue(valueElement) : null;
        if (value == null) return LoadResult.Skipped("Meta value is empty.", 0);
        // Truncated to 4000 characters before comparison, so an over-long value does not register
        // as changed on every run.
        value = CommonHelper.EnsureMaximumLength(value, 4000);
        var optionId = await GetOptionIdAsync(context, key);
        var existingAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(productId, 0, allowFiltering: null, showOnProductPage: null, specificationAttributeGroupId: 0);
        // Matching by option id keeps at most one specification attribute per meta key per
        // product.
        var existing = existingAttributes.FirstOrDefault(item => item.SpecificationAttributeOptionId == optionId);
        if (existing != null)
        {
            // The comparison is ordinal. When the value is unchanged, the row is reported as
            // skipped with the existing id, but its mapping is still saved.
            var changed = existing.CustomValue != value;
            if (changed) { existing.CustomValue = value; await _specificationAttributeService.UpdateProductSpecificationAttributeAsync(existing); }
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductMeta, row.SourceKey, nameof(ProductSpecificationAttribute), existing.Id, context.Run.Id, true, key, productId);
            return changed ? LoadResult.Updated(existing.Id) : LoadResult.Skipped(null, existing.Id);
        }
        // Created as non-filterable custom text shown on the product page. DisplayOrder follows
        // the key's position in the allow-list.
        var attribute = new ProductSpecificationAttribute
        {
            ProductId = productId,
            AttributeType = SpecificationAttributeType.CustomText,
            SpecificationAttributeOptionId = optionId,
            CustomValue = value,
            AllowFiltering = false,
            ShowOnProductPage = true,
            DisplayOrder = row.SortOrder
        };
        await _specificationAttributeService.InsertProductSpecificationAttributeAsync(attribute);
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductMeta, row.SourceKey, nameof(ProductSpecificationAttribute), attribute.Id, context.Run.Id, true, key, productId);
        return LoadResult.Inserted(attribute.Id);
    }

    public override MigrationStepType StepType => MigrationStepType.ProductMeta;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // This only logs; the step still finishes and reports its count.
        if (GetMetaKeys(context.Settings).Length == 0) await LogAsync(context, MigrationLogLevel.Info, "Product meta migration is enabled, but no exact allow-listed keys are configured.");
        // Rows for this step are staged during product extraction by CreateRows. This method only
        // counts them.
        var count = await _services.StagingService.CountAsync(context.Run.Id, MigrationStepType.ProductMeta, new[] { WooEntityType.ProductMeta });
        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // For each batch, the parent product mappings are fetched by ParentKey before each row is
        // passed to LoadMetaAsync.
        await LoadRootsAsync(
            context,
            new[] { WooEntityType.ProductMeta },
            WooCommerceMigrationDefaults.LoadBatchDefault,
            batch => _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.ParentKey)),
            (row, json) => LoadMetaAsync(context, row, json));
    }
}
