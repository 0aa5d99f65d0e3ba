/*
 * Declares the record families a shop source can read, the API kinds, and the source contract
 * itself. A source reads any family as an async stream of pages resumed from a cursor, as one full
 * list, or as the children of one parent record, driven by the migration settings and a
 * SourceFilter. Records come back as raw JsonElement values for the caller to map.
 */
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

public enum WooApi
{
    WooCommerce,
    WordPress,
    Redirection,
    None
}

public enum WooFamily
{
    Category,
    Tag,
    Brand,
    Attribute,
    AttributeTerm,
    ShippingClass,
    TaxClass,
    TaxRate,
    Product,
    Variation,
    Review,
    Customer,
    Coupon,
    Order,
    Refund,
    OrderNote,
    Page,
    Post,
    PostCategory,
    PostTag,
    Comment,
    Author,
    Menu,
    MenuItem,
    PluginRedirect,
    SeoMeta,
    CategoryLink,
    TagLink,
    BrandLink
}

public interface IWooCommerceSource
{
    string Name { get; }
    Task<WooStoreInfo> GetStoreInfoAsync(WooCommerceMigrationSettings settings, CancellationToken cancellationToken);
    /// <summary>
    /// The count is nullable, so callers must cope with a source that gives no total.
    /// </summary>
    Task<int?> CountAsync(WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, CancellationToken cancellationToken);
    IAsyncEnumerable<WooPage> ReadPagesAsync(WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, string cursor, int pageSize, CancellationToken cancellationToken);
    Task<IList<JsonElement>> ReadAllAsync(WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, CancellationToken cancellationToken);
    Task<IList<JsonElement>> ReadChildrenAsync(WooCommerceMigrationSettings settings, WooFamily parent, long parentId, WooFamily child, CancellationToken cancellationToken);
    /// <summary>
    /// Takes both an id and a slug, and the nullable result means callers must handle no item
    /// coming back.
    /// </summary>
    Task<JsonElement?> GetContentAsync(WooCommerceMigrationSettings settings, WooFamily family, long id, string slug, CancellationToken cancellationToken);
    Task<IDictionary<long, (string Title, string MetaDescription)>> GetSeoMetaAsync(WooCommerceMigrationSettings settings, IList<long> productIds, CancellationToken cancellationToken);
    /// <summary>True when variations / product reviews come inline with their parent, so no separate child request is needed.</summary>
    bool InlinesChildren(WooFamily child);
}
