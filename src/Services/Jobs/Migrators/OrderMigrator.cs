/*
 * Turns WooCommerce order JSON into staging rows and supplies the pieces used to build orders from
 * them. FlattenOrderAsync emits one order row, then refund and note child rows that point back to
 * it. For each batch, PrepareBatchAsync loads those child rows into the shared _children
 * dictionary, which GetChildren then reads, so it must run first. GetLineCombinationAsync,
 * GetStatuses and GetCustomOrderNumber work from the order or line JSON to resolve a variation
 * combination, map statuses and derive the custom order number.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator
(
    MigrationServices services,
    IAddressService addressService,
    ICustomerService customerService,
    ICustomNumberFormatter customNumberFormatter,
    IDiscountService discountService,
    IOrderService orderService,
    IProductAttributeFormatter productAttributeFormatter,
    IProductAttributeParser productAttributeParser,
    IProductAttributeService productAttributeService,
    IProductService productService,
    IProductTemplateService productTemplateService,
    IShipmentService shipmentService
) : EntityMigratorBase(services)
{
    protected readonly IAddressService _addressService = addressService;
    protected readonly ICurrencyService _currencyService = services.CurrencyService;
    protected readonly ICustomerService _customerService = customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter = customNumberFormatter;
    protected readonly IDiscountService _discountService = discountService;
    protected readonly IOrderService _orderService = orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter = productAttributeFormatter;
    protected readonly IProductAttributeParser _productAttributeParser = productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService = productAttributeService;
    protected readonly IProductService _productService = productService;
    protected readonly IProductTemplateService _productTemplateService = productTemplateService;
    protected readonly IShipmentService _shipmentService = shipmentService;
    /// <summary>
    /// Staged child rows grouped by their parent order key, compared ordinally. PrepareBatchAsync
    /// replaces the whole dictionary, so it only ever holds the current batch's children.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns null unless the variation map targets an attribute combination. A missing ExtraJson
    /// or an expandedQuantity of 1 or less returns the mapped combination directly; otherwise the
    /// line's own attributes pick one of the expanded combinations.
    /// </summary>
    protected async Task<ProductAttributeCombination> GetLineCombinationAsync(MigrationContext context, MigrationMap variationMap, JsonElement line)
    {
        if (variationMap.NopEntityName != WooEntityType.ProductAttributeCombination.ToString())
            return null;

        var expanded = string.IsNullOrEmpty(variationMap.ExtraJson) ? 1 : WooJson.Int(WooJson.Parse(variationMap.ExtraJson), "expandedQuantity") ?? 1;
        if (expanded <= 1)
            return await _productAttributeService.GetProductAttributeCombinationByIdAsync(variationMap.NopEntityId);

        // Collects both names and values of the line attributes whose key does not start with an
        // underscore. Each is HTML-decoded, flattened to one line and compared case-insensitively,
        // so "Color"/"Red" lets a combination valued "red" match.
        var chosen = WooJson.Arr(line, "attributes")
            .Where(item => !(WooJson.Str(item, "key") ?? string.Empty).StartsWith('_'))
            .SelectMany(item => new[] { WooJson.Str(item, "name"), WooJson.Str(item, "value") })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => HtmlHelper.SingleLine(WebUtility.HtmlDecode(HtmlHelper.TextFromHtml(value))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // With expandedQuantity 3, index 0 checks the variation map itself, then the maps keyed
        // SourceKey + ".expanded.1" and ".expanded.2". Missing or non-combination maps are
        // skipped.
        for (var index = 0; index < expanded; index++)
        {
            var map = index == 0 ? variationMap : await _services.MapService.GetAsync(context.StoreId,
                    variationMap.SourceKey + ".expanded." + index.ToString(CultureInfo.InvariantCulture));
            if (map?.NopEntityName != WooEntityType.ProductAttributeCombination.ToString())
                continue;

            var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(map.NopEntityId);
            if (combination == null)
                continue;

            var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
            // The first combination whose every parsed value name is in the chosen set wins. A
            // combination with no parsed values never matches.
            if (values.Any() && values.All(value => chosen.Contains(value.Name)))
                return combination;
        }

        return null;
    }

    /// <summary>
    /// The order row takes the given position. A missing id becomes 0 in the key. Child rows carry
    /// the order key as parent and are numbered from 0 within each kind.
    /// </summary>
    protected async Task<IList<MigrationStaging>> FlattenOrderAsync(MigrationContext context, JsonElement item, int position)
    {
        var id = WooJson.Long(item, "id") ?? 0;
        var key = WooKey.For(WooFamily.Order, id);
        var rows = new List<MigrationStaging> { NewRow(context, WooEntityType.Order, key, null, position, item.GetRawText()) };
        // Refund rows are read only when refund import is enabled, the order lists refunds, and
        // the source does not already inline them. A null read adds nothing.
        if (context.Settings.ImportRefundDetails && WooJson.Arr(item, "refunds").Any() && !context.Source.InlinesChildren(WooFamily.Refund))
        {
            var index = 0;
            foreach (var refund in await TryReadChildrenAsync(context, WooFamily.Order, id, WooFamily.Refund, WooEntityType.Order, key) ?? [])
                rows.Add(NewRow(context, WooEntityType.OrderRefund, WooKey.For(WooFamily.Refund, WooJson.Long(refund, "id") ?? 0), key, index++, refund.GetRawText()));
        }

        // Notes are read whenever note import is enabled and the source does not inline them, with
        // no check of the order JSON first.
        if (context.Settings.ImportOrderNotes && !context.Source.InlinesChildren(WooFamily.OrderNote))
        {
            var index = 0;
            foreach (var note in await TryReadChildrenAsync(context, WooFamily.Order, id, WooFamily.OrderNote, WooEntityType.Order, key) ?? [])
                rows.Add(NewRow(context, WooEntityType.OrderNote, WooKey.For(WooFamily.OrderNote, WooJson.Long(note, "id") ?? 0), key, index++, note.GetRawText()));
        }
        return rows;
    }

    /// <summary>
    /// Loads every staged child row of the batch's orders for this run in one query. It also awaits
    /// a map lookup for all order keys before returning.
    /// </summary>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var orderKeys = batch.Select(row => row.SourceKey).ToList();
        var children = await _services.StagingService.GetChildrenAsync(context.Run.Id, orderKeys);
        _children = children.GroupBy(row => row.ParentKey).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        await _services.MapService.GetManyAsync(context.StoreId, orderKeys);
    }

    /// <summary>
    /// Returns an empty list for an order with no staged children. Otherwise it returns the
    /// requested type, sorted by SortOrder and parsed from each row's JSON.
    /// </summary>
    protected IList<JsonElement> GetChildren(string orderKey, WooEntityType entityType)
    {
        if (!_children.TryGetValue(orderKey, out var rows)) return [];
        return rows.Where(row => row.EntityType == entityType).OrderBy(row => row.SortOrder).Select(row => WooJson.Parse(row.Json)).ToList();
    }

    /// <summary>
    /// Uses absolute values, so refund totals of -30 and -70 sum to 100. A refund with no total
    /// adds 0.
    /// </summary>
    protected static decimal GetRefundedAmount(JsonElement order)
        => WooJson.Arr(order, "refunds").Sum(refund => Math.Abs(WooJson.Dec(refund, "total") ?? 0));

    /// <summary>
    /// Failed is true only for an unrecognised status, which maps to Processing. When the order is
    /// not shippable, both shipping outcomes collapse to ShippingNotRequired.
    /// </summary>
    public static (OrderStatus Order, PaymentStatus Payment, ShippingStatus Shipping, bool Failed) GetStatuses(JsonElement order, bool shippable)
    {
        var status = WooJson.Str(order, "status");
        var paid = WooJson.Date(order, "date_paid") != null;
        var pending = shippable ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired;
        var shipped = shippable ? ShippingStatus.Shipped : ShippingStatus.ShippingNotRequired;
        var hasRefund = WooJson.Arr(order, "refunds").Any();
        var result = status switch
        {
            "pending" or "on-hold" or "failed" => (OrderStatus.Pending, PaymentStatus.Pending, pending, false),
            "processing" => (OrderStatus.Processing, PaymentStatus.Paid, pending, false),
            "completed" => (OrderStatus.Complete, PaymentStatus.Paid, shipped, false),
            "cancelled" => (OrderStatus.Cancelled, paid ? PaymentStatus.Paid : PaymentStatus.Pending, pending, false),
            "refunded" => (WooJson.Date(order, "date_completed") != null ? OrderStatus.Complete : OrderStatus.Processing, PaymentStatus.Refunded, WooJson.Date(order, "date_completed") != null ? shipped : pending, false),
            _ => (OrderStatus.Processing, paid ? PaymentStatus.Paid : PaymentStatus.Pending, pending, true),
        };
        // Downgrades Paid when refunds exist on a non-"refunded" order. With a total of 100,
        // refunds of -30 and -70 give Refunded, while -30 alone gives PartiallyRefunded. A total
        // of 0 always yields PartiallyRefunded.
        if (hasRefund && status != "refunded" && result.Item2 == PaymentStatus.Paid)
        {
            var total = WooJson.Money(order, "total");
            result.Item2 = total > 0 && GetRefundedAmount(order) >= total ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        }
        return result;
    }

    /// <summary>
    /// Returns null in NopGenerated mode so a number is generated instead. " #1024" becomes "1024",
    /// and a blank number falls back to the order id. The trimmed prefix is prepended, and a null
    /// prefix leaves the bare number.
    /// </summary>
    protected static string GetCustomOrderNumber(MigrationContext context, JsonElement order)
    {
        if (context.Settings.OrderNumberMode == OrderNumberMode.NopGenerated) return null;
        var number = WooJson.Str(order, "number")?.Trim().TrimStart('#');
        if (string.IsNullOrEmpty(number)) number = WooJson.Long(order, "id")?.ToString();
        return context.Settings.OrderNumberPrefix?.Trim() + number;
    }
}
