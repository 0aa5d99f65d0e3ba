/*
 * Moves WooCommerce categories into nopCommerce categories in three passes. ExtractAsync pages the
 * source categories into one staging row each, keyed by the source id. LoadAsync hands each staged
 * row to LoadCategoryAsync, which inserts or updates the category, its slug, store mapping and
 * picture. It also stores the source parent id, image id and run id in the map row's extra JSON.
 * PostLoadAsync runs once every row is loaded: it publishes the categories menu on an empty store,
 * then reads those map rows in batches to set parents that could not be resolved during the load.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Data.Mapping;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Woo <c>product_cat</c> rows to <c>nop_Category</c>, wiring the parent hierarchy,
/// the image download, the store mapping and the slug.
/// </summary>
public class CategoryMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Supplies the page size and page-size options given to newly created categories.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    protected readonly MenuHelper _menuHelper;

    #endregion

    #region Ctor

    public CategoryMigrator(MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        MenuHelper menuHelper) : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _menuHelper = menuHelper;
    }

    #endregion

    #region Properties

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Categories;

    #endregion

    #region Methods

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // Each source item becomes exactly one staging row whose raw JSON is kept for the load
        // pass; an item without an id gets 0 in its key.
        var total = await ExtractPagedAsync(context, WooFamily.Category, SourceFilter.None,
            (item, position) => Task.FromResult<IList<MigrationStaging>>(
            [
                NewRow(context, WooEntityType.Category,
                    WooKey.For(WooKey.Category, item.Long("id") ?? 0),
                    position: position,
                    json: item.GetRawText())
            ]));

        await EndExtractAsync(context, total);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Only Category rows are loaded, in batches of LoadBatchDefault, each through
        // LoadCategoryAsync.
        await LoadRootsAsync(context, [WooEntityType.Category], WooCommerceMigrationDefaults.LoadBatchDefault,
            null, (row, json) => LoadCategoryAsync(context, row, json));
    }

    /// <summary>
    /// Second pass - wires the parent/child hierarchy once every category exists. A child can be
    /// loaded before its parent, so LoadCategoryAsync resolves what it can and records the source
    /// parent id on the map row for this pass. Without OverwriteAdminEditableFields only the
    /// categories this run created by the plugin are touched.
    /// </summary>
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // A dry run writes nothing, so neither the menu nor the hierarchy is touched.
        if (context.IsDryRun)
            return;

        //publish the categories menu before the early return, so a load that only inserted categories still lists them
        await PublishCategoriesMenuAsync(context);

        //without the admin gate and without any loaded category there is nothing to correct
        if (!context.Settings.OverwriteAdminEditableFields &&
            context.Step.Succeeded == 0)
            return;

        // Keyset cursor: each batch asks for map rows after the last id seen, and the loop ends on
        // the first empty batch.
        var afterId = 0;

        while (true)
        {
            var maps = await _services.MapService.GetForUndoAsync(context.Run.Id, context.StoreId,
                [WooEntityType.Category], afterId, WooCommerceMigrationDefaults.LoadBatchDefault);

            if (!maps.Any())
                break;

            foreach (var map in maps)
            {
                // The parent id comes from the extra JSON written by LoadCategoryAsync; a row
                // without extra JSON yields 0 and is skipped, because top-level parents were
                // already set during the load.
                var extra = string.IsNullOrEmpty(map.ExtraJson) ? null : (JsonElement?)WooJson.Parse(map.ExtraJson);
                var parentId = extra?.Long("parent") ?? 0;

                if (parentId <= 0)
                    continue;

                // Without the overwrite setting only plugin-created rows whose recorded run equals
                // this run qualify. LoadCategoryAsync keeps the earlier run id for existing
                // categories, so a category inserted in run 3 and reloaded in run 5 is skipped in
                // run 5.
                if (!context.Settings.OverwriteAdminEditableFields &&
                    (!map.CreatedByPlugin || extra?.Int("run") != context.Run.Id))
                    continue;

                var category = await _categoryService.GetCategoryByIdAsync(map.NopEntityId);

                if (category == null || category.Deleted)
                    continue;

                // Null means the parent has no map row or its map points at id 0; it is reported
                // and the current parent is left as is.
                var resolvedParentId = await GetParentCategoryIdAsync(context, parentId);

                if (resolvedParentId is null)
                {
                    await WarnAsync(context, $"Parent category {parentId} was not resolved for category '{category.Name}'; its parent assignment was skipped.",
                        WooEntityType.Category, map.SourceKey, category.Id);
                }
                else if (category.ParentCategoryId != resolvedParentId.Value &&
                    resolvedParentId.Value != category.Id)
                {
                    // Written only when the value changes and is not the category itself, so no
                    // category becomes its own parent.
                    category.ParentCategoryId = resolvedParentId.Value;
                    await _categoryService.UpdateCategoryAsync(category);
                }
            }

            // Advances the cursor to the last map id of this batch.
            afterId = maps.Last().Id;
        }
    }

    /// <summary>
    /// Publishes the store's categories menu so the storefront lists the imported categories.
    /// Nothing is changed when no category was loaded, the store is not empty or a Woo menu
    /// of this type is already published.
    /// </summary>
    protected async Task PublishCategoriesMenuAsync(MigrationContext context)
    {
        // Runs only when this step loaded at least one category and the helper reports the store
        // as empty.
        if (context.Step.Succeeded == 0 || !await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            return;

        var (nopMenus, wooMenus) = await _menuHelper.GetMenusAsync(context.StoreId, MenuType.Categories);

        // Any already published menu in the second list returned for this type stops the method
        // unchanged.
        if (wooMenus.Any(menu => menu.Published))
            return;

        // The first menu that shows all categories is chosen; if there is none, or publishing it
        // reports false, nothing is logged and no other menu is unpublished.
        var categoriesMenu = nopMenus.FirstOrDefault(menu => menu.DisplayAllCategories);

        if (categoriesMenu is null || !await _menuHelper
                .SetPublishedAsync(context.StoreId, context.Run.Id, categoriesMenu, true))
            return;

        await LogAsync(context, MigrationLogLevel.Info, "Published the '" + categoriesMenu.Name +
            "' menu so the imported categories are listed on the storefront.",
            null, WooEntityType.Menu, null, categoriesMenu.Id);

        //the other published menus of this type are unpublished so only the categories menu is displayed
        foreach (var menu in nopMenus.Where(menu => menu.Id != categoriesMenu.Id && menu.Published))
        {
            // The warning is logged only when the helper reports the unpublish as done.
            if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, menu, false))
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Unpublished the outdated plugin menu '{menu.Name}'; the plugin-rendered '{categoriesMenu.Name}' menu is displayed instead.",
                    null, WooEntityType.Menu, null, menu.Id);
        }
    }

    /// <summary>
    /// Resolves Woo parent id into NopCommerce parent id.
    /// </summary>
    protected async Task<int?> GetParentCategoryIdAsync(MigrationContext context, long parentId)
    {
        // A parent id of 0 or less means top level, which maps to the configured root category
        // with negatives clamped: a setting of -1 gives 0 (no parent), 12 puts the category under
        // category 12.
        if (parentId <= 0)
            return Math.Max(0, context.Settings.CategoriesParentCategoryId);

        var parentMap = await _services.MapService.GetAsync(context.StoreId, WooKey.For(WooKey.Category, parentId));

        // Null is kept apart from 0 so callers can tell an unresolved parent from the top level.
        return parentMap is { NopEntityId: not 0 } ? parentMap.NopEntityId : null;
    }

    /// <summary>
    /// Creates or updates a category, wires its store mapping and slug.
    /// Parent may be unresolved here (parent can come after child in source).
    /// </summary>
    protected async Task<LoadResult> LoadCategoryAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        var slug = json.Str("slug");
        // The name falls back from name to slug to source key, is HTML-decoded, folded to one line
        // and capped at 400 characters.
        var name = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(System.Net.WebUtility.HtmlDecode(json.Str("name") ?? slug ?? row.SourceKey)), 400);

        var parentId = json.Long("parent") ?? 0;

        // The hash of the raw staging JSON is passed to ShouldUpdate and stored on the map row.
        var sourceHash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var category = map is null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);

        // A soft-deleted category counts as absent, so a new category is inserted and the map row
        // is repointed to it.
        if (category is { Deleted: true })
            category = null;

        // The skip still reports the existing id.
        if (category is not null && !ShouldUpdate(context, map, null, sourceHash))
            return LoadResult.Skipped(nopEntityId: category.Id);

        // A category with no map row is treated as the plugin's own unless the slug match below
        // says otherwise.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        //an existing category matched by its slug without a map row is not this plugin's own
        if (category is null && settings.MatchExistingCategoriesBySlug && !string.IsNullOrWhiteSpace(slug))
        {
            // The slug is URL-unescaped, trimmed and lowercased before lookup, so "Caps%20Hats "
            // is looked up as "caps hats"; only a URL record for a Category is accepted.
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(System.Uri.UnescapeDataString(slug).Trim().ToLowerInvariant());

            if (urlRecord is { EntityName: NopEntityNames.Category })
            {
                category = await _categoryService.GetCategoryByIdAsync(urlRecord.EntityId);

                if (category is { Deleted: true })
                    category = null;

                // Marking it not plugin-created keeps its content fields and picture untouched
                // here and in later runs.
                if (category is not null && map is null)
                    createdByPlugin = false;
            }
        }

        var isNew = category is null;
        var now = DateTime.UtcNow;

        if (category is null)
        {
            var templates = await _categoryTemplateService.GetAllCategoryTemplatesAsync();

            // Defaults: the first template (0 if none), page size 6 when the setting is not
            // positive, and options "3, 6, 9" when the setting is empty.
            category = new Category
            {
                CategoryTemplateId = templates.FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions) ? "3, 6, 9" : _catalogSettings.DefaultCategoryPageSizeOptions,
                CreatedOnUtc = now
            };
        }

        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // A child loaded before its parent falls back to the configured root for now;
            // PostLoadAsync sets the real parent later from the recorded source parent id.
            category.ParentCategoryId = await GetParentCategoryIdAsync(context, parentId) ?? Math.Max(0, settings.CategoriesParentCategoryId);
            category.DisplayOrder = json.Int("menu_order") ?? 0;
            category.Published = true;
        }

        //content fields are written only for a new category or one created by the plugin
        if (isNew || createdByPlugin)
        {
            var description = await CleanHtmlAsync(context, json.Str("description"), name);

            category.Name = name;
            category.Description = description;
            category.MetaTitle = name;
            // The meta description is the description's plain text on one line, cut to 400
            // characters.
            category.MetaDescription = HtmlHelper.Truncate(HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(description)), 400);
            category.LimitedToStores = settings.LimitToTargetStore;
        }

        category.UpdatedOnUtc = now;

        if (isNew)
        {
            // The map row is saved right after the insert, so the new id is recorded even if the
            // slug, store mapping or image step then throws; the full save below overwrites it.
            await _categoryService.InsertCategoryAsync(category);
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Category, row.SourceKey,
                NopEntityNames.Category, category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty);
        }
        else
            await _categoryService.UpdateCategoryAsync(category);

        // A slug is ensured for new categories, when overwriting, or when the category has no
        // active slug for language 0.
        if (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(category.Id, NopEntityNames.Category, 0)))
            await _services.SlugHelper.EnsureSlugAsync(category, slug, name);

        // The store mapping is saved on every load, including updates of categories the plugin did
        // not create.
        await SaveStoreMappingAsync(context, category);

        // Pictures are handled only when downloads are enabled and the category is new or
        // plugin-owned.
        if (settings.DownloadImages && (isNew || createdByPlugin))
            await SaveImageAsync(context, category, json, row.SourceKey);

        // New categories record this run; existing ones keep the run from their previous extra
        // JSON, or 0 when there is none. This is the value PostLoadAsync compares against.
        var recordedRunId = isNew ? context.Run.Id :
            string.IsNullOrEmpty(map?.ExtraJson) ? 0 : WooJson.Parse(map.ExtraJson).Int("run") ?? 0;

        // The extra JSON carries the source parent, sl, image id and recorded run that the
        // hierarchy pass reads.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Category, row.SourceKey,
            NopEntityNames.Category, category.Id, context.Run.Id, createdByPlugin, slug ?? string.Empty, 0, null, sourceHash,
            new JsonObject { ["parent"] = parentId, ["sl"] = json.Str("sl"), ["image"] = json.Int("image"), ["run"] = recordedRunId }.ToJsonString(),
            GetSourcePath(context, json.Str("source_file")));

        // The result distinguishes an insert from an update by whether a category was found
        // earlier.
        return isNew ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    /// <summary>
    /// Downloads and saves the category picture, resilient - a failed image never fails the category.
    /// </summary>
    protected async Task SaveImageAsync(MigrationContext context, Category category, JsonElement json, string sourceKey)
    {
        var imageUrl = json.Str("image_url");

        if (string.IsNullOrEmpty(imageUrl))
            return;

        //one image per category - the map row carries the source url and the nop picture id
        var imageKey = WooKey.For(WooKey.CategoryImage, WooKey.Id(sourceKey));
        // The image map row is looked up by a key derived from the category's source id.
        var imageMap = await _services.MapService.GetAsync(context.StoreId, imageKey);
        var picture = imageMap is null ? null : await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId);

        // A download happens when there is no picture or the stored URL differs from the current
        // one. With the same URL and an existing picture only the link below is checked; the map
        // is non-null there because a picture was found through it.
        if (picture is null || imageMap!.ExtraJson != imageUrl)
        {
            // The download result is indexed by the URL that was requested.
            var image = (await DownloadImagesAsync(context, [imageUrl]))[imageUrl];

            // A failed download only warns and returns, leaving the category and any earlier
            // picture as they were.
            if (image.Bytes == null)
            {
                await WarnAsync(context, $"No image for category '{category.Name}': {image.Error}", WooEntityType.Category, sourceKey, category.Id);

                return;
            }

            var title = json.Str("image_alt");
            // Blank alt text falls back to the category name.
            title = string.IsNullOrWhiteSpace(title) ? category.Name : title;

            // An existing picture is updated in place, so its id and the category link stay
            // stable.
            picture = picture is null ? await InsertPictureAsync(image.Bytes, image.MimeType, category.Name, title) :
                await UpdatePictureAsync(picture, image.Bytes, image.MimeType, category.Name, title);

            // The URL is stored as the map row's extra JSON, which the comparison above checks on
            // the next run.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.CategoryImage, imageKey,
                NopEntityNames.CategoryImage, picture.Id, context.Run.Id, true, null, category.Id, extraJson: imageUrl);
        }

        // The category is saved again only when its picture link actually changes.
        if (category.PictureId != picture.Id)
        {
            category.PictureId = picture.Id;
            await _categoryService.UpdateCategoryAsync(category);
        }
    }
    #endregion
}
