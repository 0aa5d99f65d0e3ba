/*
 * Derives prices, sale data and stock settings from WooCommerce JSON and applies them to Nop
 * products and tier prices. GetPrices is shared: FillProductAsync takes its price and old price,
 * while SaveScheduledSaleAsync turns its sale part into a tier price under a "|special" map key.
 * SaveStockAsync adds a stock history entry when it changes the managed stock of a saved product.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected static (decimal Price, decimal OldPrice, (decimal SpecialPrice, DateTime? Start, DateTime? End)? Sale) GetPrices(MigrationContext context, JsonElement json)
    {
        var price = WooJson.Dec(json, "price");
        var regularPrice = WooJson.Dec(json, "regular_price");
        var salePrice = WooJson.Dec(json, "sale_price");
        var start = WooJson.Date(json, "date_on_sale_from");
        var end = WooJson.Date(json, "date_on_sale_to");
        // With no sale, no regular price, or a sale not below the regular price, the result is the
        // regular price (else "price", else 0) with no old price. Regular 20 and sale 25 give (20,
        // 0, null).
        if (!salePrice.HasValue || !regularPrice.HasValue || salePrice.Value >= regularPrice.Value)
            return (MoneyHelper.Round(regularPrice ?? price ?? 0), 0, null);

        // A dated sale in tier-price mode keeps the regular price and returns the sale with its
        // dates for a tier price.
        if ((start.HasValue || end.HasValue) && context.Settings.ScheduledSaleMode == ScheduledSaleMode.TierPrice)
            return (MoneyHelper.Round(regularPrice.Value), 0, (MoneyHelper.Round(salePrice.Value), start, end));

        // An undated sale uses the sale price; a dated one in other modes uses the current
        // "price". Regular 20 and sale 15 give (15, 20, null) without dates, and (20, 0, null)
        // with dates and price 20.
        var final = (!start.HasValue && !end.HasValue) ? salePrice.Value : (price ?? regularPrice.Value);
        return (MoneyHelper.Round(final), final < regularPrice.Value ? MoneyHelper.Round(regularPrice.Value) : 0, null);
    }

    /// <summary>
    /// Packs source data that has no Nop field into one line of comma-separated labelled parts.
    /// Apart from the first three, parts with empty values are left out. The shipping class is
    /// labelled "shippingClass" through nameof, and images after the first are listed as "src|alt"
    /// joined by "; ".
    /// </summary>
    protected static string BuildAdminComment(JsonElement json, string shippingClass)
    {
        var comment = new StringBuilder($"WooCommerce ID {WooJson.Long(json, "id")}, Zugriff {WooJson.Str(json, "catalog_visibility")}, Kundenbearbeitung {WooJson.Str(json, "reviews_allowed")}");
        if (!string.IsNullOrEmpty(WooJson.Str(json, "purchase_note")) && WooJson.Str(json, "purchase_note") != "UnmappedPurchaseNote")
            comment.Append($", erforderlich {WooJson.Str(json, "purchase_note")}");

        if (!string.IsNullOrWhiteSpace(WooJson.Str(json, "short_description")))
            comment.Append($", Anhang {HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(WooJson.Str(json, "short_description")))}");

        if (!string.IsNullOrEmpty(shippingClass))
            comment.Append($", {nameof(shippingClass)} {shippingClass}");

        if (!string.IsNullOrEmpty(WooJson.Str(json, "external_url")))
            comment.Append($", Externe-URL {WooJson.Str(json, "external_url")}");

        var galleryFiles = WooJson.Arr(json, "images").ToList();
        if (galleryFiles.Count > 1)
            comment.Append($", weitere-Bilder {string.Join("; ", galleryFiles.Skip(1).Select(file => WooJson.Str(file, "src") + '|' + WooJson.Str(file, "alt")))}");

        return comment.ToString();
    }
    /// <summary>
    /// "notify" and "yes" allow stock below 0, and "notify" also informs the customer. Any other
    /// value, null included, disallows backorders.
    /// </summary>
    public static BackorderMode GetBackorderMode(string backorders) => backorders == "notify" ? BackorderMode.AllowQtyBelow0AndNotifyCustomer :
        (backorders == "yes" ? BackorderMode.AllowQtyBelow0 : BackorderMode.NoBackorders);
    /// <summary>
    /// Uses the variation's own stock when it manages stock, or the parent's when set to "parent"
    /// and the parent manages stock. Otherwise the variation is unmanaged with quantity 0 and
    /// counts as in stock unless "outofstock".
    /// </summary>
    public static (int Stock, bool InStock, bool Manage) GetCombinationStock(JsonElement variation, JsonElement parent)
    {
        // In both managed cases, InStock is false only when stock_status is missing or the literal
        // "false".
        if (WooJson.BoolN(variation, "manage_stock") == true) return (WooJson.Int(variation, "stock_quantity") ?? 0, (WooJson.Str(variation, "stock_status") ?? "false") != "false", true);
        if (WooJson.Str(variation, "manage_stock") == "parent" && WooJson.BoolN(parent, "manage_stock") == true)
            return (WooJson.Int(parent, "stock_quantity") ?? 0, (WooJson.Str(parent, "stock_status") ?? "false") != "false", true);
        return (0, WooJson.Str(variation, "stock_status") != "outofstock", false);
    }
    public async Task SaveStockAsync(MigrationContext context, Product product, JsonElement json, IList<(string Id, JsonElement Element)> variations)
    {
        var oldStock = product.StockQuantity;
        var oldMethod = product.ManageInventoryMethod;
        var manage = WooJson.BoolN(json, "manage_stock") == true;
        var onBackOrder = WooJson.Str(json, "stock_status") == "onbackorder";
        // Variable products with variations manage stock per combination, so the product's own
        // quantity is 0 and only existing combinations can be ordered. This path writes no history
        // entry.
        if (WooJson.Str(json, "type") == "variable" && variations.Any())
        {
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes;
            product.AllowAddingOnlyExistingAttributeCombinations = true;
            product.StockQuantity = 0;
            product.BackorderMode = BackorderMode.NoBackorders;
            return;
        }
        if (manage)
        {
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStock;
            product.StockQuantity = WooJson.Int(json, "stock_quantity") ?? 0;
            product.BackorderMode = GetBackorderMode(WooJson.Str(json, "backorders"));
            product.AllowBackInStockSubscriptions = WooJson.Str(json, "backorders") == "notify";
        }
        else if (onBackOrder)
        {
            // "onbackorder" without managed stock becomes managed stock of 0 with no backorders,
            // plus a warning issued once.
            product.ManageInventoryMethod = ManageInventoryMethod.ManageStock;
            product.StockQuantity = 0; product.BackorderMode = BackorderMode.NoBackorders;
            await WarnOnceAsync(context, "StockStatus", "onbackorder");
        }
        else { product.ManageInventoryMethod = ManageInventoryMethod.DontManageStock; product.BackorderMode = BackorderMode.NoBackorders; }
        // Only saved products (Id above 0) get a history entry, which records the change: 5 to 8
        // gives +3. An entry is also written on a switch to managed stock with an unchanged
        // quantity.
        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock && product.Id > 0 && (product.StockQuantity != oldStock || oldMethod != ManageInventoryMethod.ManageStock))
            await _productService.AddStockQuantityHistoryEntryAsync(product, product.StockQuantity - oldStock, product.StockQuantity, product.WarehouseId, "WooCommerce migration");
    }
    protected async Task SaveScheduledSaleAsync(MigrationContext context, Product product, JsonElement json, string productKey)
    {
        // Each product has at most one sale tier price, mapped under its source key plus
        // "|special".
        var key = productKey + "|special";
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var tierPrice = map is null ? null : await _productService.GetTierPriceByIdAsync(map.NopEntityId);
        // Draft products never get a sale tier price.
        var sale = WooJson.Str(json, "status") == "draft" ? null : GetPrices(context, json).Sale;
        if (sale is null)
        {
            // Without a sale, a tier price the plugin created is deleted along with its map row;
            // any other tier price is kept.
            if (tierPrice is not null && map!.CreatedByPlugin) { await _productService.DeleteTierPriceAsync(tierPrice); await _services.MapService.DeleteAsync(map); }
            return;
        }
        var isNew = tierPrice is null;
        // A new tier price applies to all stores and roles from quantity 1. Price and dates are
        // rewritten on every run.
        tierPrice ??= new TierPrice { ProductId = product.Id, StoreId = 0, CustomerRoleId = null, Quantity = 1 };
        tierPrice.Price = sale.Value.SpecialPrice; tierPrice.StartDateTimeUtc = sale.Value.Start; tierPrice.EndDateTimeUtc = sale.Value.End;
        if (isNew) await _productService.InsertTierPriceAsync(tierPrice);
        else await _productService.UpdateTierPriceAsync(tierPrice);
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.TierPrice, key, "special", tierPrice.Id, context.Run.Id, true, null, product.Id, null, null, null, null, 0L);
    }
}
