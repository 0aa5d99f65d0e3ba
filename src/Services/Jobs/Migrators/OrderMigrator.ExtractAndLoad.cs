/*
 * Stages WooCommerce orders and loads them as nopCommerce orders, and skips both phases when the
 * shop's currency is not enabled in the store. Extraction first logs warnings about copied order
 * numbers and customer-visible notes. It then pages through orders with a filter built from the
 * settings and flattens each order into staging. Loading preloads the map rows for variations,
 * products, customers and coupons, then loads the staged Order rows in batches, preparing each
 * batch before its rows. Helper methods convert amounts into the primary currency, find the
 * order's customer (a mapped account or a guest found by billing e-mail) and find or create a
 * placeholder product for lines whose product is missing.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Extracts WooCommerce orders (with their line items) and loads them into nopCommerce.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    public override MigrationStepType StepType => MigrationStepType.Orders;

    public override async Task ExtractAsync(MigrationContext context)
    {
        // The step-skipped exception makes the runner record the step as Completed, with this text
        // as its message.
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException($"Skipped: order amounts are in '{context.Store?.CurrencyCode}', which is not enabled in this " +
                                                    "nopCommerce store — no orders were migrated. (Enable that currency in the store and run this step again.)");

        await BeginExtractAsync(context);

        // The warning appears only when WooCommerce numbers are copied without a prefix.
        if (context.Settings.OrderNumberMode == OrderNumberMode.WooCommerceNumber &&
            string.IsNullOrWhiteSpace(context.Settings.OrderNumberPrefix))
            await WarnOnceAsync(context, "ORD-collision", "Order numbers are copied from WooCommerce; orders whose number already exists in nopCommerce will fail. You can prefix orders instead in the plan options.");

        if (context.Settings.ImportOrderNotes)
            await LogAsync(context, MigrationLogLevel.Info, "Order notes will be copied — customer-visible notes trigger an email to the customer.");

        // The total returned by the paging call is passed on to EndExtractAsync.
        var total = await ExtractPagedAsync(context, WooFamily.Order, MigrationSettingsService.BuildOrdersFilter(context.Settings, context.Store), (item, pos) => FlattenOrderAsync(context, item, pos));

        await EndExtractAsync(context, total);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException($"Skipped: order amounts are in '{context.Store?.CurrencyCode}', which is not enabled in this " +
                                                    "nopCommerce store — nothing to clean up (no orders were migrated). (Enable that currency in the store " +
                                                    "and run the import again to migrate them.)");

        // Everything an order resolves resolves through the map for this store; preloading them once turns
        // every customer/product/discount lookup into a dictionary hit instead of a database query.
        foreach (var type in new[] { WooEntityType.ProductVariation, WooEntityType.Product, WooEntityType.Customer, WooEntityType.Coupon })
            await _services.MapService.PreloadAsync(context.StoreId, type);

        // Order is the only root type; rows are loaded in batches of LoadBatchOrders, and
        // PrepareBatchAsync runs for each batch before its rows reach LoadOrderAsync.
        await LoadRootsAsync(context, [ WooEntityType.Order ], WooCommerceMigrationDefaults.LoadBatchOrders, batch => PrepareBatchAsync(context, batch),
            (row, json) => LoadOrderAsync(context, row, json));
    }

    /// <summary>Converts an amount in the order's currency to the primary store currency: the store's own currency goes
    /// through the store conversion, the primary currency is only rounded, and a code that isn't in the catalogue warns
    /// once (amount then imported unconverted).</summary>
    protected async Task<decimal> ToPrimaryAsync(MigrationContext context, decimal amount, string? currencyCode)
    {
        // An empty code or the shop's own currency (compared case-insensitively, so "eur" equals
        // "EUR") goes through the store conversion overload.
        if (string.IsNullOrEmpty(currencyCode) || string.Equals(currencyCode, context.Store?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            return await ToPrimaryAsync(context, amount);

        if (string.Equals(currencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            return MoneyHelper.Round(amount);  // already in the primary currency

        // The cache key is upper-cased, so "usd" and "USD" share one catalogue lookup.
        var currency = await context.GetOrAddAsync("currency:" + currencyCode.ToUpperInvariant(),
            async () => await _services.CurrencyService.GetCurrencyByCodeAsync(currencyCode));

        if (currency is null)
        {
            // The warning is keyed by the currency code, so each unknown code gets its own
            // warning.
            await WarnOnceAsync(context, "CurrencyNotFound:" + currencyCode,
                $"Currency '{currencyCode}' is not in the catalogue — order amounts in it are imported without conversion (the source rate is unknown). Add the currency, or import its rates before the orders step.");
            return MoneyHelper.Round(amount);
        }

        return MoneyHelper.Round(await _services.CurrencyService.ConvertToPrimaryStoreCurrencyAsync(amount, currency));
    }

    /// <summary>Same resolution as the customers step: an order links its Woo customer through the map (the
    /// customers step covered every account — and a mapped account may have been deleted since), else a guest
    /// keyed on the order email; the placed-date comes from the order, not the account.</summary>
    protected async Task<Customer?> GetCustomerAsync(MigrationContext context, JsonElement order)
    {
        // A missing or zero customer_id goes straight to the guest path.
        var wooCustomerId = WooJson.Long(order, "customer_id") ?? 0;
        if (wooCustomerId > 0)
        {
            var nopId = await _services.MapService.GetNopIdAsync(context.StoreId, WooKey.For(WooEntityType.Customer, wooCustomerId));
            // A map id of 0 skips the database lookup.
            var mapped = nopId > 0 ? await _customerService.GetCustomerByIdAsync(nopId) : null;   // the customers step should have created this customer already
            // A missing or deleted account falls through to the guest path, after the warning.
            if (mapped is { Deleted: false })
                return mapped;

            await WarnOnceAsync(context, "OrderCustomerMissing",
                "Some orders reference a WooCommerce customer that's not in the current import plan (e.g. deleted, or the Customers step was excluded) — those orders are attached to guest customers instead.");
        }

        // The order's email, not the account's (a guest goes by it).
        var email = WooJson.Str(order, "billing.email");
        // Only the trimmed e-mail is validated. An empty or invalid address is passed on as null,
        // and the guest lookup deals with it.
        if (string.IsNullOrWhiteSpace(email) || !CommonHelper.IsValidEmail(email.Trim()))
        {
            await WarnOnceAsync(context, "OrderGuestNoEmail", "Some guest orders had no valid billing e-mail and were matched on a placeholder address (see their admin comments).");
            email = null;
        }

        // The guest gets the billing name and phone, the order's creation date, and a comment
        // naming the WooCommerce order id.
        return await GetOrCreateGuestByEmailAsync(context, email, null,
            WooJson.Str(order, "billing.first_name"), WooJson.Str(order, "billing.last_name"), WooJson.Str(order, "billing.phone"),
            WooJson.Date(order, "date_created"), "Guest from WooCommerce order(s)",
            $"WooCommerce order #{WooJson.Long(order, "id")}");
    }

    /// <summary>Picks or creates the placeholder product for an order line whose product is gone.</summary>
    protected async Task<Product> GetPlaceholderProductAsync(MigrationContext context, JsonElement line, string? currencyCode)
    {
        var sku = HtmlHelper.Code(WooJson.Str(line, "sku"));
        var name = HtmlHelper.SingleLine(WebUtility.HtmlDecode(WooJson.Str(line, "name") ?? "Unknown product"));

        // The key is the lower-cased SKU when it has at most 100 characters ("ABC-1" becomes
        // "abc-1", so case variants share one placeholder). Otherwise it is the first 32 hash
        // characters of the longer SKU, or of the line name when there is no SKU.
        var placeholderId = (!string.IsNullOrEmpty(sku) && sku.Length <= 100)
            ? sku.ToLowerInvariant()
            : WooRestClient.GetHash(string.IsNullOrEmpty(sku) ? name : sku)[..32].ToLowerInvariant();

        var key = WooKey.For(WooEntityType.PlaceholderProduct, placeholderId);

        var mapped = await _services.MapService.GetAsync(context.StoreId, key);
        var existing = mapped is null ? null : await _productService.GetProductByIdAsync(mapped.NopEntityId);

        // A mapped placeholder is reused. If it was deleted or no longer exists, a new one is
        // created and the map row is saved again.
        if (existing is { Deleted: false })
            return existing;

        // The quantity is never below 1, so the unit price never divides by zero: a total of 30
        // with quantity 3 gives 10, and with quantity 0 the price is the whole total.
        var quantity = Math.Max(1, WooJson.Int(line, "quantity") ?? 1);

        var product = new Product
        {
            ProductType            = ProductType.SimpleProduct,
            ProductTemplateId      = await context.GetOrAddAsync("tpl:any", async () => ((await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault())?.Id ?? 0),
            Name                   = CommonHelper.EnsureMaximumLength(name, 400),
            Sku                    = CommonHelper.EnsureMaximumLength(WooCommerceMigrationDefaults.PlaceholderSkuPrefix + (string.IsNullOrEmpty(sku) ? placeholderId : sku), 400),
            AdminComment           = $"Woo #{WooJson.Long(line, "product_id")}  –  SKU {sku}  –  placeholder for an order line whose product is missing",
            Price                  = await ToPrimaryAsync(context, (WooJson.Dec(line, "total") ?? 0m) / quantity, currencyCode),
            Published              = false,
            VisibleIndividually    = false,
            IsShipEnabled          = true,
            OrderMinimumQuantity   = 1,
            OrderMaximumQuantity   = 10000,
            CreatedOnUtc           = DateTime.UtcNow,
            UpdatedOnUtc           = DateTime.UtcNow
        };

        await _productService.InsertProductAsync(product);
        // The map row is saved under the Product entity type, keyed by the placeholder key, so the
        // next line with the same key finds this product.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Product, key, "", product.Id, context.Run.Id, true,
            placeholderId);

        return product;
    }
}
