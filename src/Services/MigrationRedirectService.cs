using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// Matching tiers (manual rows, path map entries and pattern resolution) are re-checked against the live nopCommerce URL table on every match.
/// </summary>
public class MigrationRedirectService
{
    #region Const

    /// <summary>
    /// Legacy WooCommerce WordPress URL paths with no map entry, mapped to their nopCommerce equivalent.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FixedPaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["/cart"] = "/cart/",
        ["/my-account"] = "/customer/info",
        ["/shop"] = "/productsearch",
        ["/wishlist"] = "/wishlist/",
        ["/compare-products"] = "/compareproducts/",
        ["/imprint"] = "/backinstock",
        ["/returns"] = "/customer/orders",
        ["/checkout"] = "/cart/",
        ["/login"] = "/login/",
        ["/login-2"] = "/login/",
        ["/blogs"] = "/news/",
        ["/privacy-policy"] = "/privacy-notice/"
    };

    /// <summary>
    /// WooCommerce system pages and their nopCommerce equivalents.
    /// Keys are legacy page slugs. Values are nopCommerce paths.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SystemPageTargets { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["shop"] = "/productsearch",
        ["cart"] = "/cart/",
        ["checkout"] = "/cart/",
        ["my-account"] = "/customer/info",
    };

    /// <summary>
    /// First path segments of built-in nopCommerce routes. Requests under them are never redirected.
    /// </summary>
    public static ISet<string> NopRoutePrefixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "aboutus",
        "admin",
        "backinstock",
        "blog",
        "boards",
        "cart",
        "checkout",
        "cms",
        "compareproducts",
        "contactattribute",
        "contactus",
        "customer",
        "delete_review",
        "delete_file",
        "ea-enrollment",
        "emailafriend",
        "emailrevalidation",
        "estimateshipping",
        "faviconformail",
        "forumclean",
        "forums",
        "forumsubscriptions",
        "giftcard",
        "install",
        "keyword-suggestions",
        "login",
        "news",
        "newsletter",
        "oauth-authenticate-cb",
        "oauth-registration",
        "onepagecheckout",
        "orderdetails",
        "passwordrecovery",
        "pickup-points",
        "plugins",
        "productdetails",
        "productquestion",
        "producttag",
        "productsearch",
        "recently-viewed-products",
        "register",
        "returns",
        "reviews",
        "scheduletask",
        "search-clear-list",
        "searchattribute",
        "sitemap",
        "track-product",
        "userinterface",
        "vendor",
        "vendorinfo",
        "vendorreviews",
        "wishlist",
    };

    /// <summary>
    /// Built-in nopCommerce routes that are matched as whole two-segment paths.
    /// </summary>
    public static ISet<string> NopRoutePaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "/boards/forums",
        "/boards/forumwatch",
        "/boards/forumsubscriptions",
        "/boards/postedit",
        "/boards/postdelete",
    };

    /// <summary>
    /// WordPress WP_Query/legacy query string parameters that only mean anything to WordPress and should not be forwarded blindly.
    /// </summary>
    public static string[] WordPressQueryKeys { get; } =
    [
        "page_id", "p", "product_id", "post_id", "cart-action", "adding-to-cart",
        "added-to-cart", "remove_item", "removed_item", "undo_item", "_wpnonce", "s", "sort"
    ];

    #endregion

    #region Fields

    /// <summary>
    /// Pending hit count and last flush time per redirect id. Process-local and resets on restart, which is enough to throttle a single busy row to one write per ten seconds.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int Pending, DateTime EarliestFlushUtc)> _hitThrottle = new();

    protected readonly CatalogSettings _catalogSettings;
    protected readonly SeoSettings _seoSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<MigrationRedirect> _redirectRepository;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly LocalizationSettings _localizationSettings;
    protected readonly MigrationMapService _mapService;
    protected readonly SlugHelper _slugHelper;

    #endregion

    #region Ctor

    public MigrationRedirectService(
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ILanguageService languageService,
        IRepository<MigrationRedirect> redirectRepository,
        IStaticCacheManager staticCacheManager,
        IUrlRecordService urlRecordService,
        LocalizationSettings localizationSettings,
        MigrationMapService mapService,
        SeoSettings seoSettings,
        SlugHelper slugHelper)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _languageService = languageService;
        _redirectRepository = redirectRepository;
        _staticCacheManager = staticCacheManager;
        _urlRecordService = urlRecordService;
        _localizationSettings = localizationSettings;
        _mapService = mapService;
        _seoSettings = seoSettings;
        _slugHelper = slugHelper;
    }

    #endregion

    #region Utilities

    protected async Task<RedirectEntity> GetEntityBySlugAsync(int storeId, WooEntityType entityType, string slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
            return null;

        var key = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.RedirectSlugCacheKey, storeId, (int)entityType, slug.ToLowerInvariant());

        var entity = await _staticCacheManager.GetAsync(key, async () =>
        {
            var map = await _mapService.GetBySlugAsync(storeId, entityType, slug);
            return map is { NopEntityId: not 0 }
                ? new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.NopEntityId }
                : new RedirectEntity();
        });

        return entity?.EntityId > 0 ? entity : null;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Absolute nopCommerce path for an entity, honouring the catalog's category/product URL structure.
    /// </summary>
    public virtual async Task<string> GetEntityPathAsync(string entityName, int entityId, int categoryId = 0)
    {
        var slug = await _urlRecordService.GetActiveSlugAsync(entityId, entityName, 0);
        if (string.IsNullOrEmpty(slug))
            return null;

        if (entityName == nameof(Product) &&
            _catalogSettings.ProductUrlStructureTypeId == (int)ProductUrlStructureType.CategoryProduct)
        {
            var primaryCategory = categoryId != 0
                ? categoryId
                : (await _categoryService.GetProductCategoriesByProductIdAsync(entityId))
                    .OrderBy(item => item.DisplayOrder)
                    .FirstOrDefault()?.CategoryId ?? 0;

            var categorySlug = primaryCategory > 0
                ? await _urlRecordService.GetActiveSlugAsync(primaryCategory, nameof(Category), 0)
                : null;

            if (!string.IsNullOrEmpty(categorySlug))
                return "/" + categorySlug + "/" + slug;
        }

        return "/" + slug;
    }

    /// <summary>
    /// Request path normalised for storage and lookup.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var value = path.Trim();

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            value = uri.AbsolutePath;

        var queryIndex = value.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            value = value[..queryIndex];

        value = WebUtility.UrlDecode(value).ToLowerInvariant();

        if (!value.StartsWith('/'))
            value = "/" + value;

        while (value.Length > 1 && value.EndsWith('/'))
            value = value[..^1];

        if (value.StartsWith("/pelnoria", StringComparison.Ordinal))
            value = value[9..];

        //pagination and query fragments embedded in the path are cut off
        var wordPressQuery = Regex.Match(value, @"/(page/\d+|\?.+)");
        if (wordPressQuery.Success && wordPressQuery.Index > 0)
            value = value[..wordPressQuery.Index];

        if (value.EndsWith(".html", StringComparison.Ordinal))
            value = value[..^5];
        else if (value.EndsWith(".htm", StringComparison.Ordinal))
            value = value[..^4];

        if (value.Length == 0)
            value = "/";

        return CommonHelper.EnsureMaximumLength(value, WooCommerceMigrationDefaults.PathMaxLength);
    }

    /// <summary>
    /// Decoded, lower-cased path without query string or trailing slash, for comparisons against nopCommerce route tables (<see cref="NopRoutePrefixes"/>).
    /// </summary>
    public static string ComparablePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var value = path.Trim();

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            value = uri.AbsolutePath;

        var queryIndex = value.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            value = value[..queryIndex];

        value = WebUtility.UrlDecode(value).ToLowerInvariant();

        if (!value.StartsWith('/'))
            value = "/" + value;

        while (value.Length > 1 && value.EndsWith('/'))
            value = value[..^1];

        return value;
    }

    public static string GetPathHash(int storeId, string normalizedPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{storeId}|{normalizedPath}")));

    /// <summary>
    /// Separates a nopCommerce language prefix (<c>/hr</c>, <c>/en</c>) from a storefront path when language SEO URLs are active. Returns an empty prefix otherwise, so stored paths keep matching exactly as before.
    /// </summary>
    public virtual async Task<(string languagePrefix, string normalizedPath)> SplitLanguagePrefixAsync(string path, int storeId)
    {
        if (!_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled ||
            string.IsNullOrEmpty(path) || path.Length < 3)
            return (string.Empty, path);

        var segment = path.TrimStart('/').Split('/')[0];
        if (segment.Length < 2)
            return (string.Empty, path);

        var language = (await _languageService.GetAllLanguagesAsync(false, storeId))
            .FirstOrDefault(item => string.Equals(item.UniqueSeoCode, segment, StringComparison.OrdinalIgnoreCase));
        if (language == null)
            return (string.Empty, path);

        var rest = path.TrimStart('/')[segment.Length..];
        return ("/" + segment, string.IsNullOrEmpty(rest) ? "/" : rest);
    }

    /// <summary>
    /// Legacy WooCommerce permalink bases read from the migration settings row captured at WordPress inspect, falling back to the WooCommerce defaults for anything missing.
    /// </summary>
    protected async Task<RedirectBases> GetBasesAsync(int storeId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.RedirectSlugCacheKey, storeId, 0, WooCommerceMigrationDefaults.SettingsKey);

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var bases = new RedirectBases();
            var settingsMap = await _mapService.GetAsync(storeId, WooKey.For(WooEntityType.Setting.ToString(), WooCommerceMigrationDefaults.SettingsKey));

            if (!string.IsNullOrEmpty(settingsMap?.ExtraJson))
            {
                try
                {
                    var root = WooJson.Parse(settingsMap.ExtraJson);

                    bases.ProductBase = WooJson.Str(root, "productPermalinkBase") ?? bases.ProductBase;
                    bases.CategoryBase = WooJson.Str(root, "categoryPermalinkBase") ?? bases.CategoryBase;
                    bases.TagBase = WooJson.Str(root, "tagPermalinkBase") ?? bases.TagBase;
                    bases.BrandBase = WooJson.Str(root, "brandPermalinkBase") ?? bases.BrandBase;
                    bases.ProductBaseHasCategory = WooJson.Bool(root, "productPermalinkHasCategory", false);

                    //older rows may still hold percent-encoded slugs
                    foreach (var pageType in SystemPageTargets.Keys)
                    {
                        var slug = SlugHelper.DecodeSlug(WooJson.Str(root, "pagePath_" + pageType));
                        if (!string.IsNullOrEmpty(slug))
                            bases.SystemPages[slug.ToLowerInvariant()] = pageType;
                    }

                    if (Uri.TryCreate(WooJson.Str(root, "storeUrl"), UriKind.Absolute, out var storeUri))
                        bases.HomePath = WebUtility.UrlDecode(storeUri.AbsolutePath).TrimEnd('/').ToLowerInvariant();
                }
                catch (JsonException)
                {
                    //keep the defaults
                }
            }

            bases.ProductBase = Trim(bases.ProductBase);
            bases.CategoryBase = Trim(bases.CategoryBase);
            bases.TagBase = Trim(bases.TagBase);
            bases.BrandBase = Trim(bases.BrandBase);

            return bases;
        });

        static string Trim(string value) => (value ?? string.Empty).Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// Resolves a mapping to its current nopCommerce path, falling back to the live href captured at inspect when the entity has no URL record (manually excluded, unpublished).
    /// </summary>
    protected async Task<(string path, string entityName, int entityId)?> GetMapTargetAsync(MigrationMap map)
    {
        if (map == null)
            return null;

        if (map.NopEntityId > 0)
        {
            var entityName = map.NopEntityName;
            var entityId = map.NopEntityId;

            if (entityName == nameof(ProductAttributeCombination) && map.ParentNopEntityId > 0)
            {
                entityId = map.ParentNopEntityId;
                entityName = nameof(Product);
            }

            var path = await GetEntityPathAsync(entityName, entityId);
            if (!string.IsNullOrEmpty(path))
                return (path, entityName, entityId);
        }

        if (!string.IsNullOrEmpty(map.ExtraJson))
        {
            try
            {
                var href = WooJson.Str(WooJson.Parse(map.ExtraJson), "href");
                if (!string.IsNullOrEmpty(href))
                    return (href, null, 0);
            }
            catch (JsonException)
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Routes the pipeline serves but that are never stored in the nopCommerce URL table. Checked before any redirect lookup, so a stray redirect row can never shadow a real nopCommerce page.
    /// </summary>
    public virtual bool IsNopRoute(string path)
    {
        var segments = ComparablePath(path).Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0)
            return false;

        if (segments.Length == 1)
            return NopRoutePrefixes.Contains(segments[0]) || (_seoSettings.ReservedUrlRecordSlugs ?? new List<string>()).Contains(segments[0], StringComparer.OrdinalIgnoreCase);

        return NopRoutePrefixes.Contains(segments[0]) || NopRoutePaths.Contains($"/{segments[0]}/{segments[1]}");
    }

    /// <summary>
    /// True when the nopCommerce URL table already owns this path.
    /// </summary>
    protected virtual async Task<bool> IsNopUrlAsync(string[] segments)
    {
        if (segments.Length == 1)
            return (await _urlRecordService.GetBySlugAsync(segments[0])) != null;

        //two segment nopCommerce urls only exist under the category or manufacturer product url structures
        if (segments.Length != 2 || _catalogSettings.ProductUrlStructureTypeId == (int)ProductUrlStructureType.Product)
            return false;

        var parent = await _urlRecordService.GetBySlugAsync(segments[0]);
        var child = await _urlRecordService.GetBySlugAsync(segments[1]);

        var parentEntity = parent?.EntityName;
        return (parentEntity == nameof(Category) || parentEntity == nameof(Manufacturer))
            && child?.EntityName == nameof(Product);
    }

    /// <summary>
    /// Resolves a normalised path through the migration map, returning the nopCommerce path and target.
    /// </summary>
    public virtual async Task<(string path, string entityName, int entityId)?> FindByPathAsync(int storeId, string normalizedPath)
    {
        if (string.IsNullOrEmpty(normalizedPath) || normalizedPath == "/")
            return null;

        var key = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.RedirectPathCacheKey, storeId, MigrationMapService.GetPathHash(storeId, normalizedPath));

        var row = await _staticCacheManager.GetAsync(key, async () =>
        {
            var map = await _mapService.GetByPathAsync(storeId, normalizedPath);
            return map == null
                ? new RedirectEntity()
                : new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.Id };
        });

        if (row == null || row.EntityId == 0)
            return null;

        var match = await _mapService.GetByIdAsync(row.EntityId);

        return await GetMapTargetAsync(match);
    }

    /// <summary>
    /// Resolves a legacy WordPress numeric entity id (<c>?p=4682</c>, <c>?add-to-cart=4811</c>) through the migration map, restricted to a set of entity types.
    /// </summary>
    protected async Task<(string path, string entityName, int entityId)?> GetMapTargetBySourceIdAsync(int storeId, WooEntityType[] entityTypes, long sourceId)
    {
        if (sourceId <= 0)
            return null;

        var key = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.RedirectQueryCacheKey, storeId, string.Join('-', entityTypes.Select(type => (int)type)), sourceId);

        var row = await _staticCacheManager.GetAsync(key, async () =>
        {
            var map = await _mapService.GetBySourceIdAsync(storeId, entityTypes, sourceId);
            return map == null ? new RedirectEntity() : new RedirectEntity { EntityName = map.NopEntityName, EntityId = map.Id };
        });

        if (row == null || row.EntityId == 0)
            return null;

        var match = await _mapService.GetByIdAsync(row.EntityId);

        return await GetMapTargetAsync(match);
    }

    /// <summary>
    /// Resolves a WordPress query string: legacy numeric ids (?p=, ?page_id=, ?add-to-cart=, ?cat=) via the migration map, then named slugs (?product=, ?product_cat=, ?product_tag=, ?product_brand=, ?tag=), then the ?s= search convention.
    /// </summary>
    protected async Task<(string path, string entityName, int entityId)?> ResolveQueryAsync(int storeId, IQueryCollection query)
    {
        if (query == null || query.Count == 0)
            return null;

        string Value(string name) => query.TryGetValue(name, out var value) ? value.ToString()?.Trim() : null;

        long Id(string name) => long.TryParse(Value(name), out var id) ? id : 0;

        async Task<(string path, string entityName, int entityId)?> BySlug(WooEntityType entityType, string slug)
        {
            var entity = await GetEntityBySlugAsync(storeId, entityType, slug);
            if (entity == null)
                return null;

            var path = await GetEntityPathAsync(entity.EntityName, entity.EntityId);

            return string.IsNullOrEmpty(path) ? null : (path, entity.EntityName, entity.EntityId);
        }

        var postId = Id("p");
        if (postId > 0)
            return await GetMapTargetBySourceIdAsync(storeId, [WooEntityType.Post, WooEntityType.Page, WooEntityType.Product], postId);

        var pageId = Id("page_id");
        if (pageId > 0)
            return await GetMapTargetBySourceIdAsync(storeId, [WooEntityType.Page, WooEntityType.Policy], pageId);

        var addToCart = Id("add-to-cart");
        if (addToCart > 0)
            return await GetMapTargetBySourceIdAsync(storeId, [WooEntityType.Product, WooEntityType.ProductVariation], addToCart);

        var productSlug = Value("product");
        if (!string.IsNullOrEmpty(productSlug))
            return await BySlug(WooEntityType.Product, productSlug);

        var productCat = Value("product_cat");
        if (!string.IsNullOrEmpty(productCat))
            return await BySlug(WooEntityType.Category, productCat.Split(',')[0]);

        var productTag = Value("product_tag");
        if (!string.IsNullOrEmpty(productTag))
            return await BySlug(WooEntityType.Tag, productTag.Split(',')[0]);

        var productBrand = Value("product_brand");
        if (!string.IsNullOrEmpty(productBrand))
            return await BySlug(WooEntityType.Brand, productBrand.Split(',')[0]);

        //numeric WordPress post category ids, falling back to the blog listing
        var catId = Id("cat");
        if (catId > 0)
        {
            var match = await GetMapTargetBySourceIdAsync(storeId, [WooEntityType.PostCategory], catId);
            return match ?? ("/blog/", null, 0);
        }

        var tagSlug = Value("tag");
        if (!string.IsNullOrEmpty(tagSlug))
            return ("/blog/tag/" + Uri.EscapeDataString(tagSlug), null, 0);

        //?s= carries the same meaning on both platforms
        if (query.ContainsKey("s"))
            return (QueryHelpers.AddQueryString("/productsearch", "q", Value("s") ?? string.Empty), null, 0);

        //remaining WordPress-only cart parameters
        if (Id("product_id") > 0 || !string.IsNullOrEmpty(Value("cart-action")))
            return ("/blog/", null, 0);

        return null;
    }

    /// <summary>
    /// Resolves well-known WooCommerce permalink patterns directly against the live nopCommerce URL table.
    /// </summary>
    public virtual async Task<(string path, string entityName, int entityId)?> ResolvePatternAsync(int storeId, string path, IQueryCollection query = null)
    {
        async Task<(string path, string entityName, int entityId)?> BySlug(WooEntityType entityType, string slug)
        {
            var entity = await GetEntityBySlugAsync(storeId, entityType, slug);
            if (entity == null)
                return null;

            var targetPath = await GetEntityPathAsync(entity.EntityName, entity.EntityId);

            return targetPath == null ? null : (targetPath, entity.EntityName, entity.EntityId);
        }

        async Task<(string path, string entityName, int entityId)?> ByMap(WooEntityType entityType, string slug)
        {
            var map = await _mapService.GetBySlugAsync(storeId, entityType, slug);

            return await GetMapTargetAsync(map);
        }

        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0)
            return null;

        var last = segments[^1];

        var bases = await GetBasesAsync(storeId);

        //WordPress's own home page routes redirect to the nopCommerce home page
        if (last is "home" or "index" or "index.php" || path == "/")
        {
            return ("/", null, 0);
        }

        //WooCommerce system pages under their legacy page slug
        if (segments.Length == 1 && bases.SystemPages.TryGetValue(last, out var pageType) && SystemPageTargets.TryGetValue(pageType, out var pageTarget))
            return (pageTarget, null, 0);

        //WooCommerce entity bases
        if (TrimMatch(segments, bases.ProductBase) || TrimMatch(segments, "product"))
            return await BySlug(WooEntityType.Product, last);

        if (TrimMatch(segments, bases.CategoryBase) || TrimMatch(segments, "product-category"))
            return await BySlug(WooEntityType.Category, last);

        if (TrimMatch(segments, bases.TagBase) || TrimMatch(segments, "product-tag"))
            return await BySlug(WooEntityType.Tag, last);

        if (TrimMatch(segments, bases.BrandBase) || TrimMatch(segments, "brand"))
            return await BySlug(WooEntityType.Brand, last);

        switch (segments[0])
        {
            case "category" when segments.Length >= 2:
                return await ByMap(WooEntityType.PostCategory, last) ?? ("/blog/", null, 0);
            case "tag" when segments.Length == 2:
                return await ByMap(WooEntityType.PostTag, last) ?? ("/blog/tag/" + Uri.EscapeDataString(last), null, 0);
            case "blog":
                return ("/blog/", null, 0);
        }

        //year archives (/2023/)
        if (segments[0].Length == 4 && segments[0].All(char.IsDigit))
        {
            var year = segments.TakeWhile(segment => segment.All(char.IsDigit)).Count();

            return year == segments.Length ? ("/blog/", null, 0) : (await BySlug(WooEntityType.Post, last) ?? ("/blog/", null, 0));
        }

        //stores that use the product category permalink structure (product_base/%product_cat%/single-slug/)
        if (bases.ProductBaseHasCategory && segments.Length >= 2)
        {
            var product = await BySlug(WooEntityType.Product, last);
            if (product != null)
                return product;
        }

        //single slug WordPress posts, pages or WooCommerce products
        if (segments.Length == 1)
            return await BySlug(WooEntityType.Post, last) ??
                   await BySlug(WooEntityType.Page, last) ??
                   await BySlug(WooEntityType.Page == WooEntityType.Page ? WooEntityType.Product : WooEntityType.Product, last);

        //page nested under another page's slug
        if (await GetEntityBySlugAsync(storeId, WooEntityType.Page, segments[^2]) != null)
            return await BySlug(WooEntityType.Page, last);

        return null;
    }

    /// <summary>
    /// Finds an active redirect for the given request path and query. Stored redirect rows win, then recorded paths, then pattern resolution and fixed paths.
    /// </summary>
    public virtual async Task<RedirectMatch> FindAsync(int storeId, string path, IQueryCollection query = null)
    {
        var normalized = NormalizePath(path);
        var comparable = ComparablePath(path);

        if (IsNopRoute(comparable))
            return null;

        var segments = normalized.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        //a path that already names a live nopCommerce url falls through to it instead of a (potentially stale) map or redirect row
        if (comparable == normalized && (segments.Length == 1 || segments.Length == 2) && await IsNopUrlAsync(segments))
            return null;

        //the home page only redirects while it carries a WordPress query string
        if (normalized == "/" || normalized == "/pelnoria")
        {
            if (query?.Any(item => WordPressQueryKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) == true)
            {
                var resolvedQuery = await ResolveQueryAsync(storeId, query);

                return resolvedQuery == null
                    ? null
                    : new RedirectMatch { TargetUrl = resolvedQuery.Value.path, Kind = RedirectKind.Manual, Source = RedirectSource.Pattern, ConsumesWordPressQuery = true };
            }
        }

        if (normalized == "/")
            return null;

        //the legacy store home path with a WordPress query string is resolved like the root
        var homePath = (await GetBasesAsync(storeId)).HomePath;

        if (!string.IsNullOrEmpty(homePath) && normalized == homePath &&
            query?.Any(item => WordPressQueryKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) == true)
            return await FindAsync(storeId, "/", query);

        //1) stored redirect rows are checked first so a manual/managed row always wins
        var redirects = await GetStoreRedirectsAsync(storeId);

        if (redirects.TryGetValue(GetPathHash(storeId, normalized), out var row))
        {
            var targetUrl = row.TargetUrl;
            if (row.NopEntityId > 0 && !string.IsNullOrEmpty(row.NopEntityName))
                targetUrl = await GetEntityPathAsync(row.NopEntityName, row.NopEntityId) ?? row.TargetUrl;

            return string.IsNullOrEmpty(targetUrl)
                ? null
                : new RedirectMatch { RedirectId = row.Id, TargetUrl = targetUrl, StatusCode = row.StatusCode, Kind = (RedirectKind)row.KindId, Source = RedirectSource.Row };
        }

        //2) recorded path map
        var map = await FindByPathAsync(storeId, normalized);
        if (map.HasValue)
            return new RedirectMatch { TargetUrl = map.Value.path, Kind = RedirectKind.Manual, Source = RedirectSource.Path, EntityName = map.Value.entityName };

        //3) well-known WordPress/WooCommerce patterns
        var pattern = await ResolvePatternAsync(storeId, normalized, query);
        if (pattern.HasValue)
            return new RedirectMatch { TargetUrl = pattern.Value.path, Kind = RedirectKind.Manual, Source = RedirectSource.Pattern };

        //4) WooCommerce pages with no real counterpart in any form, sent to their nopCommerce equivalent rather than left in the miss log
        if (FixedPaths.TryGetValue(normalized, out var fixedTarget))
            return new RedirectMatch { TargetUrl = fixedTarget, Kind = RedirectKind.Manual, Source = RedirectSource.Pattern };

        //5) paths under the legacy store home path are retried without that prefix
        if (!string.IsNullOrEmpty(homePath) && normalized.StartsWith(homePath + "/", StringComparison.Ordinal))
            return await FindAsync(storeId, normalized[homePath.Length..], query);

        return null;
    }

    /// <summary>
    /// Builds the final target URL honouring language prefix and query string preservation.
    /// </summary>
    public static string BuildTargetUrl(RedirectMatch match, string languagePrefix, QueryString queryString, bool preserveQueryString)
    {
        var target = (match.TargetUrl ?? string.Empty).Trim();

        var isAbsolute = Uri.TryCreate(target, UriKind.Absolute, out var absolute) &&
            !target.StartsWith('/') && !target.StartsWith('\\') &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps);

        if (!isAbsolute)
            target = "/" + target.TrimStart('/', '\\');

        //absolute targets are already rooted where they need to be
        if (!isAbsolute && !string.IsNullOrEmpty(languagePrefix))
            target = languagePrefix + target;

        if (!preserveQueryString || !queryString.HasValue)
            return target;

        var forwarded = QueryHelpers.ParseQuery(queryString.Value)
            .Where(parameter => !WooCommerceMigrationDefaults.DroppedQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase) &&
                !parameter.Key.StartsWith("utm_", StringComparison.OrdinalIgnoreCase) &&
                (!match.ConsumesWordPressQuery || !WordPressQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase)))
            .ToList();

        if (!forwarded.Any())
            return target;

        var markerIndex = target.IndexOf('?');
        var existing = markerIndex >= 0 ? QueryHelpers.ParseQuery(target[markerIndex..]) : new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>();
        var basePath = markerIndex >= 0 ? target[..markerIndex] : target;

        var merged = existing.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in forwarded.Where(parameter => !merged.ContainsKey(parameter.Key)))
            merged[parameter.Key] = parameter.Value.ToString();

        return QueryHelpers.AddQueryString(basePath, merged);
    }

    /// <summary>
    /// Records a hit on a redirect. Hits are coalesced in memory and written at most once every ten seconds per redirect.
    /// </summary>
    public virtual async Task IncrementHitAsync(RedirectMatch match)
    {
        if (match?.RedirectId is not > 0)
            return;

        var id = match.RedirectId;
        var now = DateTime.UtcNow;

        var state = _hitThrottle.AddOrUpdate(id,
            _ => (1, DateTime.MinValue),
            (_, current) => (current.Pending + 1, current.EarliestFlushUtc));

        if (now - state.EarliestFlushUtc < TimeSpan.FromSeconds(10))
            return;

        //a hit counted since is flushed by its own call
        if (!_hitThrottle.TryUpdate(id, (0, now), state))
            return;

        var redirect = await _redirectRepository.GetByIdAsync(id);

        if (redirect == null)
            return;

        redirect.HitCount += state.Pending;
        redirect.LastHitUtc = now;
        await _redirectRepository.UpdateAsync(redirect, false);
    }

    /// <summary>
    /// Inserts or updates a redirect row by its source path. Manual rows (RunId = 0) are never overwritten, and with overwrite: false no existing row is changed. Only a newly inserted row takes the given run id.
    /// </summary>
    public virtual async Task<(MigrationRedirect redirect, bool inserted)> UpsertAsync(int storeId, string sourcePath, string targetUrl, RedirectKind kind, string nopEntityName, int nopEntityId, int statusCode, int runId, bool overwrite = true)
    {
        var normalized = NormalizePath(sourcePath);
        var hash = GetPathHash(storeId, normalized);

        var redirect = await _redirectRepository.Table.FirstOrDefaultAsync(item => item.StoreId == storeId && item.SourcePathHash == hash);

        if (redirect != null && !overwrite)
            return (redirect, false);

        if (redirect != null && redirect.RunId == 0)
            return (redirect, false); //manual curated row

        var inserted = redirect == null;
        redirect ??= new MigrationRedirect { StoreId = storeId, SourcePath = normalized, SourcePathHash = hash, IsActive = true, CreatedOnUtc = DateTime.UtcNow };

        redirect.TargetUrl = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(targetUrl) ? "/" : targetUrl.Trim(), WooCommerceMigrationDefaults.PathMaxLength);
        redirect.Kind = kind;
        redirect.NopEntityName = nopEntityId > 0 ? nopEntityName : null;
        redirect.NopEntityId = nopEntityId;
        redirect.StatusCode = statusCode is 301 or 302 ? statusCode : 0;

        //only a new row is claimed by the run
        if (inserted)
            redirect.RunId = runId;

        if (inserted)
            await _redirectRepository.InsertAsync(redirect, false);
        else
            await _redirectRepository.UpdateAsync(redirect, false);

        return (redirect, inserted);
    }

    public virtual Task<MigrationRedirect> GetByIdAsync(int id) => _redirectRepository.GetByIdAsync(id);

    public virtual async Task InsertAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);
        await _redirectRepository.InsertAsync(redirect, false);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);
        await _redirectRepository.UpdateAsync(redirect, false);
        await ClearCacheAsync();
    }

    public virtual async Task<bool> PathExistsAsync(int storeId, string sourcePath, int exceptId)
    {
        var hash = GetPathHash(storeId, NormalizePath(sourcePath));

        return await _redirectRepository.Table.AnyAsync(item => item.StoreId == storeId && item.SourcePathHash == hash && item.Id != exceptId);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        foreach (var chunk in ids.Chunk(WooCommerceMigrationDefaults.SqlInChunk))
            await _redirectRepository.DeleteAsync(item => chunk.Contains(item.Id));

        await ClearCacheAsync();
    }

    public virtual async Task<int> DeleteByRunAsync(int runId, int storeId)
    {
        var deleted = runId > 0
            ? await _redirectRepository.DeleteAsync(item => item.RunId == runId)
            : await _redirectRepository.DeleteAsync(item => item.StoreId == storeId && item.RunId > 0);

        await ClearCacheAsync();

        return deleted;
    }

    public virtual async Task<IPagedList<MigrationRedirect>> SearchAsync(int? storeId = null, int? kindId = null, int? runId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _redirectRepository.Table;

        if (storeId.HasValue)
            query = query.Where(item => item.StoreId == storeId.Value);
        if (kindId.HasValue)
            query = query.Where(item => item.KindId == kindId.Value);
        if (runId.HasValue)
            query = query.Where(item => item.RunId == runId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim().ToLowerInvariant();
            query = query.Where(item => item.SourcePath.Contains(text) || item.TargetUrl.Contains(text));
        }

        return await query.OrderBy(item => item.SourcePath).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Re-resolves every entity-bound redirect (NopEntityId > 0) against the current entity-to-URL mapping, so stored targets follow the current URL structure. Mutates in place and returns the number of rows that changed.
    /// </summary>
    public virtual async Task<int> RefreshTargetsAsync(int? storeId)
    {
        var changed = 0;
        var afterId = 0;

        while (true)
        {
            var query = _redirectRepository.Table.Where(item => item.Id > afterId && item.NopEntityId > 0);
            if (storeId.HasValue)
                query = query.Where(item => item.StoreId == storeId.Value);

            var batch = await query.OrderBy(item => item.Id).Take(WooCommerceMigrationDefaults.SqlInChunk).ToListAsync();
            if (!batch.Any())
                break;

            foreach (var redirect in batch)
            {
                var target = await GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);
                if (!string.IsNullOrEmpty(target) && !string.Equals(target, redirect.TargetUrl, StringComparison.Ordinal))
                {
                    redirect.TargetUrl = CommonHelper.EnsureMaximumLength(target, WooCommerceMigrationDefaults.PathMaxLength);
                    await _redirectRepository.UpdateAsync(redirect, false);

                    changed++;
                }
            }

            afterId = batch[^1].Id;
        }

        await ClearCacheAsync();

        return changed;
    }

    public virtual async Task ClearCacheAsync() => await _staticCacheManager.RemoveByPrefixAsync(WooCommerceMigrationDefaults.RedirectCachePrefix);

    protected async Task<Dictionary<string, RedirectEntry>> GetStoreRedirectsAsync(int storeId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.RedirectCacheKey, storeId);
        key.CacheTime = 60;

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var rows = await _redirectRepository.Table
                .Where(item => item.StoreId == storeId && item.IsActive)
                .Select(item => new
                {
                    item.Id,
                    item.SourcePathHash,
                    item.TargetUrl,
                    item.StatusCode,
                    item.NopEntityName,
                    item.NopEntityId,
                    item.KindId
                })
                .ToListAsync();

            var redirects = new Dictionary<string, RedirectEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                redirects[row.SourcePathHash] = new RedirectEntry
                {
                    Id = row.Id,
                    TargetUrl = row.TargetUrl,
                    StatusCode = row.StatusCode,
                    NopEntityName = row.NopEntityName,
                    NopEntityId = row.NopEntityId,
                    KindId = row.KindId
                };
            }

            return redirects;
        });
    }

    /// <summary>
    /// True when the request path starts with the legacy WordPress base path and has at least one more segment.
    /// </summary>
    internal static bool TrimMatch(string[] segments, string basePath)
    {
        if (string.IsNullOrEmpty(basePath))
            return false;

        var parts = basePath.Split('/');

        return segments.Length > parts.Length &&
            parts.Select((part, index) => string.Equals(segments[index], part, StringComparison.OrdinalIgnoreCase)).All(match => match);
    }

    #endregion
}
