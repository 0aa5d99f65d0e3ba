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

    protected IList<string> BuildNotes(
        MigrationContext context,
        JsonElement order,
        string orderKey,
        IList<OrderMigrator.PreparedItem> items)
    {
        var currency = WooJson.Str(order, "currency") ?? context.Store?.CurrencyCode;
        List<string> list = [];
        var notes = new StringBuilder($"{ImportNotePrefix} {WooJson.Str(order, "id")} / number: {WooJson.Long(order, "number")}.");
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
        metadata[10] = ("Prices include tax", WooJson.Bool(order, "prices_include_tax", false) ? "yes" : null);
        metadata[11] = ("Refunded by user", WooJson.Long(order, "refunded_by_user") > 0L ? WooJson.Long(order, "refunded_by_user").ToString() : null);

        foreach (var item in metadata)
        {
            var text = item.Name;
            var text2 = item.Value;
            if (!string.IsNullOrWhiteSpace(text2))
            {
                notes.Append($"\n{text}: {text2}");
            }
        }
        list.Add(notes.ToString());

        if (!string.IsNullOrWhiteSpace(WooJson.Str(order, "customer_user_agent")))
        {
            list.Add($"Customer user agent: {WooJson.Str(order, "customer_user_agent")}");
        }
        var record = WooJson.Arr(order, "fee_lines").ToList();
        if (record.Any())
        {
            list.Add($"Fee lines: {string.Join("\n", record.Select(delegate (JsonElement x)
            {
                var num = WooJson.Dec(x, "total") ?? 0;
                var num2 = (WooJson.Dec(x, "total_tax") ?? 0);
                var num3 = num + num2;
                return $"{WooJson.Str(x, "name")}: {string.Format(CultureInfo.InvariantCulture, "{0:0.##}", num3)} ({string.Format(CultureInfo.InvariantCulture, "{0:0.##}", num)} + {string.Format(CultureInfo.InvariantCulture, "{0:0.##}", num2)} tax)";
            }))}");
        }
        var element3 = WooJson.Arr(order, "coupon_lines").ToList();
        if (element3.Any())
        {
            list.Add($"Coupons used: {string.Join(", ", element3.Select((JsonElement x) => WooJson.Str(x, "code")))}");
        }
        var element5 = WooJson.Arr(order, "payment_tokens").ToList();
        if (element5.Any())
        {
            list.Add($"Payment tokens: {string.Join("\n", element5.Select((JsonElement x) => WooJson.Str(x, "token")))}");
        }
        IList<JsonElement> children = GetChildren(orderKey, WooEntityType.OrderRefund);
        foreach (var refund in WooJson.Arr(order, "refunds"))
        {
            var jsonElement = children.FirstOrDefault((JsonElement row) => WooJson.Long(row, "id") == WooJson.Long(refund, "id"));
            var text3 = (jsonElement.ValueKind == JsonValueKind.Object) ? string.Join(", ", WooJson.Arr(jsonElement, "line_items").Select((JsonElement i) => $"{WooJson.Str(i, "name")} x {Math.Abs(WooJson.Long(i, "quantity") ?? 0L)}")) : string.Empty;
            list.Add("Refund from Woo:" + ((jsonElement.ValueKind == JsonValueKind.Object) ? (" #" + WooJson.Str(jsonElement, "number")) : string.Empty) + ": " + string.Format(CultureInfo.InvariantCulture, "{0:0.##}", Math.Abs(WooJson.Dec(refund, "total") ?? 0)) + ((!string.IsNullOrWhiteSpace(WooJson.Str(refund, "reason"))) ? (": " + WooJson.Str(refund, "reason")) : string.Empty) + ((!string.IsNullOrEmpty(text3)) ? (", Items: " + text3) : string.Empty) + ((jsonElement.ValueKind == JsonValueKind.Object && WooJson.Bool(jsonElement, "refunded_by_api", false)) ? " (API)" : string.Empty));
        }
        foreach (JsonElement item3 in WooJson.Arr(order, "shipping_lines"))
        {
            var text4 = string.IsNullOrWhiteSpace(WooJson.Str(item3, "method_title")) ? WooJson.Str(item3, "method_id") : WooJson.Str(item3, "method_title");
            var shippedDate = GetShippedDate(item3);
            var text5 = shippedDate.HasValue ? $" shipped {shippedDate.Value:yyyy-MM-dd}" : string.Empty;
            var text6 = string.IsNullOrWhiteSpace(WooJson.Str(item3, "total")) ? string.Empty : (": " + WooJson.Str(item3, "total"));
            list.Add("Shipping: " + text4 + ": " + WooJson.Str(item3, "instance_id") + text5 + text6);
        }
        List<string> list3 = [];
        foreach (PreparedItem item4 in items)
        {
            List<string> list4 = [];
            if (item4.IsPlaceholder)
            {
                list4.Add($"(missing product, original item #{WooJson.Long(item4.Line, "product_id")} not linked)");
            }
            var sku = HtmlHelper.Code(WooJson.Str(item4.Line, "sku"));
            if (!string.IsNullOrEmpty(sku))
            {
                var ProductSku = item4.Combination?.Sku ?? item4.Product.Sku;
                if (!string.Equals(sku, ProductSku, StringComparison.OrdinalIgnoreCase))
                {
                    list4.Add("SKU changed from " + sku);
                }
            }
            if (list4.Any())
            {
                list3.Add(HtmlHelper.SingleLine(WooJson.Str(item4.Line, "name")) + ": " + string.Join(", ", list4));
            }
        }
        if (list3.Any())
        {
            list.Add("Line items changes after migration: " + string.Join("\n", list3));
        }
        if (context.StoreCurrency == null && !string.Equals(currency, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            list.Add("Source store order currency differed from the selected nopCommerce store currency and was preserved: " + currency + ".");
        }
        return list;
    }
}
