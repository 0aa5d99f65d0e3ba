/*
 * Migrates WooCommerce nav menus into Nop menus. ExtractAsync reads every source menu, fetches its
 * items, embeds them in the menu JSON under "_items" and stages one row per menu. LoadAsync passes
 * each staged menu row to LoadMenuAsync, which creates or updates the Nop menu and its map.
 * SaveItemsAsync then walks the item tree recursively, and FillItemAsync resolves each item's link
 * to an imported entity, a Nop route or a URL. Item maps whose parent is the menu's Nop id are
 * reused so items keep their ids across re-runs, and mapped items not saved again are deleted.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Menus;
using Nop.Services.Menus;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WooCommerce nav menus and their items. Items link to the imported topics, products,
/// categories, brands and blog posts where those were migrated, otherwise to their URL.
/// </summary>
public class MenuMigrator : EntityMigratorBase
{
    protected readonly IMenuService _menuService;
    protected readonly MenuHelper _menuHelper;
    protected readonly MigrationRedirectService _redirectService;

    public MenuMigrator(MigrationServices services, IMenuService menuService, MenuHelper menuHelper,
        MigrationRedirectService redirectService)
        : base(services)
    {
        _menuService = menuService;
        _menuHelper = menuHelper;
        _redirectService = redirectService;
    }

    public override MigrationStepType StepType => MigrationStepType.Menus;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // This run's staged rows for the step are cleared first, so a repeated extract replaces
        // them instead of adding duplicates.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        IList<JsonElement> menus;
        try
        {
            menus = await context.Source.ReadAllAsync(context.Settings, WooFamily.Menu, SourceFilter.None, context.CancellationToken);
        }
        catch (WooApiException ex) when (ex.IsNotFound || ex.IsAuthenticationError || ex.IsForbidden)
        {
            // The WP REST menu endpoints are optional; a source without them leaves the menus step skipped.
            throw new MigrationStepSkippedException($"Menus are not available on this source ({ex.Message}). The WP REST menu endpoints are optional.");
        }

        var rows = new List<MigrationStaging>();
        foreach (var menu in menus)
        {
            // A menu without term_id gets id 0, which is then used both for its staging key and
            // for the children request.
            var id = WooJson.Long(menu, "term_id") ?? 0L;
            var items = await TryReadChildrenAsync(context, WooFamily.Menu, id, WooFamily.MenuItem,
                WooEntityType.Menu, WooKey.For(WooEntityType.Menu, id));

            // A null result from TryReadChildrenAsync leaves the menu out of staging entirely, so
            // it is never loaded.
            if (items is null)
                continue;

            // The element is reparsed into a mutable JsonObject so the items can be attached; a
            // menu that is not a JSON object is dropped.
            var node = JsonNode.Parse(menu.GetRawText()) as JsonObject;
            if (node is null)
                continue;

            // LoadMenuAsync reads this array back with WooJson.Arr, and because it is part of the
            // staged JSON, item changes also change the menu's content hash.
            node["_items"] = new JsonArray(items.Select(item => JsonNode.Parse(item.GetRawText())).ToArray());

            // rows.Count, read before the add, is this menu's zero-based position among the staged
            // rows.
            rows.Add(NewRow(context, WooEntityType.Menu, WooKey.For(WooEntityType.Menu, id),
                null, rows.Count, node.ToJsonString()));
        }

        await _services.StagingService.InsertBatchAsync(rows);
        await EndExtractAsync(context, rows.Count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Only Menu rows are loaded; with no prepareBatch, each row goes straight to
        // LoadMenuAsync.
        await LoadRootsAsync(context, new[] { WooEntityType.Menu },
            WooCommerceMigrationDefaults.LoadBatchDefault,
            prepareBatch: null, loadOne: (row, json) => LoadMenuAsync(context, row, json));
    }

    /// <summary>
    /// Saves the items under one source parent in source order, each followed by its own children
    /// (those of a skipped item go under its parent).
    /// Returns the number of items (children included) whose target could not be resolved.
    /// </summary>
    protected async Task<int> SaveItemsAsync(MigrationContext context, Menu menu,
        IList<JsonElement> items, long wpParentId, int parentId,
        IDictionary<string, MigrationMap> existing, ISet<int> kept)
    {
        var skipped = 0;
        var added = 0;

        // Only items whose menu_item_parent equals wpParentId belong to this level, and a missing
        // parent counts as 0, the top level. Each call scans the whole list, ordered by position
        // with missing positions as 0.
        foreach (var item in items
            .Where(item => (WooJson.Long(item, "menu_item_parent") ?? 0L) == wpParentId)
            .OrderBy(item => WooJson.Int(item, "position") ?? 0))
        {
            var wpId = WooJson.Long(item, "ID") ?? 0L;
            var key = WooKey.For(WooEntityType.MenuItem, wpId);
            // The title falls back from title to label to empty, and is HTML-decoded and capped at
            // 400 characters.
            var title = CommonHelper.EnsureMaximumLength(
                WebUtility.HtmlDecode(WooJson.Str(item, "title") ?? WooJson.Str(item, "label") ?? string.Empty), 400);

            // A mapped item is reloaded by its Nop id; if that item can no longer be found,
            // menuItem is null and a new item is built and inserted.
            var menuItem = existing.TryGetValue(key, out var itemMap)
                ? await _menuService.GetMenuItemByIdAsync(itemMap.NopEntityId)
                : null;
            var isNew = menuItem is null;
            menuItem ??= new MenuItem
            {
                MenuId = menu.Id,
                Published = true,
                SubjectToAcl = false,
                LimitedToStores = false,
                Template = default
            };

            // An unresolved item is not saved, but its children are still processed with the same
            // parentId, so they move up a level and their own unresolved counts are added.
            // Example: A saved, its child B skipped, B's child C resolves, so C is saved with
            // ParentId set to A's Nop id.
            if (!await FillItemAsync(context, menuItem, item))
            {
                skipped++;
                await LogAsync(context, MigrationLogLevel.Info,
                    $"Menu item «{title}» ({WooJson.Str(item, "type")} {WooJson.Str(item, "object_id")}) of menu «{menu.Name}» skipped: its link could not be resolved",
                    entityType: WooEntityType.MenuItem, sourceKey: key);
                skipped += await SaveItemsAsync(context, menu, items, wpId, parentId, existing, kept);
                continue;
            }

            // An empty title falls back to the item's URL, then to the menu name.
            menuItem.Title = !string.IsNullOrWhiteSpace(title) ? title : menuItem.Url ?? menu.Name;
            menuItem.ParentId = parentId;
            // Only saved siblings advance the counter, so skipped items leave no gaps. Children
            // promoted from a skipped item are numbered by the recursive call's own counter, which
            // starts again at 0.
            menuItem.DisplayOrder = added++;
            var status = WooJson.Str(item, "status");
            // A missing status counts as published; any value other than "publish" unpublishes the
            // item.
            menuItem.Published = status is null || status == "publish";

            if (isNew)
                await _menuService.InsertMenuItemAsync(menuItem);
            else
                await _menuService.UpdateMenuItemAsync(menuItem);
            // kept collects every item saved in this load; LoadMenuAsync deletes mapped items that
            // are not in it.
            kept.Add(menuItem.Id);

            // parentNopEntityId set to the menu id is how LoadMenuAsync finds this menu's item
            // maps on the next load.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.MenuItem, key,
                NopIdType.MenuItem, menuItem.Id, context.Run.Id,
                createdByPlugin: true, parentNopEntityId: menu.Id,
                extraJson: new JsonObject
                {
                    ["type"] = WooJson.Str(item, "type"),
                    ["object_id"] = WooJson.Str(item, "object_id"),
                    ["parent_id"] = WooJson.Str(item, "parent_id")
                }.ToJsonString());

            // The saved item's Nop id becomes the parent for its own children.
            skipped += await SaveItemsAsync(context, menu, items, wpId, menuItem.Id, existing, kept);
        }

        return skipped;
    }

    protected async Task<LoadResult> LoadMenuAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var slug = WooJson.Str(json, "slug");
        // The name falls back to the slug, then to the row's source key.
        var title = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(WooJson.Str(json, "name") ?? slug ?? row.SourceKey), 400);
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var menu = map is null ? null : await _menuService.GetMenuByIdAsync(map.NopEntityId);
        // A soft-deleted menu is treated as absent, so a new menu is created and its map is
        // overwritten.
        if (menu?.Deleted == true)
            menu = null;

        // An existing menu whose map has a hash is skipped when overwriting is off, or when
        // UpdateOnlyChanged is on and the hashes match, ignoring case. Example: with both settings
        // on, an equal hash skips, while a different hash updates. A map without a hash never
        // skips.
        if (menu is not null && !string.IsNullOrEmpty(map!.ContentHash) &&
            (!settings.OverwriteExisting || (settings.UpdateOnlyChanged && string.Equals(map.ContentHash, hash, StringComparison.OrdinalIgnoreCase))))
        {
            return LoadResult.Skipped(null, menu.Id);
        }

        var isNew = menu is null;

        // The source's menu type only applies to a menu this load creates; an existing menu keeps its own.
        var (menuType, published) = GetMenuType(json);

        menu ??= new Menu
        {
            MenuTypeId = (int)menuType,
            CssClass = string.Empty,
            DisplayOrder = row.SortOrder,
            DisplayAllCategories = false,
            SubjectToAcl = false,
            Published = published
        };

        menu.Name = title;
        // Store limiting follows the setting on every load, while Published on an existing menu
        // changes only when admin-editable fields may be overwritten.
        menu.LimitedToStores = settings.LimitToTargetStore;

        if (isNew || settings.OverwriteAdminEditableFields)
            menu.Published = published;

        if (isNew)
        {
            await _menuService.InsertMenuAsync(menu);
            // This first map save has no content hash; the hash is added only by the final save,
            // so a load that fails in between is not skipped next time.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Menu, row.SourceKey,
                NopIdType.Menu, menu.Id, context.Run.Id,
                createdByPlugin: true, slug: slug);

            // In an otherwise empty store the imported main menu takes over from the published ones.
            if (published && menuType == MenuType.Main && await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            {
                // Every other published main menu is unpublished, and each one that
                // SetPublishedAsync reports as changed is logged.
                var (mainMenus, _) = await _menuHelper.GetMenusAsync(context.StoreId, MenuType.Main);

                foreach (var nopMenu in mainMenus.Where(nopMenu => nopMenu.Id != menu.Id && nopMenu.Published))
                {
                    if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, nopMenu, false))
                        await LogAsync(context, MigrationLogLevel.Info,
                            $"Replaced previously active main menu “{nopMenu.Name}” with “{title}” — one main menu per store is shown",
                            entityType: WooEntityType.Menu, sourceKey: row.SourceKey, nopEntityId: nopMenu.Id);
                }
            }

            // Published menus of the same type returned by GetAllMenusAsync, other than this one,
            // only trigger a warning here; they are left published.
            if (published)
            {
                var siblings = (await _menuService.GetAllMenusAsync(menuType, 0, true))
                    .Where(other => other.Id != menu.Id && other.Published)
                    .ToList();

                if (siblings.Any())
                    await WarnAsync(context, $"Imported “{title}” as the active {menuType} menu; {string.Join(", ", siblings.Select(other => other.Name))} will not display" + ", as the storefront typically shows only one", entityType: WooEntityType.Menu, sourceKey: row.SourceKey, nopEntityId: menu.Id);
            }
        }
        else
        {
            await _menuService.UpdateMenuAsync(menu);
        }

        await SaveStoreMappingAsync(context, menu);

        // Existing item maps of this menu keep their Nop id across re-runs.
        var existing = new Dictionary<string, MigrationMap>(StringComparer.Ordinal);

        // A newly created menu has no earlier items, so the map lookup is skipped.
        if (!isNew)
        {
            foreach (var itemMap in (await _services.MapService.GetByTypeAsync(context.StoreId, WooEntityType.MenuItem))
                .Where(item => item.NopEntityName == NopIdType.MenuItem && item.ParentNopEntityId == menu.Id))
                existing[itemMap.SourceKey] = itemMap;
        }

        var kept = new HashSet<int>();
        // Source parent 0 and Nop parent 0 both mean the top level of the menu.
        var skipped = await SaveItemsAsync(context, menu, WooJson.Arr(json, "_items").ToList(), 0, 0, existing, kept);

        // Maps of items that were not saved in this pass are removed. This covers items dropped at
        // the source and earlier items that now fail to resolve.
        foreach (var removed in existing.Values.Where(item => !kept.Contains(item.NopEntityId)))
        {
            var menuItem = await _menuService.GetMenuItemByIdAsync(removed.NopEntityId);

            if (menuItem is not null)
                await _menuService.DeleteMenuItemAsync(menuItem);

            // The map is removed even when its menu item no longer exists.
            await _services.MapService.DeleteAsync(removed);
        }

        // Locations are copied as raw JSON, or as an empty array when absent; unimported_items
        // records how many items could not be resolved.
        var extra = new JsonObject { ["slug"] = slug, ["locations"] = JsonNode.Parse(WooJson.Get(json, "locations")?.GetRawText() ?? "[]"), ["unimported_items"] = skipped };

        // This second save adds the content hash and extra data, and an existing map keeps its
        // CreatedByPlugin flag.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Menu, row.SourceKey,
            NopIdType.Menu, menu.Id, context.Run.Id,
            createdByPlugin: map?.CreatedByPlugin ?? true, slug: slug, contentHash: hash,
            extraJson: extra.ToJsonString());

        return isNew ? LoadResult.Inserted(menu.Id) : LoadResult.Updated(menu.Id);
    }

    /// <summary>
    /// Maps a source menu to its Nop menu type and whether it starts published, from its theme
    /// locations (matched by common substrings, as slugs differ per theme) and its name. Anything
    /// else becomes an unpublished main menu.
    /// </summary>
    protected static (MenuType Type, bool Published) GetMenuType(JsonElement json)
    {
        var name = (WooJson.Str(json, "name") ?? string.Empty).ToLowerInvariant();
        var locations = WooJson.Strings(json, "locations")
            .Select(location => location.ToLowerInvariant()).ToList();

        // Footer is tested first, so a menu located at both "primary" and "footer" becomes a
        // footer menu.
        if (locations.Any(location => location == "footer" || location.Contains("footer")) || name.Contains("footer"))
            return (MenuType.Footer, true);

        // Names are matched only on "navigation" or "header": a menu named "Main Menu" with no
        // locations becomes an unpublished main menu.
        if (locations.Any(location => location is "primary" or "primary-menu" or "main" or "main-menu" ||
                location.Contains("primary") || location.Contains("main")) ||
            name.Contains("navigation") || name.Contains("header"))
            return (MenuType.Main, true);

        return (MenuType.Main, false);
    }

    /// <summary>
    /// A same-site URL (link or redirect target) as a root-relative path, or null for links that
    /// genuinely go elsewhere.
    /// </summary>
    protected static string? GetSitePath(MigrationContext context, string? url)
    {
        static string Bare(string host) =>
            host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

        if (string.IsNullOrWhiteSpace(url))
            return null;

        // A root-relative path is returned unchanged; a "//" prefix is treated as a host rather
        // than a path.
        if (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal))
            return url;

        // The home URL comes from the store, or from the normalized site URL setting; if either
        // URL fails to parse, the link is treated as external.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link) ||
            !Uri.TryCreate(context.Store?.HomeUrl ?? MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl), UriKind.Absolute, out var home))
        {
            return null;
        }

        // For a same-host link, the path relative to home is used when GetRelativePath gives one,
        // otherwise the absolute path, and the query is appended in both cases.
        return string.Equals(Bare(link.Host), Bare(home.Host), StringComparison.OrdinalIgnoreCase)
            ? RestApiSource.GetRelativePath(link.GetLeftPart(UriPartial.Path), home.ToString()) is { } relative ? relative + link.Query : link.AbsolutePath + link.Query
            : null;
    }

    /// <summary>Fills the item's target for its source link type; false when nothing imported resolves.</summary>
    protected async Task<bool> FillItemAsync(MigrationContext context, MenuItem menuItem, JsonElement json)
    {
        var type = WooJson.Str(json, "type");
        var linkType = WooJson.Str(json, "object");
        var objectId = WooJson.Long(json, "object_id") ?? 0;
        var url = WooJson.Str(json, "url");
        var store = context.Store;

        // Earlier targets are cleared so an updated item never keeps a stale entity, route or URL.
        menuItem.EntityId = null;
        menuItem.RouteName = null;
        menuItem.Url = null;

        Task<bool> SetRouteAsync(string routeName)
        {
            menuItem.MenuItemType = MenuItemType.StandardPage;
            menuItem.RouteName = routeName;

            return Task.FromResult(true);
        }

        Task<bool> SetCustomUrlAsync(string? value)
        {
            menuItem.MenuItemType = MenuItemType.CustomLink;
            menuItem.Url = CommonHelper.EnsureMaximumLength(value, 2000);

            return Task.FromResult(true);
        }

        // This is FillItemAsync's only way to return false: every other branch returns true or
        // ends up here, so an item is unresolved only when its fallback URL is empty.
        async Task<bool> SetUrlAsync(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var path = GetSitePath(context, value);

            // Links to other sites are stored unchanged as custom links.
            if (path is null)
                return await SetCustomUrlAsync(value);

            var pathPart = path.Split('?')[0].Trim('/');

            // "/" or an empty path becomes the homepage route; a bare query such as "/?x" does
            // not.
            if (pathPart.Length == 0 && !path.Contains('?'))
                return await SetRouteAsync(NopRoute.Homepage);

            // The redirect lookup takes the path without its query and the parsed query
            // separately; without a match, the site path itself is stored.
            var query = path.Contains('?') ? new QueryCollection(QueryHelpers.ParseQuery(path[path.IndexOf('?')..])) : null;
            var match = await _redirectService.FindAsync(context.StoreId, path.Split('?')[0], query);

            return await SetCustomUrlAsync(match?.TargetUrl ?? path);
        }

        async Task<bool> SetEntityAsync(string key, MenuItemType itemType, params string[] entityNames)
        {
            // An imported target gets its structured link.
            var map = await _services.MapService.GetAsync(context.StoreId, key);

            // The map must point at an entity of one of the expected names; otherwise the item
            // falls back to its URL.
            if (map is not null && map.NopEntityId > 0 && entityNames.Contains(map.NopEntityName))
            {
                menuItem.MenuItemType = itemType;
                menuItem.EntityId = map.NopEntityId;

                return true;
            }

            return await SetUrlAsync(url);
        }

        // A route map matches when the object id it recorded is this item's.
        Func<MigrationMap, bool> objectMatches = map => !string.IsNullOrEmpty(map.ExtraJson) &&
            WooJson.Long(WooJson.Parse(map.ExtraJson), "object_id") == objectId;

        switch (type)
        {
            case "post_type":
                switch (linkType)
                {
                    case "page":
                    {
                        // The store's own account, cart, checkout and shop pages map to Nop routes.
                        if (store is not null && objectId > 0)
                        {
                            if (objectId == store.MyAccountPageId)
                                return await SetRouteAsync(NopRoute.CustomerInfo);

                            if (objectId == store.CartPageId || objectId == store.CheckoutPageId)
                                return await SetRouteAsync(NopRoute.ShoppingCart);

                            if (objectId == store.ShopPageId)
                                return await SetRouteAsync(NopRoute.CatalogCategories);
                        }

                        var storePage = await _services.MapService.GetAsync(context.StoreId, WooKey.For(WooEntityType.Page, objectId));

                        // Without a page map, the my-account and shop route maps are searched for
                        // one whose recorded object id is this page's.
                        var pageMap = storePage ?? (await _services.MapService.GetManyAsync(
                            context.StoreId,
                            [
                                WooKey.For(WooEntityType.Route, "my-account"),
                                WooKey.For(WooEntityType.Route, "shop")
                            ]))
                            .Values.FirstOrDefault(objectMatches);

                        // Only a map to a Nop topic page gives a topic link; any other map falls
                        // back to the URL.
                        if (pageMap is { NopEntityId: > 0 } && pageMap.NopEntityName == NopRoute.Page)
                        {
                            menuItem.MenuItemType = MenuItemType.TopicPage;
                            menuItem.EntityId = pageMap.NopEntityId;

                            return true;
                        }

                        return await SetUrlAsync(url);
                    }

                    case "product":
                        return await SetEntityAsync(WooKey.For(WooEntityType.Product, objectId), MenuItemType.Product, NopRoute.Product);

                    case "post":
                    {
                        var nopPost = await _services.MapService.GetNopIdAsync(context.StoreId, WooKey.For(WooEntityType.Post, objectId));
                        // A blog post is linked by its active slug as a root-relative custom URL.
                        var blogPath = nopPost > 0 ? await _services.UrlRecordService.GetActiveSlugAsync(nopPost, NopRoute.BlogPost, 0) : null;

                        return string.IsNullOrEmpty(blogPath) ? await SetUrlAsync(url) : await SetCustomUrlAsync($"/{blogPath}");
                    }
                }

                break;

            case "taxonomy":
                switch (linkType)
                {
                    case "product_cat":
                        return await SetEntityAsync(WooKey.For(WooEntityType.Category, objectId), MenuItemType.Category, NopRoute.Category);

                    case "product_brand":
                    {
                        var brandMap = await _services.MapService.GetAsync(context.StoreId, WooKey.For(WooEntityType.Brand, objectId));

                        if (brandMap is not null && brandMap.NopEntityId > 0)
                        {
                            // A brand mapped to a vendor becomes a vendor link; any other mapped
                            // brand becomes a manufacturer link.
                            menuItem.MenuItemType = brandMap.NopEntityName == NopRoute.Vendor ? MenuItemType.Vendor : MenuItemType.Manufacturer;
                            menuItem.EntityId = brandMap.NopEntityId;

                            return true;
                        }

                        return await SetUrlAsync(url);
                    }

                    case "product_tag":
                    {
                        var nopTag = await _services.MapService.GetNopIdAsync(context.StoreId, WooKey.For(WooEntityType.Tag, objectId));
                        var tagPath = nopTag > 0 ? await _redirectService.GetEntityPathAsync(NopRoute.ProductTag, nopTag, 0) : null;

                        return tagPath is null ? await SetUrlAsync(url) : await SetCustomUrlAsync(tagPath);
                    }

                    case "category":
                    case "post_tag":
                    {
                        var termMap = await _services.MapService.GetAsync(
                            context.StoreId, WooKey.For(linkType == "category" ? WooEntityType.PostCategory : WooEntityType.PostTag, objectId));

                        // Post categories and post tags are linked through the "url" stored in
                        // their map's extra JSON.
                        var termPath = string.IsNullOrEmpty(termMap?.ExtraJson) ? null : WooJson.Str(WooJson.Parse(termMap.ExtraJson), "url");

                        return termPath is null ? await SetUrlAsync(url) : await SetCustomUrlAsync(termPath);
                    }
                }

                break;

            case "post_type_archive":
                // The product archive becomes a custom link to "/" rather than the homepage route.
                if (linkType == "product")
                    return await SetCustomUrlAsync("/");

                break;
        }

        // Custom links and any unhandled type or object fall back to the item's URL.
        return await SetUrlAsync(url);
    }
}
