/*
 * Gives the migration read access to a WooCommerce store over its REST APIs and reshapes each
 * returned item before handing it on. GetStoreInfoAsync probes the store: the REST index, system
 * status, settings groups, tax classes, order statuses, the WordPress login, system page slugs and
 * sample permalinks. ReadAllAsync, ReadPagesAsync, ReadChildrenAsync and GetContentAsync build
 * their queries with BuildQuery or fixed routes, fetch through WooPagedReader or WooRestClient,
 * and pass every object through NormalizeAsync. Two pieces of state are shared across calls: the
 * lazily filled term-slug cache, and the WordPress login result recorded by GetStoreInfoAsync.
 * That login result changes which later reads IsAnonymous sends without credentials.
 */
#region

using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;

#endregion

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

// Reads the live WooCommerce REST API and flattens every item into the shape the rest of the migration reads.
public class RestApiSource : IWooCommerceSource
{
    // term id to slug, per link family
    protected readonly ConcurrentDictionary<WooFamily, IDictionary<long, string>> _links = new();

    // single-flight guard on the link tables - without it concurrent requests each read
    // their own copy and hammer the API
    protected readonly SemaphoreSlim _linksLock = new(1, 1);

    /// <summary>
    /// Sends single requests and exposes request-level helpers such as logging, the effective site
    /// URL and response timing.
    /// </summary>
    protected readonly WooRestClient _client;
    /// <summary>
    /// Reads whole or paged listings; every list read in this class goes through it except the
    /// redirection rules and single-item lookups.
    /// </summary>
    protected readonly WooPagedReader _pagedReader;
    /// <summary>
    /// Null until GetStoreInfoAsync runs, and also null when no WordPress credentials were entered.
    /// Once a login attempt fails it is false, and IsAnonymous then sends non-WooCommerce endpoints
    /// without credentials instead of retrying the login on every request.
    /// </summary>
    protected bool? _wordPressAuthenticated;

    public RestApiSource(WooPagedReader pagedReader, WooRestClient client)
    {
        _pagedReader = pagedReader;
        _client = client;
    }

    #region Formatting

    // compares the canonical url with the permalink template; missing values count as the item's own head
    public static bool HasOwnYoastHead(JsonElement element)
    {
        // The canonical URL wins; the plain link is used only when no canonical is present.
        string url = WooJson.Str(element, "canonical") ?? WooJson.Str(element, "link");
        string permalink = WooJson.Str(element, "permalink_template");
        // Any value that is missing or is not an absolute URL makes the item count as owning its
        // head, so its Yoast title and description are kept.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(permalink) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var head) ||
            !Uri.TryCreate(permalink, UriKind.Absolute, out var perm))
        {
            return true;
        }

