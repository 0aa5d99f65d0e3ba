using System;
using System.Globalization;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Canonical identity scheme for normalized WooCommerce records.
///
/// Every staging row is addressed by a <c>family:id</c> string, so keys stay
/// unique across families that share a numeric-id space – hence a category
/// is <c>category:4</c> and never a bare <c>4</c>.
/// </summary>
public static class WooKey
{
    public const string Store = "store";
    public const string Category = "category";
    public const string Tag = "tag";
    public const string Brand = "brand";
    public const string Attribute = "attribute";
    public const string Term = "term";
    public const string Product = "product";
    public const string Variation = "variation";
    public const string Review = "review";
    public const string TaxClass = "taxclass";
    public const string ShippingClass = "shippingclass";
    public const string Download = "download";
    public const string Customer = "customer";
    public const string Coupon = "coupon";
    public const string Order = "order";
    public const string Refund = "refund";
    public const string Note = "note";
    public const string Page = "page";
    public const string Post = "post";
    public const string PostCategory = "postcategory";
    public const string PostTag = "posttag";
    public const string Comment = "comment";
    public const string Media = "media";
    public const string Author = "author";
    public const string Menu = "menu";
    public const string MenuItem = "menuitem";
    public const string Policy = "policy";
    public const string Redirect = "redirect";
    public const string Guest = "guest";
    public const string Deleted = "deleted";
    public const string MetaKey = "metakey";
    public const string Image = "image";
    public const string CategoryImage = "categoryimage";
    public const string TermsPolicy = "terms";

    /// <summary>The nopCommerce entity name of imported reviews in the map.</summary>
    public const string ReviewEntityName = "ProductReview";

    /// <summary>Product fields listing linked product ids.</summary>
    public const string GroupedProducts = "grouped_products";
    public const string UpsellIds = "upsell_ids";
    public const string CrossSellIds = "cross_sell_ids";
    public const string RelatedIds = "related_ids";

    /// <summary>Builds a canonical numeric-id key such as <c>product:72</c>.</summary>
    public static string For(string family, long id)
        => family + ":" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Builds a canonical text-identity key such as <c>guest:3f1a…</c>.</summary>
    public static string For(string family, string id)
        => family + ":" + id;

    /// <summary>Builds a key from a <see cref="WooFamily"/> or <see cref="WooEntityType"/>, keyed by the family constant of that type.</summary>
    public static string For(Enum family, long id)
        => For(FamilyOf(family), id);

    /// <inheritdoc cref="For(Enum, long)"/>
    public static string For(Enum family, string id)
        => For(FamilyOf(family), id);

    private static string FamilyOf(Enum family) => family.ToString() switch
    {
        nameof(WooEntityType.ProductVariation) => Variation,
        nameof(WooEntityType.ProductReview) => Review,
        nameof(WooEntityType.OrderRefund) => Refund,
        nameof(WooFamily.OrderNote) => Note,
        nameof(WooFamily.AttributeTerm) => Term,
        nameof(WooFamily.PluginRedirect) => Redirect,
        var name => name.ToLowerInvariant()
    };

    /// <summary>Extracts the family prefix (the text before the first colon).</summary>
    public static string Family(string key)
    {
        if (string.IsNullOrEmpty(key))
            return string.Empty;

        var colon = key.IndexOf(':');
        return colon <= 0 ? string.Empty : key[..colon];
    }

    /// <summary>Extracts the numeric id following the family prefix, or <c>0</c>.</summary>
    public static long Id(string key)
    {
        if (string.IsNullOrEmpty(key))
            return 0L;

        var parts = key.Split(':');
        if (parts.Length < 2)
            return 0L;

        return long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0L;
    }

    /// <summary>
    /// Bounds a key to 255 characters.
    ///
    /// Overflowing keys keep a distinct 32-character hash suffix so two long,
    /// similar keys are not truncated into the same identity.
    /// </summary>
    public static string? StagingKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        key = key.Trim();
        if (key.Length <= WooCommerceMigrationDefaults.KeyMaxLength)
            return key;

        var hash = WooRestClient.GetHash(key)[..32];
        return key[..222] + "~" + hash;
    }

    /// <summary>Maps a staging key onto its entity type, or the fallback for unknown families.</summary>
    public static WooEntityType ToEntityType(string key, WooEntityType fallback)
    {
        var family = WooKey.Family(key);

        return family switch
        {
            Store => WooEntityType.Store,
            Category => WooEntityType.Category,
            Tag => WooEntityType.Tag,
            Brand => WooEntityType.Brand,
            Attribute => WooEntityType.Attribute,
            Term => WooEntityType.AttributeTerm,
            Product => WooEntityType.Product,
            Variation => WooEntityType.ProductVariation,
            Review => WooEntityType.ProductReview,
            TaxClass => WooEntityType.TaxClass,
            ShippingClass => WooEntityType.ShippingClass,
            Download => WooEntityType.Download,
            Customer => WooEntityType.Customer,
            Coupon => WooEntityType.Coupon,
            Order => WooEntityType.Order,
            Refund => WooEntityType.OrderRefund,
            Note => WooEntityType.OrderNote,
            Page => WooEntityType.Page,
            Post => WooEntityType.Post,
            PostCategory => WooEntityType.PostCategory,
            PostTag => WooEntityType.PostTag,
            Comment => WooEntityType.Comment,
            Media => WooEntityType.Media,
            Author => WooEntityType.Author,
            Menu => WooEntityType.Menu,
            MenuItem => WooEntityType.MenuItem,
            Policy => WooEntityType.Policy,
            Redirect => WooEntityType.PluginRedirect,
            _ => fallback
        };
    }

    /// <summary>Guest identity: normalised email → hash.</summary>
    public static string ForGuest(string email)
        => WooKey.For(WooKey.Guest, WooRestClient.GetHash(email?.Trim().ToLowerInvariant()).Substring(0, 40).ToLowerInvariant());

    /// <summary>Image identity: trimmed URL → hash.</summary>
    public static string ForImage(string url)
        => WooKey.For(WooKey.Image, WooRestClient.GetHash(url?.Trim()).Substring(0, 40).ToLowerInvariant());
}
