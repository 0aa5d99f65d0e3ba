/*
 * Plain data holders for redirecting old shop addresses. They cover a stored redirect tied to a
 * nopCommerce entity, a bare entity reference, the URL prefixes and special pages used to read old
 * paths, and the outcome of matching an old address, with its kind and source.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

public class RedirectEntry
{
    public int Id { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }
    public int KindId { get; set; }
}

public class RedirectEntity
{
    public string EntityName { get; set; }
    public int EntityId { get; set; }
}

public class RedirectBases
{
    public string ProductBase { get; set; } = "product";
    public string CategoryBase { get; set; } = "product-category";
    public string TagBase { get; set; } = "product-tag";
    public string BrandBase { get; set; } = "brand";
    public bool ProductBaseHasCategory { get; set; }

    /// <summary>
    /// Keys compare ignoring case, so a lookup for "About" finds an entry stored as "about".
    /// </summary>
    public Dictionary<string, string> SystemPages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string HomePath { get; set; } = string.Empty;
}

public class RedirectMatch
{
    public int RedirectId { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public RedirectKind Kind { get; set; }
    public RedirectSource Source { get; set; }
    public string EntityName { get; set; }
    public bool ConsumesWordPressQuery { get; set; }
}
