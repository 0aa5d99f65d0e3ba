/*
 * Turns source order JSON into nopCommerce order items and addresses for the order load.
 * PrepareItemsAsync resolves each line's product in order: a mapped variation (through its
 * parent), then the mapped product, then a placeholder product when settings allow. When none
 * applies, it warns and skips the line. It returns PreparedItem records holding primary-currency
 * prices and a line key that LoadOrderAsync and BuildNotes reuse. SaveAddressAsync builds and
 * inserts one address, and GetShippedDate reads a shipped date written either as Unix seconds or
 * as a date string.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Methods

    protected async Task<IList<PreparedItem>> PrepareItemsAsync(MigrationContext context, JsonElement order,
        string orderKey)
    {
        var settings = context.Settings;
        var currency = WooJson.Str(order, "currency");

        var items = new List<PreparedItem>();
        foreach (var line in WooJson.Arr(order, "line_items"))
        {
            // The line key is the order key plus the source line id, so key "K" and line id 12
            // give "K:12"; it must stay stable because LoadOrderAsync uses it to find items
            // already inserted by an interrupted run.
            var lineKey = $"{orderKey}:{WooJson.Long(line, "id")}";
            // A missing, zero or negative quantity becomes 1, which also keeps the per-unit
            // divisions below from dividing by zero.
            var quantity = Math.Max(1, WooJson.Int(line, "quantity") ?? 1);

            Product product = null;
            ProductAttributeCombination combination = null;
            var isPlaceholder = false;

            var variationWooId = WooJson.Long(line, "variation_id") ?? 0;
            if (variationWooId > 0)
            {
                var variationMap = await _services.MapService.GetAsync(context.StoreId,
                    WooKey.For(WooKey.Variation, variationWooId));
                if (variationMap != null)
                {
                    // A variation map with a parent id points to the parent product; otherwise the
                    // map's own entity id is taken as the product id.
                    product = await _productService.GetProductByIdAsync(variationMap.ParentNopEntityId > 0
                        ? variationMap.ParentNopEntityId
                        : variationMap.NopEntityId);
                    combination = await GetLineCombinationAsync(context, variationMap, line);
                }
            }

            // A deleted or unresolved variation product falls back to the product mapping, and a
            // missing product_id is looked up as 0.
            if (product == null || product.Deleted)
            {
                var productId = await _services.MapService.GetNopIdAsync(context.StoreId,
                    WooKey.For("product", WooJson.Long(line, "product_id") ?? 0));
                product = productId > 0 ? await _productService.GetProductByIdAsync(productId) : null;
            }

            if (product == null)
            {
                // Without placeholders, the line is left out of the order after a warning, and the
                // remaining lines are still prepared.
                if (!settings.PlaceholderProductsForDeletedProducts)
                {
                    await WarnAsync(context,
                        $"Order product #{WooJson.Str(line, "product_id")} could not be resolved for order #{WooJson.Str(order, "id")}.",
                        WooEntityType.OrderLineItem, lineKey);
                    continue;
                }

                product = await GetPlaceholderProductAsync(context, line, currency);
                isPlaceholder = true;
            }

            var subtotal = WooJson.Money(line, "subtotal");
            var subtotalTax = WooJson.Money(line, "subtotal_tax");
            var total = WooJson.Money(line, "total");
            var totalTax = WooJson.Money(line, "total_tax");

            // Only variation lines get AttributesXml and a description formatted from it; other
            // lines build their description from visible meta data instead.
            var attributesXml = combination?.AttributesXml ?? string.Empty;
            var description = combination != null
                ? await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml)
                : string.Empty;

            if (combination == null)
            {
                // Meta entries whose key starts with an underscore, or that lack both display_key
                // and key, are dropped. Each remaining entry becomes "label: value", where the
                // label is HTML-decoded then re-encoded and the value is stripped to text then
                // encoded; entries are joined with <br />.
                var metaLines = WooJson.Arr(line, "meta_data")
                    .Where(item =>
                        !(WooJson.Str(item, "key") ?? string.Empty).StartsWith('_') &&
                        !string.IsNullOrWhiteSpace(WooJson.Str(item, "display_key") ?? WooJson.Str(item, "key")))
                    .Select(item => HtmlHelper.Encode(
                                        System.Net.WebUtility.HtmlDecode(WooJson.Str(item, "display_key") ??
                                                                         WooJson.Str(item, "key")))
                                    + ": " +
                                    HtmlHelper.Encode(HtmlHelper.TextFromHtml(WooJson.Str(item, "display_value") ??
                                                                              WooJson.Str(item, "value"))))
                    .ToList();

                description = string.Join("<br />", metaLines);
            }

            // Unit prices divide line totals by quantity, and discounts are subtotal minus total,
            // all then passed through ToPrimaryAsync; subtotal 30, total 24, total_tax 6 and
            // quantity 3 give unit prices 8 excl and 10 incl, and a discount of 6 excl tax.
            items.Add(new PreparedItem(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceExclTax = await ToPrimaryAsync(context, total / quantity, currency),
                UnitPriceInclTax = await ToPrimaryAsync(context, (total + totalTax) / quantity, currency),
                PriceExclTax = await ToPrimaryAsync(context, total, currency),
                PriceInclTax = await ToPrimaryAsync(context, total + totalTax, currency),
                DiscountAmountExclTax = await ToPrimaryAsync(context, subtotal - total, currency),
                DiscountAmountInclTax = await ToPrimaryAsync(context, subtotal + subtotalTax - (total + totalTax),
                    currency),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = description,
                AttributesXml = attributesXml,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = null,
                ItemWeight = product.Weight > decimal.Zero ? product.Weight : null,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            }, lineKey, line, product, isPlaceholder, combination));
        }

        return items;
    }

    protected async Task<Address> SaveAddressAsync(MigrationContext context, JsonElement? address, JsonElement order,
        Customer customer)
    {
        // The order's billing email takes precedence over the customer's email in both branches
        // below.
        var email = WooJson.Str(order, "billing.email") ?? customer.Email;
        // An empty address block yields a minimal address with dash names for blank customer names
        // and the store's country; otherwise the helper builds it from the block, using the
        // customer's full name and a callback that warns once per key.
        var entity = !AddressHelper.IsEmpty(address)
            ? await _services.AddressHelper.BuildAsync(address.Value, email,
                $"{customer.FirstName} {customer.LastName}",
                (key, message) => WarnOnceAsync(context, key, message))
            : new Address
            {
                FirstName = NameHelper.OrDash(customer.FirstName),
                LastName = NameHelper.OrDash(customer.LastName),
                Email = email,
                CountryId = (await _services.AddressHelper.GetCountryAsync(context.Store?.StoreCountryCode))?.Id,
                CreatedOnUtc = DateTime.UtcNow
            };

        // A blank phone is taken from billing.phone, so an address built from the shipping block
        // can still get the billing phone.
        if (string.IsNullOrEmpty(entity.PhoneNumber))
            entity.PhoneNumber = WooJson.Str(order, "billing.phone");

        // Every call inserts a new address row, so passing the billing block twice, as
        // LoadOrderAsync does for a shipping fallback, creates two rows.
        await _addressService.InsertAddressAsync(entity);

        return entity;
    }

    protected static DateTime? GetShippedDate(JsonElement tracking)
    {
        var dateShipped = WooJson.Str(tracking, "date_shipped");
        // A positive integer string is read as Unix seconds and returned as UTC; anything else,
        // including "0" or a negative number, goes to WooJson.ParseDate.
        if (long.TryParse(dateShipped, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var timestamp) && timestamp > 0)
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;

        return WooJson.ParseDate(dateShipped);
    }

    #endregion
}
