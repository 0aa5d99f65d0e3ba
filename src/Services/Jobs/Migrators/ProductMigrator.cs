/*
 * Stages WooCommerce products for migration into nopCommerce and resolves the catalog entities
 * they need. FlattenProductAsync turns one source product into staging rows: the product, its meta
 * rows and, when the source does not nest them, variation rows fetched separately. Before a batch
 * is inserted, PrepareBatchAsync loads that batch's staged variations into the shared _variations
 * field, so code reading that field must run after it for the same batch. The resolution helpers
 * find or create attributes, specification attributes and options, and keep caches on the
 * MigrationContext under fixed string keys so that repeated calls in one run reuse them.
 * MergeSeoMetaAsync adds Yoast title and description fields to product JSON before it is used.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
///     Migrates simple, variable and child variation products.
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    #region Fields

    protected readonly CatalogSettings _catalogSettings;

    protected readonly ICategoryService _categoryService;

    protected readonly IDownloadService _downloadService;

    protected readonly WooFileDownloader _downloader;

    protected readonly IManufacturerService _manufacturerService;

    protected readonly MigrationMaps _migrationMaps = new();

    protected readonly IPictureService _pictureService;

    protected readonly IProductAttributeParser _productAttributeParser;

    protected readonly IProductAttributeService _productAttributeService;

    protected readonly IProductService _productService;

    protected readonly IProductTagService _productTagService;

    protected readonly IProductTemplateService _productTemplateService;

    protected readonly ISpecificationAttributeService _specificationAttributeService;

    protected readonly IVendorService _vendorService;

    /// <summary>
    /// Maps a parent product's source key to that product's staged variations, each as a source key
    /// plus parsed JSON. PrepareBatchAsync replaces the whole dictionary for each batch, so it only
    /// holds the current batch's products.
    /// </summary>
    protected Dictionary<string, List<(string Key, JsonElement Json)>> _variations = new(StringComparer.Ordinal);

    #endregion

    #region Ctor

    /// <summary>
    ///     Initializes a new instance of the ProductMigrator class.
    /// </summary>
    /// <param name="services">Shared migration services.</param>
    /// <param name="catalogSettings">Catalog settings.</param>
    /// <param name="categoryService">Category service.</param>
    /// <param name="downloadService">Download service.</param>
    /// <param name="manufacturerService">Manufacturer service.</param>
    /// <param name="productAttributeParser">Product attribute parser.</param>
    /// <param name="productAttributeService">Product attribute service.</param>
    /// <param name="productService">Product service.</param>
    /// <param name="productTagService">Product tag service.</param>
    /// <param name="productTemplateService">Product template service.</param>
    /// <param name="specificationAttributeService">Specification attribute service.</param>
    /// <param name="vendorService">Vendor service.</param>
    public ProductMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        IDownloadService downloadService,
        IManufacturerService manufacturerService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        IProductTemplateService productTemplateService,
        ISpecificationAttributeService specificationAttributeService,
        IVendorService vendorService) : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _downloadService = downloadService;
        // The downloader and picture service are taken from the shared services object rather than
        // from constructor parameters of their own.
        _downloader = services.FileDownloader;
        _manufacturerService = manufacturerService;
        _pictureService = services.PictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _productTemplateService = productTemplateService;
        _specificationAttributeService = specificationAttributeService;
        _vendorService = vendorService;
    }

    #endregion

    #region Properties

    /// <summary>
    ///     Gets the migration step handled by this migrator.
    /// </summary>
    public override MigrationStepType StepType => MigrationStepType.Products;

    #endregion

    #region Discovery

    /// <summary>
    ///     Flattens one product and inline variations, fetching variations when the source cannot nest them.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="item">Raw Woo product JSON.</param>
    /// <param name="position">List position.</param>
    /// <returns>Staging rows and local diagnostic.</returns>
    protected async Task<IList<MigrationStaging>> FlattenProductAsync(MigrationContext context, JsonElement item, int position)
    {
        // A missing id falls back to 0, so a key is still built and the row is staged instead of
        // the call failing.
        var productId = WooJson.Long(item, "id") ?? 0;
        var productKey = WooKey.For(WooFamily.Product, productId);
        // The product row is always first; the error path below depends on rows[0] being this row.
        var rows = new List<MigrationStaging>
        {
            NewRow(context, WooEntityType.Product, productKey, null, position, item.GetRawText())
        };

        // Meta rows follow the product row and use the product key as their link.
        rows.AddRange(ProductMetaMigrator.CreateRows(context, item, productKey));

        // Variations are fetched only when all three hold: the type is "variable", the variations
        // array is non-empty, and the source cannot inline variations. In every other case no
        // variation rows are added here.
        if (WooJson.Str(item, "type") == "variable" &&
            WooJson.Arr(item, "variations").Any() &&
            !context.Source.InlinesChildren(WooFamily.Variation))
        {
            var fetched = await TryReadChildrenAsync(context, WooFamily.Product, productId, WooFamily.Variation, WooEntityType.Product, productKey);

            // A null result means the child fetch failed. The product row is flagged with a
            // children error and returned without variation rows, so the product is still staged.
            if (fetched == null)
            {
                rows[0].Json = MarkChildrenError(rows[0].Json, WooFamily.Variation);
                return rows;
            }

            var index = 0;
            foreach (var variation in fetched)
            {
                // Each variation is parented to productKey. Its position is menu_order when
                // present, otherwise the running index. For example, with three variations and
                // only the second having menu_order 5, the positions are 0, 5 and 2, because the
                // index still advances each time.
                rows.Add(NewRow(context, WooEntityType.ProductVariation, WooKey.For(WooFamily.Variation, WooJson.Long(variation, "id") ?? 0), productKey, WooJson.Int(variation, "menu_order") ?? index, variation.GetRawText()));
                index++;
            }
        }

        return rows;
    }

    #endregion

    #region Entity Insert

    /// <summary>
    ///     Loads cached variation rows for one-query batch insert preparation.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="batch">Current batch.</param>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        // The batch rows' source keys are the parent keys used to look up staged variations in one
        // query.
        var productKeys = batch.Select(row => row.SourceKey).ToList();
        var variations = await _services.StagingService.GetChildrenAsync(context.Run.Id, productKeys, WooEntityType.ProductVariation);

        // Rows are grouped by parent key, so each product gets one list. Each row's JSON is parsed
        // once here rather than per use.
        _variations = variations
            .GroupBy(row => row.ParentKey)
            .ToDictionary(group => group.Key, group => group.Select(row => (row.SourceKey, WooJson.Parse(row.Json))).ToList(), StringComparer.Ordinal);

        // A single lookup covers both the product keys and every variation key just loaded.
        await _services.MapService.GetManyAsync(context.StoreId, productKeys.Concat(variations.Select(row => row.SourceKey)));
    }

    #endregion

    #region Resolution

    /// <summary>
    ///     Caches shipping class names from the active products step.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <returns>Shipping class source id to name.</returns>
    protected async Task<IDictionary<long, string>> GetShippingClassesAsync(MigrationContext context)
    {
        // The dictionary is built once per context under "shippingClasses". Later calls return the
        // same instance without re-reading staging.
        return await context.GetOrAddAsync<IDictionary<long, string>>("shippingClasses", async () =>
        {
            // Shipping class rows are read from the Products step of the current run.
            var rows = await _services.StagingService.GetAllAsync(context.Run.Id, MigrationStepType.Products, WooEntityType.ShippingClass);
            var result = new Dictionary<long, string>();

            foreach (var row in rows)
            {
                var item = WooJson.Parse(row.Json);
                var id = WooJson.Long(item, "id") ?? 0;
                // Rows with a missing or zero id are skipped. When an id repeats, the later row
                // overwrites the earlier one.
                if (id > 0)
                {
                    // The name is preferred, with the slug as fallback. HTML entities are decoded,
                    // so "A &amp; B" is stored as "A & B".
                    result[id] = WebUtility.HtmlDecode(WooJson.Str(item, "name") ?? WooJson.Str(item, "slug"));
                }
            }

            return result;
        });
    }

    /// <summary>
    ///     Gets or creates a nop product attribute by case-insensitive name.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="name">Source attribute label.</param>
    /// <returns>Product attribute.</returns>
    protected async Task<ProductAttribute> GetProductAttributeAsync(MigrationContext context, string name)
    {
        // The cache ignores case, so one attribute serves every casing of the same label for the
        // whole context.
        var attributes = await context.GetOrAddAsync("productAttributes", () => Task.FromResult(new Dictionary<string, ProductAttribute>(StringComparer.OrdinalIgnoreCase)));
        // A blank label becomes "Attribute". Otherwise the label is trimmed, decoded and clipped
        // to 400 characters before the cache lookup, so "Color " and "color" resolve to the same
        // entry.
        name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(name) ? "Attribute" : WebUtility.HtmlDecode(name.Trim()), 400);

        if (attributes.TryGetValue(name, out var existing))
        {
            return existing;
        }

        var search = await _productAttributeService.GetAllProductAttributesAsync(name, 0, int.MaxValue);
        // The exact case-insensitive comparison picks the match from whatever the search returns.
        var attribute = search.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

        // Unlike specification attributes, a newly created product attribute gets no map row.
        if (attribute == null)
        {
            attribute = new ProductAttribute { Name = name, Description = string.Empty };
            await _productAttributeService.InsertProductAttributeAsync(attribute);
        }

        attributes[name] = attribute;
        return attribute;
    }

    /// <summary>
    ///     Gets or creates a nop specification attribute and its compat map row.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="key">Source key.</param>
    /// <param name="entityType">Source entity type.</param>
    /// <param name="name">Source name.</param>
    /// <returns>Specification attribute.</returns>
    protected async Task<SpecificationAttribute> GetSpecificationAttributeAsync(MigrationContext context, string key, WooEntityType entityType, string name)
    {
        // This cache is keyed by the source key, compared ordinally, not by the display name.
        var cache = await context.GetOrAddAsync("specificationAttributes", () => Task.FromResult(new Dictionary<string, SpecificationAttribute>(StringComparer.Ordinal)));
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // A null name falls back to the key. The result is decoded and clipped to 400 characters.
        name = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(name ?? key), 400);
        // When a map row exists, the attribute is loaded by its stored nop id. If that entity no
        // longer exists, attribute stays null and the name search below runs.
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        SpecificationAttribute attribute;
        if (map == null)
        {
            attribute = null;
        }
        else
        {
            attribute = await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId);
        }

        if (attribute == null)
        {
            // createdByPlugin becomes true only when the attribute is inserted here. Reusing an
            // existing attribute found by name records false.
            var createdByPlugin = false;
            var search = await _specificationAttributeService.GetSpecificationAttributesByNameAsync(name, 0, int.MaxValue);
            attribute = search.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (attribute == null)
            {
                attribute = new SpecificationAttribute { Name = name, DisplayOrder = 0 };
                await _specificationAttributeService.InsertSpecificationAttributeAsync(attribute);
                createdByPlugin = true;
            }

            // A map row is saved whenever the attribute was not resolved through an existing map.
            // This covers both a missing map and one pointing to a vanished entity.
            await _services.MapService.SaveAsync(context.StoreId, entityType, key, nameof(SpecificationAttribute), attribute.Id, context.Run.Id, createdByPlugin, name, 0);
        }

        cache[key] = attribute;
        return attribute;
    }

    /// <summary>
    ///     Gets or creates a specification option by case-insensitive value.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="attribute">Parent specification attribute.</param>
    /// <param name="name">Option value.</param>
    /// <returns>Specification option.</returns>
    protected async Task<SpecificationAttributeOption> GetSpecificationOptionAsync(MigrationContext context, SpecificationAttribute attribute, string name)
    {
        // Options are cached per attribute id and lower-cased value, so values differing only in
        // case share one option.
        var cache = await context.GetOrAddAsync("specificationAttributeOptions", () => Task.FromResult(new Dictionary<(int AttributeId, string Name), SpecificationAttributeOption>()));
        // The value is trimmed, decoded and clipped to 500 characters before the case-insensitive
        // match.
        name = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(name.Trim()), 500);
        var cacheKey = (attribute.Id, name.ToLowerInvariant());
        if (cache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var existing = await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(attribute.Id);
        var option = existing.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (option == null)
        {
            // A new option is placed after the existing ones. With three options already present,
            // the new one gets DisplayOrder 3.
            option = new SpecificationAttributeOption { SpecificationAttributeId = attribute.Id, Name = name, DisplayOrder = existing.Count };
            await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(option);
        }

        cache[cacheKey] = option;
        return option;
    }

    /// <summary>
    ///     Enriches products with Yoast SEO title and description.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="items">Product JSON elements.</param>
    /// <returns>Items with SEO fields merged.</returns>
    protected async Task<IList<JsonElement>> MergeSeoMetaAsync(MigrationContext context, IList<JsonElement> items)
    {
        // The items are returned unchanged when Yoast import is off or the list is empty.
        if (!context.Settings.ImportSeoMetaFromYoast || !items.Any())
        {
            return items;
        }

        IDictionary<long, (string? Title, string? Desc)> seo;
        try
        {
            // Products with a missing id are requested as 0.
            seo = await context.Source.GetSeoMetaAsync(
                context.Settings,
                items.Select(item => WooJson.Long(item, "id") ?? 0L).ToList(),
                context.CancellationToken);
        }
        catch (WooApiException ex)
        {
            // Only WooApiException is caught. The failure is logged at debug level and the items
            // pass through unchanged, while other exceptions propagate.
            await _services.Client.LogDebugAsync(context.Settings, "SEO meta lookup skipped: " + ex.Message);
            return items;
        }

        if (!seo.Any())
        {
            return items;
        }

        return items.Select(item =>
        {
            // Items with no SEO entry, or whose JSON is not an object, are returned as they are.
            if (!seo.TryGetValue(WooJson.Long(item, "id") ?? 0L, out var meta) ||
                JsonNode.Parse(item.GetRawText()) is not JsonObject node)
            {
                return item;
            }

            // Only non-empty values are written, so an empty Yoast title leaves any existing
            // seo_title untouched.
            if (!string.IsNullOrEmpty(meta.Title))
            {
                node["seo_title"] = meta.Title;
            }

            if (!string.IsNullOrEmpty(meta.Desc))
            {
                node["seo_description"] = meta.Desc;
            }

            // The edited node is re-parsed into a JsonElement. Clone is needed because the
            // document is disposed when the lambda returns, and the cloned element outlives it.
            using var document = JsonDocument.Parse(node.ToJsonString());
            return document.RootElement.Clone();
        }).ToList();
    }

    #endregion
}
