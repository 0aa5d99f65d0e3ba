/*
 * Builds the private order-note texts for one imported source order from its JSON, its prepared
 * line items and the migration context. The first note always starts with ImportNotePrefix,
 * followed by the source id and number and then one line for each payment, key, discount or
 * currency field that is not blank. LoadOrderAsync looks for that prefix when continuing an
 * interrupted load, so the notes are not written twice. Further notes are added only when their
 * data exists: user agent, fees, coupons, payment tokens, each refund, each shipping line,
 * per-item placeholder or SKU differences, and a preserved foreign currency.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    //the import note starts with it; a resumed load looks for it
    protected const string ImportNotePrefix = "Original WooCommerce order ID:";

    /// <summary>
    /// Returns the notes in a fixed order, and the import note is always element 0, so the list is
    /// never empty even when every metadata value is blank.
    /// </summary>
    protected IList<string> BuildNotes(
        MigrationContext context,
        JsonElement order,
        string orderKey,
        IList<PreparedItem> items)
    {
        // Falls back to the store currency code when the order has none; this resolved value feeds
        // only the currency note at the end, while metadata[9] uses the raw order field.
        var currency = WooJson.Str(order, "currency") ?? context.Store?.CurrencyCode;
        List<string> notes = [];
        var importNote = new StringBuilder($"{ImportNotePrefix} {WooJson.Str(order, "id")} / number: {WooJson.Long(order, "number")}.");
        // Each entry is a label/value pair, and entries whose value is null or whitespace are
        // dropped when appended, so mapping a value to null is how an entry is suppressed.
        var metadata = new (string Name, string Value)[12];
        metadata[0] = ("Payment method", WooJson.Str(order, "payment_method"));
        metadata[1] = ("Payment method title", WooJson.Str(order, "payment_method_title"));
        metadata[2] = ("Transaction ID", WooJson.Str(order, "transaction_id"));
        metadata[3] = ("Customer note", string.IsNullOrEmpty(WooJson.Str(order, "customer_note"))
            ? null
            : WooJson.Str(order, "customer_note"));
        metadata[4] = ("Order key", WooJson.Str(order, "order_key"));
        metadata[5] = ("Created via", WooJson.Str(order, "created_via"));
        metadata[6] = ("Shipping method", WooJson.Str(order, "shipping_method"));
        metadata[7] = ("Cart discount", WooJson.Str(order, "discount_total"));
        metadata[8] = ("Cart discount (incl. tax)", WooJson.Str(order, "discount_tax"));
        metadata[9] = ("currency", WooJson.Str(order, "currency"));
        // A false flag or a non-positive id becomes null so it leaves no line; for example,
        // refunded_by_user 0 adds nothing, while 7 adds "Refunded by user: 7".
        metadata[10] = ("Prices include tax", WooJson.Bool(order, "prices_include_tax", false) ? "yes" : null);
        metadata[11] = ("Refunded by user", WooJson.Long(order, "refunded_by_user") > 0L ? WooJson.Long(order, "refunded_by_user").ToString() : null);

        foreach (var item in metadata)
        {
            if (!string.IsNullOrWhiteSpace(item.Value))
            {
                importNote.Append($"\n{item.Name}: {item.Value}");
            }
        }
        notes.Add(importNote.ToString());

        if (!string.IsNullOrWhiteSpace(WooJson.Str(order, "customer_user_agent")))
        {
            notes.Add($"Customer user agent: {WooJson.Str(order, "customer_user_agent")}");
        }
        var feeLines = WooJson.Arr(order, "fee_lines").ToList();
        if (feeLines.Any())
        {
            // Each fee renders as "name: gross (net + tax)" with up to two decimals in invariant
            // culture, and missing amounts count as 0; total 10 with total_tax 2.5 gives "Fee:
            // 12.5 (10 + 2.5 tax)".
            notes.Add($"Fee lines: {string.Join("\n", feeLines.Select(delegate (JsonElement fee)
            {
                var total = WooJson.Dec(fee, "total") ?? 0;
                var tax = WooJson.Dec(fee, "total_tax") ?? 0;
                var totalWithTax = total + tax;
                return $"{WooJson.Str(fee, "name")}: {string.Format(CultureInfo.InvariantCulture, "{0:0.##}", totalWithTax)} ({string.Format(CultureInfo.InvariantCulture, "{0:0.##}", total)} + {string.Format(CultureInfo.InvariantCulture, "{0:0.##}", tax)} tax)";
            }))}");
        }
        var couponLines = WooJson.Arr(order, "coupon_lines").ToList();
        if (couponLines.Any())
        {
            notes.Add($"Coupons used: {string.Join(", ", couponLines.Select(coupon => WooJson.Str(coupon, "code")))}");
        }
        var paymentTokens = WooJson.Arr(order, "payment_tokens").ToList();
        if (paymentTokens.Any())
        {
            notes.Add($"Payment tokens: {string.Join("\n", paymentTokens.Select(token => WooJson.Str(token, "token")))}");
        }
        // Staged refund rows for this order are matched by source id to add the refund number,
        // item list and API flag; with no match, FirstOrDefault returns a default JsonElement
        // whose ValueKind is Undefined, and those parts are left out.
        IList<JsonElement> refundRows = GetChildren(orderKey, WooEntityType.OrderRefund);
        foreach (var refund in WooJson.Arr(order, "refunds"))
        {
            var refundRow = refundRows.FirstOrDefault(row => WooJson.Long(row, "id") == WooJson.Long(refund, "id"));
            // Math.Abs makes a negative quantity such as -2 print as "x 2".
            var refundedItems = (refundRow.ValueKind == JsonValueKind.Object) ? string.Join(", ", WooJson.Arr(refundRow, "line_items").Select(i => $"{WooJson.Str(i, "name")} x {Math.Abs(WooJson.Long(i, "quantity") ?? 0L)}")) : string.Empty;
            // For example, total -15.5, reason "Damaged", row number 42, one item "Mug" with
            // quantity -1 and refunded_by_api true give "Refund from Woo: #42: 15.5: Damaged,
            // Items: Mug x 1 (API)".
            notes.Add("Refund from Woo:" + ((refundRow.ValueKind == JsonValueKind.Object) ? (" #" + WooJson.Str(refundRow, "number")) : string.Empty) + ": " + string.Format(CultureInfo.InvariantCulture, "{0:0.##}", Math.Abs(WooJson.Dec(refund, "total") ?? 0)) + ((!string.IsNullOrWhiteSpace(WooJson.Str(refund, "reason"))) ? (": " + WooJson.Str(refund, "reason")) : string.Empty) + ((!string.IsNullOrEmpty(refundedItems)) ? (", Items: " + refundedItems) : string.Empty) + ((refundRow.ValueKind == JsonValueKind.Object && WooJson.Bool(refundRow, "refunded_by_api", false)) ? " (API)" : string.Empty));
        }
        foreach (var shippingLine in WooJson.Arr(order, "shipping_lines"))
        {
            // A blank method_title falls back to method_id.
            var method = string.IsNullOrWhiteSpace(WooJson.Str(shippingLine, "method_title")) ? WooJson.Str(shippingLine, "method_id") : WooJson.Str(shippingLine, "method_title");
            var shippedDate = GetShippedDate(shippingLine);
            var shipped = shippedDate.HasValue ? $" shipped {shippedDate.Value:yyyy-MM-dd}" : string.Empty;
            var total = string.IsNullOrWhiteSpace(WooJson.Str(shippingLine, "total")) ? string.Empty : (": " + WooJson.Str(shippingLine, "total"));
            // The text is "Shipping: method: instance_id", then " shipped yyyy-MM-dd" only when a
            // shipped date parses and ": total" only when a total is present; the instance id is
            // inserted even when empty.
            notes.Add("Shipping: " + method + ": " + WooJson.Str(shippingLine, "instance_id") + shipped + total);
        }
        List<string> lineChanges = [];
        foreach (var item in items)
        {
            List<string> changes = [];
            if (item.IsPlaceholder)
            {
                changes.Add($"(missing product, original item #{WooJson.Long(item.Line, "product_id")} not linked)");
            }
            // The source SKU passes through HtmlHelper.Code, and a blank result skips the check;
            // it is compared case-insensitively with the combination SKU if there is one, else the
            // product SKU, so "ab-1" against "AB-1" adds no change.
            var sku = HtmlHelper.Code(WooJson.Str(item.Line, "sku"));
            if (!string.IsNullOrEmpty(sku))
            {
                var productSku = item.Combination?.Sku ?? item.Product.Sku;
                if (!string.Equals(sku, productSku, StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add("SKU changed from " + sku);
                }
            }
            // Changes for one line are joined into a single "name: change, change" entry, and
            // lines without changes contribute nothing.
            if (changes.Any())
            {
                lineChanges.Add(HtmlHelper.SingleLine(WooJson.Str(item.Line, "name")) + ": " + string.Join(", ", changes));
            }
        }
        if (lineChanges.Any())
        {
            notes.Add("Line items changes after migration: " + string.Join("\n", lineChanges));
        }
        // The note is added only when the context has no store currency and the resolved code
        // differs from the primary code ignoring case; a null code against a non-null primary code
        // also counts as different.
        if (context.StoreCurrency == null && !string.Equals(currency, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            notes.Add("Source store order currency differed from the selected nopCommerce store currency and was preserved: " + currency + ".");
        }
        return notes;
    }
}
