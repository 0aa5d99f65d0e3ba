using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Nested classes

    /// <summary>
    /// An order line resolved to its nopCommerce product, ready to be inserted.
    /// </summary>
    public record PreparedItem(OrderItem Item, string LineKey, JsonElement Line, Product Product, bool IsPlaceholder, ProductAttributeCombination Combination);

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the carrier of a shipment tracking entry: the custom provider when one is set, else the provider.
    /// </summary>
    protected static string DisplayName(JsonElement tracking)
        => WooJson.Str(tracking, "custom_tracking_provider") ?? WooJson.Str(tracking, "tracking_provider");

    /// <summary>
    /// Copies the order's WooCommerce notes not copied yet; a note to the customer stays visible to the customer.
    /// </summary>
    protected async Task SaveWooCommerceNotesAsync(MigrationContext context, Order order, string orderKey)
    {
        if (!context.Settings.ImportOrderNotes)
            return;

        foreach (var note in GetChildren(orderKey, WooEntityType.OrderNote))
        {
            var key = WooKey.For(WooFamily.OrderNote, WooJson.Long(note, "id") ?? 0);
            var text = WooJson.Str(note, "note");
            if (string.IsNullOrWhiteSpace(text) || await _services.MapService.GetNopIdAsync(context.StoreId, key) > 0)
                continue;

            var orderNote = new OrderNote
            {
                OrderId = order.Id,
                Note = text,
                DisplayToCustomer = WooJson.Bool(note, "customer_note"),
                CreatedOnUtc = WooJson.Date(note, "date_created_gmt") ?? WooJson.Date(note, "date_created") ?? order.CreatedOnUtc
            };
            await _orderService.InsertOrderNoteAsync(orderNote);
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.OrderNote, key, nameof(OrderNote), orderNote.Id, context.Run.Id, true, null, order.Id);
        }
    }

    #endregion
}
