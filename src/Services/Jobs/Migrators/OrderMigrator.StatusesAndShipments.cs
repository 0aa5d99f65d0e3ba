/*
 * Writes WooCommerce order state onto an existing nopCommerce order. UpdateOrderAsync records the
 * order's current statuses and loads its products, then passes IsShippable's answer to
 * SetStatusesAsync, which sets the three status axes, the refunded amount, the paid date and the
 * transaction ids. The order is saved before SaveShipmentsAsync runs, because shipment creation
 * reads the stored order items and may raise the shipping status and save the order again.
 * Shipments and notes are recorded in the map service per store, so a repeated run finds their
 * keys already mapped and skips them.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Loads WooCommerce orders and maintains their live global map.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Converts tracking/completed facts into real shipment records after order work commits.
    /// </summary>
    protected async Task<int> SaveShipmentsAsync(MigrationContext context, Order order, JsonElement json, string orderKey)
    {
        var settings = context.Settings;

        // Orders that need no shipping never get shipment records, even when tracking data or a
        // completed status is present.
        if (order.ShippingStatus is Nop.Core.Domain.Shipping.ShippingStatus.ShippingNotRequired)
            return 0;

        // Tracking entries are read only when the setting allows it; otherwise the list is empty
        // and only the completed-order path can produce a shipment.
        var entries = settings.CreateShipmentsFromTracking ? WooJson.Arr(json, "shipment_tracking").ToList() : [];
        // The `is ... or ...` pattern binds tighter than `&&`, so an order counts as completed
        // only when its status is one of the two completed values and the completion date meta
        // parses as a date.
        var isCompleted = WooJson.Str(json, WooFieldNames.Status) is WooCommerceMigrationDefaults.CompletedStatus or WooCommerceMigrationDefaults.LegacyCompletedStatus &&
            WooJson.Date(json, WooCommerceMigrationDefaults.CompletedDateMeta).HasValue;

        // Nothing is recorded when there is no tracking entry and either the completed-order
        // setting is off or the order is not completed.
        if (entries.Count == 0 && !(settings.CreateShipmentsForCompletedOrders && isCompleted))
            return 0;

        var shippable = new List<(Nop.Core.Domain.Orders.OrderItem Item, int Quantity)>();
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // Only a product that is found and has shipping disabled excludes the row; an item
            // whose product cannot be loaded stays shippable.
            if (product?.IsShipEnabled == false)
                continue;

            var shipped = await _orderService.GetTotalNumberOfItemsInAllShipmentsAsync(item);
            // Remaining quantity is floored at zero, e.g. 3 ordered with 5 already in shipments
            // gives 0, and such rows are left out when a shipment is built.
            shippable.Add((item, Math.Max(0, item.Quantity - shipped)));
        }
        if (!shippable.Any())
            return 0;

        var created = 0;
        if (entries.Any())
        {
            // A shipment may already be mapped under the ":completed" suffix; when tracking data
            // is present, that shipment is reused for the first tracking entry instead of adding a
            // second shipment.
            var completedOrderKey = orderKey + ":completed";
            var firstKey = orderKey + ":" + (WooJson.Str(entries[0], "tracking_id") ?? string.Empty);
            // The lookup is skipped when the first tracking id is literally "completed", because
            // both keys would then be the same.
            var completedMap = firstKey != completedOrderKey ? await _services.MapService.GetAsync(context.StoreId, completedOrderKey) : null;
            // Reuse happens only while the first tracking key is still unmapped, so it runs at
            // most once per order.
            if (completedMap is not null && await _services.MapService.GetAsync(context.StoreId, firstKey) == null)
            {
                var shipment = await _shipmentService.GetShipmentByIdAsync(completedMap.NopEntityId);
                // A shipment that already carries a tracking number is left as it is, and its
                // ":completed" map entry stays.
                if (shipment is not null && string.IsNullOrEmpty(shipment.TrackingNumber))
                {
                    var firstLink = WooJson.Str(entries[0], "tracking_link");
                    shipment.TrackingNumber = CommonHelper.EnsureMaximumLength(WooJson.Str(entries[0], "tracking_number"), 400);
                    shipment.AdminComment = $"{DisplayName(entries[0])}{(string.IsNullOrWhiteSpace(firstLink) ? string.Empty : $" {firstLink}")}";
                    await _shipmentService.UpdateShipmentAsync(shipment);
                    if (!string.IsNullOrWhiteSpace(firstLink))
                        await _services.GenericAttributeService.SaveAttributeAsync(shipment, WooCommerceMigrationDefaults.ShipmentTrackingUrlAttribute, firstLink.Trim());
                    // The shipment is remapped under the tracking key, keeping its original
                    // CreatedByPlugin flag, and the old key is deleted; the loop below then finds
                    // this key mapped and skips entry 0.
                    await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Shipment, firstKey, "meta_tracking_provider", shipment.Id, context.Run.Id, completedMap.CreatedByPlugin, null, order.Id);
                    await _services.MapService.DeleteAsync(completedMap);
                    created++;
                }
            }
        }

        // With no tracking entries the loop still runs once, with a default JsonElement whose
        // ValueKind is Undefined, producing a single completed-order shipment keyed orderKey +
        // ":0".
        var count = Math.Max(1, entries.Count);
        for (var index = 0; index < count; index++)
        {
            var tracking = entries.Any() ? entries[index] : default;
            // The key falls back to the entry's index when tracking_id is absent, so entries
            // without ids are told apart by position.
            var key = orderKey + ":" + ((tracking.ValueKind == JsonValueKind.Object ? WooJson.Str(tracking, "tracking_id") : null) ?? index.ToString(CultureInfo.InvariantCulture));
            if (await _services.MapService.GetAsync(context.StoreId, key) != null)
                continue;

            var provider = tracking.ValueKind == JsonValueKind.Object ? DisplayName(tracking) : null;
            // The shipped date prefers the tracking entry's date, then the completion date meta,
            // then the order creation date.
            var date = (tracking.ValueKind == JsonValueKind.Object ? GetShippedDate(tracking) : null) ?? WooJson.Date(json, WooCommerceMigrationDefaults.CompletedDateMeta) ?? order.CreatedOnUtc;
            var link = tracking.ValueKind == JsonValueKind.Object ? WooJson.Str(tracking, "tracking_link") : null;
            // Only rows with quantity left go into the shipment; after the first shipment every
            // quantity is zeroed, so later tracking entries produce shipments with no items and a
            // comment saying so.
            var items = shippable.Where(entry => entry.Quantity > 0).ToList();
            var shipment = new Nop.Core.Domain.Shipping.Shipment
            {
                OrderId = order.Id,
                TrackingNumber = tracking.ValueKind == JsonValueKind.Object ? CommonHelper.EnsureMaximumLength(WooJson.Str(tracking, "tracking_number"), 400) : null,
                TotalWeight = items.Sum(entry => entry.Item.ItemWeight.GetValueOrDefault() * entry.Quantity),
                ShippedDateUtc = date,
                DeliveryDateUtc = null,
                AdminComment = tracking.ValueKind == JsonValueKind.Object
                    ? $"{provider}{(string.IsNullOrWhiteSpace(link) ? string.Empty : $" {link}")}{(items.Any() ? string.Empty : " — no shippable rows")}"
                    : "Completed order inferred as shipped. Confirm with your shipping carrier if this is not the case.",
                CreatedOnUtc = date
            };

            // The insert comes first so shipment.Id exists for the items, the URL attribute and
            // the map entry.
            await _shipmentService.InsertShipmentAsync(shipment);
            foreach (var entry in items)
            {
                await _shipmentService.InsertShipmentItemAsync(new Nop.Core.Domain.Shipping.ShipmentItem
                {
                    ShipmentId = shipment.Id,
                    OrderItemId = entry.Item.Id,
                    Quantity = entry.Quantity,
                    WarehouseId = 0
                });
            }

            // All remaining quantity goes to the first shipment created in this call; e.g. two
            // tracking entries for an item with 2 unshipped give 2 on the first shipment and none
            // on the second.
            for (var itemIndex = 0; itemIndex < shippable.Count; itemIndex++)
                shippable[itemIndex] = (shippable[itemIndex].Item, 0);
            if (!string.IsNullOrWhiteSpace(link))
                await _services.GenericAttributeService.SaveAttributeAsync(shipment, WooCommerceMigrationDefaults.ShipmentTrackingUrlAttribute, link.Trim());
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Shipment, key, "meta_tracking_provider", shipment.Id, context.Run.Id, true, null, order.Id);
            created++;
        }

        // The two statuses are grouped before `&&`; the order becomes Shipped when this call
        // created a shipment or any shipment already exists for it.
        if (order.ShippingStatus is Nop.Core.Domain.Shipping.ShippingStatus.NotYetShipped or Nop.Core.Domain.Shipping.ShippingStatus.PartiallyShipped && (created > 0 || (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).Any()))
        {
            order.ShippingStatus = Nop.Core.Domain.Shipping.ShippingStatus.Shipped;
            await _orderService.UpdateOrderAsync(order);
        }

        // The count includes a reused completed-order shipment, and UpdateOrderAsync uses it to
        // decide whether to add its admin note.
        return created;
    }

    /// <summary>
    /// Maps explicit or conservative WooCommerce facts to independent nopCommerce status axes.
    /// </summary>
    protected async Task SetStatusesAsync(MigrationContext context, Order order, JsonElement json, bool shippable)
    {
        // GetStatuses decides all three axes and flags a status it cannot map with certainty.
        var (orderStatus, paymentStatus, shippingStatus, ambiguous) = GetStatuses(json, shippable);
        // The warning key includes the raw status, so each ambiguous status value is warned once
        // rather than once per order.
        if (ambiguous)
            await WarnOnceAsync(context, "summary:ambiguous_status" + WooJson.Str(json, WooFieldNames.Status), $"Woo status {WooJson.Str(json, WooFieldNames.Status)}");

        order.OrderStatus = orderStatus;
        order.PaymentStatus = paymentStatus;
        order.ShippingStatus = shippingStatus;
        // A refunded order records its whole total as refunded, while other statuses use
        // GetRefundedAmount; either amount is converted from the order's currency to the primary
        // currency.
        order.RefundedAmount = WooJson.Str(json, WooFieldNames.Status) == WooCommerceMigrationDefaults.RefundedStatus
            ? await ToPrimaryAsync(context, WooJson.Money(json, WooFieldNames.Total), WooJson.Str(json, WooFieldNames.Currency))
            : await ToPrimaryAsync(context, GetRefundedAmount(json), WooJson.Str(json, WooFieldNames.Currency));
        // The paid date is overwritten with whatever the source holds, including null.
        order.PaidDateUtc = WooJson.Date(json, "date_paid");

        var transactionId = CommonHelper.EnsureMaximumLength(WooJson.Str(json, WooFieldNames.TransactionId), 400);
        if (!string.IsNullOrWhiteSpace(transactionId))
        {
            // An on-hold order's transaction id is stored as an authorization and any other status
            // as a capture, with the status string as the result.
            if (WooJson.Str(json, WooFieldNames.Status) == WooCommerceMigrationDefaults.OnHoldStatus)
            {
                order.AuthorizationTransactionId = transactionId;
                order.AuthorizationTransactionResult = WooJson.Str(json, WooFieldNames.Status);
            }
            else
            {
                order.CaptureTransactionId = transactionId;
                order.CaptureTransactionResult = WooJson.Str(json, WooFieldNames.Status);
            }
        }
        // Card storage is switched off and the card fields are blanked on every update.
        order.AllowStoringCreditCardNumber = false;
        order.CardNumber = string.Empty;
        order.CardCvv2 = string.Empty;
    }

    /// <summary>
    /// Determines whether any order item is physical, independent of shipment records.
    /// </summary>
    protected static bool IsShippable(JsonElement json, IEnumerable<Nop.Core.Domain.Catalog.Product> items) =>
        WooJson.Arr(json, "_order_shipping_returns_and_refunds_fee").Any() || items.Any(product => product.IsShipEnabled);

    /// <summary>
    /// Updates an imported order without rewriting nopCommerce checkout details.
    /// </summary>
    protected async Task<LoadResult> UpdateOrderAsync(MigrationContext context, Order order, Domain.MigrationStaging row, JsonElement json)
    {
        // Values are captured before any change so the admin note can report what moved.
        var oldStatus = order.OrderStatus;
        var oldPayment = order.PaymentStatus;
        var oldShipping = order.ShippingStatus;
        var oldRefunded = order.RefundedAmount;
        var products = new List<Nop.Core.Domain.Catalog.Product>();
        // Products that can no longer be loaded are dropped and so do not count towards
        // IsShippable.
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            if (product is not null)
                products.Add(product);
        }

        await SetStatusesAsync(context, order, json, IsShippable(json, products));
        // The order is saved before shipments, since SaveShipmentsAsync may set Shipped and update
        // the order again.
        await _orderService.UpdateOrderAsync(order);
        var shipmentCount = await SaveShipmentsAsync(context, order, json, row.SourceKey);

        // A note is written only when a status, the refunded amount or the shipment count changed,
        // so an unchanged rerun adds no note.
        if (oldStatus != order.OrderStatus || oldPayment != order.PaymentStatus || oldShipping != order.ShippingStatus || oldRefunded != order.RefundedAmount || shipmentCount > 0)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"WooCommerce status {WooJson.Str(json, WooFieldNames.Status)} was applied to the plugin-owned order state ({oldStatus}/{order.OrderStatus} to {oldPayment}/{order.PaymentStatus}).{(shipmentCount > 0 ? $" {shipmentCount} shipment fact(s) were ensured." : string.Empty)}",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }
        // Source notes are copied after the status note; notes already mapped are skipped.
        await SaveWooCommerceNotesAsync(context, order, row.SourceKey);

        // The order's map entry is refreshed with the source uuid, the modified date and a content
        // hash of the staged JSON.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Order, row.SourceKey, "shop_order", order.Id, context.Run.Id, true, WooJson.Str(json, "uuid"), 0, WooJson.Date(json, WooFieldNames.DateModified), MigrationMapService.GetContentHash(row.Json));
        return LoadResult.Updated(order.Id);
    }
}
