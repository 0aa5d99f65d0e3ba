// Stand-in for a WooCommerce/WordPress shop: answers the plug-in's REST routes and media files from the data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace WooCommerce.Stub;

public class ShopApi
{
    #region Routes

    protected enum Kind { Document, List, Item, Children, Redirects }

    /// <summary>
    /// One route: its kind, the data entry it reads (its own pattern when null), the status set it filters on,
    /// whether it needs a signed-in WordPress user and the plain parameters it filters by.
    /// </summary>
    protected record Route(string Pattern, Kind Kind, string Data = null, string Statuses = null, bool NeedsUser = false, params string[] Filters);

    protected static readonly Route[] Routes =
    [
        new("", Kind.Document, "index"),
        new("wc/v3/system_status", Kind.Document),
        new("wc/v3/settings/{id}", Kind.Document),
        new("wc/v3/taxes/classes", Kind.Document),
        new("wc/v3/orders/statuses", Kind.Document),
        new("wc/v3/products", Kind.List, Statuses: "product", Filters: ["orderby"]),
        new("wc/v3/products/{id}/variations", Kind.Children, "wc/v3/products"),
        new("wc/v3/products/categories", Kind.List, Filters: ["parent"]),
        new("wc/v3/products/brands", Kind.List),
        new("wc/v3/products/shipping_classes", Kind.List),
        new("wc/v3/products/reviews", Kind.List, Statuses: "review"),
        new("wc/v3/customers", Kind.List, Filters: ["role"]),
        new("wc/v3/coupons", Kind.List),
        new("wc/v3/orders", Kind.List, Statuses: "order", Filters: ["after", "before"]),
        new("wc/v3/orders/{id}/refunds", Kind.Children, "wc/v3/orders"),
        new("wc/v3/orders/{id}/notes", Kind.Children, "wc/v3/orders"),
        new("wp/v2/users/me", Kind.Document, NeedsUser: true),
        new("wp/v2/pages", Kind.List, Statuses: "post", Filters: ["include", "slug", "orderby"]),
        new("wp/v2/pages/{id}", Kind.Item, "wp/v2/pages"),
        new("wp/v2/posts", Kind.List, Statuses: "post", Filters: ["include", "orderby"]),
        new("wp/v2/product", Kind.List, "wc/v3/products", "post"),
        new("wp/v2/categories", Kind.List),
        new("wp/v2/tags", Kind.List),
        new("wp/v2/users", Kind.List),
        new("wp/v2/comments", Kind.List, Statuses: "comment"),
        new("wp/v2/menus", Kind.List, NeedsUser: true),
        new("wp/v2/menu-items", Kind.List, NeedsUser: true, Filters: ["menus"]),
        new("wp/v2/redirection/v1/redirect", Kind.Redirects, "redirection/v1/redirect", NeedsUser: true)
    ];

    //default and known values of each status set; orders also know the shop's own order statuses
    protected static readonly Dictionary<string, (string Default, string[] Known)> StatusSets = new()
    {
        ["product"] = ("any", ["any", "future", "trash", "draft", "pending", "private", "publish"]),
        ["post"] = ("publish", ["any", "future", "trash", "draft", "pending", "private", "publish"]),
        ["review"] = ("approved", ["all", "hold", "approved", "spam", "trash"]),
        ["comment"] = ("approve", ["all", "hold", "approve", "spam", "trash"]),
        ["order"] = ("any", ["any", "trash"])
    };

    //what an anonymous WordPress request may read
    protected static readonly string[] PublicStatuses = ["publish", "approve"];

    #endregion

    #region Fields

    protected static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    protected static readonly FileExtensionContentTypeProvider ContentTypes = new();
    protected readonly JsonElement _data;
    protected readonly Dictionary<string, byte[]> _media;

    #endregion

    #region Ctor

