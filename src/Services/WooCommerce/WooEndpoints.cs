using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Immutable description of a WooCommerce migration entity: which REST API it belongs to, which route it
/// lives on, whether it is paginated, ordered and public, and the extra query-string values it always needs.
/// </summary>
/// <param name="Api">The REST API the route belongs to.</param>
/// <param name="Route">Route below the API root (for example <c>products/categories</c>).</param>
/// <param name="Paged">False for lookup-style lists (attributes, tax classes) that do not accept pagination.</param>
/// <param name="OrderById">False for entities that do not support the <c>orderby</c> parameter.</param>
/// <param name="Anonymous">True for endpoints readable without authentication (e.g. WordPress <c>users</c>).</param>
/// <param name="Defaults">Fixed query-string values always sent with the request.</param>
public record WooEndpoint(
    WooApi Api,
    string Route,
    bool Paged,
    bool OrderById,
    bool Anonymous,
    KeyValuePair<string, string>[] Defaults);

/// <summary>Route fragments and the entity → endpoint map.</summary>
public static class WooEndpoints
{
    /// <summary>Route of the system status report.</summary>
    public const string SystemStatus = "system_status";

    /// <summary>Route of the current user.</summary>
    public const string UsersMe = "users/me";

    /// <summary>Route of the order status counters.</summary>
    public const string OrderStatusTotals = "reports/orders/totals";

    /// <summary>Route of the navigation menu items.</summary>
    public const string MenuItems = "menu-items";

    /// <summary>Route of a WooCommerce settings group, for example <c>products</c>.</summary>
    public static string SettingsGroup(string group) => "settings/" + group;

    /// <summary>Route of the variations below a given product.</summary>
    public static string Variations(long productId) =>
        $"products/{productId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/variations";

    /// <summary>Route of the refunds attached to a given order.</summary>
    public static string Refunds(long orderId) =>
        $"orders/{orderId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/refunds";

    /// <summary>Route of the notes attached to a given order.</summary>
    public static string OrderNotes(long orderId) =>
        $"orders/{orderId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/notes";

    /// <summary>Route of the terms of a given global attribute.</summary>
    public static string AttributeTerms(long attributeId) =>
        $"products/attributes/{attributeId.ToString(System.Globalization.CultureInfo.InvariantCulture)}/terms";

    /// <summary>
    /// Returns the endpoint for a family.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when the family has no endpoint configured.</exception>
    public static WooEndpoint Get(WooFamily family)
    {
        if (!Endpoints.TryGetValue(family, out var endpoint))
            throw new ArgumentOutOfRangeException(nameof(family), family,
                "This migration entity has no WooCommerce endpoint configured.");

        return endpoint;
    }

    private static readonly Dictionary<WooFamily, WooEndpoint> Endpoints = new()
    {
        // ----- WooCommerce catalogue -----
        [WooFamily.Category] = new WooEndpoint(WooApi.WooCommerce, "products/categories", true, true, false,
            []),
        [WooFamily.Tag] = new WooEndpoint(WooApi.WooCommerce, "products/tags", true, true, false, []),
        [WooFamily.Brand] = new WooEndpoint(WooApi.WooCommerce, "products/brands", true, true, false, []),
        [WooFamily.Attribute] = new WooEndpoint(WooApi.WooCommerce, "products/attributes", false, false, false, []),
        [WooFamily.ShippingClass] = new WooEndpoint(WooApi.WooCommerce, "products/shipping_classes", true, true, false, []),
        [WooFamily.TaxClass] = new WooEndpoint(WooApi.WooCommerce, "taxes/classes", false, false, false, []),
        [WooFamily.TaxRate] = new WooEndpoint(WooApi.WooCommerce, "taxes", true, true, false, []),
        [WooFamily.Product] = new WooEndpoint(WooApi.WooCommerce, "products", true, true, false, []),
        [WooFamily.Review] = new WooEndpoint(WooApi.WooCommerce, "products/reviews", true, true, false, []),
        [WooFamily.Customer] = new WooEndpoint(WooApi.WooCommerce, "customers", true, true, false, []),
        [WooFamily.Coupon] = new WooEndpoint(WooApi.WooCommerce, "coupons", true, true, false, []),
        [WooFamily.Order] = new WooEndpoint(WooApi.WooCommerce, "orders", true, true, false, []),

        // ----- WordPress core -----
        [WooFamily.Page] = new WooEndpoint(WooApi.WordPress, "pages", true, true, false, []),
        [WooFamily.Post] = new WooEndpoint(WooApi.WordPress, "posts", true, true, false, []),
        [WooFamily.PostCategory] = new WooEndpoint(WooApi.WordPress, "categories", true, true, true,
            [new("post_type", "post")]),
        [WooFamily.PostTag] = new WooEndpoint(WooApi.WordPress, "tags", true, true, true,
            [new("post_type", "post")]),
        [WooFamily.Comment] = new WooEndpoint(WooApi.WordPress, "comments", true, true, false,
            [new("context", "edit")]),
        [WooFamily.Author] = new WooEndpoint(WooApi.WordPress, "users", true, true, true,
            [new("post_type", "edit")]),
        [WooFamily.Menu] = new WooEndpoint(WooApi.WordPress, "menus", true, true, false, []),
        [WooFamily.CategoryLink] = new WooEndpoint(WooApi.WordPress, "posts", true, true, true,
            [new("post_type", "edit")]),
        [WooFamily.TagLink] = new WooEndpoint(WooApi.WordPress, "posts", true, true, true,
            [new("post_type", "edit")]),
        [WooFamily.BrandLink] = new WooEndpoint(WooApi.WordPress, "product", true, true, true,
            [new("post_type", "edit")]),
        [WooFamily.SeoMeta] = new WooEndpoint(WooApi.WordPress, "posts", false, false, true,
            [new("post_type", "edit")]),

        // ----- Redirection plugin -----
        [WooFamily.PluginRedirect] = new WooEndpoint(WooApi.Redirection, "redirection", false, false, false, [])
    };
}
