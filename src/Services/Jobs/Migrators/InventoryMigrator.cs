/*
 * Synchronises stock settings from WooCommerce into nopCommerce products and attribute
 * combinations that were mapped earlier. ExtractAsync pages through products with a reduced field
 * list. For each one it stages a product row, and for variable products a trimmed row per
 * variation. LoadAsync walks the staged product rows in batches and fills _variations with the
 * batch's variation rows before LoadStockAsync handles each product. LoadStockAsync then writes
 * either per-combination stock or product-level stock, adding a stock quantity history entry
 * whenever a managed quantity changes.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public class InventoryMigrator : EntityMigratorBase
{
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;

    /// <summary>
    /// Maps a product source key to the parsed JSON of its staged variations. The whole dictionary
    /// is replaced for every load batch, so LoadStockAsync only sees variations belonging to the
    /// current batch.
    /// </summary>
    protected Dictionary<string, List<JsonElement>> _variations = new(StringComparer.Ordinal);

    public InventoryMigrator(MigrationServices services,
        IProductAttributeService productAttributeService,
        IProductService productService)
        : base(services)
    {
        _productAttributeService = productAttributeService;
        _productService = productService;
    }

    #region Utilities

    /// <summary>
    /// Returns true only when the combination exists and its quantity or backorder flag actually
    /// changed. Quantity and backorder come from ProductMigrator.GetCombinationStock, which reads
    /// the variation and, through its parent argument, the product JSON.
    /// </summary>
    protected async Task<bool> UpdateCombinationAsync(Product product, int combinationId, JsonElement variation, JsonElement parent)
    {
        var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);

        if (combination == null)
            return false;

        var (quantity, allowBackorder, managed) = ProductMigrator.GetCombinationStock(variation, parent);

        // If only the backorder flag differs, the combination is still saved, but no history entry
        // is written because the quantity is unchanged.
        if (combination.StockQuantity == quantity && combination.AllowOutOfStockOrders == allowBackorder)
            return false;

        var old = combination.StockQuantity;

        combination.StockQuantity = quantity;
        combination.AllowOutOfStockOrders = allowBackorder;

        await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);

        // The history delta is new minus old, recorded with warehouse 0 and the combination id.
        // For example, old 5 and new 8 give +3 with a resulting quantity of 8.
        if (managed && old != quantity)
            await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - old, quantity, 0, "woo_import", combination.Id);

        return true;
    }

    #endregion

    #region Load stock

    protected async Task<LoadResult> LoadStockAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // Products with an external_url are skipped before any map or product lookup happens.
        if (WooJson.Str(json, WooFields.external_url) != null)
            return LoadResult.Skipped("External product", 0);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);

        // A map entry pointing at a different entity type is treated the same as a missing or
        // deleted product.
        var product = map?.NopEntityName == NopEntityNames.Product
            ? await _productService.GetProductByIdAsync(map.NopEntityId)
            : null;

        if (product == null || product.Deleted)
            return LoadResult.Skipped("Product not found in nopCommerce", 0);

        var updated = false;

        // With no staged variations the list is empty, so even a variable product falls through to
        // the product-level path below.
        var variations = _variations.TryGetValue(row.SourceKey, out var list) ? list : new List<JsonElement>();

        if (WooJson.Str(json, WooFields.type) == WooValues.Type.Variable && variations.Any())
        {
            // The product is saved only when one of these two flags differs, and that save alone
            // counts as an update.
            if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStockByAttributes || !product.AllowAddingOnlyExistingAttributeCombinations)
            {
                product.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
                product.AllowAddingOnlyExistingAttributeCombinations = true;

                await _productService.UpdateProductAsync(product);

                updated = true;
            }

            foreach (var variation in variations)
            {
                // A variation without an id yields the key for id 0.
                var variationKey = WooKey.For(WooEntityType.ProductVariation, WooJson.Long(variation, WooFields.id) ?? 0);
                var variationMap = await _services.MapService.GetAsync(context.StoreId, variationKey);

                if (variationMap?.NopEntityName == NopEntityNames.Combination)
                {
                    updated |= await UpdateCombinationAsync(product, variationMap.NopEntityId, variation, json);

                    // One variation can map to several combinations, counted by "expanded" in
                    // ExtraJson. The first uses the plain key and the rest use key:1, key:2 and so
                    // on. For example, expanded 3 gives K, K:1 and K:2. Empty ExtraJson or a
                    // missing field gives 1, so the loop does not run.
                    var expanded = string.IsNullOrEmpty(variationMap.ExtraJson) ? 1 : WooJson.Int(WooJson.Parse(variationMap.ExtraJson), "expanded") ?? 1;

                    for (var index = 1; index < expanded; index++)
                    {
                        var expMap = await _services.MapService.GetAsync(context.StoreId, variationKey + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture));

                        if (expMap?.NopEntityName == NopEntityNames.Combination)
                            updated |= await UpdateCombinationAsync(product, expMap.NopEntityId, variation, json);
                    }
                }
            }

            return updated ? LoadResult.Updated(product.Id) : LoadResult.Skipped("Up to date", product.Id);
        }

        // A missing manage_stock is treated as false.
        var manage = WooJson.BoolN(json, WooFields.manage_stock) ?? false;
        var notifyBackorders = WooJson.Str(json, WooFields.backorders) == "notify";

        // Backorders "notify" alone still selects ManageStock. For example, manage false with
        // notify gives ManageStock with quantity 0 and NoBackorders.
        var method = manage || notifyBackorders ? ManageInventoryMethod.ManageStock : ManageInventoryMethod.DontManageStock;
        var quantity = manage ? (WooJson.Int(json, WooFields.stock_quantity) ?? 0) : 0;
        var mode = manage ? ProductMigrator.GetBackorderMode(WooJson.Str(json, WooFields.backorders)) : BackorderMode.NoBackorders;

        // The quantity is compared only when stock is managed, so quantity drift on unmanaged
        // products never triggers an update.
        if (product.ManageInventoryMethod == method
            && (method != ManageInventoryMethod.ManageStock || product.StockQuantity == quantity)
            && product.BackorderMode == mode)
            return LoadResult.Skipped("Up to date", product.Id);

        var old = product.StockQuantity;

        product.ManageInventoryMethod = method;
        // When stock is not managed, the stored quantity is left as it was.
        product.StockQuantity = method == ManageInventoryMethod.ManageStock ? quantity : product.StockQuantity;
        product.BackorderMode = mode;

        await _productService.UpdateProductAsync(product);

        // This history entry uses the product's own warehouse, unlike the combination entries,
        // which use 0.
        if (method == ManageInventoryMethod.ManageStock && old != product.StockQuantity)
            await _productService.AddStockQuantityHistoryEntryAsync(product, product.StockQuantity - old, product.StockQuantity, product.WarehouseId, "woo_import");

        return LoadResult.Updated(product.Id);
    }

    #endregion

    #region Overrides

    public override MigrationStepType StepType => MigrationStepType.Inventory;

    public override Task<int?> CountAsync(MigrationContext context)
    {
        // The expected total reuses the count recorded for the Products step in this context.
        return Task.FromResult(context.GetCount(MigrationStepType.Products).Count);
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        // When MigrationRunService.HasStep reports the Products step for this run, the step ends
        // through MigrationStepSkippedException before extraction begins.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Products))
            throw new MigrationStepSkippedException("Products were not refreshed this run");

        await BeginExtractAsync(context);

        var filter = MigrationSettingsService.BuildProductsFilter(context.Settings);

        var query = filter.Query.ToList();

        // The modified_after filter is added only when UpdateOnlyChanged is set, a previous
        // completed run start is known, and the store version reaches the minimum. The 10-minute
        // overlap re-checks items changed shortly before that previous start.
        if (context.Settings.UpdateOnlyChanged && context.PreviousCompletedRunStartedUtc is DateTime previous)
        {
            var version = context.Store?.GetWcVersion();

            if (version != null && version >= WooCommerceMigrationDefaults.ModifiedAfterMinVersion)
            {
                query.Add(new KeyValuePair<string, string>(WooFields.modified_after, previous.AddMinutes(-10).ToString(WooCommerceMigrationDefaults.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture)));

                await LogAsync(context, MigrationLogLevel.Info, $"Only products/variations modified after {previous:u} are re-checked.");
            }
        }

        // Only the stock-related fields plus identity and type are requested, which keeps the page
        // payload small.
        var fields = new List<string> { WooFields.id, WooFields.type, WooFields.parent_id, WooFields.external_url, WooFields.manage_stock, WooFields.stock_quantity, WooFields.stock_status, WooFields.backorders, WooFields.variations };

        var stockFilter = new SourceFilter(query, fields);

        var count = await ExtractPagedAsync(context, WooFamily.Product, stockFilter, async (item, position) =>
        {
            var id = WooJson.Long(item, WooFields.id) ?? 0;
            var key = WooKey.For(WooEntityType.Product, id);

            var rows = new List<MigrationStaging> { NewRow(context, WooEntityType.Product, key, position: position, json: item.GetRawText()) };

            // Children are fetched only for variable products whose variations array is non-empty.
            if (WooJson.Str(item, WooFields.type) == WooValues.Type.Variable && WooJson.Arr(item, WooFields.variations).Any())
            {
                var variations = await TryReadChildrenAsync(context, WooFamily.Product, id, WooFamily.Variation, WooEntityType.Product, key);

                // A null result means reading the children failed. The product row is marked with
                // the error and staged without any variation rows.
                if (variations == null)
                {
                    rows[0].Json = MarkChildrenError(rows[0].Json, WooFamily.Variation);

                    return rows;
                }

                foreach (var variation in variations)
                {
                    // Each variation row is keyed by its own id and parented to the product key. A
                    // JSON boolean manage_stock is kept as a bool, and any other kind is kept as
                    // its string form.
                    rows.Add(NewRow(context, WooEntityType.ProductVariation, WooKey.For(WooEntityType.ProductVariation, WooJson.Long(variation, WooFields.id) ?? 0), key, 0, JsonSerializer.Serialize(new
                    {
                        id = WooJson.Long(variation, WooFields.id),
                        type = WooJson.Str(variation, WooFields.type),
                        manage_stock = WooJson.Get(variation, WooFields.manage_stock)?.ValueKind switch
                        {
                            JsonValueKind.True => (object)true,
                            JsonValueKind.False => false,
                            _ => WooJson.Str(variation, WooFields.manage_stock)
                        },
                        stock_quantity = WooJson.Int(variation, WooFields.stock_quantity),
                        stock_status = WooJson.Str(variation, WooFields.stock_status),
                        backorders = WooJson.Str(variation, WooFields.backorders)
                    })));
                }
            }

            return rows;
        });

        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // The batch callback runs before the per-row callback, so _variations and the map entries
        // for the batch are ready when LoadStockAsync runs.
        await LoadRootsAsync(context, new[] { WooEntityType.Product }, WooCommerceMigrationDefaults.LoadBatchDefault, async batch =>
        {
            var all = await _services.StagingService.GetChildrenAsync(context.Run.Id, batch.Select(row => row.SourceKey), WooEntityType.ProductVariation);

            // Variation rows are grouped by ParentKey, which matches the product SourceKey used as
            // the lookup key in LoadStockAsync.
            _variations = all.GroupBy(row => row.ParentKey!).ToDictionary(group => group.Key, group => group.Select(row => WooJson.Parse(row.Json)).ToList(), StringComparer.Ordinal);

            // Product and variation keys of the batch are requested together in a single call,
            // ahead of the per-row map lookups.
            await _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.SourceKey).Concat(all.Select(row => row.SourceKey)));
        }, (row, json) => LoadStockAsync(context, row, json));
    }

    #endregion
}