    public ShopApi(string dataFile)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(dataFile),
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        _data = document.RootElement.Clone();
        _media = _data.TryGetProperty("media", out var media)
            ? media.EnumerateObject().ToDictionary(file => file.Name, file => Convert.FromBase64String(file.Value.GetString()))
            : new Dictionary<string, byte[]>();
    }

    #endregion

    #region Utilities

    protected sealed class RestError(int status, string code, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Code { get; } = code;
    }

    protected static RestError NoRoute() => new(404, "rest_no_route", "No route was found matching the URL and request method.");

    protected static RestError InvalidParam(string name) => new(400, "rest_invalid_param", $"Invalid parameter(s): {name}");

    protected static string Str(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
            : null;

    protected static long? Long(JsonElement item, string name) =>
        long.TryParse(Str(item, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    protected IList<JsonElement> Array(string name) =>
        _data.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array ? items.EnumerateArray().ToList() : [];

    protected static string Param(HttpRequest request, string name) => request.Query[name].LastOrDefault();

    protected static int IntParam(HttpRequest request, string name, int defaultValue, int min, int max)
    {
        var text = Param(request, name);
        if (text is null)
            return defaultValue;

        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
            throw InvalidParam(name);

        return value;
    }

    protected static long[] Ids(HttpRequest request, string name)
    {
        var ids = Param(request, name).Split(',').Select(id => long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : -1).ToArray();
        if (ids.Any(id => id < 0))
            throw InvalidParam(name);

        return ids;
    }

    protected static DateTimeOffset DateParam(HttpRequest request, string name) =>
        DateTimeOffset.TryParse(Param(request, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : throw InvalidParam(name);

    protected static Route Match(string path, out string id)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var route in Routes)
        {
            var pattern = route.Pattern.Split('/', StringSplitOptions.RemoveEmptyEntries);
            id = null;
            if (pattern.Length != segments.Length)
                continue;

            var matches = true;
            for (var i = 0; i < pattern.Length && matches; i++)
            {
                if (pattern[i] == "{id}")
                    id = segments[i];
                else
                    matches = pattern[i] == segments[i];
            }

            if (matches && (id is null || route.Pattern.StartsWith("wc/v3/settings/", StringComparison.Ordinal) || id.All(char.IsAsciiDigit)))
                return route;
        }

        throw NoRoute();
    }

    protected static (string User, string Secret)? BasicCredentials(HttpRequest request)
    {
        var header = request.Headers.Authorization.LastOrDefault();
        if (header is null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = pair.IndexOf(':');
            return colon < 0 ? null : (pair[..colon], pair[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the credentials the data file holds: consumer key and secret (Basic or query) for wc/v3, which nothing
    /// reads without, and the WordPress user with an application password (Basic) for wp/v2. True when signed in.
    /// </summary>
    protected bool Authenticate(HttpRequest request, Route route)
    {
        var credentials = _data.GetProperty("credentials");
        var basic = BasicCredentials(request);
        if (route.Pattern.StartsWith("wc/v3/", StringComparison.Ordinal))
        {
            var (key, secret) = basic ?? (Param(request, "consumer_key"), Param(request, "consumer_secret"));
            if (string.IsNullOrEmpty(key))
                throw new RestError(401, "woocommerce_rest_cannot_view", "Sorry, you cannot list resources.");

            if (key != Str(credentials, "consumer_key"))
                throw new RestError(401, "woocommerce_rest_authentication_error", "Consumer key is invalid.");

            if (secret != Str(credentials, "consumer_secret"))
                throw new RestError(401, "woocommerce_rest_authentication_error", "Consumer secret is invalid.");

            return true;
        }

        if (basic is null || !route.Pattern.StartsWith("wp/v2/", StringComparison.Ordinal))
            return false;

        if (basic.Value.User != Str(credentials, "username"))
            throw new RestError(401, "invalid_username", "Unknown username. Check again or try your email address.");

        if (basic.Value.Secret.Replace(" ", string.Empty) != Str(credentials, "application_password").Replace(" ", string.Empty))
            throw new RestError(401, "incorrect_password", "The provided password is an invalid application password.");

        return true;
    }

    protected IEnumerable<JsonElement> FilterStatus(HttpRequest request, Route route, bool signedIn, IEnumerable<JsonElement> items)
    {
        var (defaultStatus, known) = StatusSets[route.Statuses];
        if (route.Statuses == "order")
            known = known.Concat(Array("wc/v3/orders/statuses").Select(status => Str(status, "slug"))).ToArray();

        var wanted = (Param(request, "status") ?? defaultStatus).Split(',');
        if (wanted.Any(status => !known.Contains(status)))
            throw InvalidParam("status");

        if (!signedIn && wanted.Any(status => !PublicStatuses.Contains(status)))
            throw new RestError(401, "rest_forbidden_status", "Status is forbidden.");

        return items.Where(item => wanted.Contains(Str(item, "status")) ||
                                   wanted.Any(status => status is "any" or "all") && Str(item, "status") != "trash");
    }

    protected IEnumerable<JsonElement> Filter(HttpRequest request, string name, IEnumerable<JsonElement> items)
    {
        if (name == "role")
        {
            var role = Param(request, name) ?? "customer";
            if (role != "all" && !Array("roles").Any(known => known.GetString() == role))
                throw InvalidParam(name);

            return items.Where(item => role == "all" || Str(item, "role") == role);
        }

        if (Param(request, name) is null)
            return items;

        switch (name)
        {
            case "parent":
            case "menus":
                var value = IntParam(request, name, 0, 0, int.MaxValue);
                return items.Where(item => Long(item, name) == value);
            case "include":
                var ids = Ids(request, name);
                return items.Where(item => ids.Contains(Long(item, "id") ?? 0));
            case "slug":
                var slugs = Param(request, name).Split(',');
                return items.Where(item => slugs.Contains(Str(item, "slug")));
            case "after":
                var after = DateParam(request, name);
                return items.Where(item => DateTimeOffset.Parse(Str(item, "date_created"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) > after);
            case "before":
                var before = DateParam(request, name);
                return items.Where(item => DateTimeOffset.Parse(Str(item, "date_created"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) < before);
            // Only orderby=id is accepted here; WordPress and WooCommerce also accept values such
            // as date and title, which get a 400 from this stub.
            case "orderby":
                //WordPress orders descending by default
                return Param(request, name) == "id" ? items.OrderByDescending(item => Long(item, "id")) : throw InvalidParam(name);
            default:
                return items;
        }
    }

    /// <summary>
    /// One WordPress page of the items, with the totals in X-WP-Total and X-WP-TotalPages.
    /// </summary>
    protected static object Page(HttpContext http, IEnumerable<JsonElement> items)
    {
        var list = items.ToList();
        var perPage = IntParam(http.Request, "per_page", 10, 1, 100);
        var page = IntParam(http.Request, "page", 1, 1, int.MaxValue);
        // Only the two total headers are set; WordPress also sends a Link header pointing at the
        // previous and next pages.
        http.Response.Headers["X-WP-Total"] = list.Count.ToString(CultureInfo.InvariantCulture);
        http.Response.Headers["X-WP-TotalPages"] = ((list.Count + perPage - 1) / perPage).ToString(CultureInfo.InvariantCulture);
        // A page past the end gives an empty list here, where WordPress post and page routes
        // answer it with a 400 rest_post_invalid_page_number error.
        return list.Skip((int)Math.Min(int.MaxValue, (long)(page - 1) * perPage)).Take(perPage).ToList();
    }

    protected object Answer(HttpContext http, string path)
    {
        // Only GET is answered; any other method gets rest_no_route, although the real WordPress
        // and WooCommerce REST APIs also take writes such as POST and DELETE.
        if (!HttpMethods.IsGet(http.Request.Method))
            throw NoRoute();

        var request = http.Request;
        var route = Match(path, out var id);
        var signedIn = Authenticate(request, route);
        if (route.NeedsUser && !signedIn)
            throw route.Pattern.EndsWith("/me", StringComparison.Ordinal)
                ? new RestError(401, "rest_not_logged_in", "You are not currently logged in.")
                : new RestError(401, "rest_cannot_view", "Sorry, you are not allowed to do that.");

        var context = Param(request, "context");
        if (context is not null && context is not ("view" or "embed" or "edit"))
            throw InvalidParam("context");

        if (context == "edit" && !signedIn)
            throw new RestError(401, "rest_forbidden_context", "Sorry, you are not allowed to edit posts in this post type.");

        var data = route.Data ?? route.Pattern;
        switch (route.Kind)
        {
            case Kind.Document:
                return !_data.TryGetProperty(data, out var document) ? throw NoRoute()
                    : id is null ? document
                    : document.TryGetProperty(id, out var part) ? part : throw NoRoute();

            case Kind.Item:
                var item = Array(data).FirstOrDefault(candidate => Str(candidate, "id") == id);
                if (item.ValueKind == JsonValueKind.Undefined)
                    throw new RestError(404, "rest_post_invalid_id", "Invalid post ID.");

                return signedIn || PublicStatuses.Contains(Str(item, "status"))
                    ? item
                    : throw new RestError(401, "rest_forbidden", "Sorry, you are not allowed to do that.");

            case Kind.Children:
                if (!Array(data).Any(parent => Str(parent, "id") == id))
                    throw new RestError(404, "woocommerce_rest_invalid_id", "Invalid ID.");

                return Page(http, _data.TryGetProperty(route.Pattern, out var children) && children.TryGetProperty(id, out var list)
                    ? list.EnumerateArray()
                    : []);

            case Kind.Redirects:
                //the Redirection plug-in pages from 0 and wraps its rows
                var perPage = IntParam(request, "per_page", 25, 1, 200);
                var page = IntParam(request, "page", 0, 0, int.MaxValue);
                var rules = Array(data);
                return new { items = rules.Skip((int)Math.Min(int.MaxValue, (long)page * perPage)).Take(perPage), total = rules.Count };

            default:
                IEnumerable<JsonElement> items = Array(data);
                if (route.Statuses is not null)
                    items = FilterStatus(request, route, signedIn, items);

                foreach (var filter in route.Filters)
                    items = Filter(request, filter, items);

                return Page(http, items);
        }
    }

    #endregion

    #region Methods

    public async Task HandleAsync(HttpContext http)
    {
        var path = http.Request.Path.Value ?? string.Empty;
        var response = http.Response;
        if (HttpMethods.IsGet(http.Request.Method) && _media.TryGetValue(path, out var file))
        {
            response.ContentType = ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";
            await response.Body.WriteAsync(file);
            return;
        }

        // Only the /wp-json prefix reaches the REST routes; WordPress also takes REST requests
        // given as a rest_route query parameter on the site root.
        if (path != "/wp-json" && !path.StartsWith("/wp-json/", StringComparison.Ordinal))
        {
            //the theme's own not-found page
            response.StatusCode = StatusCodes.Status404NotFound;
            response.ContentType = "text/html; charset=UTF-8";
            await response.WriteAsync("<!DOCTYPE html><html><body><h1>Page not found</h1></body></html>");
            return;
        }

        object body;
        try
        {
            body = Answer(http, path[8..]);
        }
        catch (RestError error)
        {
            response.Headers.Remove("X-WP-Total");
            response.Headers.Remove("X-WP-TotalPages");
            response.StatusCode = error.Status;
            body = new { code = error.Code, message = error.Message, data = new { status = error.Status } };
        }

        //URLs in the data name the site as {site}: the address this request came to
        var site = $"{http.Request.Scheme}://{http.Request.Host}";
        response.ContentType = "application/json; charset=UTF-8";
        await response.WriteAsync(JsonSerializer.Serialize(body, JsonOptions).Replace("{site}", site, StringComparison.Ordinal));
    }

    #endregion
}
