/*
 * Serves the admin dashboard and the JSON endpoints that start, watch, pause, resume, cancel, undo
 * and delete migration runs for one target store. Index builds the dashboard from the store's
 * settings, a cached connection check and per-step counts. Start, Undo, UndoAll and ClearStore all
 * go through CreateAndStartAsync, which creates a run row, hands it to the job runner and deletes
 * it again if the runner refuses it. Status and View share PrepareProgressModelAsync, which
 * reports a run as interrupted when its heartbeat is old and the runner no longer reports it
 * alive. Pause and Cancel mostly just set request flags on the run for the job to read, but Cancel
 * closes a run itself when no live job is working it.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using System.Globalization;
using System.Text;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Controller for the WooCommerce migration itself.
/// </summary>
public class WooCommerceMigrationRunController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly IWorkContext _workContext;
    /// <summary>
    /// Starts, cancels and reports on the background job that executes runs; every action here that
    /// starts a run first asks it whether a job is already running.
    /// </summary>
    protected readonly MigrationJobRunner _jobRunner;
    /// <summary>
    /// Per-run log lines, read for the progress view and removed when a run is deleted.
    /// </summary>
    protected readonly MigrationLogService _logService;
    /// <summary>
    /// Reads and writes run rows and their step rows, and holds the IsFinal and IsStale rules used
    /// throughout.
    /// </summary>
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    /// <summary>
    /// Per-run staging rows, counted for the progress view and removed by Delete and DeleteStaging.
    /// </summary>
    protected readonly MigrationStagingService _stagingService;

    #endregion

    #region Ctor

    public WooCommerceMigrationRunController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
    }

    #endregion

    #region Utilities

    protected async Task<string> ResourceAsync(string name)
    {
        // The plugin's resource prefix is prepended here, so callers pass only the key suffix such
        // as "Run.Started".
        return await _localizationService.GetResourceAsync(WooCommerceMigrationDefaults.ResourcePrefix + name);
    }

    /// <summary>
    /// A rough duration estimate from the request counts expected per entity type. Each listing
    /// request covers up to one page, and order notes cost one extra request per order - at the
    /// connection's measured response time and the configured read parallelism.
    /// </summary>
    protected async Task<string> GetEstimateAsync(WooCommerceMigrationSettings settings, DashboardModel model)
    {
        // Both the counts and the response time come from the connection check, so there is
        // nothing to estimate from without a successful one.
        if (model.Connection?.Success != true)
        {
            return null;
        }

        // Clamped into the allowed range, so a zero page size in the settings can't cause a
        // division by zero below.
        var pageSize = Math.Clamp(settings.ApiPageSize, WooCommerceMigrationDefaults.MinPageSize, WooCommerceMigrationDefaults.MaxPageSize);

        //request count per selected step type from the last connection sampling
        long requests = 0;

        // Only steps the admin has selected and that have a known positive count take part; a null
        // or zero count is skipped.
        foreach (var step in model.Steps.Where(step => step.Selected && step.Expected is > 0))
        {
            var entities = step.Expected.Value;

            // Ceiling division gives the number of listing pages: 250 entities at a page size of
            // 100 give (250 + 99) / 100 = 3 requests.
            requests += (entities + pageSize - 1) / pageSize;

            if (step.StepTypeId == (int)MigrationStepType.Orders && settings.ImportOrderNotes)
            {
                // Order notes add one request per order, so 250 orders with notes turned on give 3
                // + 250 = 253 requests in all.
                requests += entities;
            }
        }

        if (requests == 0)
        {
            // With no request to make, no estimate is shown rather than a zero duration.
            return null;
        }

        // The sampled response time is floored at 200 ms, so one very fast sample can't make each
        // request look cheaper than that.
        var perRequestMs = Math.Max(model.Connection.ResponseMs, 200);
        // Kept at least 1 so the divisor below stays positive.
        var parallelism = Math.Max(1, settings.ReadParallelism);

        // Requests are assumed to spread evenly over the parallel readers: 253 requests at 300 ms
        // with 4 readers give 253 × 300 / 4 = 18,975 ms.
        var duration = TimeSpan.FromMilliseconds((double)requests * perRequestMs / parallelism);

        // Under an hour the time is shown in whole minutes rounded up, never below 1, so 18,975 ms
        // shows as "1 min"; from one hour on it is shown in hours with one decimal, such as "2.0
        // h".
        var durationText = duration.TotalHours < 1
            ? $"{Math.Max(1, (int)Math.Ceiling(duration.TotalMinutes))} min"
            : $"{duration.TotalHours:F1} h";

        // The Estimate resource is filled with four values in this order: request count, duration
        // text, per-request milliseconds and parallelism.
        return string.Format(await ResourceAsync("Estimate"), requests.ToString("F0"), durationText, perRequestMs.ToString("F0"), parallelism);
    }

    protected IActionResult JsonResult(bool success, string message, int runId = 0)
    {
        // The shared JSON shape of most replies here; runId stays 0 when there is no run to point
        // to.
        return Json(new { success, message, runId });
    }

    protected async Task<string> FormatDateAsync(DateTime? utc)
    {
        // A missing date yields an empty string, so the view shows a blank field for a run that
        // hasn't started or finished.
        if (!utc.HasValue)
        {
            return string.Empty;
        }

        // Stored UTC times are shown in the current user's time zone in a fixed sortable format.
        return (await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc))
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// True when the order number mode needs a prefix but none is set.
    /// </summary>
    protected static bool IsOrderNumberPrefixMissing(WooCommerceMigrationSettings settings)
    {
        // A prefix of only whitespace counts as missing as well.
        return settings.OrderNumberMode == OrderNumberMode.Prefixed && string.IsNullOrWhiteSpace(settings.OrderNumberPrefix);
    }

    protected async Task<(int ActiveStoreScopeConfiguration, int TargetStoreId)> GetStoresAsync()
    {
        // The admin's chosen store scope, which is 0 when configuring for all stores; the settings
        // service maps it to the store that runs are made for.
        var activeStoreScopeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        return (activeStoreScopeConfiguration, await _settingsService.GetTargetStoreIdAsync(activeStoreScopeConfiguration));
    }

    protected async Task<RunProgressModel> PrepareProgressModelAsync(MigrationRun run)
    {
        var settings = await _settingsService.LoadAsync();

        // The staleness window is clamped to 1–60 minutes, so a setting of 0 acts as 1 minute and
        // 120 acts as 60.
        var isStale = MigrationRunService.IsStale(run, TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60)));

        if (isStale)
        {
            //a run with an old heartbeat may still be alive in the job runner
            isStale = !await _jobRunner.IsAliveAsync(run);
        }

        // Worked out once here, because several of the flags below and the top-error list depend
        // on it.
        var isFinal = MigrationRunService.IsFinal(run);
        var store = await _storeService.GetStoreByIdAsync(run.StoreId);

        var model = new RunProgressModel
        {
            Id = run.Id,
            StatusId = run.StatusId,
            //a run that went silent reads as an interruption rather than as a run still going
            Status = isStale
                ? await _localizationService.GetLocalizedEnumAsync(MigrationRunStatus.Interrupted)
                : await _localizationService.GetLocalizedEnumAsync(run.Status),
            ModeId = run.ModeId,
            Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
            SiteUrl = run.SiteUrl,
            //the store may have been deleted since the run, in which case there's no name to show
            StoreName = store?.Name,
            CurrentStep = run.CurrentStepTypeId > 0
                ? await _localizationService.GetLocalizedEnumAsync((MigrationStepType)run.CurrentStepTypeId)
                : string.Empty,
            CreatedOn = await FormatDateAsync(run.CreatedOnUtc),
            StartedOn = await FormatDateAsync(run.StartedOnUtc),
            FinishedOn = await FormatDateAsync(run.FinishedOnUtc),
            LastError = run.LastError,
            IsStale = isStale,
            IsFinal = isFinal,
            PauseRequested = run.PauseRequested,
            CancelRequested = run.CancelRequested
        };

        // Pausing is offered only for a running run whose job is still alive and that hasn't
        // already been asked to pause.
        model.CanPause = run.Status == MigrationRunStatus.Running && !isStale && !run.PauseRequested;

        //a run that went silent can be resumed as well
        model.CanResume = isStale || run.Status is
            MigrationRunStatus.Created or
            MigrationRunStatus.Paused or
            MigrationRunStatus.Interrupted or
            MigrationRunStatus.Failed or
            MigrationRunStatus.CompletedWithErrors;

        // Any run not yet final can be cancelled once; a repeated request isn't offered.
        model.CanCancel = !isFinal && !run.CancelRequested;

        //only an import run wrote to the store, and it has to be stopped before it's undone
        model.CanUndo = run.Mode == MigrationRunMode.Import && (isFinal || run.Status is MigrationRunStatus.Paused or MigrationRunStatus.Interrupted);
        // Deletion is offered for finished, silent, never-started or interrupted runs, but not for
        // a live running or paused one.
        model.CanDelete = isFinal || isStale || run.Status is MigrationRunStatus.Created or MigrationRunStatus.Interrupted;
        model.SummaryJson = run.SummaryJson;

        // The number of staging rows still kept for this run, shown on the progress page.
        model.StagingRows = await _stagingService.CountAsync(run.Id);

        // Elapsed time exists only once the run has started.
        if (run.StartedOnUtc.HasValue)
        {
            // The end point is the finish time when set, the current time while running, and
            // otherwise the last heartbeat or last update, so a paused or interrupted run's
            // elapsed time stops growing.
            var end = run.FinishedOnUtc ?? (run.Status == MigrationRunStatus.Running ? DateTime.UtcNow : run.HeartbeatUtc ?? run.UpdatedOnUtc);

            var elapsed = end - run.StartedOnUtc.Value;

            // One day or more keeps the day count in front: 1 day, 2 hours, 3 minutes and 4
            // seconds shows as "1.02:03:04", shorter spans as "02:03:04".
            model.Elapsed = elapsed.TotalDays >= 1 ? elapsed.ToString(@"d\.hh\:mm\:ss") : elapsed.ToString(@"hh\:mm\:ss");
        }

        var steps = await _runService.GetStepsAsync(run.Id);

        foreach (var step in steps)
        {
            // A completed step always shows 100%; otherwise processed over extracted is capped at
            // 100, with integer division so 45 of 200 gives 22, and 0 when nothing was extracted,
            // which avoids a division by zero.
            var percent = step.Status == MigrationStepStatus.Completed || step.Status == MigrationStepStatus.CompletedWithErrors
                ? 100
                : step.Extracted > 0 ? (int)Math.Min(100, step.Processed * 100 / step.Extracted) : 0;

            model.Steps.Add(new StepProgressModel
            {
                StepTypeId = step.StepTypeId,
                Name = await _localizationService.GetLocalizedEnumAsync(step.StepType),
                StatusId = step.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(step.Status),
                Expected = step.Expected,
                Extracted = step.Extracted,
                Processed = step.Processed,
                Succeeded = step.Succeeded,
                Updated = step.Updated,
                Skipped = step.Skipped,
                Failed = step.Failed,
                Percent = percent,
                Message = step.Message,
                LastError = step.LastError
            });
        }

        // Only the ten newest log lines are sent, which keeps each polling reply small.
        foreach (var logItem in await _logService.GetLastAsync(run.Id, 10))
        {
            model.LastLogs.Add(new LogLineModel
            {
                Id = logItem.Id,
                CreatedOn = await FormatDateAsync(logItem.CreatedOnUtc),
                LevelId = logItem.LogLevelId,
                Level = await _localizationService.GetLocalizedEnumAsync(logItem.LogLevel),
                Message = logItem.Message
            });
        }

        // The ten most frequent error messages with their counts are gathered only once the run is
        // final.
        if (isFinal)
        {
            foreach (var (message, count) in await _logService.GetTopErrorsAsync(run.Id, 10))
            {
                model.TopErrors.Add(new TopErrorModel { Message = message, Count = count });
            }
        }

        return model;
    }

    /// <summary>
    /// Clears the pause and cancel requests, the last error and the finish time, so the restarted
    /// job doesn't stop at once and the run doesn't still read as finished.
    /// </summary>
    protected async Task PrepareResumeAsync(MigrationRun run)
    {
        run.CancelRequested = false;
        run.PauseRequested = false;
        run.LastError = null;
        run.FinishedOnUtc = null;

        //a run still marked as running, or one that ended with errors, is resumed as an interrupted one
        if (run.Status is MigrationRunStatus.Running or MigrationRunStatus.CompletedWithErrors or MigrationRunStatus.Failed)
        {
            run.Status = MigrationRunStatus.Interrupted;
        }

        // Saved before the caller asks the runner to start, so the job reads the cleared flags and
        // the new status.
        await _runService.UpdateRunAsync(run);
    }

    protected async Task<(MigrationRun Run, bool Started)> CreateAndStartAsync(int storeId, MigrationRunMode mode, IEnumerable<MigrationStepType> steps, string optionsJson)
    {
        // The run is built from the settings of the store it runs for and records the current
        // admin as its creator.
        var settings = await _settingsService.LoadAsync(storeId);
        var customer = await _workContext.GetCurrentCustomerAsync();

        var run = await _runService.CreateRunAsync(storeId, MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl), mode, steps, optionsJson, customer.Id);

        // Returns false when the runner refuses the run, such as when a job got started in between
        // the caller's own check and this call.
        var started = await _jobRunner.TryStartAsync(run.Id);

        if (!started)
        {
            //a run that couldn't be started isn't left behind
            await _runService.DeleteRunAsync(run);
        }

        // The run is returned even when it was deleted; callers use it only when started is true.
        return (run, started);
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Index()
    {
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();

        // Everything on the dashboard is read for the mapped target store, not for the raw scope
        // value.
        var settings = await _settingsService.LoadAsync(targetStoreId);

        var stores = await _storeService.GetAllStoresAsync();

        var model = new DashboardModel
        {
            ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
            TargetStoreId = targetStoreId,
            TargetStoreName = stores.FirstOrDefault(store => store.Id == targetStoreId)?.Name,
            ChooseStoreWarning = activeStoreScopeConfiguration == 0 && stores.Count > 1,
            Enabled = settings.Enabled,
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            SiteUrl = MigrationSettingsService.NormalizeSiteUrl(settings.SiteUrl),
            OrdersFromDate = settings.OrdersFromDateUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc) : null,
            OrdersToDate = settings.OrdersToDateUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc) : null
        };

        // The run grid starts filtered to the target store and with the admin's default page size.
        model.RunSearch.StoreId = targetStoreId;
        model.RunSearch.SetGridPageSize();

        if (model.IsConfigured)
        {
            // A failing connection check is caught so the dashboard still renders, with the error
            // message shown in its place.
            try
            {
                // The request's abort token is passed along, so a closed page stops the check.
                model.Connection = await _settingsService.GetCachedConnectionAsync(settings, targetStoreId, HttpContext.RequestAborted);

                if (!model.Connection.Success)
                {
                    model.ConnectionError = model.Connection.Error;
                }
            }
            catch (Exception exc)
            {
                model.ConnectionError = exc.Message;
            }
        }

        var connected = model.Connection?.Success == true;

        foreach (var stepType in MigrationSteps.GetSelectableSteps())
        {
            // Availability is only known from a successful connection; without one every step
            // stays selectable.
            var step = connected ? model.Connection.AvailableSteps.FirstOrDefault(item => item.StepTypeId == (int)stepType) : null;
            // A step the connection doesn't list counts as available, so only an explicit "not
            // available" disables it.
            var unavailable = step is not null && !step.Available;
            // The sampled count is matched by step type id; a step without a count leaves Expected
            // null and AtLeast false.
            var count = model.Connection?.Counts.FirstOrDefault(item => item.StepTypeId == (int)stepType);

            model.Steps.Add(new StepSelectionModel
            {
                StepTypeId = (int)stepType,
                Name = await _localizationService.GetLocalizedEnumAsync(stepType),
                Description = await ResourceAsync($"StepDescription.{stepType}"),
                Selected = MigrationSteps.IsSelectedBySettings(settings, stepType) && !unavailable,
                Expected = count?.Count,
                AtLeast = count?.AtLeast ?? false,
                Disabled = unavailable,
                DisabledReason = unavailable ? step.Reason : null
            });
        }

        // The estimate reads the step selection just built, so it has to come after the loop.
        model.Estimate = await GetEstimateAsync(settings, model);

        var latestRun = await _runService.GetLatestRunAsync(targetStoreId);

        model.LatestRunId = latestRun?.Id ?? 0;

        // Flags a job busy with a run for another store, which would block starting one for this
        // store.
        model.OtherRunExecuting = await _jobRunner.IsRunningAsync() && (await _runService.GetRunsByStatusAsync(new[] { MigrationRunStatus.Running })).Any(run => run.StoreId != targetStoreId);

        if (!settings.Enabled)
        {
            // A disabled plugin still gets the dashboard, only with a warning; Start refuses such
            // a run later.
            _notificationService.WarningNotification(await ResourceAsync("Dashboard.Disabled"));
        }

        return View($"{WooCommerceMigrationDefaults.ViewsPath}/Run/Index.cshtml", model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Preview(StartRunModel model)
    {
        // Only the target store is needed here; the scope value isn't checked in a preview.
        var (_, targetStoreId) = await GetStoresAsync();

        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!MigrationSettingsService.HasCredentials(settings))
        {
            return JsonResult(false, await ResourceAsync("Run.CredentialsMissing"));
        }

        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        // The form's dates are in the user's time zone and are turned into UTC before counting.
        settings.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, timeZone)
            : null;

        // The to-date is pushed to the last second of that day, so a to-date of a given day
        // becomes 23:59:59 on it and the whole day is included.
        settings.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value.Date.AddDays(1).AddSeconds(-1), timeZone)
            : null;

        try
        {
            // Counts are fetched with the form's date range applied to the loaded settings and
            // without a store id.
            var counts = await _settingsService.GetCountsAsync(settings, null, HttpContext.RequestAborted);

            // Entries with a step type id of 0 or less aren't step counts and are left out of the
            // reply.
            var result = counts
                .Where(count => count.StepTypeId > 0)
                .Select(count => new { stepTypeId = count.StepTypeId, count = count.Count, atLeast = count.AtLeast, error = count.Error });

            //orders without the needed number prefix get a warning before the run is started
            string ordersWarning = null;

            // The warning follows the ImportOrders setting, not the steps ticked in the form.
            if (settings.ImportOrders && IsOrderNumberPrefixMissing(settings))
            {
                ordersWarning = await ResourceAsync("OnboardingGuide.NumberReuse.Step2");
            }

            return Json(new { success = true, counts = result, warning = ordersWarning });
        }
        catch (Exception exc)
        {
            return JsonResult(false, exc.Message);
        }
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Start(StartRunModel model)
    {
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();

        //a target store has to be chosen where there is more than one
        if (activeStoreScopeConfiguration == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            return JsonResult(false, await ResourceAsync("Run.ChooseStore"));
        }

        var settings = await _settingsService.LoadAsync(targetStoreId);

        if (!settings.Enabled)
        {
            return JsonResult(false, await ResourceAsync("Run.Disabled"));
        }

        if (!MigrationSettingsService.HasCredentials(settings))
        {
            return JsonResult(false, await ResourceAsync("Run.CredentialsMissing"));
        }

        var selectable = MigrationSteps.GetSelectableSteps();

        // Step ids from the form are cast to step types, anything not selectable is dropped and
        // duplicates are removed; a missing list becomes empty and is refused just below.
        var steps = (model.Steps ?? [])
            .Select(id => (MigrationStepType)id)
            .Where(selectable.Contains)
            .Distinct()
            .ToList();

        if (!steps.Any())
        {
            return JsonResult(false, await ResourceAsync("Run.NoSteps"));
        }

        // An early check for a clearer reply; the runner can still refuse the run later, which is
        // handled after CreateAndStartAsync.
        if (await _jobRunner.IsRunningAsync())
        {
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));
        }

        //the form's dates are in the user's zone, the run options are stored in UTC
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

        settings.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, timeZone)
            : null;

        settings.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value.Date.AddDays(1).AddSeconds(-1), timeZone)
            : null;

        // The DryRun flag picks the mode, and the options JSON is a snapshot of the settings with
        // the form's dates in UTC.
        var (run, started) = await CreateAndStartAsync(targetStoreId, model.DryRun ? MigrationRunMode.DryRun : MigrationRunMode.Import, steps, MigrationSettingsService.ToOptionsJson(settings));

        if (!started)
        {
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));
        }

        // The Run.Started resource takes the new run id as its only placeholder.
        var message = string.Format(await ResourceAsync("Run.Started"), run.Id);

        //orders without the needed number prefix get a warning appended
        if (steps.Contains(MigrationStepType.Orders) && IsOrderNumberPrefixMissing(settings))
        {
            message = $"{message} {await ResourceAsync("OnboardingGuide.NumberReuse.Step2")}";
        }

        return JsonResult(true, message, run.Id);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Status(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run is null)
        {
            // A separate notFound shape, not the shared success/message reply, tells the caller
            // that the run no longer exists.
            return Json(new { notFound = true });
        }

        var model = await PrepareProgressModelAsync(run);

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Pause(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only a run in the Running status can be asked to pause.
        if (run is null || run.Status != MigrationRunStatus.Running)
        {
            return JsonResult(false, await ResourceAsync("Run.PauseUnavailable"));
        }

        //the job notices the request between batches
        await _runService.SetRequestsAsync(run.Id, null, pause: true);

        // The reply only confirms the request; the status changes once the job acts on it.
        return JsonResult(true, await ResourceAsync("Run.PauseRequested"), run.Id);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Resume(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Completed and cancelled runs can't be resumed; every other status is accepted, including
        // Running, which PrepareResumeAsync turns into Interrupted.
        if (run is null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
        {
            return JsonResult(false, await ResourceAsync("Run.ResumeUnavailable"));
        }

        // Checked before the run is changed, so a refusal here leaves the run as it was.
        if (await _jobRunner.IsRunningAsync())
        {
            return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"));
        }

        // Has to run before TryStartAsync, since the job reads the run's flags and status when it
        // starts.
        await PrepareResumeAsync(run);

        if (await _jobRunner.TryStartAsync(run.Id))
        {
            return JsonResult(true, string.Format(await ResourceAsync("Run.Resumed"), run.Id), run.Id);
        }

        // When the runner refuses here, the run stays saved with its cleared flags and new status.
        return JsonResult(false, await ResourceAsync("Run.AlreadyRunning"), run.Id);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Cancel(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run is null || MigrationRunService.IsFinal(run))
        {
            return JsonResult(false, await ResourceAsync("Run.CancelUnavailable"));
        }

        //a run that is still marked as running but isn't being worked by a job any more
        //has to be stopped directly - otherwise there's no way of getting it out of that state
        var settings = await _settingsService.LoadAsync();
        // The same 1–60 minute clamp as the progress page, so both agree on which runs count as
        // silent.
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        // A run counts as orphaned when it isn't in the Running status, when the runner has no job
        // at all, or when its heartbeat is old and the runner says it isn't alive; IsAliveAsync is
        // only asked once the run is stale.
        var orphaned = run.Status != MigrationRunStatus.Running ||
                       !await _jobRunner.IsRunningAsync() ||
                       (MigrationRunService.IsStale(run, staleAfter) && !await _jobRunner.IsAliveAsync(run));

        if (orphaned)
        {
            //apply the flag to the fresh row, not the one loaded before the checks
            run = await _runService.GetRunByIdAsync(id) ?? run;

            // Marking it Cancelled with a finish time makes the run final, so it leaves every
            // active state at once.
            run.CancelRequested = true;
            run.Status = MigrationRunStatus.Cancelled;
            run.FinishedOnUtc = DateTime.UtcNow;

            await _runService.UpdateRunAsync(run);
        }
        else
        {
            // A live run only gets the cancel request and a cancel call to the runner; its status
            // is left for the job to set.
            await _runService.SetRequestsAsync(run.Id, cancel: true, null);

            await _jobRunner.CancelAsync(run.Id);
        }

        // Both paths give the same reply, so the caller can't tell a direct stop from a request.
        return JsonResult(true, await ResourceAsync("Run.CancelRequested"), run.Id);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> RunList(RunSearchModel searchModel)
    {
        // A store id of 0 or less searches all stores, and the grid's 1-based page becomes the
        // 0-based page index.
        var runs = await _runService.SearchRunsAsync(searchModel.StoreId > 0 ? searchModel.StoreId : null, searchModel.Page - 1, searchModel.PageSize);

        // Store names are looked up once per request; a store that no longer exists gives a null
        // name through GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new RunListModel().PrepareToGridAsync(searchModel, runs, () => runs
            .SelectAwait(async run =>
            {
                var steps = await _runService.GetStepsAsync(run.Id);

                // The steps summary leaves out the Store step and reads, for example, "Products:
                // 120/150 (3 failed)", where the first number adds succeeded and updated rows.
                var stepsSummary = string.Join(", ", await steps
                    .Where(step => step.StepType != MigrationStepType.Store)
                    .SelectAwait(async step =>
                    {
                        var name = await _localizationService.GetLocalizedEnumAsync(step.StepType);

                        var summary = string.Format("{0}: {1}/{2}", name, step.Succeeded + step.Updated, step.Extracted);

                        return $"{summary}{(step.Failed > 0 ? $" ({step.Failed:N0} failed)" : string.Empty)}";
                    })
                    .ToListAsync());

                var isFinal = MigrationRunService.IsFinal(run);

                // Unlike the progress page, the grid offers undo and delete only for final runs.
                return new RunModel
                {
                    Id = run.Id,
                    ModeId = run.ModeId,
                    Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
                    StatusId = run.StatusId,
                    Status = await _localizationService.GetLocalizedEnumAsync(run.Status),
                    StoreName = stores.GetValueOrDefault(run.StoreId),
                    SiteUrl = run.SiteUrl,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(run.CreatedOnUtc, DateTimeKind.Utc),
                    StartedOn = run.StartedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(run.StartedOnUtc.Value, DateTimeKind.Utc) : null,
                    FinishedOn = run.FinishedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(run.FinishedOnUtc.Value, DateTimeKind.Utc) : null,
                    StepsSummary = stepsSummary,
                    MachineName = run.MachineName,
                    CanUndo = run.Mode == MigrationRunMode.Import && isFinal,
                    CanDelete = isFinal
                };
            }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> View(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run is null)
        {
            // An unknown run id sends the admin back to the dashboard.
            return RedirectToAction(nameof(Index));
        }

        var model = await PrepareProgressModelAsync(run);

        return View($"{WooCommerceMigrationDefaults.ViewsPath}/Run/Progress.cshtml", model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Undo(int id, bool hardDelete = false)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Only import runs that aren't in the Running status can be undone here; a paused or
        // interrupted import is accepted.
        if (run is null || run.Mode != MigrationRunMode.Import || run.Status == MigrationRunStatus.Running)
        {
            return JsonResult(false, await ResourceAsync("Undo.Unavailable"));
        }

        //no undo is started while another job is in flight
        if (await _jobRunner.IsRunningAsync())
        {
            return JsonResult(false, await ResourceAsync("Undo.AlreadyRunning"));
        }

        //the undo's options come from the settings of the store the import ran for
        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(run.StoreId)));

        // The undo job gets the id of the import run to reverse and the hard-delete choice on top
        // of the store's settings.
        options["UndoOfRunId"] = run.Id;
        options["HardDeleteKey"] = hardDelete;

        // The undo run is created for the store the import ran for, not for the current target
        // store.
        var (undoRun, started) = await CreateAndStartAsync(run.StoreId, MigrationRunMode.Undo, new[] { MigrationStepType.Undo }, options.ToString());

        if (!started)
        {
            return JsonResult(false, await ResourceAsync("Undo.AlreadyRunning"));
        }

        return JsonResult(true, string.Format(await ResourceAsync("Undo.Started"), run.Id, undoRun.Id), undoRun.Id);
    }

    /// <summary>
    /// Starts an undo run for the target store that isn't tied to a single import run.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> UndoAll(bool hardDelete = false)
    {
        // Runs for the current target store, with the same store-choice rule as Start.
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();

        //a target store has to be chosen where there is more than one
        if (activeStoreScopeConfiguration == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            return JsonResult(false, await ResourceAsync("Undo.ChooseStore"));
        }

        if (await _jobRunner.IsRunningAsync())
        {
            return JsonResult(false, await ResourceAsync("Undo.AlreadyRunning"));
        }

        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(await _settingsService.LoadAsync(targetStoreId)));

        // The StoreId option is overwritten with 0, while the run itself is still created for the
        // target store.
        options["StoreId"] = 0;
        options["HardDeleteKey"] = hardDelete;

        var (undoRun, started) = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Undo, new[] { MigrationStepType.Undo }, options.ToString());

        if (!started)
        {
            return JsonResult(false, await ResourceAsync("Undo.AlreadyRunning"));
        }

        // The Undo.AllStarted resource takes only the new undo run's id.
        return JsonResult(true, string.Format(await ResourceAsync("Undo.AllStarted"), undoRun.Id), undoRun.Id);
    }

    /// <summary>
    /// Starts a clear run for the target store.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> ClearStore()
    {
        var (activeStoreScopeConfiguration, targetStoreId) = await GetStoresAsync();

        //a target store has to be chosen where there is more than one
        if (activeStoreScopeConfiguration == 0 && (await _storeService.GetAllStoresAsync()).Count > 1)
        {
            // This action answers a form post, so problems go to a notification and a redirect
            // instead of a JSON reply.
            _notificationService.ErrorNotification(await ResourceAsync("Run.ChooseStoreClear"));

            return RedirectToAction(nameof(Index), "WooCommerceMigrationRun", new { area = "Admin" });
        }

        if (await _jobRunner.IsRunningAsync())
        {
            _notificationService.ErrorNotification(await ResourceAsync("Clear.AlreadyRunning"));

            return RedirectToAction(nameof(Index), "WooCommerceMigrationRun", new { area = "Admin" });
        }

        // The clear run's options are a snapshot of the target store's settings, with no form
        // values applied.
        var settings = await _settingsService.LoadAsync(targetStoreId);

        var (run, started) = await CreateAndStartAsync(targetStoreId, MigrationRunMode.Clear, new[] { MigrationStepType.Clear }, MigrationSettingsService.ToOptionsJson(settings));

        if (!started)
        {
            _notificationService.ErrorNotification(await ResourceAsync("Clear.AlreadyRunning"));

            return RedirectToAction(nameof(Index), "WooCommerceMigrationRun", new { area = "Admin" });
        }

        _notificationService.SuccessNotification(string.Format(await ResourceAsync("Clear.Started"), run.Id));

        // The success path redirects to the dashboard too, where the notification is shown.
        return RedirectToAction(nameof(Index));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        if (run is null)
        {
            return JsonResult(false, await ResourceAsync("Run.NotFound"));
        }

        // Deletion is refused only while the run is marked Running and the runner has a job; a
        // silent Running run with an idle runner can be deleted.
        if (run.Status == MigrationRunStatus.Running && await _jobRunner.IsRunningAsync())
        {
            return JsonResult(false, await ResourceAsync("Run.DeleteRunning"));
        }

        // The run's staging rows and log lines go first, so none are left keyed to a run id that
        // no longer exists.
        await _stagingService.DeleteByRunAsync(run.Id);
        await _logService.DeleteByRunAsync(run.Id);

        await _runService.DeleteRunAsync(run);

        return JsonResult(true, await ResourceAsync("Run.Deleted"));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [HttpPost]
    public async Task<IActionResult> DeleteStaging(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // Staging rows are only removed for a final run, while no job can still need them.
        if (run is null || !MigrationRunService.IsFinal(run))
        {
            return JsonResult(false, await ResourceAsync("StagingDelete.RunActive"));
        }

        var deleted = await _stagingService.DeleteByRunAsync(run.Id);

        // The StagingDelete.Result resource takes the number of rows removed.
        return JsonResult(true, string.Format(await ResourceAsync("StagingDelete.Result"), deleted));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DownloadSummary(int id)
    {
        var run = await _runService.GetRunByIdAsync(id);

        // A run without a summary has nothing to download, so the admin goes back to the
        // dashboard.
        if (run is null || string.IsNullOrEmpty(run.SummaryJson))
        {
            return RedirectToAction(nameof(Index));
        }

        // The stored summary is sent as a UTF-8 JSON file named after the run id.
        return File(Encoding.UTF8.GetBytes(run.SummaryJson), MimeTypes.ApplicationJson, $"WooCommerceMigration_{run.Id}.json");
    }

    #endregion
}