        return string.Equals(head.AbsolutePath.TrimEnd('/'), perm.AbsolutePath.TrimEnd('/'),
                   StringComparison.OrdinalIgnoreCase) &&
               string.Equals(head.Query, perm.Query, StringComparison.OrdinalIgnoreCase);
    }

    // strips the trailing site name and its dash from the Yoast title
    public static string GetYoastTitle(JsonElement element)
    {
        // When the Yoast head belongs to another URL, no title is reported, so a redirected or
        // duplicate item does not inherit another page's title.
        if (!HasOwnYoastHead(element))
        {
            return null;
        }

        var title = WooJson.Str(element, "yoast_head_json.title")?.Trim();
        var site = WooJson.Str(element, "yoast_head_json.site_name")?.Trim();
        // The title is returned as read when there is no site name, when the title is not longer
        // than the site name, or when it does not end with the site name.
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(site) || title.Length <= site.Length ||
            !title.EndsWith(site, StringComparison.OrdinalIgnoreCase))
        {
            return title;
        }

        // Example: title "Red Shoes - My Shop" with site "My Shop" gives the prefix "Red Shoes -".
        // Its last character is a hyphen, so "Red Shoes" is returned.
        var prefix = title[..^site.Length].TrimEnd();
        // The separator may be an en dash, an em dash or a hyphen. The length check of 2 requires
        // at least one character in front of the separator.
        if (prefix.Length >= 2 && "\u2013\u2014-".Contains(prefix[^1]))
        {
            prefix = prefix[..^1].TrimEnd();
            if (!string.IsNullOrEmpty(prefix))
            {
                return prefix;
            }
        }

        // Reached when the site name is not preceded by a dash separator, or when nothing is left
        // after the dash is removed. In that case the full title, site name included, is kept.
        return title;
    }

    /// <summary>
    /// Decides whether a request goes without credentials. WooCommerce endpoints are authenticated
    /// unless the endpoint itself is flagged anonymous.
    /// </summary>
    protected virtual bool IsAnonymous(WooCommerceMigrationSettings settings, WooEndpoint endpoint)
    {
        if (endpoint.Api == WooApi.None)
        {
            // The root index route is never treated as anonymous here.
            return false;
        }

        // The && binds before ||. An endpoint flagged anonymous is always anonymous; any other
        // non-WooCommerce endpoint is anonymous when WordPress credentials are missing or the
        // recorded login failed.
        return endpoint.Anonymous || endpoint.Api != WooApi.WooCommerce && (!MigrationSettingsService.HasWordPressCredentials(settings) ||
               _wordPressAuthenticated == false);
    }

    // manifest query first, caller overrides after; _fields replaces any caller default we added
    protected virtual List<KeyValuePair<string, string>> BuildQuery(
        WooCommerceMigrationSettings settings, WooFamily family, WooEndpoint endpoint, SourceFilter filter)
    {
        // Query pairs are sent in this order: the kept endpoint defaults, then the caller's pairs,
        // then the pairs this method adds itself.
        var query = new List<KeyValuePair<string, string>>();
        var filtered = filter?.Query ?? new List<KeyValuePair<string, string>>();
        // A default is skipped whenever the caller supplies the same key. The context default is
        // also dropped for anonymous requests.
        foreach (var pair in endpoint.Defaults)
        {
            //the edit context needs the WordPress login
            if (!filtered.Any(item => item.Key == pair.Key) && !(pair.Key == "context" && IsAnonymous(settings, endpoint)))
            {
                query.Add(pair);
            }
        }

        // A caller pair with a null value is not sent. Because it still suppressed the default
        // with the same key, passing a null value is how a caller removes an endpoint default.
        query.AddRange(filtered.Where(pair => pair.Value is not null));
        // Asking for specific fields drops _embed, since an embed would add data that the field
        // list is meant to leave out.
        if (filter is { Fields: not null } && filter.Fields.Any())
        {
            query.RemoveAll(pair => pair.Key == "_embed");
            query.Add(new KeyValuePair<string, string>("_fields", string.Join(',', filter.Fields)));
        }

        // Pages get orderby=id unless the caller already set orderby or a status filter.
        if (family == WooFamily.Page && !query.Any(pair => pair.Key is "orderby" or "status"))
        {
            query.Add(new KeyValuePair<string, string>("orderby", "id"));
        }

        // Posts follow the same rule as pages: orderby=id is added only when neither orderby nor
        // status is present.
        if (family == WooFamily.Post && !query.Any(pair => pair.Key is "orderby" or "status"))
        {
            query.Add(new KeyValuePair<string, string>("orderby", "id"));
        }

        // Only authenticated comment reads ask for every status. Anonymous reads keep the API's
        // default, and a status the caller already set is left alone.
        if (family == WooFamily.Comment && !IsAnonymous(settings, endpoint))
        {
            if (!query.Any(pair => pair.Key is "status"))
            {
                query.Add(new KeyValuePair<string, string>("status", "all"));
            }
        }

        return query;
    }

    // the continuation cursor carries the last page read and its size: "o<page>@<size>"
    protected static long ParseCursorOffset(string cursor)
    {
        // A cursor that is empty or does not start with "o" restarts at offset 0, and so does a
        // page part that is not a number.
        if (string.IsNullOrEmpty(cursor) || !cursor.StartsWith("o", StringComparison.Ordinal))
        {
            return 0;
        }

        var parts = cursor[1..].Split('@');
        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var page))
        {
            return 0;
        }

        // Example: "o3@50" gives page 3 and size 50, so offset 150. "o3" has no size part, so the
        // default page size is used.
        var pageSize = parts.Length > 1 &&
                       int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var size)
            ? size
            : WooCommerceMigrationDefaults.DefaultPageSize;
        // The long cast keeps the product of two ints from overflowing.
        return (long)page * pageSize;
    }

    #endregion

    #region Permalinks

    // "/locatie/post-name" against a site rooted in a subdirectory
    public static string GetRelativePath(string url, string homeUrl)
    {
        // Returns null for anything that is not an absolute URL. That includes null, which
        // DetectPermalinksAsync passes when a field is missing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Percent-encoded characters in the path are decoded so that segments can be compared with
        // decoded slugs.
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        if (Uri.TryCreate(homeUrl, UriKind.Absolute, out var home))
        {
            var prefix = home.AbsolutePath.TrimEnd('/');
            if (prefix.Length > 0 && path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
            {
                path = path[prefix.Length..];
            }
        }

        return path;
    }

    /// <summary>
    /// Returns the path above the term's own segment. Example: "/product-category/shoes/" with slug
    /// "shoes" gives "/product-category". A path with a single segment gives an empty string, and a
    /// null or empty path gives null.
    /// </summary>
    protected static string GetBase(string path, string slug)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        var parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        // The last segment is removed whether or not it matches the decoded slug, so the result is
        // always one level up from the term's own URL.
        if (parts.Count > 0 && string.Equals(parts[^1], SlugHelper.DecodeSlug(slug), StringComparison.OrdinalIgnoreCase))
        {
            parts.RemoveAt(parts.Count - 1);
        }
        else if (parts.Count > 0)
        {
            parts.RemoveAt(parts.Count - 1);
        }

        return parts.Count == 0 ? string.Empty : "/" + string.Join('/', parts);
    }

    #endregion

    #region Context not in the product endpoints

    // reads one WooCommerce settings group into an option id/value map
    protected virtual async Task<IDictionary<string, string>> ReadSettingsGroupAsync(
        WooCommerceMigrationSettings settings, string group, CancellationToken cancellationToken)
    {
        // Keys are matched without regard to case. An unreachable group yields an empty map, and
        // the Setting* helpers then fall back to their own defaults.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var response = await _client.SendAsync(settings, new WooRequest
        {
            Api = WooApi.WooCommerce,
            Route = WooEndpoints.SettingsGroup(group)
        }, cancellationToken);
        if (!response.IsSuccess || response.Json.ValueKind != JsonValueKind.Array)
        {
            return values;
        }

        foreach (var row in response.Json.EnumerateArray())
        {
            var key = WooJson.Str(row, "id");
            if (!string.IsNullOrEmpty(key))
            {
                // When two rows share an id, the later row wins.
                values[key] = WooJson.Str(row, "value");
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the id-to-slug map for one link family. The map is built once per instance and then
    /// served from _links.
    /// </summary>
    protected virtual async Task<IDictionary<long, string>> GetLinksAsync(
        WooCommerceMigrationSettings settings, WooFamily family, CancellationToken cancellationToken)
    {
        // Fast path without the lock, for families that are already cached.
        if (_links.TryGetValue(family, out var known))
        {
            return known;
        }

        await _linksLock.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the lock, because another caller may have filled the family
            // while this one waited.
            if (_links.TryGetValue(family, out known))
            {
                return known;
            }

            var links = new Dictionary<long, string>();
            try
            {
                // The read goes through ReadAllAsync and NormalizeAsync for the link family. Link
                // families have no case in NormalizeAsync, so this never comes back into
                // GetLinksAsync. That matters: the semaphore is not re-entrant and is shared by
                // all families, so a nested wait would hang.
                var items = await ReadAllAsync(settings, family, SourceFilter.None, cancellationToken);
                foreach (var item in items)
                {
                    var id = WooJson.Long(item, "id") ?? 0;
                    var slug = WooJson.Str(item, "slug");
                    // Terms with an id of 0 or less, or with no slug, are left out. Lookups for id
                    // 0 therefore always miss.
                    if (id > 0 && !string.IsNullOrEmpty(slug))
                    {
                        links[id] = slug;
                    }
                }
            }
            catch (WooApiException exception)
            {
                // the chip cache is a bonus - a refused endpoint must not fail the product read
                await _client.LogDebugAsync(settings, $"Skipping {family} link cache: {exception.Message}");
            }

            // The map is stored even when it is empty after a refused read, so a failing endpoint
            // is not asked again by this instance. Any exception other than WooApiException skips
            // this line, and the next call tries again.
            _links[family] = links;
            return links;
        }
        finally
        {
            _linksLock.Release();
        }
    }

    // adds the parent slug to terms, resolves term-id chips, promotes the embedded media, author and
    // term fields for pages and posts and flattens shipment tracking onto orders
    protected virtual async Task<JsonElement> NormalizeAsync(
        WooCommerceMigrationSettings settings, WooFamily family, JsonElement element, CancellationToken cancellationToken)
    {
        // Anything that is not a JSON object, such as a bare array or a scalar, is passed through
        // untouched.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return element;
        }

        // The raw text is reparsed into a mutable JsonObject, because a JsonElement cannot be
        // edited.
        var node = JsonNode.Parse(element.GetRawText()) as JsonObject;
        if (node is null)
        {
            return element;
        }

        // The embedded block is read from the original element before both hypermedia blocks are
        // dropped from the copy.
        var embedded = WooJson.Get(element, "_embedded");
        node.Remove("_links");
        node.Remove("_embedded");

        switch (family)
        {
            case WooFamily.Category:
            case WooFamily.Tag:
            case WooFamily.Brand:
                // Each term family uses the link family of its own taxonomy to resolve its
                // parent's slug.
                var linkFamily = family == WooFamily.Category ? WooFamily.CategoryLink
                    : family == WooFamily.Tag ? WooFamily.TagLink
                    : WooFamily.BrandLink;
                var links = await GetLinksAsync(settings, linkFamily, cancellationToken);
                // A missing parent becomes 0, which is never cached, so top-level terms get no
                // parentSlug.
                if (links.TryGetValue(WooJson.Long(element, "parent") ?? 0, out var parent))
                {
                    node["parentSlug"] = parent;
                }

                break;

            case WooFamily.Page:
            case WooFamily.Post:
                if (embedded.HasValue)
                {
                    var media = WooJson.First(embedded.Value, "wp:featuredmedia");
                    // Image fields are added only when the featured media has a source URL; alt
                    // text alone is not carried over.
                    if (media.HasValue && !string.IsNullOrEmpty(WooJson.Str(media.Value, "source_url")))
                    {
                        node["imageUrl"] = WooJson.Str(media.Value, "source_url");
                        node["imageAlt"] = WooJson.Str(media.Value, "alt_text");
                    }

                    var authors = WooJson.First(embedded.Value, "author");
                    if (authors.HasValue)
                    {
                        node["authorName"] = WooJson.Str(authors.Value, "name");
                        node["authorUrl"] = WooJson.Str(authors.Value, "url");
                    }

                    // wp:term is an array of per-taxonomy arrays. Every term from every group goes
                    // into one flat list, and each entry keeps its taxonomy so the kinds can be
                    // told apart.
                    var terms = new JsonArray();
                    foreach (var group in WooJson.Arr(embedded.Value, "wp:term"))
                    {
                        if (group.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (var term in group.EnumerateArray())
                        {
                            terms.Add(new JsonObject
                            {
                                ["id"] = WooJson.Long(term, "id"),
                                ["name"] = WooJson.Str(term, "name"),
                                ["slug"] = WooJson.Str(term, "slug"),
                                ["taxonomy"] = WooJson.Str(term, "taxonomy"),
                                ["link"] = WooJson.Str(term, "link")
                            });
                        }
                    }

                    // When any embedded term exists, the flat list replaces whatever the item's
                    // categories field held before.
                    if (terms.Count > 0)
                    {
                        node["categories"] = terms;
                    }
                }

                // The same Yoast rules as GetSeoMetaAsync apply: the description is kept only when
                // the item owns its head.
                var seoTitle = GetYoastTitle(element);
                var metaDescription = HasOwnYoastHead(element) ? WooJson.Str(element, "yoast_head_json.description") : null;
                if (!string.IsNullOrEmpty(seoTitle))
                {
                    node["seoTitle"] = seoTitle;
                }

                if (!string.IsNullOrEmpty(metaDescription))
                {
                    node["metaDescription"] = metaDescription;
                }

                node.Remove("authorData");
                node.Remove("yoast_head_json");
                break;

            case WooFamily.Order:
                // shipment tracking sits in order meta; some servers return the PHP array already
                // decoded, others return the raw serialised string
                var tracking = PhpSerializedHelper.ToNode(WooJson.Meta(element, WooCommerceMigrationDefaults.ShipmentTrackingMetaKey));
                // A list is copied as it is. An object keyed by tracking id is turned into an
                // array of its object values, and any other shape leaves no shipment_tracking
                // field.
                if (tracking is JsonArray active)
                {
                    node["shipment_tracking"] = active.DeepClone();
                }
                else if (tracking is JsonObject byId)
                {
                    // Each value is cloned because it still belongs to byId; a JsonNode with a
                    // parent cannot be added to another array.
                    node["shipment_tracking"] = new JsonArray(byId
                        .Select(pair => pair.Value?.DeepClone())
                        .Where(value => value is JsonObject).ToArray());
                }

                break;

            case WooFamily.Product:
                node.Remove("authorData");
                node.Remove("yoast_head_json");
                node.Remove("acf");
                // Only tags and brands have their slugs filled from the link cache. The cache for
                // a family is fetched only when the product actually has terms of that kind.
                foreach (var (key, termFamily) in new[] { ("tags", WooFamily.TagLink), ("brands", WooFamily.BrandLink) })
                {
                    if (node[key] is not JsonArray terms || terms.Count == 0)
                    {
                        continue;
                    }

                    var map = await GetLinksAsync(settings, termFamily, cancellationToken);
                    foreach (var term in terms.OfType<JsonObject>())
                    {
                        // A term without an id looks up 0, which is never in the map, so its slug
                        // stays as returned.
                        var id = term["id"]?.GetValue<long>() ?? 0;
                        if (map.TryGetValue(id, out var slug))
                        {
                            term["slug"] = slug;
                        }
                    }
                }

                break;

            case WooFamily.Variation:
                node.Remove("authorData");
                node.Remove("yoast_head_json");
                break;
        }

        // The edited node is serialized and parsed back into an element. Clone detaches the
        // element from the document, which is disposed right after.
        var parsed = JsonDocument.Parse(node.ToJsonString());
        using (parsed)
        {
            return parsed.RootElement.Clone();
        }
    }

    #endregion

    #region IWooCommerceSource

    public virtual string Name => "WooCommerce REST API";

    /// <summary>
    /// The system status read is the only step whose failure throws. Every other probe leaves its
    /// fields at their defaults and goes on. Later steps rely on values set earlier, such as the
    /// page ids, HomeUrl and the login result.
    /// </summary>
    public virtual async Task<WooStoreInfo> GetStoreInfoAsync(WooCommerceMigrationSettings settings, CancellationToken cancellationToken)
    {
        // Until a server answers, both the site and the home URL are the normalized URL from
        // settings.
        var clean = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl);
        var store = new WooStoreInfo
        {
            SiteUrl = clean,
            HomeUrl = clean,
            PlainHttp = !clean.StartsWith("https://", StringComparison.OrdinalIgnoreCase),
            WordPressCredentialsEntered = MigrationSettingsService.HasWordPressCredentials(settings)
        };

        // the WordPress REST index answers anonymously
        var index = await _client.SendAsync(settings, new WooRequest
        {
            Api = WooApi.None,
            Route = string.Empty,
            Query = new List<KeyValuePair<string, string>> { new("_fields", "name,url,namespaces") },
            Anonymous = true
        }, cancellationToken);
        // An unreachable or non-object index is not fatal; RestIndexReachable simply stays unset.
        if (index.IsSuccess && index.Json.ValueKind == JsonValueKind.Object)
        {
            store.RestIndexReachable = true;
            store.SiteName = HtmlDecode(WooJson.Str(index.Json, "name"));
            // The index URL replaces the entered one with a trailing slash removed, and
            // environment.home_url from the system status later overrides it again.
            store.HomeUrl = (WooJson.Str(index.Json, "url") ?? clean).TrimEnd('/');
            store.Namespaces = WooJson.Strings(index.Json, "namespaces");
        }

        var system = await _client.SendAsync(settings, new WooRequest { Api = WooApi.WooCommerce, Route = "system_status" }, cancellationToken);
        if (!system.IsSuccess)
        {
            throw new WooApiException(system.Error ?? "Could not reach WooCommerce.", system);
        }

        // the effective base says where the store is really served
        store.EffectiveSiteUrl = WooRestClient.GetEffectiveSiteUrl(settings);
        // PlainHttp is worked out again from the base the client actually ended up using, which
        // may differ from the scheme the user typed.
        store.PlainHttp = !store.EffectiveSiteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        store.WooCommerceAuthenticated = true;
        store.AuthMode = system.AuthMode;
        store.UsesQueryStringAuth = system.AuthMode == WooAuthMode.QueryString;

        var wooSystem = system.Json;
        store.HomeUrl = (WooJson.Str(wooSystem, "environment.home_url") ?? store.HomeUrl).TrimEnd('/');
        store.WcVersion = WooJson.Str(wooSystem, "wc_version");
        store.WpVersion = WooJson.Str(wooSystem, "version");
        store.PhpVersion = WooJson.Str(wooSystem, "php_version");
        store.PlainPermalinks = WooRestClient.UsesPlainPermalinks(settings);
        store.Language = WooJson.Str(wooSystem, "language");
        store.Multisite = WooJson.Bool(wooSystem, "environment.wp_multisite", false);
        store.ThemeName = WooJson.Str(wooSystem, "theme.name");
        store.CurrencyCode = WooJson.Str(wooSystem, "currency");
        store.CurrencyPosition = WooJson.Str(wooSystem, "currency_position");
        store.ThousandSeparator = WooJson.Str(wooSystem, "thousand_separator");
        store.DecimalSeparator = WooJson.Str(wooSystem, "decimal_separator");
        // Two decimals are assumed when the status does not report a count.
        store.NumberOfDecimals = WooJson.Int(wooSystem, "number_of_decimals") ?? 2;
        store.ApiEnabled = WooJson.Bool(wooSystem, "api_enabled", true);
        store.ForceSsl = WooJson.Bool(wooSystem, "homepage_ssl_redirection", false);
        store.HposEnabled = WooJson.Bool(wooSystem, "hposToggle.enabled", false);

        if (string.IsNullOrEmpty(store.SiteName))
        {
            store.SiteName = store.HomeUrl;
        }

        foreach (var plugin in WooJson.Arr(wooSystem, "active_plugins"))
        {
            var file = WooJson.Str(plugin, "plugin") ?? string.Empty;
            store.ActivePlugins.Add((file, WooJson.Str(plugin, "name"), WooJson.Str(plugin, "version")));
            // The plugin slug is the folder part of the plugin file, so "name/name.php" gives
            // "name". A file with no folder is used whole.
            var slug = file.Split('/')[0];
            if (WooCommerceMigrationDefaults.KnownPlugins.Contains(slug, StringComparer.OrdinalIgnoreCase))
            {
                store.DetectedPlugins.Add(slug);
            }
        }

        foreach (var count in WooJson.Arr(wooSystem, "post_type_counts"))
        {
            var type = WooJson.Str(count, "type");
            if (!string.IsNullOrEmpty(type))
            {
                store.PostTypeCounts[type] = WooJson.Int(count, "count") ?? 0;
            }
        }

        // system page ids from the status payload, used where the settings leave them out
        var statusPages = WooJson.Arr(wooSystem, "pages").ToList();

        // The four groups are read one after another, and each one is empty if its read fails.
        var general = await ReadSettingsGroupAsync(settings, "general", cancellationToken);
        var products = await ReadSettingsGroupAsync(settings, "products", cancellationToken);
        var tax = await ReadSettingsGroupAsync(settings, "tax", cancellationToken);
        var advanced = await ReadSettingsGroupAsync(settings, "advanced", cancellationToken);
        // The settings currency is used only when the system status did not report one.
        store.CurrencyCode ??= SettingStr(general, "woocommerce_currency");
        store.CalcTaxes = SettingBool(general, "woocommerce_calc_taxes", false);
        store.CouponsEnabled = SettingBool(general, "woocommerce_enable_coupons", true);
        // Empty address lines are skipped, so one line gives no stray ", ".
        store.StoreAddress = string.Join(", ", new[]
        {
            SettingStr(general, "woocommerce_store_address"),
            SettingStr(general, "woocommerce_store_address_2")
        }.Where(value => !string.IsNullOrEmpty(value)));
        store.StoreCity = SettingStr(general, "woocommerce_store_city");
        store.StorePostcode = SettingStr(general, "woocommerce_store_postcode");
        var country = SettingStr(general, "woocommerce_default_country") ?? string.Empty;
        // Example: "US:CA" gives country "US" and state "CA". "NL" gives "NL" and no state, and a
        // missing setting gives an empty country code.
        store.StoreCountryCode = country.Split(':')[0];
        store.StoreStateCode = country.Contains(':') ? country.Split(':')[1] : null;
        store.WeightUnit = SettingStr(products, "woocommerce_weight_unit") ?? "kg";
        store.DimensionUnit = SettingStr(products, "woocommerce_dimension_unit") ?? "cm";
        store.ReviewsEnabled = SettingBool(products, "woocommerce_enable_reviews", true);
        store.PricesIncludeTax = SettingBool(tax, "woocommerce_prices_include_tax", false);

        // A positive settings id wins. Otherwise the status pages are used by position: 0 shop, 1
        // cart, 2 checkout, 3 my account, 4 terms.
        store.ShopPageId = SettingInt(products, "woocommerce_shop_page_id") is > 0 and var shop ? shop : StatusPageId(0);
        store.CartPageId = SettingInt(advanced, "woocommerce_cart_page_id") is > 0 and var cart ? cart : StatusPageId(1);
        store.CheckoutPageId = SettingInt(advanced, "woocommerce_checkout_page_id") is > 0 and var checkout ? checkout : StatusPageId(2);
        store.MyAccountPageId = SettingInt(advanced, "woocommerce_myaccount_page_id") is > 0 and var account ? account : StatusPageId(3);
        store.TermsPageId = SettingInt(advanced, "woocommerce_terms_page_id") is > 0 and var terms ? terms : StatusPageId(4);
        try
        {
            // ReadAllAsync returns the whole list before the loop starts, so a refused read adds
            // no tax classes at all rather than part of them.
            foreach (var taxClass in await ReadAllAsync(settings, WooFamily.TaxClass, SourceFilter.None, cancellationToken))
            {
                var slug = WooJson.Str(taxClass, "slug");
                if (!string.IsNullOrEmpty(slug))
                {
                    store.TaxClasses.Add((slug, WooJson.Str(taxClass, "name")));
                }
            }
        }
        catch (WooApiException exception)
        {
            await _client.LogDebugAsync(settings, "Tax classes unavailable, the first filter page stands in. " + exception.Message);
        }

        var statuses = await _client.SendAsync(settings, new WooRequest { Api = WooApi.WooCommerce, Route = "orders/statuses" }, cancellationToken);
        if (statuses.IsSuccess && statuses.Json.ValueKind == JsonValueKind.Array)
        {
            foreach (var status in statuses.Json.EnumerateArray())
            {
                var slug = WooJson.Str(status, "slug");
                if (!string.IsNullOrEmpty(slug))
                {
                    store.OrderStatuses.Add(slug);
                }
            }
        }

        // The user probe uses the edit context, which needs a working login, and runs only when
        // credentials were entered.
        if (store.WordPressCredentialsEntered)
        {
            var user = await _client.SendAsync(settings, new WooRequest
            {
                Api = WooApi.WordPress,
                Route = "users/me",
                Query = new List<KeyValuePair<string, string>> { new("context", "edit") }
            }, cancellationToken);
            if (user.IsSuccess)
            {
                store.WordPressAuthenticated = true;
                store.WordPressUserName = WooJson.Str(user.Json, "name") ?? settings.WordPressUsername;
                // Each capability flag defaults to false when the response lacks it.
                store.CanReadMenus = WooJson.Bool(user.Json, "capabilities.edit_theme_options", false);
                store.CanReadSettings = WooJson.Bool(user.Json, "capabilities.manage_options", false);
                store.CanEditPages = WooJson.Bool(user.Json, "capabilities.edit_pages", false);
            }
            else
            {
                store.WordPressError = user.Error;
            }
        }

        // Recorded here, after the settings and tax class reads, so those reads still used the
        // earlier value. A rejected login makes later non-WooCommerce reads anonymous; with no
        // credentials the flag goes back to null.
        _wordPressAuthenticated = store.WordPressCredentialsEntered ? store.WordPressAuthenticated : null;
        // The redirection rules are treated as readable only with a working login, plus either the
        // plugin's REST namespace or the active plugin.
        store.RedirectionApiAvailable = store.WordPressAuthenticated &&
            (store.Namespaces.Contains(WooCommerceMigrationDefaults.RedirectionNamespace) ||
             store.HasPlugin("redirection"));

        // resolve the system page slugs in one read
        try
        {
            // Unset ids of 0 are dropped and duplicates removed, so a single include request
            // covers all of them.
            var pageIds = (new[] { store.ShopPageId, store.CartPageId, store.CheckoutPageId, store.MyAccountPageId, store.TermsPageId }).Where(id => id > 0).Distinct().ToList();
            if (pageIds.Any())
            {
                foreach (var page in await _pagedReader.ReadAllAsync(settings, WooApi.WordPress, "pages", new List<KeyValuePair<string, string>>
                         {
                             new("include", string.Join(',', pageIds))
                         }, true, true, true, cancellationToken))
                {
                    var id = WooJson.Int(page, "id") ?? 0;
                    var slug = WooJson.Str(page, "slug");
                    // These are separate checks rather than else-ifs, so a page that serves two
                    // roles fills both slugs.
                    if (id == store.ShopPageId)
                    {
                        store.SystemPageSlugs["shop"] = slug;
                    }

                    if (id == store.CartPageId)
                    {
                        store.SystemPageSlugs["cart"] = slug;
                    }

                    if (id == store.CheckoutPageId)
                    {
                        store.SystemPageSlugs["checkout"] = slug;
                    }

                    if (id == store.MyAccountPageId)
                    {
                        store.SystemPageSlugs["myaccount"] = slug;
                    }

                    if (id == store.TermsPageId)
                    {
                        store.SystemPageSlugs["terms"] = slug;
                    }
                }
            }
        }
        catch (WooApiException exception)
        {
            await _client.LogDebugAsync(settings, "System pages not readable anonymously. " + exception.Message);
        }

        // Permalink detection runs last because it needs the final HomeUrl to make links relative.
        await DetectPermalinksAsync(settings, store, cancellationToken);
        store.ResponseMs = WooRestClient.GetAverageResponseMs(settings);
        return store;

        // A position past the end of the status pages gives 0, meaning unset.
        int StatusPageId(int position)
            => position < statusPages.Count ? WooJson.Int(statusPages[position], "page_id") ?? 0 : 0;

        // A missing or non-numeric value gives 0, which the callers above treat as unset.
        static int SettingInt(IDictionary<string, string> values, string key)
            => values.TryGetValue(key, out var value) &&
               int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : 0;

        static string SettingStr(IDictionary<string, string> values, string key)
            => values.TryGetValue(key, out var value) ? value : null;

        // Only "yes" counts as true, whatever its case. Any other stored value, such as "no" or
        // "1", is false; the default is used only when the key is absent.
        static bool SettingBool(IDictionary<string, string> values, string key, bool defaultValue)
            => values.TryGetValue(key, out var value)
                ? string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                : defaultValue;
    }

    /// <summary>
    /// Null and empty text pass through. Otherwise entities are decoded, so "Tom &amp;amp; Co"
    /// becomes "Tom &amp; Co".
    /// </summary>
    protected static string HtmlDecode(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        return WebUtility.HtmlDecode(text);
    }

    /// <summary>
    /// Works out the URL bases by reading one sample item of each kind and removing the item's own
    /// slug from its link. Fields stay untouched when a sample cannot be read.
    /// </summary>
    protected virtual async Task DetectPermalinksAsync(WooCommerceMigrationSettings settings, WooStoreInfo store, CancellationToken cancellationToken)
    {
        // The oldest published product is used as the sample, so the detected base is the same on
        // every run.
        var product = await ReadFirstAsync(WooApi.WooCommerce, "products", ("orderby", "id"), ("status", "publish"));
        if (product.HasValue)
        {
            var link = WooJson.Str(product.Value, "permalink") ?? string.Empty;

            var relative = GetRelativePath(link, store.HomeUrl);
            var slug = SlugHelper.DecodeSlug(WooJson.Str(product.Value, "slug"));
            // Links with a query string are plain permalinks and carry no base to detect.
            if (!string.IsNullOrEmpty(relative) && !link.Contains('?'))
            {
                // products/<slug>, or <category>/<slug> when the %category% tag is baked in
                var segments = relative.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
                if (segments.Count > 0 && string.Equals(segments[^1], slug, StringComparison.OrdinalIgnoreCase))
                {
                    segments.RemoveAt(segments.Count - 1);
                }

                var categories = WooJson.Arr(product.Value, "categories")
                    .Select(category => SlugHelper.DecodeSlug(WooJson.Str(category, "slug")))
                    .Where(value => !string.IsNullOrEmpty(value)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The first segment that matches one of the product's own category slugs marks
                // where the category tag starts. Example: "/shop/shoes/red-boot" with category
                // "shoes" gives the base "/shop" with ProductBaseHasCategory set.
                var trailing = segments.FindIndex(categories.Contains);
                if (trailing >= 0)
                {
                    store.ProductBaseHasCategory = true;
                    segments = segments.Take(trailing).ToList();
                }

                // When nothing is left, such as a product served at the site root, the base is an
                // empty string, not null.
                store.ProductBase = segments.Count == 0 ? string.Empty : "/" + string.Join('/', segments);
            }
        }

        var categoryTerm = await ReadFirstAsync(WooApi.WordPress, "product_categories", ("orderby", "id"), ("_fields", "link,slug"));
        if (categoryTerm.HasValue)
        {
            store.CategoryBase = GetBase(GetRelativePath(WooJson.Str(categoryTerm.Value, "link"), store.HomeUrl), WooJson.Str(categoryTerm.Value, "slug"));
        }

        var tag = await ReadFirstAsync(WooApi.WordPress, "product_tags", ("orderby", "id"));
        if (tag.HasValue)
        {
            store.TagBase = GetBase(GetRelativePath(WooJson.Str(tag.Value, "link"), store.HomeUrl), WooJson.Str(tag.Value, "slug"));
        }

        // Brand terms are read from this taxonomy route; a store without it just leaves BrandBase
        // unset.
        var brand = await ReadFirstAsync(WooApi.WordPress, "yith_product_brand", ("orderby", "id"), ("_fields", "link,slug"));
        if (brand.HasValue)
        {
            store.BrandBase = GetBase(GetRelativePath(WooJson.Str(brand.Value, "link"), store.HomeUrl), WooJson.Str(brand.Value, "slug"));
        }

        var post = await ReadFirstAsync(WooApi.WordPress, "posts", ("orderby", "id"));
        if (post.HasValue)
        {
            var relative = GetRelativePath(WooJson.Str(post.Value, "link"), store.HomeUrl);
            store.PostPermalinkSample = relative;
            var date = WooJson.Date(post.Value, "date");

            // Checks whether a "/yyyy/MM/" segment built from the post's own date appears in its
            // link. If the date or the path is missing, the answer is false.
            store.PostPermalinkHasDate = date.HasValue && relative is not null &&
                                        relative.Contains($"/{date.Value:yyyy'/'MM}/", StringComparison.Ordinal);
        }

        // Appends per_page=1 and asks without credentials, since api is never None at the call
        // sites. A failed, non-array or empty answer gives null.
        async Task<JsonElement?> ReadFirstAsync(WooApi api, string route, params (string key, string value)[] query)
        {
            var response = await _client.SendAsync(settings, new WooRequest
            {
                Api = api,
                Route = route,
                Query = query.Select(pair => new KeyValuePair<string, string>(pair.key, pair.value))
                    .Append(new KeyValuePair<string, string>("per_page", "1")).ToList(),
                Anonymous = api != WooApi.None
            }, cancellationToken);
            return response.IsSuccess && response.Json.ValueKind == JsonValueKind.Array && response.Json.GetArrayLength() > 0
                ? response.Json[0]
                : null;
        }
    }

    /// <summary>
    /// Unpaged endpoints are counted by reading them in full; paged ones ask the reader for a total
    /// using the same filters.
    /// </summary>
    public virtual async Task<int?> CountAsync(
        WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, CancellationToken cancellationToken)
    {
        var endpoint = WooEndpoints.Get(family);
        if (!endpoint.Paged)
        {
            var everything = await ReadAllAsync(settings, family, filter, cancellationToken);
            return everything.Count;
        }

        var query = BuildQuery(settings, family, endpoint, filter);
        // per_page and _fields do not affect a total, so they are removed before counting.
        query.RemoveAll(pair => pair.Key is "per_page" or "_fields");
        return await _pagedReader.CountAsync(settings, endpoint.Api, endpoint.Route, query, IsAnonymous(settings, endpoint), cancellationToken);
    }

    public virtual async Task<IList<JsonElement>> ReadAllAsync(
        WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, CancellationToken cancellationToken)
    {
        // Redirection rules come from the plugin's own route rather than the endpoint table.
        if (family == WooFamily.PluginRedirect)
        {
            return await ReadRedirectionRulesAsync(settings, cancellationToken);
        }

        var endpoint = WooEndpoints.Get(family);
        var query = BuildQuery(settings, family, endpoint, filter);
        // Items are normalized one at a time after the full listing is in memory.
        var raw = await _pagedReader.ReadAllAsync(settings, endpoint.Api, endpoint.Route, query, endpoint.Paged, endpoint.OrderById, IsAnonymous(settings, endpoint), cancellationToken);
        var result = new List<JsonElement>(raw.Count);
        foreach (var item in raw)
        {
            result.Add(await NormalizeAsync(settings, family, item, cancellationToken));
        }

        return result;
    }

    // the plugin exposes its own listing route with its own paging keys
    protected virtual async Task<IList<JsonElement>> ReadRedirectionRulesAsync(WooCommerceMigrationSettings settings, CancellationToken cancellationToken)
    {
        var items = new List<JsonElement>();
        // Paging here starts at 0 and is capped at 10000 requests.
        var page = 0;
        while (page < 10000)
        {
            var body = await _client.GetJsonAsync(settings, WooApi.WordPress, "redirection/v1/redirect", new[]
            {
                new KeyValuePair<string, string>("per_page", "200"),
                new KeyValuePair<string, string>("page", page.ToString(CultureInfo.InvariantCulture))
            }, cancellationToken);
            // The route may answer with a bare array or with an object that holds the rows under
            // items; both shapes are accepted.
            IList<JsonElement> rows = body.ValueKind == JsonValueKind.Array ? body.EnumerateArray().ToList() : WooJson.Nodes(body, "items");
            items.AddRange(rows);
            var total = body.ValueKind == JsonValueKind.Object ? WooJson.Int(body, "total") : null;
            // Reading stops on a short page, or once the reported total has been collected.
            if (rows.Count < 200 || total is not null && items.Count >= total)
            {
                break;
            }

            page++;
        }

        return items;
    }

    public virtual async Task<IList<JsonElement>> ReadChildrenAsync(
        WooCommerceMigrationSettings settings, WooFamily parent, long parentId, WooFamily child, CancellationToken cancellationToken)
    {
        // Each supported parent/child pair maps to its route, paging, and extra query. The paged
        // flag is also passed as the order-by-id flag below.
        var (api, route, paged, query) = (parent, child) switch
        {
            (WooFamily.Product, WooFamily.Variation) => (
                WooApi.WooCommerce, WooEndpoints.Variations(parentId), true, Array.Empty<KeyValuePair<string, string>>()),
            (WooFamily.Order, WooFamily.Refund) => (
                WooApi.WooCommerce, WooEndpoints.Refunds(parentId), true, Array.Empty<KeyValuePair<string, string>>()),
            (WooFamily.Order, WooFamily.OrderNote) => (
                WooApi.WooCommerce, WooEndpoints.OrderNotes(parentId), false,
                new[] { new KeyValuePair<string, string>("order_note_type", "customer") }),
            (WooFamily.Attribute, WooFamily.AttributeTerm) => (
                WooApi.WooCommerce, WooEndpoints.AttributeTerms(parentId), true, Array.Empty<KeyValuePair<string, string>>()),
            (WooFamily.Menu, WooFamily.MenuItem) => (
                WooApi.WordPress, "menu-items", true, new[] { new KeyValuePair<string, string>("menus", parentId.ToString(CultureInfo.InvariantCulture)) }),
            _ => throw new ArgumentOutOfRangeException(nameof(child), child, $"{parent} has no child family {child}")
        };
        // Unlike IsAnonymous, there is no exemption for WooCommerce routes here. Every child read,
        // variations and refunds included, goes without credentials when WordPress credentials are
        // missing or were rejected.
        var anonymous = api != WooApi.None &&
                        (!MigrationSettingsService.HasWordPressCredentials(settings) || _wordPressAuthenticated == false);
        var raw = await _pagedReader.ReadAllAsync(settings, api, route, query, paged, paged, anonymous, cancellationToken);
        var result = new List<JsonElement>(raw.Count);
        foreach (var item in raw)
        {
            result.Add(await NormalizeAsync(settings, child, item, cancellationToken));
        }

        return result;
    }

    public virtual async Task<JsonElement?> GetContentAsync(
        WooCommerceMigrationSettings settings, WooFamily family, long id, string slug, CancellationToken cancellationToken)
    {
        var endpoint = WooEndpoints.Get(family);
        // The edit context is requested only when the endpoint would be read with credentials.
        var editable = IsAnonymous(settings, endpoint) == false;

        // an id is exact; the slug lookup is the fallback
        WooResponse response;
        if (id > 0)
        {
            response = await _client.SendAsync(settings, new WooRequest
            {
                Api = endpoint.Api,
                Route = endpoint.Route + "/" + id.ToString(CultureInfo.InvariantCulture),
                Query = editable ? new List<KeyValuePair<string, string>>(1) { new("context", "edit") } : new List<KeyValuePair<string, string>>(),
                Anonymous = !editable
            }, cancellationToken);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(slug))
            {
                return null;
            }

            // The slug is trimmed before it is sent, and a blank slug returns null without any
            // request being made.
            var query = new List<KeyValuePair<string, string>>() { new("slug", slug.Trim()) };
            if (editable)
            {
                query.Add(new KeyValuePair<string, string>("context", "edit"));
                // With the edit context, the response is limited to these fields to keep it small.
                query.Add(new KeyValuePair<string, string>("_fields", "id,slug,link,title,content,excerpt,status,date,modified,parent,yoast_head_json"));
            }

            response = await _client.SendAsync(settings, new WooRequest
            {
                Api = endpoint.Api,
                Route = endpoint.Route,
                Query = query,
                Anonymous = !editable
            }, cancellationToken);
        }

        if (!response.IsSuccess)
        {
            // Refused or missing items give null, so a caller can skip them; any other failure
            // throws.
            if (response.StatusCode is 401 or 403 or 404)
            {
                return null;
            }

            throw new WooApiException(response.Error, response);
        }

        // A slug lookup answers with a list, from which the first match is taken. An id lookup
        // answers with the object itself.
        var item = response.Json.ValueKind == JsonValueKind.Array ? WooJson.First(response.Json, string.Empty) : response.Json;
        if (item is null || item.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return await NormalizeAsync(settings, family, item.Value, cancellationToken);
    }

    public virtual async Task<IDictionary<long, (string Title, string MetaDescription)>> GetSeoMetaAsync(
        WooCommerceMigrationSettings settings, IList<long> productIds, CancellationToken cancellationToken)
    {
        // Only products that have a title or a description get an entry.
        var result = new Dictionary<long, (string Title, string MetaDescription)>();

        // one request per chunk - the include list bounds the response
        foreach (var chunk in productIds.Where(id => id > 0).Distinct().Chunk(WooCommerceMigrationDefaults.MaxPageSize))
        {
            var response = await _client.SendAsync(settings, new WooRequest
            {
                Api = WooApi.WordPress,
                Route = "product",
                Query = new List<KeyValuePair<string, string>>(3)
                {
                    new("include", string.Join(',', chunk)),
                    new("per_page", WooCommerceMigrationDefaults.MaxPageSize.ToString(CultureInfo.InvariantCulture)),
                    new("_fields", "id,title,yoast_head_json")
                },
                Anonymous = true
            }, cancellationToken);
            // A failed chunk is skipped without an error, so its products just have no entry.
            if (response.IsSuccess && response.Json.ValueKind == JsonValueKind.Array)
            {
                foreach (var post in response.Json.EnumerateArray())
                {
                    var title = GetYoastTitle(post);
                    var metaDescription = HasOwnYoastHead(post) ? WooJson.Str(post, "yoast_head_json.description") : null;
                    if (!string.IsNullOrEmpty(title) || !string.IsNullOrEmpty(metaDescription))
                    {
                        // A post without an id is stored under key 0.
                        result[WooJson.Long(post, "id") ?? 0] = (title, metaDescription);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// This source never embeds children in the parent item, so callers read them through
    /// ReadChildrenAsync.
    /// </summary>
    public virtual bool InlinesChildren(WooFamily child)
        => false;

    public virtual async IAsyncEnumerable<WooPage> ReadPagesAsync(
        WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter, string cursor, int pageSize,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var endpoint = WooEndpoints.Get(family);
        // The requested size is forced into the range from 1 to the maximum page size. The cursors
        // written below use this clamped value.
        pageSize = Math.Clamp(pageSize, 1, WooCommerceMigrationDefaults.MaxPageSize);
        if (!endpoint.Paged)
        {
            // an unpaged endpoint comes back whole on the first call; any cursor means it is done
            if (!string.IsNullOrEmpty(cursor))
            {
                yield break;
            }

            var everything = await ReadAllAsync(settings, family, filter, cancellationToken);
            // The cursor records the item count as the page size, with 1 as the minimum so the
            // cursor is never "o1@0".
            yield return new WooPage
            {
                Items = everything,
                Page = 1,
                PageSize = Math.Max(1, everything.Count),
                TotalPages = 1,
                Total = everything.Count,
                Cursor = $"o1@{Math.Max(1, everything.Count)}"
            };
            yield break;
        }

        // Example: cursor "o3@50" with page size 50 gives offset 150 and start page 4. If the size
        // changes to 100, 150/100 + 1 gives page 2, which holds items 101 to 200 and so rereads
        // 101 to 150. The integer division rounds down, so a resume may repeat items but does not
        // skip any.
        var startPage = (int)(ParseCursorOffset(cursor) / pageSize) + 1;
        var query = BuildQuery(settings, family, endpoint, filter);
        var anonymous = IsAnonymous(settings, endpoint);
        await foreach (var page in _pagedReader.ReadPagesAsync(settings, endpoint.Api, endpoint.Route, query, pageSize, startPage, endpoint.OrderById, anonymous, cancellationToken))
        {
            var items = new List<JsonElement>(page.Items.Count);
            foreach (var item in page.Items)
            {
                items.Add(await NormalizeAsync(settings, family, item, cancellationToken));
            }

            page.Items = items;
            // The cursor is rewritten after each page so that a stop at any point can resume from
            // the next page.
            page.Cursor = "o" + page.Page.ToString(CultureInfo.InvariantCulture) + "@" + pageSize.ToString(CultureInfo.InvariantCulture);
            yield return page;
        }
    }

    #endregion
}
