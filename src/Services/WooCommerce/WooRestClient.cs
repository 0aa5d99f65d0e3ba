/*
 * Sends REST requests to a configured WordPress/WooCommerce site and turns each reply into a
 * WooResponse, adapting to the site as it goes. Every call runs through SendAsync. It picks an
 * address form and an authentication mode from the site's shared HostState, waits in AcquireAsync
 * for a connection slot, sends, and parses the body with ParseResponse. It may then follow a www
 * redirect, switch to the rest_route address, switch to query-string credentials, or retry after a
 * delay. What it learns is written back to the HostState, so later requests for the same site
 * start with it, and the static helpers at the end report that remembered state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

/// <summary>
/// Hosts and ParameterRegex are static, so latency, throttling and discovered address forms are
/// shared by every instance in the process. The entry for a site is found by its normalized
/// configured URL.
/// </summary>
public class WooRestClient
{
    #region Fields

    /// <summary>
    /// Keyed case-insensitively on the normalized configured URL and never on a canonical address
    /// found later, so a site keeps one entry even after its address is rewritten. Entries are
    /// never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HostState> Hosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group 1 captures the parameter name and group 2 its raw value, which runs to the next
    /// ampersand or whitespace, so the same pattern works on full URLs and on log text.
    /// </summary>
    private static readonly Regex ParameterRegex = new(@"(oauth_csw|consumer_key|consumer_secret)=([^&\s]+)", RegexOptions.Compiled);
    protected readonly FNSLogger _fnsLogger;
    protected readonly HttpClient _httpClient;

    #endregion
    
    #region Ctor

    public WooRestClient(FNSLogger fnsLogger, HttpClient httpClient)
    {
        // There is no client-wide timeout. SendAsync gives each request its own timeout through a
        // linked token, which lets a timeout be told apart from cancellation by the caller.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // These defaults are set on the HttpClient passed in, so they apply to every request sent
        // through that client.
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", WooCommerceMigrationDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _fnsLogger = fnsLogger;
        _httpClient = httpClient;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// One throttle and capability state per shop, shared by every concurrent job.
    /// </summary>
    protected static HostState GetHost(string siteUrl)
    {
        // A null URL maps to the empty-string key, so all such calls share one state.
        return Hosts.GetOrAdd(siteUrl ?? string.Empty, _ => new HostState());
    }

    /// <summary>
    /// Values of matched parameters are URL-decoded, then masked. Values of up to 12 characters
    /// become "***". Longer values keep their first six and last four characters, so a 20-character
    /// key shows 6 characters, "***", then 4. Null or empty text is returned unchanged.
    /// </summary>
    public static string MaskSecrets(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        return ParameterRegex.Replace(text, match =>
        {
            var name = match.Groups[1].Value;
            var value = Uri.UnescapeDataString(match.Groups[2].Value);
            if (name == "oauth_signature" || name == "oauth_signature_method")
                return $"{name}=...";

            return $"{name}={(value.Length <= 12 ? "***" : value[..6] + "***" + value[^4..])}";
        });
    }

    /// <summary>
    /// SHA-256 hex of a string.
    /// </summary>
    public static string GetHash(string text)
    {
        // Null is hashed as empty text. Convert.ToHexString gives uppercase hex, two characters
        // per byte, so the result is always 64 characters long.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Shortens long text, noting its full length.
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        // Text of exactly maxLength characters is returned as is. Longer text keeps its first
        // maxLength characters and gains a line giving the original length, so the result ends up
        // longer than maxLength.
        return string.IsNullOrEmpty(text) || text.Length <= maxLength
            ? text
            : $"{text[..maxLength]}{Environment.NewLine}... ({text.Length} characters in total)";
    }

    /// <summary>
    /// Honours the server's Retry-After header when present, otherwise backs off exponentially.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        // A relative Retry-After delay wins and is capped at two minutes. An absolute date is
        // turned into a wait from now with the same cap, and a date already past is ignored.
        var retryAfter = response?.Headers.RetryAfter;
        if (retryAfter?.Delta > TimeSpan.Zero)
            return retryAfter.Delta.Value > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : retryAfter.Delta.Value;

        if (retryAfter?.Date > DateTimeOffset.UtcNow)
        {
            var until = retryAfter.Date.Value - DateTimeOffset.UtcNow;
            return until > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : until;
        }

        // Exponential fallback with the attempt clamped to 1..5: attempt 1 waits 2 s, attempt 3
        // waits 8 s, and attempt 5 or later waits 32 s.
        return TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempt, 1, 5)));
    }

    protected static string GetNamespace(WooApi api)
    {
        // An unknown API gives an empty namespace, and BuildBaseUrl then uses the route alone as
        // the path.
        return api switch
        {
            WooApi.WooCommerce => WooCommerceMigrationDefaults.WcNamespace,
            WooApi.WordPress => WooCommerceMigrationDefaults.WpNamespace,
            WooApi.Redirection => WooCommerceMigrationDefaults.RedirectionNamespace,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Both REST addressing forms: pretty permalinks (/wp-json/...) and the query-string
    /// fallback (/?rest_route=/...) for installs with plain permalinks.
    /// </summary>
    protected static string BuildBaseUrl(string siteUrl, WooApi api, string route, bool plainPermalinks,
        IList<KeyValuePair<string, string>> query)
    {
        // Route slashes are trimmed so "/products/" and "products" give the same path. TrimEnd
        // drops the slash left behind when the route is empty, leaving just the namespace.
        var ns = GetNamespace(api);
        var path = string.IsNullOrEmpty(ns)
            ? (route ?? string.Empty).Trim('/')
            : $"{ns}/{(route ?? string.Empty).Trim('/')}".TrimEnd('/');

        // In the plain-permalink form the caller's query list is changed in place: rest_route
        // becomes its first pair and the base URL is only the site root plus a slash. The caller
        // must therefore build the query string from this same list afterwards.
        if (plainPermalinks)
        {
            query.Insert(0, new KeyValuePair<string, string>("rest_route", $"/{path}"));
            return $"{siteUrl}/";
        }

        return $"{siteUrl}/{WooCommerceMigrationDefaults.RestBase}/{path}";
    }

    /// <summary>
    /// The canonical URL the host really answered on, or null when the request was not
    /// followed to a different hostname. Only the www <-> bare form is canonicalised,
    /// path and scheme must match: the discovered host is then trusted for every later
    /// request and the OAuth signature base URL.
    /// </summary>
    protected static string? GetRedirectedSiteUrl(string siteUrl, string requestUrl, Uri? finalUrl)
    {
        static string Bare(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? host[4..]
            : host;

        // If any URL is unparsable or the final one is not HTTP(S), no redirect is adopted.
        if (finalUrl is null || !finalUrl.IsAbsoluteUri ||
            (finalUrl.Scheme != Uri.UriSchemeHttp && finalUrl.Scheme != Uri.UriSchemeHttps) ||
            !Uri.TryCreate(siteUrl, UriKind.Absolute, out var configured) ||
            !Uri.TryCreate(requestUrl, UriKind.Absolute, out var requested))
            return null;

        // The hosts must match once www is stripped, so a redirect to another domain returns null.
        if (!string.Equals(Bare(finalUrl.Host), Bare(configured.Host), StringComparison.OrdinalIgnoreCase))
            return null;

        // The path must survive the redirect unchanged apart from a trailing slash, so redirects
        // to a different page (for example a login page) are not adopted.
        if (!string.Equals(finalUrl.AbsolutePath.TrimEnd('/'), requested.AbsolutePath.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
            return null;

        // Built from the final scheme and authority (lowercased, port kept) plus the configured
        // path, so an http to https switch is adopted together with the host form. Null is
        // returned when the result equals siteUrl, because nothing would change.
        var canonical = $"{finalUrl.Scheme}://{finalUrl.Authority.ToLowerInvariant()}{configured.AbsolutePath.TrimEnd('/')}";
        return string.Equals(canonical, siteUrl, StringComparison.OrdinalIgnoreCase) ? null : canonical;
    }

    protected static string BuildQueryString(IEnumerable<KeyValuePair<string, string>> query)
    {
        // Each key and value is encoded with WooOAuth.RawUrlEncode, null values become empty, and
        // the pairs stay in list order.
        return string.Join("&",
            query.Select(pair => $"{WooOAuth.RawUrlEncode(pair.Key)}={WooOAuth.RawUrlEncode(pair.Value ?? string.Empty)}"));
    }

    protected static void ParseResponse(WooResponse result, HttpResponseMessage response)
    {
        // Paging totals come from the WordPress headers. A missing or non-numeric header leaves
        // the default value.
        if (response.Headers.TryGetValues("X-WP-Total", out var total) &&
            int.TryParse(total.FirstOrDefault(), out var totalCount))
            result.Total = totalCount;

        if (response.Headers.TryGetValues("X-WP-TotalPages", out var totalPages) &&
            int.TryParse(totalPages.FirstOrDefault(), out var totalPageCount))
            result.TotalPages = totalPageCount;

        // Strips a byte order mark and leading whitespace that some hosts emit. An empty body
        // leaves Json undefined and IsHtml false.
        var body = result.Body?.TrimStart('\uFEFF', ' ', '\r', '\n', '\t') ?? string.Empty;
        if (body.Length == 0)
            return;

        // A quick test for a body that starts as JSON: an object, array, string, literal or
        // number.
        if (body[0] is '[' or '{' or '"' || body is "true" or "false" or "null" || char.IsDigit(body[0]))
        {
            try
            {
                // Clone is needed because the document is disposed at the end of this block and
                // its RootElement would no longer be usable.
                using var document = JsonDocument.Parse(body);
                result.Json = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                //some hosts print PHP warnings before the JSON payload
                var start = body.IndexOfAny(['{', '[']);
                // A second parse is tried only when a brace or bracket appears after position 0.
                // If the first one is at position 0, Json stays undefined and IsHtml stays false.
                if (start > 0)
                {
                    try
                    {
                        using var document = JsonDocument.Parse(body[start..]);
                        result.Json = document.RootElement.Clone();
                    }
                    catch (JsonException)
                    {
                        // Here HTML is assumed only if the body contains '<' anywhere.
                        result.IsHtml = body.Contains('<');
                    }
                }
            }
        }
        else
        {
            //the body does not start as JSON: salvage a payload preceded by other output
            //when it is identifiable
            var objectIndex = body.IndexOf('{');
            // An object is preferred over an array, so for output like "Notice: ... {...}" parsing
            // starts at the first '{'.
            if (objectIndex < 0)
                objectIndex = body.IndexOf('[');

            // A body that starts with '<' is treated as an HTML page even when it contains braces,
            // for example in inline scripts.
            if (objectIndex > 0 && !body.TrimStart().StartsWith('<'))
            {
                try
                {
                    using var document = JsonDocument.Parse(body[objectIndex..]);
                    result.Json = document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    // The salvage parse failed, so the body is treated as HTML.
                    result.IsHtml = true;
                }
            }
            else
                result.IsHtml = true;
        }

        // Error details are read only from failed responses whose body is an object, which is the
        // WordPress REST error shape with code and message members.
        if (!response.IsSuccessStatusCode && result.Json.ValueKind == JsonValueKind.Object)
        {
            result.ErrorCode = WooJson.Str(result.Json, "code");
            // WordPress error messages can contain HTML markup, so tags are stripped.
            result.ErrorMessage = StripTags(WooJson.Str(result.Json, "message"));
        }
    }

    protected static string? StripTags(string? text)
    {
        // Removes anything shaped like a tag, decodes HTML entities, then trims. Null or empty
        // text is returned unchanged.
        return string.IsNullOrEmpty(text)
            ? text
            : WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", string.Empty)).Trim();
    }

    /// <summary>
    /// Whether the authentication failure means the Authorization header never reached
    /// PHP (common with FastCGI) and the signature should go on the query string instead.
    /// </summary>
    protected static bool IsMissingAuthorizationHeader(WooResponse result)
    {
        // Only a 401 qualifies; a 403 carrying the same error code returns false.
        if (result.StatusCode != 401)
            return false;

        // Either one of the listed codes or a message that mentions the Authorization header is
        // enough.
        return result.ErrorCode is "woocommerce_rest_authentication_required"
            or "woocommerce_rest_cannot_view"
            or "woocommerce_rest_authentication_error"
            or "woocommerce_rest_not_logged_in"
               || result.ErrorMessage?.Contains("Authorization header", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Waits for a per-host slot, paces the request start and returns a releaser that
    /// frees the slot when the request (and its response body) is done.
    /// </summary>
    protected static async Task<IDisposable> AcquireAsync(HostState state, WooCommerceMigrationSettings settings,
        CancellationToken cancellationToken)
    {
        // A zero or negative SlowResponseMs falls back to 2500 ms.
        var slowThreshold = settings.SlowResponseMs > 0 ? settings.SlowResponseMs : 2500;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Locks the same object that Observe, Penalize and HostLease lock, so checking and
            // incrementing InFlight cannot interleave with a release.
            lock (state)
            {
                // A slow or penalised host gets a single slot. Otherwise ReadParallelism is
                // clamped to 1..8, so 0 gives 1 slot and 20 gives 8.
                var slots = state.EwmaMs > slowThreshold || state.PenaltyUntilUtc > DateTime.UtcNow
                    ? 1
                    : Math.Clamp(settings.ReadParallelism, 1, 8);

                if (state.InFlight < slots)
                {
                    state.InFlight++;
                    break;
                }
            }

            // Wakes when a lease is released, or after 250 ms so the limit is checked again as a
            // penalty expires or the average moves. The wait result is ignored because the loop
            // rechecks anyway.
            await state.Signal.WaitAsync(TimeSpan.FromMilliseconds(250), cancellationToken);
        }

        // From here the lease owns the slot.
        var releaser = new HostLease(state);
        try
        {
            //pace the request start, a little more while the host is slow or penalised
            var waitMs = Math.Clamp(settings.RequestDelayMs, 0, 10000);
            // For example, a RequestDelayMs of 200 waits 700 ms on a slow host, while 0 on a
            // normal host means no wait at all.
            if (state.EwmaMs > slowThreshold || state.PenaltyUntilUtc > DateTime.UtcNow)
                waitMs += 500;

            if (waitMs > 0)
                await Task.Delay(waitMs, cancellationToken);
        }
        catch
        {
            // If the pacing delay is cancelled, the slot is returned before the exception
            // propagates.
            releaser.Dispose();
            throw;
        }

        return releaser;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sends one WooCommerce REST request and returns the response.
    /// Secured shops get the consumer key and secret as Basic credentials; plain HTTP shops
    /// get an OAuth 1.0a signature. Missing Authorization headers, unreachable pretty
    /// permalinks and www redirects trigger one fallback attempt.
    /// </summary>
    public virtual async Task<WooResponse> SendAsync(WooCommerceMigrationSettings settings, WooRequest request,
        CancellationToken cancellationToken)
    {
        // The normalized configured URL is both the HostState key and the fallback address.
        var siteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl);
        if (string.IsNullOrEmpty(siteUrl))
            return new WooResponse { Error = "The migration site URL is not configured." };

        // These flags belong to this call only. A recursive fallback call starts with fresh flags,
        // and the shared state is what keeps it from repeating the same fallback.
        var state = GetHost(siteUrl);
        var failedAttempts = 0;
        var triedQueryString = false; //this specific request used the query-string fallback
        var triedRestRoute = false; //this specific request used the rest_route fallback
        var triedRedirect = false; //this specific request followed a hostname redirect

        // Each pass is one attempt. Following a redirect or retrying continues the loop, while the
        // rest_route and query-string fallbacks recurse.
        while (true)
        {
            //every attempt follows the host's current canonical address
            var effectiveUrl = state.CanonicalSiteUrl ?? siteUrl;
            // The scheme of the effective address decides the auth mode, so an https canonical
            // address moves the site from OAuth to credentials.
            var isHttps = effectiveUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

            // The list is rebuilt on every pass because BuildBaseUrl and signing add to it. Pairs
            // with null values are dropped.
            var query = new List<KeyValuePair<string, string>>();
            if (request.Query != null)
                query.AddRange(request.Query.Where(pair => pair.Value != null));

            // Read once so the URL and the signature of this attempt agree even if another job
            // changes the flag meanwhile.
            var plainPermalinks = state.PlainPermalinks;
            var baseUrl = BuildBaseUrl(effectiveUrl, request.Api, request.Route, plainPermalinks, query);

            string? authorization = null;
            var authMode = WooAuthMode.BasicHeader;

            // WooCommerce credentials are added only to non-anonymous WooCommerce calls.
            if (request.Api == WooApi.WooCommerce && !request.Anonymous)
            {
                // Over plain HTTP the consumer secret is not sent; an OAuth 1.0a signature is used
                // instead. With plain permalinks the signature base is the site address, and
                // rest_route is already in the query list it is given.
                if (!isHttps)
                {
                    authMode = WooAuthMode.OAuth1;
                    WooOAuth.Sign(request.Method.Method, plainPermalinks ? effectiveUrl : baseUrl, query,
                        settings.ConsumerKey?.Trim(), settings.ConsumerSecret?.Trim());
                }
                else if (settings.UseQueryStringAuth || state.UseQueryString)
                {
                    // Query-string credentials come either from the settings or from what was
                    // learned about this host.
                    authMode = WooAuthMode.QueryString;
                    query.Add(new KeyValuePair<string, string>("consumer_key", settings.ConsumerKey?.Trim()!));
                    query.Add(new KeyValuePair<string, string>("consumer_secret", settings.ConsumerSecret?.Trim()!));
                }
                else
                    authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                        $"{settings.ConsumerKey?.Trim()}:{settings.ConsumerSecret?.Trim()}"));
            }
            else if (request.Api is WooApi.WordPress or WooApi.Redirection &&
                     !request.Anonymous && MigrationSettingsService.HasWordPressCredentials(settings))
            {
                //application passwords are shown grouped as xxxx xxxx xxxx xxxx
                var password = settings.WordPressApplicationPassword.Replace(" ", string.Empty).Trim();
                // WordPress and Redirection calls get an application-password Basic header only
                // when WordPress credentials are configured; otherwise they go out
                // unauthenticated.
                authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    $"{settings.WordPressUsername.Trim()}:{password}"));
            }

            // Serialized after all auth parameters were added, so signature or credential pairs
            // end up in the URL.
            var queryString = BuildQueryString(query);
            // The separator depends on whether baseUrl already carries a '?'.
            var url = string.IsNullOrEmpty(queryString)
                ? baseUrl
                : baseUrl + (baseUrl.Contains('?') ? "&" : "?") + queryString;

            // The stored URL has the values of matched credential parameters masked.
            var result = new WooResponse
            {
                Method = request.Method.Method,
                Url = MaskSecrets(url),
                AuthMode = authMode
            };

            HttpResponseMessage? response = null;
            var canRetry = false;
            string? redirectedTo = null;
            var delay = TimeSpan.Zero;
            var stopwatch = new Stopwatch();

            //request start is paced per host; the slot is held while the response body is read
            using (await AcquireAsync(state, settings, cancellationToken))
            using (var httpRequest = new HttpRequestMessage(request.Method, url))
            {
                // The header is set for WordPress credentials, or for a WooCommerce key over HTTPS
                // when query-string mode is off.
                if (!string.IsNullOrEmpty(authorization))
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Basic", authorization);

                //Cancels the pending request after the configured timeout, while still
                //honouring the outer cancellation token.
                using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // One timeout covers both sending and reading the body.
                requestTimeout.CancelAfter(
                    TimeSpan.FromSeconds(WooCommerceMigrationDefaults.RequestTimeoutSeconds));
                stopwatch.Start();

                try
                {
                    // The body is read while the slot is held, so slow downloads count against the
                    // host's parallelism and the measured time.
                    response = await _httpClient.SendAsync(httpRequest, requestTimeout.Token);
                    result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                    stopwatch.Stop();

                    result.StatusCode = (int)response.StatusCode;
                    ParseResponse(result, response);

                    //sliding latency estimate so niceness adapts to the host while running
                    state.Observe(stopwatch.ElapsedMilliseconds);

                    //cross-host redirects rewrite the Authorization header away; this
                    //migration only talks to its configured WordPress install
                    var finalUrl = response.RequestMessage?.RequestUri;
                    // HttpClient updates RequestMessage.RequestUri to the final address after
                    // following redirects automatically, so any difference means a redirect
                    // happened.
                    if (finalUrl is not null && !string.Equals(finalUrl.ToString(), url, StringComparison.Ordinal))
                    {
                        //a www <-> bare host change is followed once and then sticky for
                        //the rest of the run
                        var redirect = GetRedirectedSiteUrl(effectiveUrl, url, finalUrl);
                        // A www-form redirect is adopted once per call. Any other redirect, or a
                        // second one, gives an error only when the response failed or had no JSON.
                        if (redirect is not null && !triedRedirect)
                            redirectedTo = redirect;
                        else if (!response.IsSuccessStatusCode || result.Json.ValueKind == JsonValueKind.Undefined)
                            result.Error = $"The request was redirected off the WordPress URL ({MaskSecrets(url)} -> {MaskSecrets(finalUrl.ToString())}).";
                    }

                    // Success needs both a 2xx status and parsed JSON, so a 2xx HTML page counts
                    // as a failure.
                    if (response.IsSuccessStatusCode && result.Json.ValueKind != JsonValueKind.Undefined)
                        result.IsSuccess = true;
                    else if (response.IsSuccessStatusCode)
                        result.Error = result.IsHtml
                            ? $"HTTP status {result.StatusCode}: the server returned a non-JSON body. A plugin security layer or image-optimiser may be blocking the script."
                            : "The server returned an unexpected response body.";
                    else
                    {
                        // For example: "...failed with HTTP status 401. Error: <message>
                        // (<code>)", where each part is left out when it is empty.
                        result.Error =
                            $"The WooCommerce REST API request failed with HTTP status {result.StatusCode}.{(string.IsNullOrEmpty(result.ErrorMessage) ? string.Empty : $" Error: {result.ErrorMessage}")}{(string.IsNullOrEmpty(result.ErrorCode) ? string.Empty : $" ({result.ErrorCode})")}";
                        // An HTML body with one of these statuses replaces the generic message.
                        if (result.IsHtml && result.StatusCode is 403 or 406 or 429 or 503)
                            result.Error = $"HTTP status {result.StatusCode}: a WordPress security plugin (for example iThemes Security) rejected the request before it could be authenticated.";
                    }

                    // Starts a penalty window, which limits the host to one slot and adds 500 ms
                    // of pacing.
                    if (result.StatusCode is 429 or 503)
                        state.Penalize();

                    // Retries 429 and 5xx responses. HTML 503 pages are retried only while fewer
                    // than two failures were counted before: three HTML 503s in a row give two
                    // retries, and the third is returned.
                    if (result.StatusCode == 429 || result.StatusCode >= 500 &&
                        (!result.IsHtml || result.StatusCode != 503 || failedAttempts < 2))
                    {
                        failedAttempts++;
                        // Retrying stops once the count reaches MaxAttemptsPerRequest.
                        canRetry = failedAttempts < WooCommerceMigrationDefaults.MaxAttemptsPerRequest;
                        // The response is passed in so a Retry-After header can set the delay.
                        delay = GetRetryDelay(response, failedAttempts);
                    }
                }
                catch (OperationCanceledException)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the linked timeout ends up here. Cancellation by the caller is not
                    // caught and propagates.
                    stopwatch.Stop();
                    // A timed-out attempt still feeds the average with its elapsed time, so a
                    // hanging host counts as slow.
                    state.Observe(stopwatch.ElapsedMilliseconds);
                    result.IsTimeout = true;
                    result.Error =
                        $"WooCommerce did not respond within the configured timeout ({WooCommerceMigrationDefaults.RequestTimeoutSeconds} seconds).";
                    failedAttempts++;
                    canRetry = failedAttempts < WooCommerceMigrationDefaults.MaxAttemptsPerRequest;
                    delay = GetRetryDelay(null, failedAttempts);
                }
                catch (HttpRequestException exception)
                {
                    // A network failure counts toward retries but does not feed the latency
                    // average.
                    stopwatch.Stop();
                    result.Error = $"The WooCommerce REST API request could not be completed: {exception.Message}";
                    failedAttempts++;
                    canRetry = failedAttempts < WooCommerceMigrationDefaults.MaxAttemptsPerRequest;
                    delay = GetRetryDelay(null, failedAttempts);
                }
            }

            // The stopwatch started after the slot and pacing delay, so the duration covers only
            // sending and reading.
            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
            //credentials are masked in the URL and the body before they are logged
            if (settings.showDebugInfo)
                await _fnsLogger.LogMessageAsync($"WooCommerce REST {result.Method} {result.Url} [{authMode}] -> {result.StatusCode} in {result.DurationMs} ms, total {result.Total}, pages {result.TotalPages}{Environment.NewLine}Body: {Truncate(MaskSecrets(result.Body), 20000)}" +
                    (string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Error: {result.Error}"));

            // A redirect is handled before any fallback. The loop continues at once, with no delay
            // and no failure counted, and the next pass uses the new canonical address from the
            // state.
            if (redirectedTo is not null)
            {
                triedRedirect = true;
                // Shared state: every later request to this site uses the canonical address.
                state.CanonicalSiteUrl = redirectedTo;
                response?.Dispose();

                await LogDebugAsync(settings, $"The configured address {siteUrl} redirects the WooCommerce REST API to {redirectedTo}. Requests now follow that canonical address.");
                continue;
            }

            //Pretty permalinks production installs often return 404 for the WordPress REST
            //entry point while the same API answers on the rest_route parameter URL.
            if (!result.IsSuccess && !plainPermalinks && !triedRestRoute && result.StatusCode == 404 &&
                result.Json.ValueKind == JsonValueKind.Undefined)
            {
                // A 404 without JSON means the /wp-json entry point itself did not answer. A
                // missing REST resource would come back as a JSON error instead.
                triedRestRoute = true;
                // The flag is set before recursing so the recursive call builds the rest_route
                // URL. Because plainPermalinks is then true there, it cannot re-enter this branch.
                state.PlainPermalinks = true;
                response?.Dispose();

                var viaRestRoute = await SendAsync(settings, request, cancellationToken);
                // Any JSON counts, even an error, because it shows the rest_route address reaches
                // the REST API.
                if (viaRestRoute.IsSuccess ||
                    viaRestRoute.Json.ValueKind != JsonValueKind.Undefined)
                {
                    await LogDebugAsync(settings, $"The pretty address {siteUrl}/wp-json is not reachable for this site, requests now use the rest_route query-string address.");
                    return viaRestRoute;
                }

                // Reverts the shared flag and returns the original 404.
                state.PlainPermalinks = false;
                return result;
            }

            //Query-string credentials are only sent over HTTPS, never over plain HTTP
            //where they cannot be protected.
            if (!result.IsSuccess && request.Api == WooApi.WooCommerce && isHttps && authMode == WooAuthMode.BasicHeader &&
                !triedQueryString && !request.Anonymous && IsMissingAuthorizationHeader(result))
            {
                // The recursive call runs in QueryString mode, and the authMode check stops it
                // from recursing again.
                triedQueryString = true;
                state.UseQueryString = true;
                response?.Dispose();

                var queryStringResult = await SendAsync(settings, request, cancellationToken);
                // Query-string mode is kept only on full success.
                if (queryStringResult.IsSuccess)
                {
                    await LogDebugAsync(settings, $"The Authorization header is removed by this server's PHP configuration. Using an HTTPS query string for all requests to {siteUrl}.");
                    return queryStringResult;
                }

                // Reverts the shared flag and returns the original 401.
                state.UseQueryString = false;
                return result;
            }

            // The request is either not retryable or out of attempts.
            if (!canRetry)
            {
                response?.Dispose();
                return result;
            }

            // Waits the computed delay before the next pass; cancellation during the wait throws.
            await Task.Delay(delay, cancellationToken);
            response?.Dispose();
            authorization = null;
            response = null;
            redirectedTo = null;
        }
    }

    /// <summary>
    /// Writes the message only when debug info is enabled in the settings.
    /// </summary>
    public virtual async Task LogDebugAsync(WooCommerceMigrationSettings settings, string message)
    {
        if (settings.showDebugInfo)
            await _fnsLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Performs a request and throws instead of returning an unsuccessful result.
    /// </summary>
    public virtual async Task<WooResponse> GetAsync(WooCommerceMigrationSettings settings, WooApi api, string route,
        IEnumerable<KeyValuePair<string, string>> query, CancellationToken cancellationToken, bool anonymous = false)
    {
        // A null query stays null, which SendAsync accepts.
        var result = await SendAsync(settings, new WooRequest
        {
            Api = api,
            Route = route,
            Query = query?.ToList(),
            Anonymous = anonymous
        }, cancellationToken);

        // The message is prefixed with namespace and route, and the full result travels with the
        // exception.
        if (!result.IsSuccess)
            throw new WooApiException($"{GetNamespace(api)}/{route}: {result.Error ?? "The request failed."}", result, null);

        return result;
    }

    /// <summary>
    /// Performs a request and returns the parsed JSON body.
    /// </summary>
    public virtual async Task<JsonElement> GetJsonAsync(WooCommerceMigrationSettings settings, WooApi api, string route,
        IEnumerable<KeyValuePair<string, string>> query, CancellationToken cancellationToken, bool anonymous = false)
    {
        // GetAsync throws on failure, and success requires parsed JSON, so the returned element is
        // never Undefined.
        var result = await GetAsync(settings, api, route, query, cancellationToken, anonymous);
        return result.Json;
    }

    /// <summary>
    /// How the WooCommerce REST API has been contacted (and remembered) for this site.
    /// </summary>
    public static WooAuthMode GetAuthMode(WooCommerceMigrationSettings settings)
    {
        // Uses the same rule as SendAsync for WooCommerce calls: an effective address without
        // https means OAuth1; otherwise query-string mode if configured or learned, else Basic.
        var siteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl);
        if (!GetEffectiveSiteUrl(settings).StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return WooAuthMode.OAuth1;

        return settings.UseQueryStringAuth || GetHost(siteUrl).UseQueryString
            ? WooAuthMode.QueryString
            : WooAuthMode.BasicHeader;
    }

    /// <summary>
    /// The base URL requests are actually sent to: the configured address, or the
    /// canonical form discovered for it during the job.
    /// </summary>
    public static string GetEffectiveSiteUrl(WooCommerceMigrationSettings settings)
    {
        var siteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl);
        // Falls back to the configured address until a redirect has been adopted.
        return GetHost(siteUrl).CanonicalSiteUrl ?? siteUrl;
    }

    public static bool UsesPlainPermalinks(WooCommerceMigrationSettings settings)
    {
        // True only after a rest_route fallback succeeded for this site and has not been reverted.
        return GetHost(MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl)).PlainPermalinks;
    }

    /// <summary>
    /// Sliding average response time of the site's host.
    /// </summary>
    public static int GetAverageResponseMs(WooCommerceMigrationSettings settings)
    {
        var siteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl);
        // Zero until the first response or timeout has been observed; fractions are truncated.
        return (int)GetHost(siteUrl).EwmaMs;
    }

    /// <summary>
    /// Per-host shared throttle state: latency estimate, penalty window, capability
    /// flags and the signal used to wake requests waiting for a connection slot.
    /// </summary>
    protected class HostState
    {
        /// <summary>
        /// Zero means no sample has been taken yet.
        /// </summary>
        public double EwmaMs { get; set; }
        /// <summary>
        /// The default value means no penalty is active.
        /// </summary>
        public DateTime PenaltyUntilUtc { get; set; }
        public bool UseQueryString { get; set; }
        public bool PlainPermalinks { get; set; }
        public string? CanonicalSiteUrl { get; set; }
        /// <summary>
        /// The number of slots held; it changes only under a lock on this instance.
        /// </summary>
        public int InFlight { get; set; }

        /// <summary>
        /// The count starts at 0 and each release adds one. A waiter that takes a stale count only
        /// rechecks the slots.
        /// </summary>
        public SemaphoreSlim Signal { get; } = new(0, int.MaxValue);

        /// <summary>
        /// Folds a response time into the sliding average (~5 sample memory).
        /// </summary>
        public void Observe(long milliseconds)
        {
            // The first sample is taken as is, then 80/20 blending: an average of 1000 ms and a
            // sample of 3000 ms give 1400 ms.
            lock (this)
                EwmaMs = EwmaMs <= 0 ? milliseconds : EwmaMs * 0.8 + milliseconds * 0.2;
        }

        public void Penalize()
        {
            // Each 429 or 503 restarts the window from now.
            lock (this)
                PenaltyUntilUtc = DateTime.UtcNow.Add(WooCommerceMigrationDefaults.ThrottlePenalty);
        }
    }

    /// <summary>
    /// Holds one InFlight slot taken in AcquireAsync until it is disposed.
    /// </summary>
    protected sealed class HostLease : IDisposable
    {
        private HostState? _state;

        public HostLease(HostState state)
        {
            _state = state;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: only the first call releases, so the catch in
            // AcquireAsync and a later using block cannot free two slots.
            var state = Interlocked.Exchange(ref _state, null);
            if (state is null)
                return;

            // Math.Max keeps the count from going negative.
            lock (state)
                state.InFlight = Math.Max(0, state.InFlight - 1);

            // Released outside the lock to wake one waiting request.
            state.Signal.Release();
        }
    }

    #endregion
}
