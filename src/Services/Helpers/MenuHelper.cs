/*
 * Reports whether the store holds only plugin-created categories, splits navigation menus into
 * migrated and unmigrated lists, and changes or restores a menu's Published flag. Everything rests
 * on MigrationMapService records: the created-by-plugin flag plus the entity name decide what
 * counts as imported, and a map's ExtraJson carries the visibility snapshots. SetPublishedAsync
 * writes those snapshots and RestoreAsync reads them back, so a restore has nothing to use until
 * SetPublishedAsync has changed that menu at least once.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nop.Core.Domain.Menus;
using Nop.Services.Catalog;
using Nop.Services.Menus;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

/// <summary>
/// Menu / submenu migration helpers.
/// </summary>
public class MenuHelper
{
    protected readonly ICategoryService _categoryService;
    protected readonly IMenuService _menuService;
    protected readonly MigrationMapService _mapService;

    public MenuHelper(
        ICategoryService categoryService,
        IMenuService menuService,
        MigrationMapService mapService)
    {
        _categoryService = categoryService;
        _menuService = menuService;
        _mapService = mapService;
    }

    /// <summary>
    /// Empty-store hint: every existing category is already mapped
    /// to a plugin-created nopCommerce category.
    /// </summary>
    public virtual async Task<bool> IsEmptyStoreAsync(int storeId)
    {
        // Only maps the plugin created that point at a nopCommerce category count; ids go into a
        // HashSet for constant-time lookup below.
        var importedIds = (await _mapService.GetByTypeAsync(storeId, WooEntityType.Category))
            .Where(map => map.CreatedByPlugin && map.NopEntityName == WooCommerceMigrationDefaults.NopCategoryName)
            .Select(map => map.NopEntityId)
            .ToHashSet();

        var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);

        // All is true on an empty sequence, so a store with no categories also counts as empty;
        // any category missing from the set makes the result false.
        return categories.All(category => importedIds.Contains(category.Id));
    }

    /// <summary>
    /// Splits nopCommerce navigation menus into new (not yet migrated) and
    /// imported (already mapped) groups, preserving display order.
    /// </summary>
    public virtual async Task<(IList<Menu> New, IList<Menu> Imported)> GetMenusAsync(int storeId, MenuType menuType)
    {
        // Same filter as the category check, applied to menu maps.
        var importedIds = (await _mapService.GetByTypeAsync(storeId, WooEntityType.Menu))
            .Where(map => map.CreatedByPlugin && map.NopEntityName == WooCommerceMigrationDefaults.NopMenuName)
            .Select(map => map.NopEntityId)
            .ToHashSet();

        var menus = await _menuService.GetAllMenusAsync(menuType, 0, true);

        // Each menu lands in exactly one list, and both keep the order GetAllMenusAsync returned.
        return (
            menus.Where(menu => !importedIds.Contains(menu.Id)).ToList(),
            menus.Where(menu => importedIds.Contains(menu.Id)).ToList());
    }

    /// <summary>
    /// Changes the visibility flag of a menu and keeps the earlier values
    /// for a later restore.
    /// </summary>
    public virtual async Task<bool> SetPublishedAsync(int storeId, int runId, Menu menu, bool published)
    {
        // The key depends only on the menu id, so one map record per menu holds its snapshots
        // across all runs.
        var key = $"{WooCommerceMigrationDefaults.NopMenuKeyPrefix}{menu.Id}";
        var map = await _mapService.GetAsync(storeId, key);

        // A missing map, empty ExtraJson or JSON that is not an object all start from an empty
        // object.
        var extra = (string.IsNullOrEmpty(map?.ExtraJson) ? null : JsonNode.Parse(map.ExtraJson) as JsonObject) ?? new JsonObject();

        // Never overwrite a value the administrator changed after an earlier run.
        if (extra[WooCommerceMigrationDefaults.MenuSetByMigrationExtraKey] is JsonValue { } tracked &&
            tracked.GetValue<bool>() != menu.Published)
        {
            // Example: an earlier run set true, then the administrator switched the menu to false;
            // tracked true differs from false, so the menu is left as it is.
            return false;
        }

        // Returning here also leaves the map, and its RunId, unchanged.
        if (menu.Published == published)
            return false;

        // The before-migration snapshot is written only once, the first time the migration changes
        // this menu, and later runs keep it.
        if (extra[WooCommerceMigrationDefaults.MenuBeforeExtraKey] == null)
            extra[WooCommerceMigrationDefaults.MenuBeforeExtraKey] = menu.Published;

        // Refreshed when no map exists or the map belongs to another run, so it holds the value
        // from when this run first touched the menu; further calls in the same run keep it.
        if (map?.RunId != runId)
            extra[WooCommerceMigrationDefaults.MenuBeforeRunExtraKey] = menu.Published;

        // Recording the value set here is what lets the check above detect a later manual change.
        extra[WooCommerceMigrationDefaults.MenuSetByMigrationExtraKey] = published;

        menu.Published = published;
        await _menuService.UpdateMenuAsync(menu);

        // Saving under this runId makes later calls in the same run skip the before-run snapshot.
        await _mapService.SaveAsync(
            storeId,
            WooEntityType.Menu,
            key,
            WooCommerceMigrationDefaults.NopMenuName,
            menu.Id,
            runId,
            extraJson: extra.ToJsonString());

        return true;
    }

    /// <summary>
    /// Restores a menu visibility from a snapshot stored in ExtraJson
    /// (“Before run” vs “Before migration”).
    /// </summary>
    public virtual async Task<bool> RestoreAsync(MigrationMap map, bool beforeRun)
    {
        // Menus the plugin created are skipped, as are non-menu maps and maps without ExtraJson,
        // so only pre-existing menus get their visibility restored.
        if (map.CreatedByPlugin || map.NopEntityName != WooCommerceMigrationDefaults.NopMenuName || string.IsNullOrEmpty(map.ExtraJson))
            return false;

        // beforeRun picks the snapshot from the map's last run, otherwise the first-ever one; a
        // missing key returns false.
        if (JsonNode.Parse(map.ExtraJson) is not JsonObject extra ||
            extra[beforeRun ? WooCommerceMigrationDefaults.MenuBeforeRunExtraKey : WooCommerceMigrationDefaults.MenuBeforeExtraKey] is not JsonValue snapshot)
        {
            return false;
        }

        var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
        // Missing or deleted menus are left untouched.
        if (menu is null || menu.Deleted)
            return false;

        menu.Published = snapshot.GetValue<bool>();
        await _menuService.UpdateMenuAsync(menu);

        return true;
    }
}
