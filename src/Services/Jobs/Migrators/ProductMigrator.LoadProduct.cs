/*
 * Loads one staged WooCommerce product. It decides whether to skip the product, finds or creates
 * the Nop product, fills and saves it, then runs the stock, download, slug, image, combination,
 * sale, specification, tag, category, brand and store steps in order. Finally it records the map
 * row, whose content hash and modified date decide whether the next run reprocesses the product.
 * Tags are synced by name through the Nop tag service, and their WooCommerce ids are recorded in
 * the map table.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task SaveTagsAsync(MigrationContext context, Product product, JsonElement json, bool isNew)
    {
        var tags = WooJson.Arr(json, "tags").Select(tag => (Id: WooJson.Long(tag, "id") ?? 0, Name: CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(WooJson.Str(tag, "name") ?? string.Empty).Trim(), 400), Slug: WooJson.Str(tag, "slug"), SeoTitle: WooJson.Str(tag, "yoast_title"))).Where(tag => !string.IsNullOrEmpty(tag.Name)).ToList();
        // A new product with no tags has nothing to clear, so the service call is skipped. An
        // existing product is still synced, even with an empty list.
        if (!tags.Any() && isNew)
        {
            return;
        }

        // Names that differ only in case become a single tag.
        await _productTagService.UpdateProductTagsAsync(product, tags.Select(tag => tag.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        var productTags = await _productTagService.GetAllProductTagsByProductIdAsync(product.Id);
        foreach (var tag in tags.Where(tag => tag.Id > 0))
        {
            // The Nop tag is found by name. Tags not found stay unmapped.
            var productTag = productTags.FirstOrDefault(item => string.Equals(item.Name, tag.Name, StringComparison.OrdinalIgnoreCase));
            if (productTag == null)
            {
                continue;
            }

            var key = WooKey.For("Tag.", tag.Id);
            var mapped = await _services.MapService.GetAsync(context.StoreId, key);
            // The map row is written only when it is missing or points at another tag, and it is
            // marked as not created by the plugin.
            if (mapped == null || mapped.NopEntityId != productTag.Id)
            {
                await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Tag, key, nameof(ProductTag), productTag.Id, context.Run.Id, false, tag.Slug ?? string.Empty, sourcePath: GetSourcePath(context, tag.SeoTitle));
            }
        }
    }

    protected async Task<LoadResult> LoadProductAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var status = WooJson.Str(json, "status");
        var type = WooJson.Str(json, "type");
        var name = WooJson.Str(json, "name") ?? row.SourceKey;
        // && applies after the status pattern, so these four statuses are skipped only when draft
        // import is off.
        if (status is "draft" or "pending" or "private" or "auto-draft" && !settings.ImportDraftProducts)
        {
            return LoadResult.Skipped($"{status} product.");
        }

        if (type == "external" && settings.ExternalProductsMode == ExternalProductsMode.Skip)
        {
            return LoadResult.Skipped("External product skipped.");
        }

        // Any product with grouped children is skipped with a warning, whatever its type.
        if (WooJson.Arr(json, WooKey.GroupedProducts).Any())
        {
            await WarnAsync(context, $"{name}: grouped product is logged as manual-review. Nop grouped/bundle migration requires manual product setup.", WooEntityType.Product, row.SourceKey);
            return LoadResult.Skipped("Grouped product flagged.");
        }

        // Variations are ordered by menu_order, then by the id in their key, so combinations and
        // the minimum price always see the same order.
        var variations = _variations.TryGetValue(row.SourceKey, out var loadedVariations)
            ? loadedVariations.OrderBy(variation => WooJson.Int(variation.Json, "menu_order") ?? 0).ThenBy(variation => WooKey.Id(variation.Key)).ToList()
            : [];
        var slug = WooJson.Str(json, "slug");
        // Max over nullable dates ignores nulls, so the newest of the parent's and the variations'
        // dates wins. It is null only when none has a date.
        var modifiedAt = variations.Select(variation => WooJson.Date(variation.Json, "date_modified")).Append(WooJson.Date(json, "date_modified")).Max();
        // The hash covers the parent JSON and each variation's raw text, so a change in a single
        // variation still forces an update.
        var hash = MigrationMapService.GetContentHash(string.Concat(variations.Select(variation => variation.Json.GetRawText()).Prepend(GetHashedJson(row.Json))));
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var product = map == null ? null : await _productService.GetProductByIdAsync(map.NopEntityId);
        // A deleted product counts as missing. Because its map row still exists, no match is
        // attempted and a new product is inserted.
        if (product?.Deleted == true)
        {
            product = null;
        }

        if (product != null && !ShouldUpdate(context, map, modifiedAt, hash))
        {
            return LoadResult.Skipped(nopEntityId: product.Id);
        }

        // Without a map row the product counts as created by the plugin, unless it is matched to
        // an existing Nop product below.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (product == null && map == null)
        {
            product = await FindExistingProductAsync(context, json, variations);
            if (product != null)
            {
                createdByPlugin = false;
                await LogAsync(context, MigrationLogLevel.Info, $"{name}: matched existing Nop product {product.Name}", null, WooEntityType.Product, row.SourceKey, product.Id);
            }
        }

        if (type == "variable" && !variations.Any())
        {
            await WarnAsync(context, $"{name}: WooCommerce returned no variations. Import them manually if this product needs attributes.", WooEntityType.Product, row.SourceKey);
        }

        var isNew = product == null;
        product ??= new();
        await FillProductAsync(context, product, json, variations, isNew);
        if (isNew)
        {
            // The product is inserted first so that it has an Id for the map row and the later
            // steps.
            await _productService.InsertProductAsync(product);
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Product, row.SourceKey, nameof(Product), product.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty);
        }

        await SaveStockAsync(context, product, json, variations);
        await SaveDownloadAsync(context, product, json, row.SourceKey);
        // Saves the fields set by the stock and download steps, together with the filled fields of
        // an existing product.
        await _productService.UpdateProductAsync(product);
        // The slug is rewritten only for a new product, when overwriting is enabled, or when the
        // product has no active slug.
        if (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(product.Id, nameof(Product), 0)))
        {
            await _services.SlugHelper.EnsureSlugAsync(product, slug, product.Name);
        }

        // A SKU already used by another product only produces a warning; both products keep it.
        if (!string.IsNullOrEmpty(product.Sku))
        {
            var skuOwner = await _productService.GetProductBySkuAsync(product.Sku);
            if (skuOwner != null && skuOwner.Id != product.Id)
            {
                await WarnAsync(context, $"SKU {product.Sku} for {product.Name} is used by {skuOwner.Name} (Nop {skuOwner.Id}).", WooEntityType.Product, row.SourceKey, product.Id);
            }
        }

        var images = await SaveImagesAsync(context, product, json, variations);
        if (type == "variable" && variations.Any())
        {
            await SaveCombinationsAsync(context, product, json, row.SourceKey, variations, images);
        }

        await SaveScheduledSaleAsync(context, product, json, row.SourceKey);
        await SaveSpecificationsAsync(context, product, json, row.SourceKey);
        if (settings.ImportTags)
        {
            await SaveTagsAsync(context, product, json, isNew);
        }

        await SaveCategoriesAsync(context, product, json);
        await SaveBrandAsync(context, product, json);
        await SaveStoreMappingAsync(context, product);
        // Source fields without a Nop counterpart are kept in the map's ExtraJson. Missing fields
        // become an empty object or array.
        JsonObject sourceData = new()
        {
            ["type"] = type,
            ["status"] = status,
            ["dimensions"] = JsonNode.Parse(WooJson.Get(json, "dimensions")?.GetRawText() ?? "{}"),
            ["shipping"] = JsonNode.Parse(WooJson.Get(json, "shipping")?.GetRawText() ?? "{}"),
            ["attributes"] = JsonNode.Parse(WooJson.Get(json, "attributes")?.GetRawText() ?? "{}"),
            ["default_attributes"] = JsonNode.Parse(WooJson.Get(json, "default_attributes")?.GetRawText() ?? "{}"),
            ["image_id"] = WooJson.Long(json, "image_id") ?? 0,
            [WooKey.UpsellIds] = JsonNode.Parse(WooJson.Get(json, WooKey.UpsellIds)?.GetRawText() ?? "[]"),
            [WooKey.CrossSellIds] = JsonNode.Parse(WooJson.Get(json, WooKey.CrossSellIds)?.GetRawText() ?? "[]"),
            [WooKey.RelatedIds] = JsonNode.Parse(WooJson.Get(json, WooKey.RelatedIds)?.GetRawText() ?? "[]")
        };
        // The hash and modified date are stored only here, after every step, so they are not
        // recorded for a row whose steps threw earlier.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Product, row.SourceKey, nameof(Product), product.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, modifiedAt: modifiedAt, contentHash: hash, extraJson: sourceData.ToJsonString(), sourcePath: GetSourcePath(context, WooJson.Str(json, "permalink")));
        return isNew ? LoadResult.Inserted(product.Id) : LoadResult.Updated(product.Id);
    }
}
