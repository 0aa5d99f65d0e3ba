/*
 * Holds a snapshot of a WordPress and WooCommerce store: site and version details, currency, tax
 * and unit options, address, system pages, tax classes, order statuses, plugins, permalink bases,
 * post type counts and REST namespaces, plus flags for which access checks passed. HasPlugin looks
 * up detected plugin folders, Satisfies turns the access flags into a yes or no for a step
 * requirement, and GetWcVersion parses the WooCommerce version string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

public class WooStoreInfo
{
    public string SiteName { get; set; }
    public string SiteUrl { get; set; }
    public string HomeUrl { get; set; }
    public string EffectiveSiteUrl { get; set; }

    public string WpVersion { get; set; }
    public string WcVersion { get; set; }
    public string PhpVersion { get; set; }
    public string Language { get; set; }
    public string ThemeName { get; set; }
    public bool Multisite { get; set; }
    public bool HposEnabled { get; set; }

    public string CurrencyCode { get; set; }
    public string CurrencyPosition { get; set; }
    public string ThousandSeparator { get; set; }
    public string DecimalSeparator { get; set; }
    /// <summary>
    /// Starts at 2 when no value is assigned.
    /// </summary>
    public int NumberOfDecimals { get; set; } = 2;
    public bool PricesIncludeTax { get; set; }
    public bool CalcTaxes { get; set; }
    /// <summary>
    /// These three start as true, so a store whose data never sets them reads as having the feature
    /// on.
    /// </summary>
    public bool CouponsEnabled { get; set; } = true;
    public bool ReviewsEnabled { get; set; } = true;
    public bool ApiEnabled { get; set; } = true;
    public bool ForceSsl { get; set; }

    public string WeightUnit { get; set; }
    public string DimensionUnit { get; set; }

    public string StoreCountryCode { get; set; }
    public string StoreStateCode { get; set; }
    public string StoreAddress { get; set; }
    public string StoreCity { get; set; }
    public string StorePostcode { get; set; }

    public int ShopPageId { get; set; }
    public int CartPageId { get; set; }
    public int CheckoutPageId { get; set; }
    public int MyAccountPageId { get; set; }
    public int TermsPageId { get; set; }

    /// <summary>
    /// Keys compare case-insensitively, as do the keys of PostTypeCounts and the entries of
    /// DetectedPlugins.
    /// </summary>
    public IDictionary<string, string> SystemPageSlugs { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public IList<(string Slug, string Name)> TaxClasses { get; set; } = new List<(string, string)>();
    public IList<string> OrderStatuses { get; set; } = new List<string>();
    public IList<(string Plugin, string Name, string Version)> ActivePlugins { get; set; } = new List<(string, string, string)>();

    /// <summary>
    /// Satisfies reads the access flags below; CanReadMenus further down also counts toward the
    /// WordPressAuth requirement.
    /// </summary>
    public bool RestIndexReachable { get; set; }
    public bool WooCommerceAuthenticated { get; set; }
    public bool WordPressCredentialsEntered { get; set; }
    public bool WordPressAuthenticated { get; set; }
    public string WordPressUserName { get; set; }
    public string WordPressError { get; set; }

    public bool CanReadMenus { get; set; }
    public bool CanReadSettings { get; set; }
    public bool CanEditPages { get; set; }
    public bool RedirectionApiAvailable { get; set; }

    public WooAuthMode AuthMode { get; set; }
    public bool UsesQueryStringAuth { get; set; }
    public bool PlainHttp { get; set; }
    public bool PlainPermalinks { get; set; }
    public int ResponseMs { get; set; }

    public string ProductBase { get; set; }
    public bool ProductBaseHasCategory { get; set; }
    public string CategoryBase { get; set; }
    public string TagBase { get; set; }
    public string BrandBase { get; set; }
    public string PostPermalinkSample { get; set; }
    public bool PostPermalinkHasDate { get; set; }

    public ISet<string> DetectedPlugins { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public IDictionary<string, int> PostTypeCounts { get; set; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public IList<string> Namespaces { get; set; } = new List<string>();

    /// <summary>
    /// True when any given folder is in DetectedPlugins under the set's own comparer, so with the
    /// default set HasPlugin("seo-tools", "other") matches a stored "SEO-Tools"; passing no folders
    /// returns false.
    /// </summary>
    public bool HasPlugin(params string[] folders)
    {
        return folders.Any(DetectedPlugins.Contains);
    }

    public bool Satisfies(StepRequirement requirement)
    {
        // WordPressContent passes on either a reachable REST index or WooCommerce auth,
        // WordPressAuth needs both a login and menu read access, and any value not listed fails.
        return requirement switch
        {
            StepRequirement.None => true,
            StepRequirement.WooCommerce => WooCommerceAuthenticated,
            StepRequirement.WordPressContent => RestIndexReachable || WooCommerceAuthenticated,
            StepRequirement.WordPressAuth => WordPressAuthenticated && CanReadMenus,
            StepRequirement.RedirectionPlugin => RedirectionApiAvailable,
            _ => false
        };
    }

    public Version GetWcVersion()
    {
        // Keeps only the leading digits and dots, so "8.5.1-beta" becomes "8.5.1" and null or
        // "beta" becomes empty.
        var prefix = new string((WcVersion ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());

        // A bare major such as "8" gets ".0" added because Version.TryParse needs at least two
        // parts; an empty or malformed prefix such as "8." fails to parse and yields null.
        return Version.TryParse(prefix.Count(c => c == '.') == 0 && prefix.Length > 0 ? prefix + ".0" : prefix, out var version)
            ? version
            : null;
    }
}
