/*
 * LoadAsync reads the run id and the hard-delete flag from the run options, counts the map rows
 * GetMaps selects, then pages through them from the highest id down with an id cursor. A row the
 * plug-in created goes to DeleteEntityAsync, which picks the nopCommerce entity type from the
 * row's WooEntityType and hands it to the generic DeleteAsync; the map row is then removed. Other
 * rows (menus) go to MenuHelper.RestoreAsync. The counters on the step grow per row and are saved
 * after each batch. Once the loop ends, the run's redirects are deleted and a summary is logged.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// The Undo step: for the run named in the run options (0 = every run of the store) deletes, newest first, the
/// nopCommerce entities the plug-in created (soft where the entity has Deleted, unless a hard delete is asked) and
/// forgets their map rows, restores the menus the migration published or hid, and removes the run's redirects.
/// </summary>
public class UndoMigrator : EntityMigratorBase
{
    /// <summary>
    /// Used to resolve IRepository&lt;TEntity&gt; for whichever entity type a map row names, so the
    /// constructor needs no repository per type.
    /// </summary>
    protected readonly IServiceProvider _serviceProvider;
    protected readonly IRepository<MigrationMap> _mapRepository;
    protected readonly MenuHelper _menuHelper;
    protected readonly MigrationRedirectService _redirectService;

    public UndoMigrator(MigrationServices services, IServiceProvider serviceProvider, IRepository<MigrationMap> mapRepository,
        MenuHelper menuHelper, MigrationRedirectService redirectService) : base(services)
    {
        _serviceProvider = serviceProvider;
        _mapRepository = mapRepository;
        _menuHelper = menuHelper;
        _redirectService = redirectService;
    }

    public override MigrationStepType StepType => MigrationStepType.Undo;

    /// <summary>Map rows of what the run created, and the menu rows whose visibility it changed.</summary>
    protected IQueryable<MigrationMap> GetMaps(int storeId, int runId)
    {
        var menu = (int)WooEntityType.Menu;

        // Two kinds of row match. Plug-in-created rows are filtered by CreatedByRunId, the run
        // that made them. Menu rows the plug-in didn't create are filtered by RunId, the run that
        // last saved them. A runId of 0 drops the run filter. Example with runId 5: a product
        // created by run 3 and saved again by run 5 is left out, because its CreatedByRunId is 3.
        return _mapRepository.Table.Where(map => map.StoreId == storeId &&
            ((map.CreatedByPlugin && (runId == 0 || map.CreatedByRunId == runId)) ||
             (!map.CreatedByPlugin && map.EntityTypeId == menu && (runId == 0 || map.RunId == runId))));
    }

    /// <summary>
    /// Returns false when no entity has the id, so the caller counts a Skipped rather than a
    /// Succeeded.
    /// </summary>
    protected async Task<bool> DeleteAsync<TEntity>(int id, bool hardDelete, Action<TEntity> softDelete = null) where TEntity : BaseEntity
    {
        var repository = _serviceProvider.GetRequiredService<IRepository<TEntity>>();
        var entity = await repository.GetByIdAsync(id);

        if (entity == null)
            return false;

        // A type given no softDelete action, such as MenuItem or Discount in DeleteEntityAsync, is
        // always removed outright even when hardDelete is false.
        if (hardDelete || softDelete == null)
            await repository.DeleteAsync(entity);
        else
        {
            softDelete(entity);
            await repository.UpdateAsync(entity);
        }

        return true;
    }

    /// <summary>Deletes an address, first taking it from its customer, who may stay</summary>
    protected async Task<bool> DeleteAddressAsync(int customerId, int addressId)
    {
        var customerService = _serviceProvider.GetRequiredService<ICustomerService>();
        var address = await _serviceProvider.GetRequiredService<IRepository<Address>>().GetByIdAsync(addressId);
        // The address is unlinked only when both it and the customer still exist; the customer
        // entity itself is not touched here.
        if (address != null && await customerService.GetCustomerByIdAsync(customerId) is { } customer)
            await customerService.RemoveCustomerAddressAsync(customer, address);

        // Passes true, so an address is always removed outright whatever the undo option says.
        return await DeleteAsync<Address>(addressId, true);
    }

    /// <summary>Deletes the nopCommerce entity of a map row; false when there's none (any more).</summary>
    protected Task<bool> DeleteEntityAsync(MigrationMap map, bool hard) => map.EntityType switch
    {
        WooEntityType.Product or WooEntityType.PlaceholderProduct => DeleteAsync<Product>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Category => DeleteAsync<Category>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Brand when map.NopEntityName == nameof(Vendor) => DeleteAsync<Vendor>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Brand => DeleteAsync<Manufacturer>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Customer => DeleteAsync<Customer>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Order => DeleteAsync<Order>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.Menu => DeleteAsync<Menu>(map.NopEntityId, hard, entity => entity.Deleted = true),
        WooEntityType.MenuItem => DeleteAsync<MenuItem>(map.NopEntityId, hard),
        WooEntityType.CustomerAddress => DeleteAddressAsync(map.ParentNopEntityId, map.NopEntityId),
        WooEntityType.Coupon => DeleteAsync<Discount>(map.NopEntityId, hard),
        WooEntityType.OrderLineItem => DeleteAsync<OrderItem>(map.NopEntityId, hard),
        WooEntityType.Shipment => DeleteAsync<Shipment>(map.NopEntityId, hard),
        WooEntityType.Page or WooEntityType.Policy => DeleteAsync<Topic>(map.NopEntityId, hard),
        WooEntityType.Post => DeleteAsync<BlogPost>(map.NopEntityId, hard),
        WooEntityType.Comment => DeleteAsync<BlogComment>(map.NopEntityId, hard),
        WooEntityType.ProductReview => DeleteAsync<ProductReview>(map.NopEntityId, hard),
        WooEntityType.Media or WooEntityType.CategoryImage or WooEntityType.SiteFile => DeleteAsync<Picture>(map.NopEntityId, hard),
        WooEntityType.Download => DeleteAsync<Download>(map.NopEntityId, hard),
        WooEntityType.TierPrice => DeleteAsync<TierPrice>(map.NopEntityId, hard),
        WooEntityType.ProductAttribute => DeleteAsync<ProductAttributeMapping>(map.NopEntityId, hard),
        WooEntityType.ProductVariation => DeleteAsync<ProductAttributeCombination>(map.NopEntityId, hard),
        WooEntityType.ProductMeta when map.NopEntityName == nameof(ProductSpecificationAttribute) => DeleteAsync<ProductSpecificationAttribute>(map.NopEntityId, hard),
        WooEntityType.ProductMeta => DeleteAsync<SpecificationAttribute>(map.NopEntityId, hard),
        WooEntityType.TaxClass => DeleteAsync<TaxCategory>(map.NopEntityId, hard),
        _ => Task.FromResult(false)
    };

    public override async Task LoadAsync(MigrationContext context)
    {
        // runId 0 means every run of the store, as GetMaps reads it.
        var (runId, hardDelete) = MigrationUndoOptions.Read(context.Run.OptionsJson);
        var step = context.Step;

        step.Status = MigrationStepStatus.Loading;
        // Total for progress is what is already processed plus what still matches. Example:
        // Processed 300 and 700 matching rows give Extracted 1000.
        step.Extracted = step.Processed + await GetMaps(context.StoreId, runId).CountAsync();
        await SaveStepAsync(context);

        // Keyset paging instead of Skip: rows are deleted during the loop, so offsets would shift
        // and skip rows. Each batch only takes ids below the last one seen.
        var beforeId = int.MaxValue;

        while (true)
        {
            await CheckRequestsAsync(context, true);

            //newest first, so what was made last (order items, pictures…) goes before what it hangs on
            var maps = await GetMaps(context.StoreId, runId)
                .Where(map => map.Id < beforeId)
                .OrderByDescending(map => map.Id)
                .Take(WooCommerceMigrationDefaults.LoadBatchDefault)
                .ToListAsync();

            // beforeId only ever decreases, so the query eventually returns nothing and the loop
            // ends.
            if (!maps.Any())
                break;

            foreach (var map in maps)
            {
                // Moved before the try so a row that throws is not fetched again; without this a
                // failing row would be re-read forever.
                beforeId = map.Id;

                try
                {
                    if (map.CreatedByPlugin)
                    {
                        if (await DeleteEntityAsync(map, hardDelete))
                            step.Succeeded++;
                        else
                            step.Skipped++;

                        // Runs whether the entity was deleted or already gone, so a Skipped row is
                        // still forgotten. If DeleteEntityAsync throws, this line is not reached
                        // and the map row stays for a later undo.
                        await _mapRepository.DeleteAsync(map);
                    }
                    else if (await _menuHelper.RestoreAsync(map, runId > 0))
                        step.Updated++;
                    else
                        step.Skipped++;
                }
                catch (Exception exception)
                {
                    // The row's map is kept and the batch goes on with the next row.
                    step.Failed++;
                    await LogAsync(context, MigrationLogLevel.Error, $"{map.EntityType} '{map.SourceKey}': {exception.Message}",
                        exception.ToString(), map.EntityType, map.SourceKey, map.NopEntityId);
                }

                // Counts every row, failed ones included.
                step.Processed++;
            }

            // Saved once per batch rather than per row.
            await SaveStepAsync(context);
        }

        // Redirects go last, after all maps are handled, using the same run id and store.
        var redirects = await _redirectService.DeleteByRunAsync(runId, context.StoreId);

        // Totals are those of the whole step, including earlier batches.
        step.Message = $"{step.Succeeded} created entities removed, {step.Updated} menus restored, {redirects} redirects removed.";
        await LogAsync(context, MigrationLogLevel.Info, step.Message);
        await SaveStepAsync(context);
    }
}
