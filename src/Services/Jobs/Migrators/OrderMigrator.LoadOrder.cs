/*
 * Loads one staged source order into nopCommerce. Depending on its map, it inserts the order,
 * continues an earlier insert that was interrupted, or hands an already loaded order to
 * UpdateOrderAsync or skips it. A new order gets addresses, totals converted to the primary
 * currency, statuses and a custom number, and is mapped right after insertion without a content
 * hash. That way a rerun finds it and resumes instead of creating a duplicate. Items, notes,
 * shipments, coupon usage and stock changes follow, each guarded against repeats when resuming.
 * The final map save stores the content hash and a JSON summary, and that hash is what later
 * routes the order to the skip-or-update path.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WooCommerce orders, line items and notes into nopCommerce's order sub-aggregate.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>Loads one order with its items, notes, shipments and coupon usage.</summary>
    protected async Task<LoadResult> LoadOrderAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        var number = WooJson.Str(json, WooFieldNames.Number) ?? row.SourceKey;
        var wooStatus = WooJson.Str(json, WooFieldNames.Status);

        // Because && binds tighter than ||, checkout drafts and auto drafts are always skipped.
        // Any other status is skipped only when it is one of the default statuses but absent from
        // the statuses built from settings, so a status outside the defaults is never skipped
        // here.
        if (wooStatus == WooOrderStatuses.CheckoutDraft || wooStatus == WooOrderStatuses.AutoDraft || !MigrationSettingsService.BuildOrderStatuses(settings).Contains(wooStatus) && WooCommerceMigrationDefaults.DefaultOrderStatuses.Contains(wooStatus))
            return LoadResult.Skipped(wooStatus + " order status is not configured", 0);

        var dateModified = WooJson.Date(json, WooFieldNames.DateModified);
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var order = map == null ? null : await _orderService.GetOrderByIdAsync(map.NopEntityId);
        var isUpdate = false;

        // A live mapped order with a content hash was fully loaded before, so it is skipped or
        // updated. Without a hash, the earlier run stopped after inserting the order, and isUpdate
        // makes this run resume it. A missing or deleted order falls through to a fresh insert.
        if (order != null && !order.Deleted)
        {
            if (!string.IsNullOrEmpty(map!.ContentHash))
            {
                if (!ShouldUpdate(context, map, dateModified, hash))
                    return LoadResult.Skipped(null, order.Id);

                return await UpdateOrderAsync(context, order, row, json);
            }

            isUpdate = true;
            await LogAsync(context, MigrationLogLevel.Info, $"activation update for order {number} started", null, WooEntityType.Order, row.SourceKey, order.Id);
        }

        var currency = WooJson.Str(json, WooFieldNames.CurrencyCode) ?? context.Store?.CurrencyCode;
        var prepared = await PrepareItemsAsync(context, json, row.SourceKey);
        var shippable = IsShippable(json, prepared.Select(i => i.Product));
        // Subtotals are summed over every source line, including lines that PrepareItemsAsync
        // dropped, so order subtotals follow the source order rather than the inserted items.
        var itemSubtotal = WooJson.Arr(json, WooFieldNames.LineItems).Sum(i => WooJson.Money(i, WooFieldNames.Subtotal));
        var itemSubtotalTax = WooJson.Arr(json, WooFieldNames.LineItems).Sum(i => WooJson.Money(i, WooFieldNames.SubtotalTax));

        decimal Money(string field) => WooJson.Money(json, field);

        var shipping = Money(WooFieldNames.ShippingTotal);
        var shippingTax = Money(WooFieldNames.ShippingTax);
        var orderTax = Money(WooFieldNames.Tax);
        var orderTotal = Money(WooFieldNames.Total);
        var feeTotal = WooJson.Arr(json, WooFieldNames.FeeLines).Sum(f => WooJson.Money(f, WooFieldNames.Total));
        var feeTax = WooJson.Arr(json, WooFieldNames.FeeLines).Sum(f => WooJson.Money(f, WooFieldNames.TotalTax));
        var checkoutDiscount = Money(WooFieldNames.DiscountTotal);
        var discountTax = Money(WooFieldNames.DiscountTax);

        // A fixed mode in settings overrides the order's own prices_include_tax flag, which is
        // read only in the default case.
        var pricesIncludeTax = settings.PricesIncludeTaxMode switch
        {
            PricesIncludeTaxMode.IncludeTax => true,
            PricesIncludeTaxMode.ExcludeTax => false,
            _ => WooJson.Bool(json, WooFieldNames.PricesIncludeTax, false)
        };

        var taxRates = new List<string>();
        // Tax lines are grouped by rate percent, and each group's tax is summed and converted,
        // giving entries such as "20.0000:5.0000;" concatenated into TaxRates; lines without a
        // rate group under 0.
        foreach (var group in WooJson.Arr(json, WooFieldNames.TaxLines).GroupBy(t => WooJson.Dec(t, WooFieldNames.TaxLineRatePercent)))
        {
            var lineTax = await ToPrimaryAsync(context, group.Sum(t => WooJson.Money(t, WooFieldNames.TaxTotal)), currency);
            taxRates.Add((group.Key ?? 0m).ToString("0.0000", CultureInfo.InvariantCulture) + ":" + lineTax.ToString("0.0000", CultureInfo.InvariantCulture) + ";");
        }

        //conversion: foreign currency to primary(rate relative to the primary currency)
        var rate = 1m;
        // The rate stays 1 for a blank code or the primary currency; otherwise it is the foreign
        // rate divided by the primary rate, so 0.9 over 1 gives 0.9. An unknown currency or a
        // non-positive foreign rate leaves 1, and the lookup goes through context.GetOrAddAsync
        // keyed by the upper-cased code.
        if (!string.IsNullOrEmpty(currency) && !string.Equals(currency, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            var foreign = await context.GetOrAddAsync($"currency:{currency.ToUpperInvariant()}",
                () => _currencyService.GetCurrencyByCodeAsync(currency));
            var primaryRate = context.PrimaryCurrency is { Rate: > 0 } ? context.PrimaryCurrency.Rate : 1m;
            rate = foreign is { Rate: > 0 } ? foreign.Rate / primaryRate : 1m;
        }

        var transactionId = WooJson.Str(json, WooFieldNames.TransactionId);

        // Customer, addresses and the order row are created only on a first insert; a resumed load
        // reuses the existing order.
        if (!isUpdate)
        {
            var customer = await GetCustomerAsync(context, json);
            var billingAddress = await SaveAddressAsync(context, WooJson.Get(json, WooFieldNames.Billing), json, customer);
            Address? shippingAddress = null;
            if (shippable)
            {
                var shipBlock = WooJson.Get(json, WooFieldNames.Shipping);
                // When the shipping block has no first address line, the billing block is saved
                // again as a separate shipping address.
                shippingAddress = string.IsNullOrWhiteSpace(shipBlock.HasValue ? WooJson.Str(shipBlock.Value, WooAddressFields.Address1) : null)
                    ? await SaveAddressAsync(context, WooJson.Get(json, WooFieldNames.Billing), json, customer)
                    : await SaveAddressAsync(context, shipBlock, json, customer);
            }

            var customValues = new CustomValues
            {
                new CustomValue(LegacyOrderCustomValues.Prices_Include_Tax, pricesIncludeTax.ToString(), CustomValueDisplayLocation.Orders, false),
                new CustomValue(LegacyOrderCustomValues.Order_Parent_Id, (WooJson.Long(json, WooFieldNames.Id)?.ToString(CultureInfo.InvariantCulture)) ?? string.Empty, CustomValueDisplayLocation.Orders, false),
                new CustomValue(LegacyOrderCustomValues.Woo_Admin_Metadata, WooJson.Str(json, WooFieldNames.MetaData) ?? string.Empty, CustomValueDisplayLocation.Orders, false),
                new CustomValue(LegacyOrderCustomValues.Order_Currency, WooJson.Str(json, WooFieldNames.Currency) ?? string.Empty, CustomValueDisplayLocation.Orders, false),
                new CustomValue(LegacyOrderCustomValues.Prices_Include_Tax_Flag, WooJson.Str(json, WooFieldNames.PaymentMethodTitle) ?? string.Empty, CustomValueDisplayLocation.Orders, false)
            };

            var shippingLines = WooJson.Arr(json, WooFieldNames.ShippingLines).ToList();
            // A local pickup method moves the shipping address into PickupAddressId and leaves
            // ShippingAddressId null.
            var isPickup = shippable && shippingLines.Any(s => WooJson.Str(s, "method_id") is "local_pickup" or "pickup_location");

            order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = context.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = billingAddress.Id,
                ShippingAddressId = isPickup ? null : shippingAddress?.Id,
                PickupInStore = isPickup,
                PickupAddressId = isPickup ? shippingAddress?.Id : null,
                CustomerCurrencyCode = currency ?? context.PrimaryCurrency?.CurrencyCode,
                CurrencyRate = rate,
                CustomerTaxDisplayType = pricesIncludeTax ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax,
                VatNumber = string.Empty,
                OrderSubtotalExclTax = await ToPrimaryAsync(context, itemSubtotal, currency),
                OrderSubtotalInclTax = await ToPrimaryAsync(context, itemSubtotal + itemSubtotalTax, currency),
                OrderSubTotalDiscountExclTax = await ToPrimaryAsync(context, checkoutDiscount, currency),
                OrderSubTotalDiscountInclTax = await ToPrimaryAsync(context, checkoutDiscount + discountTax, currency),
                OrderShippingExclTax = await ToPrimaryAsync(context, shipping, currency),
                OrderShippingInclTax = await ToPrimaryAsync(context, shipping + shippingTax, currency),
                PaymentMethodAdditionalFeeExclTax = await ToPrimaryAsync(context, feeTotal, currency),
                PaymentMethodAdditionalFeeInclTax = await ToPrimaryAsync(context, feeTotal + feeTax, currency),
                TaxRates = string.Join(string.Empty, taxRates),
                OrderTax = await ToPrimaryAsync(context, orderTax, currency),
                OrderDiscount = 0,
                OrderTotal = await ToPrimaryAsync(context, orderTotal, currency),
                RewardPointsHistoryEntryId = null,
                RedeemedRewardPointsEntryId = null,
                CheckoutAttributeDescription = string.IsNullOrWhiteSpace(WooJson.Str(json, WooFieldNames.CartTax)) ? string.Empty : HtmlHelper.Encode(WooJson.Str(json, WooFieldNames.CartTax)!),
                CheckoutAttributesXml = string.Empty,
                CustomerLanguageId = context.DefaultLanguage?.Id ?? 0,
                AffiliateId = 0,
                CustomerIp = WooJson.Str(json, WooFieldNames.CustomerIpAddress),
                PaymentMethodSystemName = settings.PaymentMethodFromWooCommerce && !string.IsNullOrWhiteSpace(transactionId)
                    ? CommonHelper.EnsureMaximumLength(WooCommerceMigrationDefaults.PaymentMethodPrefix + transactionId.Trim(), 400)
                    : WooCommerceMigrationDefaults.PaymentMethodSystemName,
                ShippingMethod = string.Join(" ", shippingLines.Select(s => WooJson.Str(s, WooFieldNames.MethodTitle)).Where(s => !string.IsNullOrEmpty(s))),
                ShippingRateComputationMethodSystemName = WooCommerceMigrationDefaults.ShippingRateComputationMethodSystemName,
                CustomValuesXml = customValues.SerializeToXml(),
                SubscriptionTransactionId = null,
                Deleted = false,
                CreatedOnUtc = WooJson.Date(json, WooFieldNames.DateCreated) ?? DateTime.UtcNow
            };

            await SetStatusesAsync(context, order, json, shippable);

            // A custom number already taken by another order gets the source id appended, so
            // "1001" with source id 55 becomes "1001_55", and a warning is logged.
            var customOrderNumber = GetCustomOrderNumber(context, json);
            if (!string.IsNullOrEmpty(customOrderNumber) && await _orderService.GetOrderByCustomOrderNumberAsync(customOrderNumber) != null)
            {
                var regeneratedNumber = $"{customOrderNumber}_{WooJson.Long(json, WooFieldNames.Id)}";
                await WarnAsync(context, $"custom order number {customOrderNumber} is already used by another nopCommerce order, Woo order {number} is imported as {regeneratedNumber}", WooEntityType.Order, row.SourceKey, 0);
                customOrderNumber = regeneratedNumber;
            }

            order.CustomOrderNumber = customOrderNumber ?? string.Empty;

            await _orderService.InsertOrderAsync(order);

            // An empty custom number is generated only after insertion and is saved with a second
            // update.
            if (string.IsNullOrEmpty(order.CustomOrderNumber))
            {
                order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
                await _orderService.UpdateOrderAsync(order);
            }

            // This early map save has no content hash, which is what lets a rerun tell an
            // interrupted load from a finished one.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Order, row.SourceKey, OrderEntityNames.Order, order.Id, context.Run.Id, true, number);
        }

        var insertedItems = new List<PreparedItem>();

        foreach (var item in prepared)
        {
            // When resuming, items whose line key is already mapped under this order are skipped;
            // only items inserted now go into insertedItems, so stock is adjusted only for them.
            if (isUpdate)
            {
                var itemMap = await _services.MapService.GetAsync(context.StoreId, item.LineKey);
                if (itemMap != null && itemMap.ParentNopEntityId == order.Id)
                    continue; //already inserted by the interrupted run being continued
            }

            item.Item.OrderId = order.Id;
            await _orderService.InsertOrderItemAsync(item.Item);
            // The order id stored as parent here is what the resume check above compares against.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.OrderLineItem, item.LineKey, OrderEntityNames.OrderItem, item.Item.Id, context.Run.Id, true, null, order.Id);

            insertedItems.Add(item);
        }

        //reconciliation: our sum vs Woo total outside tolerance
        var lineTotalSum = itemSubtotal - checkoutDiscount + shipping + feeTotal + orderTax;
        // The expected total is items minus discount plus shipping, fees and tax, all in source
        // currency; 100 - 10 + 5 + 0 + 19 = 114 against a source total of 114.10 differs by 0.10
        // and warns, while a difference of 0.05 or less passes.
        if (Math.Abs(lineTotalSum - orderTotal) > 0.05m)
            await WarnAsync(context, $"order {number} reconciliation mismatch of {(orderTotal - lineTotalSum).ToString("0.00", CultureInfo.InvariantCulture)}: items {itemSubtotal:0.00} - discount {checkoutDiscount:0.00} + shipping {shipping:0.00} + fees {feeTotal:0.00} + tax {orderTax:0.00} = {lineTotalSum:0.00} vs Woo total {orderTotal:0.00}", WooEntityType.Order, row.SourceKey, order.Id);

        var hasImportNotes = false;
        if (isUpdate)
        {
            var existingNotes = await _orderService.GetOrderNotesByOrderIdAsync(order.Id);
            // On a resumed load, an existing note starting with ImportNotePrefix means BuildNotes
            // already ran, so its notes are not inserted again.
            hasImportNotes = existingNotes.Any(n => n.Note?.StartsWith(ImportNotePrefix, StringComparison.Ordinal) == true);
        }

        if (!hasImportNotes)
        {
            foreach (var noteText in BuildNotes(context, json, row.SourceKey, prepared))
            {
                // Notes are dated with the order's creation time rather than the import time and
                // are hidden from the customer.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = noteText,
                    DisplayToCustomer = false,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        // These run on both first inserts and resumed loads.
        await SaveWooCommerceNotesAsync(context, order, row.SourceKey);
        await SaveShipmentsAsync(context, order, json, row.SourceKey);

        if (settings.RecordCouponUsage)
        {
            // Coupon codes are deduplicated ignoring case. A code is skipped when it has no mapped
            // discount, when that discount no longer exists, or, on a resumed load, when usage for
            // this order is already recorded.
            foreach (var couponCode in WooJson.Arr(json, WooFieldNames.CouponLines).Select(c => WooJson.Str(c, WooFieldNames.Code)).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var discountMap = await _services.MapService.GetBySlugAsync(context.StoreId, WooEntityType.Coupon, couponCode!);
                if (discountMap == null || await _discountService.GetDiscountByIdAsync(discountMap.NopEntityId) == null || (isUpdate && (await _discountService.GetAllDiscountUsageHistoryAsync(discountId: discountMap.NopEntityId, orderId: order.Id, pageIndex: 0, pageSize: 1)).Any()))
                    continue;

                await _discountService.InsertDiscountUsageHistoryAsync(new DiscountUsageHistory
                {
                    DiscountId = discountMap.NopEntityId,
                    OrderId = order.Id,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        //decrement stock for imported orders
        if (settings.AdjustStockOnOrderImport &&
            wooStatus is not (WooOrderStatuses.Cancelled or WooOrderStatuses.Failed or WooOrderStatuses.Trash or WooOrderStatuses.Refunded))
        {
            // Stock decreases by each inserted item's quantity only for products that manage
            // stock; cancelled, failed, trashed and refunded orders leave stock unchanged.
            foreach (var item in insertedItems.Where(i => i.Product is { ManageInventoryMethod: ManageInventoryMethod.ManageStock }))
            {
                await _productService.AdjustInventoryAsync(
                    item.Product!,
                    -item.Item.Quantity,
                    item.Item.AttributesXml,
                    WooCommerceMigrationDefaults.InventoryMessagePrefix + number);
            }
        }

        // The unmatched-products counter rises by one per order with any placeholder line,
        // starting from 0 when the bag has no int value yet.
        if (prepared.Any(i => i.IsPlaceholder))
            context.Bag[WooCommerceMigrationDefaults.ContextBagUnmatchedProducts] = (context.Bag.TryGetValue(WooCommerceMigrationDefaults.ContextBagUnmatchedProducts, out var unmatched) && unmatched is int un ? un : 0) + 1;

        //keep the oldest imported order date
        if (!context.Bag.TryGetValue(WooCommerceMigrationDefaults.ContextBagOrdersLastDate, out var storedDate) || storedDate is not DateTime stored || order.CreatedOnUtc < stored)
            context.Bag[WooCommerceMigrationDefaults.ContextBagOrdersLastDate] = order.CreatedOnUtc;

        // This final save adds the modified date, content hash and a JSON summary of number,
        // status, total, currency, transaction id and the store's HPOS flag.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Order, row.SourceKey, OrderEntityNames.Order, order.Id, context.Run.Id, true, number, 0, dateModified, hash,
            new JsonObject
            {
                [WooFieldNames.Number] = number,
                [WooFieldNames.Status] = wooStatus,
                [WooFieldNames.Total] = WooJson.Str(json, WooFieldNames.Total),
                [WooFieldNames.CurrencyCode] = currency,
                [WooFieldNames.TransactionId] = transactionId,
                [WooFieldNames.HposEnabled] = context.Store?.HposEnabled ?? false
            }.ToJsonString());

        // A resumed load reports Updated even though the order row itself was inserted earlier.
        return isUpdate ? LoadResult.Updated(order.Id) : LoadResult.Inserted(order.Id);
    }
}
