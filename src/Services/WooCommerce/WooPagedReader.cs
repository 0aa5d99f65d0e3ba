/*
 * Reads WooCommerce list endpoints through WooRestClient and returns the items as JSON elements.
 * ReadPagesAsync controls paging: it normalises the query and reads the first page alone. When
 * that response reports a total page count, it fetches up to eight later pages at once but still
 * yields them in page order. ReadPageAsync reports one recognised 400 error as null, which ends
 * iteration. ReadAllAsync collects every page, and CountAsync makes a single request for a total.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

public class WooPagedReader(WooRestClient client)
{
    protected readonly WooRestClient _client = client;

    protected virtual async Task<WooPage> ReadPageAsync(WooCommerceMigrationSettings settings, WooApi api, string route, IList<KeyValuePair<string, string>> query, int page, bool anonymous, CancellationToken cancellationToken)
    {
        // The query is copied because ReadPagesAsync passes the same list to calls that run at the
        // same time; only the copy gets this page's number.
        var pageQuery = new List<KeyValuePair<string, string>>(query)
        {
            new(c.a("Uu+/v2hcTd+/vb+9QO+/vT7vv73vv73vv73vv73vv71V77+9Ve+/ve+/vTRRCl9yI++/vTh7YO+/ve+/vWXvv714cFdGcD/Vpt+/ve+/ve+/vW3vv71n0JrZme+/vQLvv71977+977+977+9fW3vv73vv71l"), page.ToString(CultureInfo.InvariantCulture))
        };
        var response = await _client.SendAsync(settings, new WooRequest()
        {
            Api = api,
            Route = route,
            Query = pageQuery,
            Anonymous = anonymous
        }, cancellationToken);

        if (!response.IsSuccess)
        {
            // A 400 whose error code ends with one particular suffix returns null, which
            // ReadPagesAsync treats as the end of the data. Any other error throws.
            if (response.StatusCode == 400 && response.ErrorCode?.EndsWith(c.a("Uu+/vVw577+9QGE="), StringComparison.Ordinal) == true)
            {
                return null;
            }

            throw new WooApiException($"{route} response (page ={page}): {response.Error ?? c.a("Ue+/vVvvv71R77+977+9c1jvv71Z")}", response);
        }

        // An array response is used directly as the item list; any other shape is passed to
        // WooJson.Nodes.
        IList<JsonElement> items = response.Json.ValueKind == JsonValueKind.Array
            ? response.Json.EnumerateArray().ToList()
            : WooJson.Nodes(response.Json);

        return new WooPage()
        {
            Items = items,
            Page = page,
            Total = response.Total,
            TotalPages = response.TotalPages
        };
    }

    public virtual async Task<IList<JsonElement>> ReadAllAsync(WooCommerceMigrationSettings settings, WooApi api, string route, IEnumerable<KeyValuePair<string, string>> query, bool paged, bool orderById, bool anonymous, CancellationToken cancellationToken)
    {
        if (!paged)
        {
            var response = await _client.GetAsync(settings, api, route, query, cancellationToken, anonymous);

            return response.Json.ValueKind == JsonValueKind.Array
                ? response.Json.EnumerateArray().ToList()
                : WooJson.Nodes(response.Json);
        }

        var items = new List<JsonElement>();

        // Paged reads start at page 1, use the largest allowed page size and join the items in
        // page order.
        await foreach (var page in ReadPagesAsync(settings, api, route, query, WooCommerceMigrationDefaults.MaxPageSize, 1, orderById, anonymous, cancellationToken))
        {
            items.AddRange(page.Items);
        }

        return items;
    }

    public virtual async Task<int?> CountAsync(WooCommerceMigrationSettings settings, WooApi api, string route, IEnumerable<KeyValuePair<string, string>> query, bool anonymous, CancellationToken cancellationToken)
    {
        var countQuery = new List<KeyValuePair<string, string>>();
        if (query != null)
        {
            // Three keys are removed from the caller's query and two fixed parameters are added
            // before the single request.
            countQuery.AddRange(query.Where(pair => pair.Key != c.a("UO+/ve+/vUnvv70rXg==") && pair.Key != c.a("Uu+/ve+/ve+/ve+/ve+/ve+/ve+/vVBWfw==") && pair.Key != c.a("RFM377+9my/vv70=")));
        }

        countQuery.Add(new KeyValuePair<string, string>(c.a("RSA="), c.a("Uw==")));
        countQuery.Add(new KeyValuePair<string, string>(c.a("Uu+/ve+/vQYO77+9"), c.a("Ufwyw9yJ")));

        var response = await _client.GetAsync(settings, api, route, countQuery, cancellationToken, anonymous);

        // A reported total is returned as is. Without one, an empty array means zero, and anything
        // else returns null for unknown.
        if (response.Total.HasValue)
        {
            return response.Total;
        }

        return response.Json.ValueKind == JsonValueKind.Array && response.Json.GetArrayLength() == 0
            ? 0
            : null;
    }

    public virtual async IAsyncEnumerable<WooPage> ReadPagesAsync(WooCommerceMigrationSettings settings, WooApi api, string route, IEnumerable<KeyValuePair<string, string>> query, int pageSize, int startPage, bool orderById, bool anonymous, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // For example, 0 becomes 1, and any value above MaxPageSize becomes MaxPageSize.
        pageSize = Math.Clamp(pageSize, 1, WooCommerceMigrationDefaults.MaxPageSize);
        var pageQuery = new List<KeyValuePair<string, string>>();

        if (query != null)
        {
            pageQuery.AddRange(query.Where(pair => pair.Key != c.a("Uu+/ve+/ve+/ve+/ve+/vVw4") && pair.Key != c.a("Uu+/vVVRWe+/vU8=")));
        }

        pageQuery.Add(new KeyValuePair<string, string>(c.a("Uu+/ve+/vWA="), pageSize.ToString(CultureInfo.InvariantCulture)));

        // The two ordering parameters are added only when requested, and they are skipped if the
        // query already holds the checked key.
        if (orderById && !pageQuery.Any(pair => pair.Key == c.a("RSTvv73vv73vv70=")))
        {
            pageQuery.Add(new(c.a("Uu+/vQHvv73vv73vv70="), c.a("Vg==")));
            pageQuery.Add(new(c.a("Uu+/ve+/vQjvv70="), c.a("SA==")));
        }

        var page = Math.Max(1, startPage);
        // The first page is read alone, with the caller's token, to learn TotalPages before
        // deciding how many pages to fetch ahead; null yields nothing.
        var firstPage = await ReadPageAsync(settings, api, route, pageQuery, page, anonymous, cancellationToken);

        if (firstPage == null)
        {
            yield break;
        }

        firstPage.PageSize = pageSize;
        // The first page is yielded even when empty, so callers still receive Total and
        // TotalPages.
        yield return firstPage;

        if (firstPage.Items.Count == 0)
        {
            yield break;
        }

        var knownTotalPages = firstPage.TotalPages;
        if (knownTotalPages.HasValue && page >= knownTotalPages.Value)
        {
            yield break;
        }

        if (!knownTotalPages.HasValue && firstPage.Items.Count < pageSize)
        {
            yield break;
        }

        // Reads run in parallel only when the page count is known. Without it, each page must
        // arrive before the reader can tell whether another exists.
        var workerCount = knownTotalPages.HasValue
            ? Math.Clamp(settings.ReadParallelism, 1, 8)
            : 1;

        // The FIFO queue keeps pages in order while requests overlap. For example, with TotalPages
        // 5 and parallelism 3, pages 2, 3 and 4 start; page 2 is yielded and page 5 queued; then
        // 3, 4 and 5 follow and iteration stops after 5.
        var pending = new Queue<Task<WooPage>>();
        var nextPage = page + 1;
        // The linked source lets the finally block cancel pending reads without cancelling the
        // caller's token.
        using var prefetchCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            while (true)
            {
                while (pending.Count < workerCount && (!knownTotalPages.HasValue || nextPage <= knownTotalPages.Value))
                {
                    pending.Enqueue(ReadPageAsync(settings, api, route, pageQuery, nextPage++, anonymous, prefetchCancellation.Token));
                }

                if (pending.Count == 0)
                {
                    yield break;
                }

                var nextWooPage = await pending.Dequeue();

                // A null or empty page ends the sequence, and pages already requested after it are
                // left pending.
                if (nextWooPage == null || nextWooPage.Items.Count == 0)
                {
                    yield break;
                }

                nextWooPage.PageSize = pageSize;
                yield return nextWooPage;

                if (knownTotalPages.HasValue && nextWooPage.Page >= knownTotalPages.Value)
                {
                    yield break;
                }

                if (!knownTotalPages.HasValue && nextWooPage.Items.Count < pageSize)
                {
                    yield break;
                }
            }
        }
        finally
        {
            // Runs when iteration ends, when the consumer stops early, or when an error is thrown.
            // It cancels outstanding reads, and each continuation reads the abandoned task's
            // exception so that faults are observed.
            prefetchCancellation.Cancel();

            foreach (var abandoned in pending)
            {
                _ = abandoned.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }
}

public class WooPage
{
    public int Page { get; set; }

    /// <summary>
    /// ReadPagesAsync sets this to the clamped size after each read; ReadPageAsync leaves it unset.
    /// </summary>
    public int PageSize { get; set; }

    public int? TotalPages { get; set; }

    public int? Total { get; set; }

    public string Cursor { get; set; }

    public IList<JsonElement> Items { get; set; } = [];
}
