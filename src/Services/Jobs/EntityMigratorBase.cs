/*
 * Supplies the shared machinery that concrete migrators build on. Extraction pages a WooCommerce
 * source into staging rows and saves the cursor and count after each page, so a restarted step
 * resumes from there. Loading walks pending staging rows in batches, hands each row to a per-row
 * callback, and records the outcome on the row and on the step counters. Both phases poll
 * run-level cancel and pause flags through the run service; every step save also writes a
 * heartbeat. The remaining helpers share state through the MigrationContext: its Bag, its
 * WarnedOnce set and its GetOrAddAsync cache.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Media;
using Nop.Services.Tax;
using Customer = Nop.Core.Domain.Customers.Customer;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Provides the shared pipeline machinery for entity migrators:
/// chunked extraction into the staging table, staging-to-Nop mapping with
/// map-driven idempotency, and the load phase.
/// </summary>
public abstract class EntityMigratorBase : IEntityMigrator
{
    protected readonly MigrationServices _services;
    /// <summary>
    /// JSON property name that MarkChildrenError writes into a staged record, so the loader can
    /// tell that the record's children could not be read.
    /// </summary>
    protected const string ChildrenErrorKey = "fns_children_error";

    protected EntityMigratorBase(
        MigrationServices services)
    {
        _services = services;
    }

    /// <summary>
    /// Drives Requirement, CountAsync and the default StepType stamped on staged rows.
    /// </summary>
    public abstract MigrationStepType StepType { get; }

    /// <summary>
    /// Looks up the default requirement in the step registry by StepType; override it to give a
    /// migrator a different requirement.
    /// </summary>
    public virtual StepRequirement Requirement => MigrationSteps.GetRequirement(StepType);

    /// <summary>
    /// Persists the current step state.
    /// </summary>
    protected async Task SaveStepAsync(
        MigrationContext context)
    {
        // Saves progress and refreshes the run's control flags in one place.
        await _services.RunService.UpdateStepAsync(context.Step);

        // Chaining the heartbeat here makes every step save also write the run row and reload the
        // control flags.
        await HeartbeatAsync(context);
    }

    /// <summary>
    /// Persists the run row together with the cancellation and pause request
    /// flags written by other sessions.
    /// </summary>
    protected async Task HeartbeatAsync(
        MigrationContext context)
    {
        (bool cancel, bool pause) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        // The flags come fresh from storage and are copied in before the run row is written back.
        // Otherwise a cancel or pause set by another session would be overwritten by the stale
        // in-memory values.
        context.Run.CancelRequested = cancel;
        context.Run.PauseRequested = pause;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        // LoadRootsAsync compares this timestamp against the heartbeat interval to decide when to
        // send an extra heartbeat in the middle of a batch.
        context.LastHeartbeatUtc = DateTime.UtcNow;

        // With no current step the run keeps its previous CurrentStepTypeId.
        if (context.Step != null)
        {
            context.Run.CurrentStepTypeId = context.Step.StepTypeId;
        }

        await _services.RunService.UpdateRunAsync(context.Run);
    }

    /// <summary>
    /// Throws when cancellation or a pause has been requested; checks are rate limited.
    /// </summary>
    protected async Task CheckRequestsAsync(
        MigrationContext context,
        bool force = false)
    {
        // The local token is checked on every call without any throttle, so an in-process
        // cancellation is seen at once even when the database poll below is skipped.
        context.CancellationToken.ThrowIfCancellationRequested();

        // Unless forced, the database is polled at most once per five seconds. For example, a call
        // made three seconds after the last check returns here without reading anything.
        if (!force
            && (DateTime.UtcNow - context.LastRequestCheckUtc) < TimeSpan.FromSeconds(5))
        {
            return;
        }

        // The timestamp is set before the read, so a read that throws still starts a new
        // five-second window.
        context.LastRequestCheckUtc = DateTime.UtcNow;

        (bool cancel, bool pause) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        // When both flags are set, cancel takes precedence over pause.
        if (cancel)
        {
            throw new MigrationCancelledException();
        }

        if (pause)
        {
            throw new MigrationPausedException();
        }
    }

    /// <summary>
    /// Aborts the step when the configured failure threshold is exceeded.
    /// </summary>
    protected static void CheckErrorThreshold(
        MigrationContext context)
    {
        MigrationStep step = context.Step;
        int threshold = context.Settings.FailOnErrorThresholdPercent;

        // A threshold of 100 or more turns the check off. Too few processed rows are also ignored,
        // so a couple of early failures cannot abort the step.
        if (threshold >= 100 || step.Processed < WooCommerceMigrationDefaults.ErrorThresholdMinimumProcessed)
        {
            return;
        }

        // Decimal arithmetic avoids integer truncation of the percentage. With threshold 10 and 50
        // processed rows, 6 failures is 12% and aborts the step, while 5 failures is exactly 10%
        // and does not, because the comparison is strictly greater.
        if ((decimal)step.Failed * 100 / step.Processed > threshold)
        {
            throw new MigrationStepAbortedException(
                $"{step.Failed} of {step.Processed} rows failed (threshold {threshold}%).");
        }
    }

    #region Logging

    protected Task LogAsync(
        MigrationContext context,
        MigrationLogLevel level,
        string message,
        string details = null,
        WooEntityType? entityType = null,
        string sourceKey = null,
        int nopEntityId = 0)
    {
        // The step may be null outside a step, in which case the entry carries no step type.
        return _services.LogService.LogAsync(context.Settings,
            context.Run.Id,
            context.Step?.StepType,
            level,
            message,
            details,
            entityType,
            sourceKey,
            nopEntityId);
    }

    protected Task WarnAsync(MigrationContext context,
        string message,
        WooEntityType? entityType = null,
        string sourceKey = null,
        int nopEntityId = 0)
    {
        // Warnings carry no details text; only the message and the optional entity reference are
        // passed through.
        return LogAsync(context, MigrationLogLevel.Warning, message, entityType: entityType, sourceKey: sourceKey, nopEntityId: nopEntityId);
    }

    /// <summary>
    /// Logs a warning once per run. The key distinguishes the check group.
    /// </summary>
    protected async Task WarnOnceAsync(MigrationContext context,
        string key,
        string message)
    {
        // Add returns false for a key already present, so only the first call with a given key
        // writes the warning.
        if (context.WarnedOnce.Add(key))
        {
            await WarnAsync(context, message);
        }
    }

    #endregion

    #region Extraction

    /// <summary>
    /// Switches a step to the extracting state.
    /// </summary>
    protected async Task BeginExtractAsync(
        MigrationContext context)
    {
        MigrationStep step = context.Step;

        // Only a Pending step is reset. A step that is already Extracting, as on resume, keeps its
        // Extracted count and cursor, so ExtractPagedAsync continues from them.
        if (step.Status != MigrationStepStatus.Pending)
        {
            return;
        }

        step.Status = MigrationStepStatus.Extracting;
        // The ??= keeps the original start time when a step is restarted.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.Extracted = 0;
        step.ExtractCursor = null;
        step.Message = null;

        await SaveStepAsync(context);
    }

    /// <summary>
    /// Completes extraction for a step.
    /// </summary>
    protected async Task EndExtractAsync(
        MigrationContext context,
        int? extracted = null)
    {
        MigrationStep step = context.Step;

        // Passing null keeps the count that ExtractPagedAsync accumulated page by page.
        if (extracted != null)
        {
            step.Extracted = extracted.Value;
        }

        step.Status = MigrationStepStatus.Extracted;
        step.Message = null;

        await SaveStepAsync(context);
    }

    /// <summary>
    /// Creates a new pending staging row.
    /// </summary>
    protected static MigrationStaging NewRow(
        MigrationContext context,
        WooEntityType entityType,
        string key,
        string parentKey = null,
        int position = 0,
        string json = null,
        MigrationStepType? stepType = null)
    {
        // Both keys pass through WooKey.StagingKey. A missing payload becomes an empty JSON
        // object. The stepType argument lets a migrator stage rows under another step's type.
        return new MigrationStaging
        {
            RunId = context.Run.Id,
            StepType = stepType ?? context.Step.StepType,
            EntityType = entityType,
            SourceKey = WooKey.StagingKey(key),
            ParentKey = WooKey.StagingKey(parentKey),
            SortOrder = position,
            Json = json ?? "{}",
            Status = StagingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Runs the per-item work across a bounded number of parallel tasks,
    /// keeping results in the original order.
    /// </summary>
    protected static async Task<IList<TResult>> ParallelAsync<TItem, TResult>(
        IList<TItem> items,
        int parallelism,
        Func<TItem, int, Task<TResult>> function,
        CancellationToken cancellationToken)
    {
        // Results are written by input index, so the output order matches the input order whatever
        // order the tasks finish in.
        TResult[] results = new TResult[items.Count];

        // An empty input returns the empty array without creating a semaphore or any tasks.
        if (items.Count == 0)
        {
            return results;
        }

        using SemaphoreSlim gate = new(Math.Clamp(parallelism, 1, 16));

        // All tasks start at once, but the semaphore, clamped to 1–16 slots, limits how many run
        // the function at the same time. For example, a parallelism of 0 becomes 1 and a
        // parallelism of 40 becomes 16. If any call throws, WhenAll surfaces that exception after
        // the other tasks finish.
        await Task.WhenAll(items.Select(async (item, index) =>
        {
            // The wait sits outside the try, so Release only follows a successful acquire; a
            // cancellation during the wait releases nothing.
            await gate.WaitAsync(cancellationToken);

            try
            {
                results[index] = await function(item, index);
            }
            finally
            {
                // Releasing in finally frees the slot even when the item's function throws.
                gate.Release();
            }
        }));

        return results;
    }

    /// <summary>
    /// Extracts a paginated WooCommerce collection into staging, one page at a
    /// time, resumably from the stored cursor. The cursor is applied with
    /// <paramref name="cursorPrefix"/> (when the same endpoint is paged more than
    /// once) to tell the passes apart.
    /// </summary>
    protected async Task<int> ExtractPagedAsync(
        MigrationContext context,
        WooFamily family,
        SourceFilter filter,
        Func<JsonElement, int, Task<IList<MigrationStaging>>> flatten,
        Func<IList<JsonElement>, Task<IList<JsonElement>>> preparePage = null,
        string cursorPrefix = null)
    {
        MigrationStep step = context.Step;
        WooCommerceMigrationSettings settings = context.Settings;
        // roots starts from the stored Extracted count. On resume, the position index passed to
        // flatten therefore continues after the records already staged.
        int roots = step.Extracted;

        // Adapts to a slow server.
        string pageSizeKey = $"ApiPageSize:{step.StepType}:{family}";
        // A page size halved earlier in this context is reused from the Bag under a key per step
        // and family. Otherwise the configured size is clamped between the minimum and maximum
        // page sizes.
        int pageSize = context.Bag.TryGetValue(pageSizeKey, out object value) && value is int size
            ? size
            : Math.Clamp(settings.ApiPageSize, WooCommerceMigrationDefaults.MinPageSize, WooCommerceMigrationDefaults.MaxPageSize);

        // The loop repeats only after a server-error retry with a smaller page size; a normal pass
        // returns from inside the try.
        while (true)
        {
            try
            {
                // The cursor is re-read on each attempt, so a retry resumes after the last page
                // that was saved.
                string cursor = step.ExtractCursor;

                if (!string.IsNullOrEmpty(cursorPrefix))
                {
                    // With a prefix, a stored cursor counts only if it begins with this pass's
                    // prefix and has text after it; anything else restarts this pass from the
                    // first page. For example, with prefix "b:", a stored "a:7" gives null and
                    // "b:7" gives "7".
                    cursor = cursor?.StartsWith(cursorPrefix, StringComparison.Ordinal) == true
                        && cursor.Length > cursorPrefix.Length
                        ? cursor.Substring(cursorPrefix.Length)
                        : null;
                }

                // The overlap check runs only when resuming, meaning a cursor exists or rows were
                // already counted.
                bool verifyFirstPage = !string.IsNullOrEmpty(cursor) || roots > 0;

                await foreach (WooPage page in context.Source
                    .ReadPagesAsync(settings, family, filter, cursor, pageSize, context.CancellationToken))
                {
                    IList<JsonElement> items = page.Items;

                    if (preparePage != null)
                    {
                        // preparePage may replace the item list. The prepared list is the one that
                        // gets flattened and counted.
                        items = await preparePage(items);
                    }

                    // start is captured per page, so each lambda sees a fixed base. With 200
                    // records already staged, the fourth item of the page gets position 203.
                    int start = roots;

                    IList<IList<MigrationStaging>> batches = await ParallelAsync(
                        items,
                        settings.ReadParallelism,
                        (item, index) => flatten(item, start + index),
                        context.CancellationToken);

                    // A null result from flatten stages nothing for that item. The rows stay in
                    // item order.
                    List<MigrationStaging> rows = batches
                        .Where(list => list != null)
                        .SelectMany(list => list)
                        .ToList();

                    // On resume, rows already staged for the first fetched page are removed so they are not staged twice.
                    if (verifyFirstPage)
                    {
                        verifyFirstPage = false;

                        // Only root rows, those with no parent key, supply the keys to delete. The
                        // scope covers every step type carried by the page's rows plus this step,
                        // because NewRow can stage rows under another step.
                        List<string> fetched = rows.Where(row => string.IsNullOrEmpty(row.ParentKey))
                            .Select(row => row.SourceKey)
                            .ToList();

                        MigrationStepType[] stepTypes = rows.Select(row => row.StepType)
                            .Append(step.StepType)
                            .Distinct()
                            .ToArray();

                        int removed = await _services.StagingService.DeleteByKeysAsync(context.Run.Id, stepTypes, fetched);

                        if (removed > 0)
                        {
                            await LogAsync(context,
                                MigrationLogLevel.Info,
                                $"Dropped {removed} staged record(s) left over from a previous filter.");
                        }
                    }

                    // The insert runs after the delete, so the fresh copies of the overlapping
                    // rows are kept.
                    await _services.StagingService.InsertBatchAsync(rows);

                    // The count grows by source items, not staged rows, so Extracted counts
                    // records read even when flatten staged nothing for some of them.
                    roots += items.Count;
                    step.Extracted = roots;
                    // The prefix is stored with the cursor, so the next resume recognises which
                    // pass it belongs to.
                    step.ExtractCursor = (cursorPrefix ?? string.Empty) + page.Cursor;
                    // For example, this gives "1,234 read…" when the source reports no total, and
                    // "1,234 of 5,000 read" when it does; the separators follow the current
                    // culture.
                    step.Message = page.Total == null
                        ? $"{roots:n0} read…"
                        : $"{roots:n0} of {page.Total.Value:n0} read";

                    // The page is committed before the pause or cancel check, so a request that
                    // throws here loses no staged work.
                    await SaveStepAsync(context);
                    await CheckRequestsAsync(context);
                }

                return roots;
            }
            catch (WooApiException exception) when (exception.IsServerError && pageSize > WooCommerceMigrationDefaults.MinPageSize)
            {
                pageSize = Math.Max(WooCommerceMigrationDefaults.MinPageSize, pageSize / 2);
                context.Bag[pageSizeKey] = pageSize;

                await LogAsync(context,
                    MigrationLogLevel.Warning,
                    $"The server could not answer in time ({exception.Message}); retrying with {pageSize} items per page.",
                    exception.Response?.FormatDetails());
            }
        }
    }

    /// <summary>
    /// Reads the child records of a parent record.
    /// </summary>
    protected Task<IList<JsonElement>> ReadChildrenAsync(
        MigrationContext context,
        WooFamily parent,
        long parentId,
        WooFamily child)
    {
        // The context's cancellation token is passed, so a run cancellation also stops an
        // outstanding child read.
        return context.Source.ReadChildrenAsync(context.Settings, parent, parentId, child, context.CancellationToken);
    }

    /// <summary>
    /// Reads child records, logging and returning <c>null</c> when they cannot
    /// be read; authentication and firewall errors still propagate.
    /// </summary>
    protected async Task<IList<JsonElement>> TryReadChildrenAsync(
        MigrationContext context,
        WooFamily parent,
        long parentId,
        WooFamily child,
        WooEntityType entityType,
        string key)
    {
        try
        {
            // The null return lets a caller tell a failed read from an empty child list, and then
            // record the failure with MarkChildrenError.
            return await ReadChildrenAsync(context, parent, parentId, child);
        }
        catch (WooApiException exception) when (!exception.IsAuthenticationError && !exception.IsFirewall)
        {
            await WarnAsync(context,
                $"Could not read '{child}' for {key}: {exception.Message}",
                entityType,
                key);

            return null;
        }
    }

    /// <summary>
    /// Marks a record so the loader knows its children could not be read.
    /// </summary>
    protected static string MarkChildrenError(
        string json,
        WooFamily child)
    {
        // JSON that is not an object, such as an array, a scalar or a literal null, is returned
        // unchanged. JsonNode.Parse throws on malformed text.
        if (JsonNode.Parse(json) is not JsonObject node)
        {
            return json;
        }

        // The value is the child family's name, and it replaces any earlier marker. Re-serialising
        // may change the formatting of the original JSON.
        node[ChildrenErrorKey] = child.ToString();

        return node.ToJsonString();
    }

    #endregion

    #region Loading

    /// <summary>
    /// Drives the load phase: reads pending staging rows of the root types in
    /// batches and loads them one by one.
    /// </summary>
    /// <remarks>
    /// The rows can be read from another step's staging through
    /// <paramref name="sourceStep"/>, while the current step keeps the progress counters.
    /// </remarks>
    protected async Task LoadRootsAsync(
        MigrationContext context,
        WooEntityType[] rootTypes,
        int batchSize,
        Func<IList<MigrationStaging>, Task> prepareBatch,
        Func<MigrationStaging, JsonElement, Task<LoadResult>> loadOne,
        MigrationStepType? sourceStep = null)
    {
        MigrationStep step = context.Step;

        // The status is switched and saved only once; a resumed load that is already in Loading
        // skips the save.
        if (step.Status != MigrationStepStatus.Loading)
        {
            step.Status = MigrationStepStatus.Loading;
            step.Message = null;

            await SaveStepAsync(context);
        }

        while (true)
        {
            // A paused run picks up exactly where it stopped.
            await CheckRequestsAsync(context, true);

            // The query passes LastStagingId, which advances after every handled row, so each new
            // batch and any resumed load start after the last row that was handled.
            IList<MigrationStaging> batch = await _services.StagingService.GetPendingBatchAsync(
                context.Run.Id,
                sourceStep ?? step.StepType,
                rootTypes,
                step.LastStagingId,
                batchSize);

            // An empty batch is the only normal exit from the loop.
            if (!batch.Any())
            {
                break;
            }

            if (prepareBatch != null)
            {
                // prepareBatch runs once per batch before any row is loaded, so a migrator can
                // prefetch data for the whole batch.
                await prepareBatch(batch);
            }

            // Updated after every record rather than after every batch, so an
            // interrupted load stops next to the work rather than a batch before it.
            List<MigrationStaging> processed = [];

            try
            {
                foreach (MigrationStaging row in batch)
                {
                    // The token is checked per row, so cancellation stops the batch between rows.
                    context.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // A JSON parse failure falls to the general catch below and marks only
                        // this row as failed.
                        JsonElement element = WooJson.Parse(row.Json);

                        LoadResult result = await loadOne(row, element);

                        // The entity id and message are copied for every outcome, so even a loaded
                        // row can carry a note in Error.
                        row.NopEntityId = result.NopEntityId;
                        row.Error = result.Message;

                        // Inserted counts toward Succeeded and Updated toward Updated. Any other
                        // outcome marks the row Skipped.
                        switch (result.Outcome)
                        {
                            case LoadOutcome.Inserted:
                                row.Status = StagingStatus.Loaded;
                                step.Succeeded++;
                                break;
                            case LoadOutcome.Updated:
                                row.Status = StagingStatus.Loaded;
                                step.Updated++;
                                break;
                            default:
                                row.Status = StagingStatus.Skipped;
                                step.Skipped++;
                                break;
                        }
                    }
                    catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (MigrationStepSkippedException)
                    {
                        throw;
                    }
                    catch (Exception exception)
                    {
                        row.Status = StagingStatus.Failed;
                        row.Error = exception.Message;
                        step.Failed++;

                        await LogAsync(context,
                            MigrationLogLevel.Error,
                            $"{row.EntityType} '{row.SourceKey}': {exception.Message}",
                            $"{exception}{Environment.NewLine}{Environment.NewLine}{WooRestClient.Truncate(row.Json, 20_000)}",
                            row.EntityType,
                            row.SourceKey);
                    }

                    // Processed and LastStagingId advance whatever the outcome, so the next batch
                    // query does not pick up a failed row again.
                    step.Processed++;
                    step.LastStagingId = row.Id;
                    processed.Add(row);

                    // Long batches send heartbeats between rows, so the run does not look stalled
                    // before the batch finishes.
                    if ((DateTime.UtcNow - context.LastHeartbeatUtc) > WooCommerceMigrationDefaults.HeartbeatInterval)
                    {
                        await HeartbeatAsync(context);
                    }
                }
            }
            finally
            {
                // Only the rows handled so far are written, even when an exception ends the batch
                // early. Rows the loop did not reach stay pending for the next attempt.
                await _services.StagingService.UpdateAsync(processed);
                await SaveStepAsync(context);
            }

            // The threshold is checked after the batch and counters are saved, so an abort leaves
            // the stored counts consistent.
            CheckErrorThreshold(context);
        }
    }

    /// <summary>
    /// Decides whether a migrated record should be updated.
    /// </summary>
    protected static bool ShouldUpdate(
        MigrationContext context,
        MigrationMap map,
        DateTime? updatedAtUtc,
        string contentHash)
    {
        // A record with no map has never been migrated, so it is always written.
        if (map == null)
        {
            return true;
        }

        // Mapped but never updated: a previous run stopped before loading the record.
        if (string.IsNullOrEmpty(map.ContentHash))
        {
            return true;
        }

        // With overwriting disabled, a mapped and completed record is never touched again.
        if (!context.Settings.OverwriteExisting)
        {
            return false;
        }

        // A record is skipped only when UpdateOnlyChanged is on, a hash is supplied, the hash
        // equals the stored one ignoring case, and the source has no timestamp or it is not newer
        // than the stored one. For example, with equal hashes, a source time equal to the stored
        // time skips the record, a later source time updates it, and a stored time that is missing
        // while the source time is present also updates it.
        if (context.Settings.UpdateOnlyChanged
            && !string.IsNullOrEmpty(contentHash)
            && string.Equals(map.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase)
            && (updatedAtUtc == null
                || (map.SourceModifiedUtc != null && updatedAtUtc.Value <= map.SourceModifiedUtc.Value)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Applies the configured store mapping to an entity.
    /// </summary>
    protected async Task SaveStoreMappingAsync<TEntity>(
        MigrationContext context,
        TEntity entity)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        // The mapping applies only when the setting is on and the entity is flagged as limited to
        // stores. It then maps to the single target store in the context.
        if (!context.Settings.LimitToTargetStore || !entity.LimitedToStores)
        {
            return;
        }

        await _services.StoreMappingService.SaveStoreMappingsAsync(entity, new[] { context.StoreId });
    }

    #endregion

    #region Customer helpers

    /// <summary>
    /// Finds a customer by email, preferring an active record over a deleted one.
    /// </summary>
    protected async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        // A blank email returns null without any query.
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        Customer customer = await _services.CustomerService.GetCustomerByEmailAsync(email);

        // A missing customer, or one that is not deleted, is returned as found.
        if (customer == null || !customer.Deleted)
        {
            return customer;
        }

        // For a deleted hit, the first of up to 20 search results whose email matches ignoring
        // case is returned; when none match, the deleted customer is returned.
        return (await _services.CustomerService.GetAllCustomersAsync(email: email, pageSize: 20))
            .FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase))
            ?? customer;
    }

    /// <summary>
    /// Returns a guest for an email address, creating one the first time the
    /// address is migrated so repeated runs do not multiply accounts.
    /// </summary>
    /// <remarks>
    /// A registered account with the same email is reused instead of creating a guest.
    /// </remarks>
    protected async Task<Customer> GetOrCreateGuestByEmailAsync(
        MigrationContext context,
        string email,
        string name,
        string firstName,
        string lastName,
        string phone,
        DateTime? createdOnUtc,
        string adminComment,
        string placeholderKey = null)
    {
        // Trimming and lowercasing make the email-based slug and key identical across runs
        // whatever the source's casing.
        email = email?.Trim().ToLowerInvariant();

        // An address that fails validation is treated the same as no email at all.
        bool hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);

        // A customer already migrated for this email is reused.
        if (hasEmail)
        {
            // The first lookup goes through the slug saved at the end of this method. A map whose
            // entity id is 0, or one that points at a deleted customer, falls through to the key
            // lookup.
            MigrationMap byEmail = await _services.MapService.GetBySlugAsync(context.StoreId, WooEntityType.Customer, email);

            Customer migrated = byEmail is { NopEntityId: not 0 }
                ? await _services.CustomerService.GetCustomerByIdAsync(byEmail.NopEntityId)
                : null;

            if (migrated is { Deleted: false })
            {
                return migrated;
            }
        }
        else if (!string.IsNullOrEmpty(placeholderKey))
        {
            // Without a valid email, a placeholder address built from the key keeps
            // the guest stable across runs.
            email = $"guest+{placeholderKey}@{WooCommerceMigrationDefaults.PlaceholderEmailDomain}";
        }
        else
        {
            // With neither a valid email nor a placeholder key, the customer is identified by name
            // alone.
            email = null;
        }

        // Real and placeholder addresses both produce a guest key. Otherwise the key uses the
        // first 32 characters of a hash of the name, so guests with the same name share one
        // customer, and so do all guests with an empty name.
        string key = hasEmail || email != null
            ? WooKey.ForGuest(email)
            : WooKey.For("custometomer", "noemailx" + WooRestClient.GetHash(name ?? string.Empty).Substring(0, 32).ToLowerInvariant());

        // A mapped customer that still exists is returned. A deleted one, or a missing map, leads
        // to creating or adopting a customer.
        MigrationMap map = await _services.MapService.GetAsync(context.StoreId, key);

        Customer existing = map == null
            ? null
            : await _services.CustomerService.GetCustomerByIdAsync(map.NopEntityId);

        if (existing is { Deleted: false })
        {
            return existing;
        }

        // This flag is recorded on the map to show whether the plugin created the customer or
        // adopted an existing one.
        bool createdByPlugin = true;

        // A store account is searched for only with a real email; a placeholder address is never
        // looked up.
        Customer customer = hasEmail ? await GetCustomerByEmailAsync(email) : null;

        // A registered account with this email is reused; otherwise a new guest is created.
        if (customer is { Deleted: false }
            && await _services.CustomerService.IsRegisteredAsync(customer))
        {
            // A live registered account is adopted and mapped. A guest account found by email is
            // not reused; a new guest is inserted instead.
            createdByPlugin = false;
        }
        else
        {
            // The full name is split only when both parts are empty, so a source that supplies
            // either part keeps it.
            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            {
                (firstName, lastName) = NameHelper.Split(name);
            }

            // The guest is inserted first and then filled in and saved, so creating one takes two
            // writes.
            customer = await _services.CustomerService.InsertGuestCustomerAsync();

            // A real address is kept in the admin comment rather than on the guest account.
            customer.Email = hasEmail || string.IsNullOrEmpty(email)
                ? null
                : CommonHelper.EnsureMaximumLength(email, 1000);

            // Every text field is capped at 1,000 characters.
            customer.FirstName = CommonHelper.EnsureMaximumLength(firstName, 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(lastName, 1000);
            customer.Phone = CommonHelper.EnsureMaximumLength(phone, 1000);
            customer.RegisteredInStoreId = context.StoreId;
            // The creation date comes from the source, falling back to the current time, and the
            // last activity is set to the same value.
            customer.CreatedOnUtc = createdOnUtc ?? DateTime.UtcNow;
            customer.LastActivityDateUtc = customer.CreatedOnUtc;
            // A real address goes only into the admin comment as an extra line; the account's
            // Email field holds only a placeholder address.
            customer.AdminComment = hasEmail ? $"{adminComment}{Environment.NewLine}E-mail: {email}" : adminComment;

            await _services.CustomerService.UpdateCustomerAsync(customer);
        }

        // The slug is stored only for real emails. It is what the first lookup in this method
        // finds on the next call.
        await _services.MapService.SaveAsync(
            context.StoreId,
            WooEntityType.Customer,
            key,
            WooCommerceMigrationDefaults.ExternalNameGuest,
            customer.Id,
            context.Run.Id,
            createdByPlugin: createdByPlugin,
            slug: hasEmail ? email : null);

        return customer;
    }

    #endregion

    #region Bookkeeping

    /// <summary>
    /// Resolves a source tax class to a nop tax category id and creates the category when no match
    /// exists.
    /// </summary>
    protected async Task<int> GetTaxCategoryIdAsync(
        MigrationContext context,
        string taxClass)
    {
        WooCommerceMigrationSettings settings = context.Settings;

        // In UseDefault mode the tax class is ignored entirely.
        if (settings.TaxClassMode == TaxClassMode.UseDefault)
        {
            return settings.DefaultTaxCategoryId;
        }

        // A blank class maps to the default slug; any other class is trimmed and lowercased.
        string slug = string.IsNullOrWhiteSpace(taxClass) ? WooCommerceMigrationDefaults.TaxClassDefault : taxClass.Trim().ToLowerInvariant();

        // The result is cached per slug in the context, so the lookups and any warning happen once
        // per slug.
        return await context.GetOrAddAsync($"taxcategory:{slug}", async () =>
        {
            // When the source store's classes were not loaded, an empty list is used.
            IList<(string Slug, string Name)> taxClasses = context.Store?.TaxClasses ?? [];

            // FirstOrDefault on a value tuple returns the default tuple when nothing matches, so
            // Name is null in that case.
            string name = taxClasses
                .FirstOrDefault(item => string.Equals(item.Slug, slug, StringComparison.OrdinalIgnoreCase))
                .Name;

            // A tax class the source store does not know falls back to the default category.
            if (string.IsNullOrEmpty(name) && slug != WooCommerceMigrationDefaults.TaxClassDefault && taxClasses.Any())
            {
                // The warning and fallback apply only when the class list was loaded. With an
                // empty list, an unknown slug becomes its own category name further down.
                await WarnOnceAsync(context,
                    $"taxclass-missing:{slug}",
                    $"Tax class '{slug}' was not found in the source store; the default tax category is used.");

                return settings.DefaultTaxCategoryId;
            }

            // The default slug gets the standard name. An unmatched slug is used as the name.
            name ??= slug == WooCommerceMigrationDefaults.TaxClassDefault ? WooCommerceMigrationDefaults.TaxClassStandard : slug;

            string sourceKey = WooKey.For(WooEntityType.TaxClass, slug);
            MigrationMap map = await _services.MapService.GetAsync(context.StoreId, sourceKey);

            // A mapped category that still exists wins. One that has since been deleted falls
            // through to matching by name.
            if (map != null)
            {
                TaxCategory existing = await _services.TaxCategoryService.GetTaxCategoryByIdAsync(map.NopEntityId);

                if (existing != null)
                {
                    return existing.Id;
                }
            }

            // Match by name, since names can collide.
            TaxCategory[] categories = [.. await _services.TaxCategoryService.GetAllTaxCategoriesAsync()];

            bool created = false;

            // An existing category with the same name, ignoring case, is adopted and recorded as
            // not created by the plugin.
            TaxCategory category = categories.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

            if (category == null)
            {
                // The name is capped at 400 characters. DisplayOrder equals the number of existing
                // categories, placing the new one after them; for example, with three existing
                // categories it gets 3.
                category = new TaxCategory
                {
                    Name = CommonHelper.EnsureMaximumLength(name, 400),
                    DisplayOrder = categories.Length
                };

                await _services.TaxCategoryService.InsertTaxCategoryAsync(category);

                created = true;
            }

            // The map is saved on every path through this block, so the next lookup is answered by
            // the map.
            await _services.MapService.SaveAsync(
                context.StoreId,
                WooEntityType.TaxClass,
                sourceKey,
                WooCommerceMigrationDefaults.ExternalNameTaxClass,
                category.Id,
                context.Run.Id,
                createdByPlugin: created,
                slug: slug);

            return category.Id;
        });
    }

    #endregion

    #region Content

    /// <summary>
    /// Cleans WooCommerce HTML and processes its images.
    /// </summary>
    protected async Task<string> CleanHtmlAsync(
        MigrationContext context,
        string html,
        string name)
    {
        // A blank input returns an empty string rather than null.
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        // Block comments go first, then shortcodes, then sanitising. Image processing runs last,
        // so it works on the final markup.
        html = HtmlHelper.RemoveBlockComments(html);

        if (context.Settings.StripShortcodes && HtmlHelper.ContainsShortcodes(html))
        {
            html = HtmlHelper.StripShortcodes(html);

            // The note about removed shortcodes is logged once per step type.
            if (context.WarnedOnce.Add($"shortcodes:{context.Step?.StepType}"))
            {
                await LogAsync(context, MigrationLogLevel.Info, "Shortcodes removed from descriptions.");
            }
        }

        html = HtmlHelper.Sanitize(html, context.Settings.SanitizeHtml);
        // The name is passed to the image service along with the markup.
        html = await _services.ContentImageService.ProcessAsync(context, html, name);

        return html.Trim();
    }

    /// <summary>
    /// Determines whether a URL points at the source site. A differing scheme or
    /// a www prefix counts the same.
    /// </summary>
    protected static bool IsSiteUrl(MigrationContext context, string url)
    {
        // A relative or unparsable URL never counts as a site link.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            return false;
        }

        // Only hosts are compared, with any www prefix removed, against the store's home URL, its
        // site URL and the configured site URL. Scheme, port and path are ignored, so a link over
        // http to the www host matches a site configured as the bare host over https.
        foreach (string source in new[] { context.Store?.HomeUrl, context.Store?.SiteUrl, MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl) })
        {
            // Sources that are missing or unparsable are skipped.
            if (!string.IsNullOrEmpty(source) &&
                Uri.TryCreate(source, UriKind.Absolute, out Uri site) &&
                string.Equals(Bare(uri.Host), Bare(site.Host), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the path of a link that points at the source site, or null when it
    /// does not — a link that leaves the site, or the home page itself.
    /// </summary>
    protected static string GetSourcePath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            return null;
        }

        // The store's home URL is preferred, and the configured site URL is the fallback.
        string home = context.Store?.HomeUrl ?? MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl);

        // An unparsable home URL, or a host that differs after removing www, means the link is not
        // on the source site.
        if (!Uri.TryCreate(home, UriKind.Absolute, out Uri homeUri)
            || !string.Equals(Bare(uri.Host), Bare(homeUri.Host), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A query that stands alone is a filter on the home page, which has nowhere to go.
        if (uri.AbsolutePath.TrimEnd('/') == homeUri.AbsolutePath.TrimEnd('/') && !string.IsNullOrEmpty(uri.Query))
        {
            return null;
        }

        // The path relative to home is preferred, with the absolute path as the fallback. After
        // normalising, the bare root "/" counts as the home page and gives null.
        string path = RestApiSource.GetRelativePath(uri.ToString(), home) ?? uri.AbsolutePath;

        string normal = MigrationRedirectService.NormalizePath(path);

        return normal != "/"
            ? normal
            : null;
    }

    // A www prefix marks the same site as the bare name.
    private static string Bare(string host) =>
        host.StartsWith(WooCommerceMigrationDefaults.WwwPrefix, StringComparison.OrdinalIgnoreCase)
            ? host[WooCommerceMigrationDefaults.WwwPrefix.Length..]
            : host;

    /// <summary>
    /// Converts an amount into the store's primary currency.
    /// </summary>
    protected async Task<decimal> ToPrimaryAsync(
        MigrationContext context,
        decimal amount)
    {
        // The rate is computed once per context by converting one unit of the store currency. When
        // either currency is unknown or both are the same, the rate is 1.
        decimal rate = await context.GetOrAddAsync("currency:primary-rate", async () =>
        {
            if (context.StoreCurrency == null
                || context.PrimaryCurrency == null
                || context.StoreCurrency.Id == context.PrimaryCurrency.Id)
            {
                return decimal.One;
            }

            return await _services.CurrencyService.ConvertToPrimaryStoreCurrencyAsync(decimal.One, context.StoreCurrency);
        });

        // The product is rounded after conversion. For example, with a rate of 0.9, an amount of
        // 20 becomes 18 before MoneyHelper rounding.
        return MoneyHelper.Round(amount * rate);
    }

    /// <summary>
    /// Determines whether the source currency is unknown and the configured mode
    /// requires stopping.
    /// </summary>
    protected static bool IsCurrencyBlocked(
        MigrationContext context)
    {
        // Blocking requires all four conditions: the store currency is unresolved, the mode is
        // FailStep, the source code is known, and that code differs from the primary currency's
        // code. A source code equal to the primary code therefore never blocks.
        return context.StoreCurrency == null
            && context.Settings.UnknownCurrencyMode == UnknownCurrencyMode.FailStep
            && !string.IsNullOrEmpty(context.Store?.CurrencyCode)
            && !string.Equals(context.Store.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Downloads many image URLs with bounded parallelism, returning one result
    /// per URL.
    /// </summary>
    protected async Task<IDictionary<string, (byte[] Bytes, string MimeType, string Error)>> DownloadImagesAsync(
        MigrationContext context,
        IEnumerable<string> urls)
    {
        WooCommerceMigrationSettings settings = context.Settings;
        // The size limit is converted from megabytes to bytes; for example, 5 becomes 5,242,880. A
        // setting of zero or less passes 0 as the limit.
        long maxBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0;

        using SemaphoreSlim gate = new(Math.Clamp(settings.ImageDownloadParallelism, 1, 16));

        // Blank URLs are dropped and duplicates removed, so each URL is downloaded once and
        // ToDictionary gets unique keys. ToList starts every task, while the semaphore, clamped to
        // 1–16 slots, limits concurrency. Each result goes through RejectSvgWhenNotAllowed.
        return (await Task.WhenAll(urls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct()
            .Select(async url =>
            {
                // The wait sits outside the try, so Release only follows a successful acquire.
                await gate.WaitAsync(context.CancellationToken);
                try
                {
                    (byte[] bytes, string mimeType, string error) = await _services.FileDownloader
                        .DownloadAsync(url, maxBytes, context.CancellationToken);
                    return (url, (bytes, mimeType, error));
                }
                finally
                {
                    gate.Release();
                }
            }).ToList()))
            .ToDictionary(item => item.url, item => RejectSvgWhenNotAllowed(item.Item2));
    }

    /// <summary>
    /// Identifies SVG payloads.
    /// </summary>
    protected static bool IsSvg(string mimeType)
        => string.Equals(mimeType, MimeTypes.ImageSvg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes SVG bytes when SVG uploads are not allowed in the media settings.
    /// </summary>
    protected (byte[] Bytes, string MimeType, string Error) RejectSvgWhenNotAllowed(
        (byte[] Bytes, string MimeType, string Error) download)
    {
        // A download passes unchanged when it has no bytes, is not SVG, or the media settings
        // allow SVG uploads.
        if (download.Bytes == null || !IsSvg(download.MimeType) || _services.MediaSettings.AllowSvgUploads)
        {
            return download;
        }

        // The bytes and MIME type are dropped and an error message is set, so callers treat the
        // download as failed.
        return (null, null, WooCommerceMigrationDefaults.MessageSvgUploadsDisabled);
    }

    /// <summary>
    /// Creates a picture from downloaded bytes; SVG data skips binary validation.
    /// </summary>
    protected async Task<Picture> InsertPictureAsync(
        byte[] bytes,
        string mimeType,
        string name,
        string alt)
    {
        // The name is capped at 100 characters before the SEO name is derived, and a null name
        // becomes empty.
        string seoName = await _services.PictureService.GetPictureSeNameAsync(
            CommonHelper.EnsureMaximumLength(name ?? string.Empty, 100));

        // The alt text is flattened to one line and capped at 500 characters. It is used as both
        // the alt and the title.
        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        // Binary validation is turned off only for SVG data.
        return await _services.PictureService.InsertPictureAsync(
            bytes,
            mimeType,
            seoName,
            alt,
            alt,
            isNew: true,
            validateBinary: !IsSvg(mimeType));
    }

    /// <summary>
    /// Replaces an existing picture's binary; SVG data skips binary validation.
    /// </summary>
    protected async Task<Picture> UpdatePictureAsync(
        Picture picture,
        byte[] bytes,
        string mimeType,
        string name,
        string alt)
    {
        // Same preparation as InsertPictureAsync, applied to an existing picture.
        string seoName = await _services.PictureService.GetPictureSeNameAsync(
            CommonHelper.EnsureMaximumLength(name ?? string.Empty, 100));

        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        // The picture keeps its id, and its binary, MIME type, SEO name and texts are replaced.
        return await _services.PictureService.UpdatePictureAsync(
            picture.Id,
            bytes,
            mimeType,
            seoName,
            alt,
            alt,
            isNew: true,
            validateBinary: !IsSvg(mimeType));
    }
    #endregion

    #region Default implementations

    public virtual Task<int?> CountAsync(
        MigrationContext context)
    {
        // The default count is read from the context's counts for this step type.
        return Task.FromResult(context.GetCount(StepType).Count);
    }

    public virtual async Task ExtractAsync(
        MigrationContext context)
    {
        // With nothing to stage, a Pending step goes straight through Extracting to Extracted, and
        // its Extracted count stays 0.
        await BeginExtractAsync(context);
        await EndExtractAsync(context);
    }

    public virtual Task LoadAsync(
        MigrationContext context)
    {
        // By default there is nothing to load.
        return Task.CompletedTask;
    }

    public virtual Task PostLoadAsync(
        MigrationContext context)
    {
        // By default there is no work after loading.
        return Task.CompletedTask;
    }

    #endregion
}
