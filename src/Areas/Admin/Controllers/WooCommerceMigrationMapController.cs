/*
 * Serves the admin pages that list, delete and export MigrationMap rows, each linking a
 * WooCommerce source record to a nopCommerce entity. List builds the search page and its filter
 * dropdowns. The grid then posts to MapList, which turns one page of rows into grid models with
 * two links: one back to the WooCommerce admin page and one to the nopCommerce edit page. Site
 * URLs are loaded once per store within a request and cached in a local dictionary. Export runs
 * the same search without paging and writes a UTF-8 CSV, escaping text cells with CsvEscape.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Every action here requires the MANAGE_PLUGINS permission; the helper methods are not actions.
/// </summary>
public class WooCommerceMigrationMapController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationSettingsService _settingsService;

    #endregion

    #region Ctor

    public WooCommerceMigrationMapController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        MigrationMapService mapService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _mapService = mapService;
        _settingsService = settingsService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Builds the native WooCommerce wp-admin URL for the mapped source record, or null when it cannot be determined.
    /// </summary>
    protected static string GetWooCommerceAdminUrl(MigrationMap map, string siteUrl)
    {
        // Rows without a configured site URL, or without a positive WooCommerce id, get no link.
        if (string.IsNullOrEmpty(siteUrl) || map.SourceId <= 0)
            return null;

        var sourceKey = map.SourceKey;

        // Composite source keys have no single admin page.
        var hasCompositeKey = sourceKey != null && sourceKey.Count(c => c == ':') > 1;

        var hasSlugLookupKey = sourceKey?.StartsWith(WooCommerceMigrationDefaults.NopMenuKeyPrefix, StringComparison.Ordinal) == true;

        // A key with two or more colons, such as "a:b:c", counts as composite and is skipped,
        // while "a:42" with one colon passes. Keys starting with NopMenuKeyPrefix are skipped too.
        if (hasCompositeKey || hasSlugLookupKey)
            return null;

        // Invariant formatting keeps the id as plain digits in the query string, whatever the
        // current culture is.
        var postId = map.SourceId.ToString(CultureInfo.InvariantCulture);
        // A variation links to its parent product's edit page, using "productId" from ExtraJson,
        // and gets no link when that value is missing, empty or "0". An order whose "objectType"
        // equals the HPOS value uses the wc-orders page; any other order uses the post editor.
        // Types not listed give null.
        var path = map.EntityType switch
        {
            WooEntityType.Product or WooEntityType.Coupon or
            WooEntityType.Page or WooEntityType.Post => $"post.php?post={postId}&action=edit",
            WooEntityType.ProductVariation => ExtraStr(map, "productId") is { Length: > 0 } productId && productId != "0"
                ? $"post.php?post={productId}&action=edit"
                : null,
            WooEntityType.Order => string.Equals(ExtraStr(map, "objectType"), WooJson.HposObjectType, StringComparison.OrdinalIgnoreCase)
                ? $"admin.php?page=wc-orders&action=edit&id={postId}"
                : $"post.php?post={postId}&action=edit",
            WooEntityType.Category => $"edit-tags.php?action=edit&taxonomy=product_cat&tag_ID={postId}&post_type=product",
            WooEntityType.Tag => $"edit-tags.php?action=edit&taxonomy=product_tag&tag_ID={postId}&post_type=product",
            WooEntityType.Brand => $"edit-tags.php?action=edit&taxonomy=product_brand&tag_ID={postId}&post_type=product",
            WooEntityType.Customer => $"user-edit.php?user_id={postId}",
            WooEntityType.ProductReview or WooEntityType.Comment => $"comment.php?action=editcomment&c={postId}",
            WooEntityType.Menu => $"nav-menus.php?action=edit&menu={postId}",
            _ => null
        };

        // ExtraJson is parsed again on every call, and an empty value gives null before any
        // parsing.
        string ExtraStr(MigrationMap migrationMap, string name)
        {
            if (string.IsNullOrEmpty(migrationMap.ExtraJson))
                return null;

            try
            {
                return WooJson.Str(WooJson.Parse(migrationMap.ExtraJson), name);
            }
            catch (System.Text.Json.JsonException)
            {
                // A row whose ExtraJson is not valid JSON just gets no "Edit" link.
                return null;
            }
        }

        // No separator is inserted, so siteUrl and WooCommerceUrls.AdminPath must supply the slash
        // before the relative path.
        return path != null ? $"{siteUrl}{WooCommerceUrls.AdminPath}{path}" : null;
    }

    /// <summary>
    /// Builds the nopCommerce admin "Edit" URL for the mapped entity, or null when the entity type is not supported.
    /// </summary>
    protected string GetNopEditUrl(MigrationMap map)
    {
        // Maps the stored nopCommerce entity name to the admin controller that edits it. A
        // Discount maps to "Promotion", and the composed name "ProductType" maps to "ProductType".
        var controller = map.NopEntityName switch
        {
            nameof(Nop.Core.Domain.Catalog.Product) => "Product",
            nameof(Nop.Core.Domain.Catalog.ProductReview) => "ProductReview",
            nameof(Nop.Core.Domain.Catalog.Category) => "Category",
            nameof(Nop.Core.Domain.Catalog.Manufacturer) => "Manufacturer",
            nameof(Nop.Core.Domain.Discounts.Discount) => "Promotion",
            nameof(Nop.Core.Domain.Shipping.ShippingMethod) => "ShippingMethod",
            nameof(Nop.Core.Domain.Shipping.DeliveryDate) => "DeliveryDate",
            nameof(Nop.Core.Domain.Catalog.Product) + "Type" => "ProductType",
            nameof(Nop.Core.Domain.Customers.Customer) => "Customer",
            "TaxRate" => "TaxRate",
            "TaxProvider" => "TaxProvider",
            nameof(Nop.Core.Domain.Topics.Topic) => "Topic",
            nameof(Nop.Core.Domain.Blogs.BlogPost) => "BlogPost",
            nameof(Nop.Core.Domain.Blogs.BlogComment) => "BlogComment",
            nameof(Nop.Core.Domain.News.NewsComment) => "NewsComment",
            _ => null
        };

        if (controller == null)
            return null;

        // The `is` pattern binds before `&&`, so the parent id is used only for these three types
        // and only when it is positive. For example, a ProductVariation row with NopEntityName
        // "Product", ParentNopEntityId 15 and NopEntityId 40 links to Product/Edit/15. With a
        // parent of 0 it falls back to 40.
        var id = map.EntityType is WooEntityType.ProductVariation or WooEntityType.CustomerAddress or WooEntityType.OrderLineItem && map.ParentNopEntityId > 0
            ? map.ParentNopEntityId
            : map.NopEntityId;

        // Url.Content resolves "~" against the application's path base.
        return Url.Content($"~/Admin/{controller}/Edit/{id}");
    }

    protected async Task<IPagedList<MigrationMap>> SearchAsync(MapSearchModel searchModel, int pageIndex, int pageSize)
    {
        // Non-positive filter values become null, which the service takes as "no filter". This
        // lines up with the "0" entries that List adds as "All".
        return await _mapService.SearchAsync(
            searchModel.StoreId > 0 ? searchModel.StoreId : null,
            searchModel.EntityTypeId > 0 ? searchModel.EntityTypeId : null,
            searchModel.RunId is > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            pageIndex,
            pageSize);
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        // The run id arrives from the query string, and a non-positive value means the grid is not
        // limited to one run.
        var model = new MapSearchModel
        {
            RunId = runId is > 0 ? runId : null
        };
        model.SetGridPageSize();

        // The Product value only selects the enum type, and the list covers every WooEntityType
        // value. The items are converted to the MVC SelectListItem type the model holds.
        model.AvailableEntityTypes = (await WooEntityType.Product.ToSelectListAsync(false))
            .Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value))
            .ToList();
        // The "0" value is the one SearchAsync treats as no entity type filter.
        model.AvailableEntityTypes.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(store.Name, store.Id.ToString()));

        return View($"{WooCommerceMigrationDefaults.ViewsPath}/Map/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(MapSearchModel searchModel)
    {
        // The grid's page number is 1-based and the service's page index is 0-based, so page 1
        // becomes index 0.
        var maps = await SearchAsync(searchModel, searchModel.Page - 1, searchModel.PageSize);
        // A row whose store no longer exists gets a null store name through GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        var siteUrls = new System.Collections.Generic.Dictionary<int, string>();

        var model = await new MapListModel().PrepareToGridAsync(searchModel, maps, () =>
        {
            return maps.SelectAwait(async map =>
            {
                // Settings are loaded and normalised once per store for this request, so a page of
                // 50 rows from one store costs a single settings load.
                if (!siteUrls.TryGetValue(map.StoreId, out var siteUrl))
                {
                    siteUrl = MigrationSettingsService.NormalizeSiteUrl((await _settingsService.LoadAsync(map.StoreId)).SiteUrl);
                    siteUrls[map.StoreId] = siteUrl;
                }

                return new MapModel
                {
                    Id = map.Id,
                    EntityTypeId = map.EntityTypeId,
                    EntityType = await _localizationService.GetLocalizedEnumAsync(map.EntityType),
                    SourceKey = map.SourceKey,
                    SourceId = map.SourceId,
                    WooCommerceAdminUrl = GetWooCommerceAdminUrl(map, siteUrl),
                    Slug = map.Slug,
                    SourcePath = map.SourcePath,
                    NopEntityName = map.NopEntityName,
                    NopEntityId = map.NopEntityId,
                    NopEditUrl = GetNopEditUrl(map),
                    CreatedByPlugin = map.CreatedByPlugin,
                    StoreName = stores.GetValueOrDefault(map.StoreId),
                    RunId = map.RunId,
                    UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(map.UpdatedOnUtc, DateTimeKind.Utc)
                };
            });
        });

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id still returns success, so deleting a row twice does not show an error.
        var map = await _mapService.GetByIdAsync(id);
        if (map != null)
            await _mapService.DeleteAsync(map);

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // A null or empty selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _mapService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Export(MapSearchModel searchModel)
    {
        // The grid's paging is ignored: index 0 with int.MaxValue as the page size returns every
        // row that matches the filters.
        var maps = await SearchAsync(searchModel, 0, int.MaxValue);

        var csv = new StringBuilder();
        // The column order here must match the order of the values appended for each row below.
        csv.AppendLine("Id,StoreId,EntityType,SourceKey,SourceId,Slug,SourcePath,NopEntityName,NopEntityId,ParentNopEntityId,CreatedByPlugin,RunId,SourceModifiedUtc,UpdatedOnUtc,ExtraJson");

        foreach (var map in maps)
        {
            // Numbers and the boolean are written unquoted in invariant form. Text and dates go
            // through CsvEscape, and dates use the "o" round-trip format. A null SourceModifiedUtc
            // becomes an empty cell.
            csv.AppendLine(string.Join(",",
            [
                map.Id.ToString(CultureInfo.InvariantCulture),
                map.StoreId.ToString(CultureInfo.InvariantCulture),
                CsvEscape(map.EntityType.ToString()),
                CsvEscape(map.SourceKey),
                map.SourceId.ToString(CultureInfo.InvariantCulture),
                CsvEscape(map.Slug),
                CsvEscape(map.SourcePath),
                CsvEscape(map.NopEntityName),
                map.NopEntityId.ToString(CultureInfo.InvariantCulture),
                map.ParentNopEntityId.ToString(CultureInfo.InvariantCulture),
                map.CreatedByPlugin ? "true" : "false",
                map.RunId.ToString(CultureInfo.InvariantCulture),
                CsvEscape(map.SourceModifiedUtc?.ToString("o", CultureInfo.InvariantCulture)),
                CsvEscape(map.UpdatedOnUtc.ToString("o", CultureInfo.InvariantCulture)),
                CsvEscape(map.ExtraJson)
            ]));
        }

        // The UTF-8 byte order mark is prepended so spreadsheet apps detect the encoding rather
        // than guessing it.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();

        return File(bytes, MimeTypes.TextCsv, WooCommerceMigrationDefaults.ExportFile.Maps);
    }

    internal static string CsvEscape(string value)
    {
        // Null becomes an empty unquoted cell, while an empty string becomes a quoted pair of
        // quotes.
        if (value == null)
            return string.Empty;

        // Neutralise CSV / spreadsheet formula injection: a cell starting with one of
        // these characters is evaluated as a formula when opened in a spreadsheet app.
        // Prefixing a single quote makes spreadsheet apps treat the value as text.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
            value = "'" + value;

        // Each cell is wrapped in double quotes and inner quotes are doubled, so say "hi" becomes
        // "say ""hi""". A value like =1+1 is first prefixed and then written as "'=1+1".
        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    #endregion
}
