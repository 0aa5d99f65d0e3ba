/*
 * Runs the product step of a WooCommerce-to-nopCommerce migration in three phases. ExtractAsync
 * stages raw Woo data: shipping classes when the setting asks for them, then paged products that
 * are flattened into rows, with SEO meta merged per page. LoadAsync preloads category and brand
 * maps, then turns staged product rows into nop products in batches. PostLoadAsync runs after
 * loading and reads the extra JSON stored on this run's product maps to link grouped children,
 * related products and cross-sells. It resolves those targets through the product map, so they
 * must have been mapped during load. The other helpers match existing products, decide
 * publication, strip modified dates before hashing and convert weights and dimensions to the store
 * units.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Product migrator
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    #region Methods

    /// <summary>
    /// Extract
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns></returns>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        var step = context.Step;
        //drop the meta children staged by a previous run
        var freshStart = step.Extracted == 0 && string.IsNullOrEmpty(step.ExtractCursor);
        // A run counts as fresh only when nothing has been extracted and no cursor is saved, so a
        // resumed extraction keeps the meta and shipping classes it has already staged.
        if (freshStart)
            await _services.StagingService.DeleteStepAsync(context.Run.Id, MigrationStepType.ProductMeta, WooEntityType.ProductMeta);

        //specifications
        if (context.Settings.ImportShippingClassesAsSpecification && freshStart)
        {
            // Shipping classes are handled only on a fresh start, so a resumed run neither deletes
            // them nor reads them again.
            await _services.StagingService.DeleteStepAsync(context.Run.Id, step.StepType, WooEntityType.ShippingClass);

            try
            {
                // All shipping classes come from one read and are staged with a key built from
                // their Woo id (0 when the id is missing), their position in the result as row
                // order, and their raw JSON.
                var shippingClasses = await context.Source.ReadAllAsync(context.Settings,
                    WooFamily.ShippingClass, SourceFilter.None, context.CancellationToken);
                await _services.StagingService.InsertBatchAsync(shippingClasses
                    .Select((item, index) => NewRow(context, WooEntityType.ShippingClass,
                        WooKey.For(ProductStepStrings.ShippingClass, WooJson.Long(item, ProductStepStrings.Id) ?? 0), null, index, item.GetRawText())).ToList());
            }
            catch (WooApiException ex)
            {
                // An API failure here only adds a warning, and product extraction goes on without
                // shipping class rows.
                await WarnAsync(context, ProductStepStrings.StagingShippingClassSkipped + ex.Message);
            }
        }

        // Products are read page by page with the filter built from settings. Each item is
        // flattened into staged rows at its position, and each page is then passed to
        // MergeSeoMetaAsync. The returned count closes the step.
        var extracted = await ExtractPagedAsync(context, WooFamily.Product,
            MigrationSettingsService.BuildProductsFilter(context.Settings),
            (item, position) => FlattenProductAsync(context, item, position), items => MergeSeoMetaAsync(context, items));

        await EndExtractAsync(context, extracted);
    }

    /// <summary>
    /// Load
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns></returns>
    public override async Task LoadAsync(MigrationContext context)
    {
        // The template repository is created only when the context has none, so later batches
        // reuse it.
        context.ProductTemplateRepository ??= new(_productTemplateService);
        await _services.MapService.PreloadAsync(context.StoreId, WooEntityType.Category);
        await _services.MapService.PreloadAsync(context.StoreId, WooEntityType.Brand);

        // Staged product roots load in batches of LoadBatchProducts. PrepareBatchAsync runs once
        // per batch before LoadProductAsync handles each row with its parsed JSON.
        await LoadRootsAsync(context, [WooEntityType.Product], WooCommerceMigrationDefaults.LoadBatchProducts,
            batch => PrepareBatchAsync(context, batch), (row, json) => LoadProductAsync(context, row, json));
    }

    /// <summary>
    /// Post load
    /// </summary>
    /// <param name="context">Context</param>
    /// <returns></returns>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Relations are written straight to the catalog, so a dry run skips this whole phase.
        if (context.IsDryRun)
            return;

        var after = 0;
        var linked = 0;

        // Maps are paged by id: each pass asks for maps after the last id seen, and an empty page
        // ends the loop.
        while (true)
        {
            var maps = await _services.MapService.GetByRunAsync(context.Run.Id, context.StoreId, [WooEntityType.Product], after, WooCommerceMigrationDefaults.LoadBatchDefault);
            if (!maps.Any())
                break;

            after = maps.Last().Id;
            // Only product maps that stored extra JSON can carry relation ids.
            foreach (var map in maps.Where(map => map.NopEntityName == NopEntityNames.Product && !string.IsNullOrEmpty(map.ExtraJson)))
            {
                await CheckRequestsAsync(context);
                var json = WooJson.Parse(map.ExtraJson);

                var grouped = WooJson.Ids(json, WooKey.GroupedProducts);
                var upsells = WooJson.Ids(json, WooKey.UpsellIds);
                var crossSells = WooJson.Ids(json, WooKey.CrossSellIds);
                var relatedIds = WooJson.Ids(json, WooKey.RelatedIds);
                if (!grouped.Any() && !upsells.Any() && !crossSells.Any() && !relatedIds.Any())
                    continue;

                // All four id lists are resolved in one map lookup. NopId returns 0 for any Woo id
                // without a product map, and those ids are filtered out below.
                var targets = await _services.MapService.GetManyAsync(context.StoreId,
                    grouped.Concat(upsells).Concat(crossSells).Concat(relatedIds).Select(id => WooKey.For(WooEntityType.Product, id)));

                int NopId(long id) => targets.TryGetValue(WooKey.For(WooEntityType.Product, id), out var target) ? target.NopEntityId : 0;

                //report relations that were not imported
                var unresolved = grouped.Concat(upsells).Concat(crossSells).Where(id => !targets.ContainsKey(WooKey.For(WooEntityType.Product, id))).Distinct().ToList();
                // Related ids are left out of this report; only grouped, upsell and cross-sell ids
                // are listed, each one once.
                if (unresolved.Any())
                    await LogAsync(context, MigrationLogLevel.Info, $"Related products/upsells/cross-sells that were not imported: {string.Join(",", unresolved)} for Woo product ({map.SourceId})", entityType: WooEntityType.Product, sourceKey: map.SourceKey, nopEntityId: map.NopEntityId);

                //grouping
                foreach (var groupedId in grouped.Select(id => NopId(id)).Where(id => id > 0 && id != map.NopEntityId))
                {
                    // Self references and unmapped ids were already dropped. A child that is
                    // missing, deleted or already under this parent is left untouched, so a rerun
                    // changes nothing twice.
                    var child = await _productService.GetProductByIdAsync(groupedId);
                    if (child == null || child.Deleted || child.ParentGroupedProductId == map.NopEntityId)
                        continue;

                    child.ParentGroupedProductId = map.NopEntityId;
                    // Grouped children are attached to the parent and also made visible
                    // individually.
                    child.VisibleIndividually = true;
                    await _productService.UpdateProductAsync(child);
                    linked++;
                }

                //related products
                if (upsells.Any() || relatedIds.Any())
                {
                    var related = await _productService.GetRelatedProductsByProductId1Async(map.NopEntityId, true);
                    // Woo related ids are used only when the product has no related products yet;
                    // once any exist, only upsells are added. Example: with two existing related
                    // products and upsells 5 and 6 mapped, the new rows get display orders 2 and
                    // 3, and the related ids are ignored.
                    var source = related.Any() ? upsells : upsells.Concat(relatedIds);
                    var order = related.Count;
                    foreach (var relatedId in source.Select(id => NopId(id)).Where(id => id > 0 && id != map.NopEntityId).Distinct())
                    {
                        // Pairs that already exist are skipped, so repeated runs do not insert
                        // duplicates.
                        if (_productService.FindRelatedProduct(related, map.NopEntityId, relatedId) != null)
                            continue;

                        await _productService.InsertRelatedProductAsync(new RelatedProduct { ProductId1 = map.NopEntityId, ProductId2 = relatedId, DisplayOrder = order++ });
                        linked++;
                    }
                }

                //cross-sells
                if (crossSells.Any())
                {
                    // Existing cross-sells are read once so that pairs already present are
                    // skipped.
                    var existing = await _productService.GetCrossSellProductsByProductId1Async(map.NopEntityId, true);
                    foreach (var crossSellId in crossSells.Select(id => NopId(id)).Where(id => id > 0 && id != map.NopEntityId).Distinct())
                    {
                        if (_productService.FindCrossSellProduct(existing, map.NopEntityId, crossSellId) != null)
                            continue;

                        await _productService.InsertCrossSellProductAsync(new CrossSellProduct { ProductId1 = map.NopEntityId, ProductId2 = crossSellId });
                        linked++;
                    }
                }
            }
        }

        if (linked > 0)
            await LogAsync(context, MigrationLogLevel.Info, linked + " product relations were created");
    }

    /// <summary>
    /// Find an existing product
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="json">Json</param>
    /// <param name="variations">Variations</param>
    /// <returns>Product</returns>
    protected async Task<Product> FindExistingProductAsync(MigrationContext context, JsonElement json, IList<(string Key, JsonElement Json)> variations)
    {
        // Only the Sku and Slug modes search. Any other mode, and a blank slug, return null.
        switch (context.Settings.MatchExistingProductsBy)
        {
            case MatchExistingProductsBy.Sku:
                // The candidate SKUs are the parent SKU followed by each variation SKU, normalized
                // by HtmlHelper.Code, with empty and duplicate values removed. The first candidate
                // that hits wins.
                var skus = new[] { WooJson.Str(json, ProductStepStrings.Sku) }.Concat(variations.Select(variation => WooJson.Str(variation.Json, ProductStepStrings.Sku)))
                    .Select(HtmlHelper.Code).Where(sku => !string.IsNullOrEmpty(sku)).Distinct();
                foreach (var sku in skus)
                {
                    var bySku = await _productService.GetProductBySkuAsync(sku);
                    if (bySku is { Deleted: false })
                        return bySku;

                    // A SKU that no product carries is tried against attribute combinations, and
                    // the combination's product is returned when it is not deleted.
                    var combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(sku);
                    if (combination == null)
                        continue;

                    var product = await _productService.GetProductByIdAsync(combination.ProductId);
                    if (product is { Deleted: false })
                        return product;
                }
                return null;
            case MatchExistingProductsBy.Slug:
                if (!string.IsNullOrWhiteSpace(WooJson.Str(json, ProductStepStrings.Slug)))
                {
                    // The slug is URL-unescaped, trimmed and lowercased before the lookup. No
                    // record, or a record that belongs to another entity type, yields null.
                    var urlRecord = await _services.UrlRecordService.GetBySlugAsync(Uri.UnescapeDataString(WooJson.Str(json, ProductStepStrings.Slug))
                        .Trim().ToLowerInvariant());

                    if (urlRecord?.EntityName != NopEntityNames.Product)
                        return null;

                    var product = await _productService.GetProductByIdAsync(urlRecord.EntityId);
                    return product is { Deleted: false } ? product : null;
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Whether is published
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="json">Json</param>
    /// <returns>Result</returns>
    protected static bool IsPublished(MigrationContext context, JsonElement json)
    {
        // Any mode other than the two fixed ones follows the Woo status, so only a status equal to
        // StatusPublished counts as published.
        return context.Settings.ProductPublishMode switch
        {
            ProductPublishMode.AllUnpublished => false,
            ProductPublishMode.AllPublished => true,
            _ => WooJson.Str(json, ProductStepStrings.Status) == ProductStepStrings.StatusPublished,
        };
    }

    /// <summary>
    /// Get an entity json for hashing with volatile fields removed
    /// </summary>
    /// <param name="json">Json</param>
    /// <returns>Json</returns>
    protected static string GetHashedJson(string json)
    {
        // The substring test avoids parsing when no timestamp is present. Such input, or JSON
        // whose root is not an object, comes back unchanged. Stripped objects are reserialized, so
        // two payloads that differ only in their modified dates give the same string.
        if (!json.Contains("date_modified") || JsonNode.Parse(json) is not JsonObject product)
            return json;

        product.Remove("date_modified");
        product.Remove("date_modified_gmt");
        return product.ToJsonString();
    }

    /// <summary>
    /// Get a weight in the store base unit
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="value">Value</param>
    /// <returns>Value</returns>
    protected async Task<decimal> GetWeightAsync(MigrationContext context, decimal? value)
    {
        // Null or zero returns zero without any conversion or warning.
        if (value == null || value == decimal.Zero)
            return decimal.Zero;

        var unit = context.Store?.WeightUnit;

        // When the helper cannot convert the store unit, a warning is logged once per unit, and
        // the value the helper returned is still used.
        var (weight, converted) = await _services.WeightHelper.ToBaseWeightAsync(value.Value, unit);
        if (!converted)
            await WarnOnceAsync(context, "weight-unit-" + unit, ProductStepStrings.Unit + unit + ProductStepStrings.UnitNotSupported);

        return weight;
    }

    /// <summary>
    /// Get a dimension in the store base unit
    /// </summary>
    /// <param name="context">Context</param>
    /// <param name="value">Value</param>
    /// <returns>Value</returns>
    protected async Task<decimal> GetDimensionAsync(MigrationContext context, decimal? value)
    {
        // Null or zero returns zero without any conversion or warning.
        if (value == null || value == decimal.Zero)
            return decimal.Zero;

        var unit = context.Store?.DimensionUnit;

        // As with weights, an unsupported dimension unit warns once per unit key, and the returned
        // value is kept.
        var (dimension, converted) = await _services.DimensionHelper.ToBaseDimensionAsync(value.Value, unit);
        if (!converted)
            await WarnOnceAsync(context, "dimension-unit-" + unit, ProductStepStrings.Unit + unit + ProductStepStrings.DimensionNotSupported);

        return dimension;
    }
    #endregion
}
