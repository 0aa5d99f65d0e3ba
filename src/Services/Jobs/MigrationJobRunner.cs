/*
 * Runs a migration run in the background while a database lock keeps any other run from starting.
 * TryStartAsync takes the lock and starts RunAsync on the thread pool. RunAsync starts a heartbeat
 * (KeepLockAsync) that renews the lock, and ExecuteAsync, which marks the run Running, builds a
 * MigrationContext and works the steps in step-type order. Pause and cancel flags are checked
 * between steps. The cancellation token stops the run at once, whether CancelAsync or a lost lock
 * cancels it. Whatever the outcome, the run row gets its final status and a JSON summary, and then
 * the lock is released. _startGate guards only the start; _task, _runId and _cancellation describe
 * the latest run started by this process.
 */
using LinqToDB;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Runs one migration at a time in the process: in the background, in its own service scope, under a run lock
/// (a generic attribute holding "run id|expiry ticks") that a heartbeat keeps alive while the run works.
/// </summary>
public class MigrationJobRunner
{
    #region Fields

    protected readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Lets only one TryStartAsync run at a time, so two callers cannot both see a finished _task
    /// and start two runs in this process.
    /// </summary>
    protected readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Belongs to the latest run started here. CancelAsync cancels it, and so does KeepLockAsync
    /// when the lock is lost.
    /// </summary>
    protected CancellationTokenSource _cancellation;
    /// <summary>
    /// Starts as a completed task, so the first TryStartAsync and IsRunningAsync see no run in
    /// progress.
    /// </summary>
    protected Task _task = Task.CompletedTask;
    /// <summary>
    /// Keeps the id after the run ends, so every check pairs it with _task.IsCompleted.
    /// </summary>
    protected int _runId;

    #endregion

    #region Ctor

    public MigrationJobRunner(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Reads the run lock: the row, the run holding it and whether it is still alive
    /// </summary>
    protected static async Task<(GenericAttribute Attribute, int RunId, bool Alive)> ReadLockAsync(IRepository<GenericAttribute> repository)
    {
        var attribute = await repository.Table
            .Where(item => item.KeyGroup == nameof(MigrationRun) && item.Key == WooCommerceMigrationDefaults.RunLockKey)
            .FirstOrDefaultAsync();

        // A missing row or a null value gives null parts, which the check below treats as
        // malformed.
        var parts = attribute?.Value?.Split('|');

        // Any value that is not exactly "number|number" counts as no holder (run id 0) and not
        // alive, so TakeLockAsync may overwrite it.
        if (parts?.Length != 2 || !int.TryParse(parts[0], out var runId) || !long.TryParse(parts[1], out var expires))
            return (attribute, 0, false);

        // An expired lock still reports its holder, which lets that run renew it; only the alive
        // flag depends on the expiry ticks.
        return (attribute, runId, expires > DateTime.UtcNow.Ticks);
    }

    protected async Task<(int RunId, bool Alive)> ReadLockAsync()
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var (_, runId, alive) = await ReadLockAsync(scope.ServiceProvider.GetRequiredService<IRepository<GenericAttribute>>());

        return (runId, alive);
    }

    /// <summary>
    /// Takes the run lock unless a live run holds it, or renews it for the run holding it
    /// </summary>
    protected async Task<bool> TakeLockAsync(int runId, bool renew)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository<GenericAttribute>>();

        var (attribute, holder, alive) = await ReadLockAsync(repository);

        // Renewing succeeds only for the current holder, even after expiry. Taking fails only
        // while a live holder exists, so an expired or malformed lock can be taken over: if run
        // 7's lock has expired, run 9 takes it.
        if (renew ? holder != runId : alive)
            return false;

        // The expiry is stored as UTC ticks, RunLockExpiration from now.
        var value = $"{runId}|{DateTime.UtcNow.Add(WooCommerceMigrationDefaults.RunLockExpiration).Ticks}";

        // No lock row exists yet, so it is inserted instead of updated.
        if (attribute == null)
        {
            await repository.InsertAsync(new GenericAttribute { KeyGroup = nameof(MigrationRun), Key = WooCommerceMigrationDefaults.RunLockKey, Value = value });

            return true;
        }

        //only the value read above is replaced, so of two processes only one takes the lock
        var previous = attribute.Value;

        // UpdateAsync returns the number of rows changed. If another process rewrote the value
        // after the read, no row matches, 0 comes back and the result is false.
        return await repository.Table
            .Where(item => item.Id == attribute.Id && item.Value == previous)
            .Set(item => item.Value, value)
            .UpdateAsync() == 1;
    }

    protected async Task ReleaseLockAsync(int runId)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        // The trailing pipe matters: run 4 deletes "4|…" but not run 42's "42|…".
        var prefix = $"{runId}|";

        // Deleting only a row that starts with this run's id leaves a lock that another run has
        // since taken in place.
        await scope.ServiceProvider.GetRequiredService<IRepository<GenericAttribute>>()
            .DeleteAsync(item => item.KeyGroup == nameof(MigrationRun) && item.Key == WooCommerceMigrationDefaults.RunLockKey && item.Value.StartsWith(prefix));
    }

    /// <summary>
    /// Renews the lock every heartbeat interval until stopped; a run that lost its lock is cancelled
    /// </summary>
    protected async Task KeepLockAsync(int runId, CancellationTokenSource cancellation, CancellationToken stop)
    {
        // Ends when RunAsync cancels stop after ExecuteAsync has returned.
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The first renewal comes one interval after the start, because TryStartAsync has
                // just written a fresh expiry. When stop is cancelled, Delay throws, the catch
                // swallows it and the loop condition ends the loop.
                await Task.Delay(WooCommerceMigrationDefaults.HeartbeatInterval, stop);

                // Renewal fails when another run id holds the lock, or when the row is missing or
                // malformed (holder 0).
                if (!await TakeLockAsync(runId, true))
                {
                    // The run's token is cancelled, so ExecuteAsync finishes it as Cancelled.
                    cancellation.Cancel();

                    return;
                }
            }
            catch (Exception)
            {
                //stopped, or the database was busy: the next beat tries again
            }
        }
    }

    protected async Task RunAsync(int runId, TaskCompletionSource<bool> started, CancellationTokenSource cancellation)
    {
        // A separate token ends the heartbeat once ExecuteAsync has finished, whatever its
        // outcome; the run's own token may never be cancelled.
        using var stop = new CancellationTokenSource();
        var heartbeat = KeepLockAsync(runId, cancellation, stop.Token);

        try
        {
            await ExecuteAsync(runId, started, cancellation.Token);
        }
        catch (Exception)
        {
            //the run could not even be loaded or marked as running
            started.TrySetResult(false);
        }
        finally
        {
            stop.Cancel();
            // Waiting for the heartbeat first means no renewal is in flight when the lock row is
            // deleted.
            await heartbeat;
            await ReleaseLockAsync(runId);
        }
    }

    /// <summary>
    /// The previous-run start time comes from the last completed import run of this store, other
    /// than this run, that was looked up with the Products and Inventory step types; it is null
    /// when there is none.
    /// </summary>
    protected virtual async Task<MigrationContext> CreateContextAsync(IServiceProvider services, MigrationRun run,
        WooCommerceMigrationSettings settings, CancellationToken cancellationToken)
    {
        var runService = services.GetRequiredService<MigrationRunService>();
        var languages = await services.GetRequiredService<ILanguageService>().GetAllLanguagesAsync(storeId: run.StoreId);

        var context = new MigrationContext
        {
            Run = run,
            Settings = settings,
            Source = services.GetRequiredService<IWooCommerceSource>(),
            TargetStore = await services.GetRequiredService<IStoreService>().GetStoreByIdAsync(run.StoreId),
            Languages = languages,
            DefaultLanguage = languages.FirstOrDefault(),
            PrimaryCurrency = await services.GetRequiredService<ICurrencyService>()
                .GetCurrencyByIdAsync(services.GetRequiredService<CurrencySettings>().PrimaryStoreCurrencyId),
            PreviousCompletedRunStartedUtc = (await runService.GetLastCompletedImportRunAsync(run.StoreId, run.Id,
                MigrationStepType.Products, MigrationStepType.Inventory))?.StartedOnUtc,
            CancellationToken = cancellationToken
        };

        //an import or dry run begins with the Store step, then the run's steps follow in pipeline order
        foreach (var stepType in Enum.GetValues<MigrationStepType>().Where(type => MigrationRunService.HasStep(run, type) ||
            (type == MigrationStepType.Store && run.Mode is MigrationRunMode.Import or MigrationRunMode.DryRun)))
        {
            // Every selected step gets its row before anything runs, so ExecuteAsync can iterate
            // context.Steps and judge the run by all of them.
            context.Steps[stepType] = await runService.GetOrCreateStepAsync(run.Id, stepType);
        }

        return context;
    }

    /// <summary>
    /// Runs one step: count, extract, then load and post-load unless it's a dry run (which writes nothing into the store)
    /// </summary>
    protected virtual async Task RunStepAsync(MigrationContext context, IEntityMigrator migrator)
    {
        // ExecuteAsync sets context.Step before each call.
        var step = context.Step;

        if (migrator == null)
            throw new MigrationStepSkippedException($"No migrator is registered for the {step.StepType} step.");

        // Only selectable steps can be switched off by the settings; every other step always runs
        // when present.
        if (MigrationSteps.GetSelectableSteps().Contains(step.StepType) && !MigrationSteps.IsSelectedBySettings(context.Settings, step.StepType))
            throw new MigrationStepSkippedException($"The {step.StepType} step is turned off in the settings.");

        // Without source shop details (context.Store null) the requirement check is skipped.
        if (context.Store != null && !context.Store.Satisfies(migrator.Requirement))
            throw new MigrationStepSkippedException($"The source does not meet the {migrator.Requirement} requirement of the {step.StepType} step.");

        // Both ??= assignments keep what the first attempt recorded, so a resumed step keeps its
        // start time and CountAsync runs once per step.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.Expected ??= await migrator.CountAsync(context);

        //the Store step always runs again, it fills the context the other steps read
        if (step.Status is MigrationStepStatus.Pending or MigrationStepStatus.Extracting || step.StepType == MigrationStepType.Store)
            await migrator.ExtractAsync(context);

        // A dry run stops after extraction, and its staged rows feed the summary samples.
        if (!context.IsDryRun)
        {
            await migrator.LoadAsync(context);
            await migrator.PostLoadAsync(context);
        }

        // One failed row is enough: Failed = 3 gives CompletedWithErrors, Failed = 0 gives
        // Completed.
        step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
    }

    protected virtual async Task ExecuteAsync(int runId, TaskCompletionSource<bool> started, CancellationToken cancellationToken)
    {
        using var scope = _serviceScopeFactory.CreateScope();
        var services = scope.ServiceProvider;
        var runService = services.GetRequiredService<MigrationRunService>();
        var logService = services.GetRequiredService<MigrationLogService>();

        var run = await runService.GetRunByIdAsync(runId);

        // The run row is gone, so TryStartAsync learns that nothing started, and RunAsync still
        // releases the lock.
        if (run == null)
        {
            started.TrySetResult(false);

            return;
        }

        // Only a Created run is a fresh start; any other status is treated as a resume.
        var resume = run.Status != MigrationRunStatus.Created;

        // The outcome fields and request flags of an earlier attempt are cleared before the run
        // shows as Running.
        run.Status = MigrationRunStatus.Running;
        run.StartedOnUtc ??= DateTime.UtcNow;
        run.HeartbeatUtc = DateTime.UtcNow;
        run.FinishedOnUtc = null;
        run.LastError = null;
        run.CancelRequested = run.PauseRequested = false;
        run.MachineName = Environment.MachineName;
        await runService.UpdateRunAsync(run);

        // The caller of TryStartAsync is released only after the Running status has been saved.
        started.TrySetResult(true);

        var settings = MigrationSettingsService.FromOptionsJson(run.OptionsJson,
            await services.GetRequiredService<MigrationSettingsService>().LoadAsync(run.StoreId));
        // The context stays null if creating it fails, which is why the catch blocks below check
        // it.
        MigrationContext context = null;

        try
        {
            await logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info, resume ? "Run resumed." : "Run started.");

            if (resume)
                await runService.PrepareStepsForResumeAsync(run.Id);

            context = await CreateContextAsync(services, run, settings, cancellationToken);

            // Migrators are resolved once; each step uses the first one whose StepType matches, or
            // null, which RunStepAsync turns into a skip.
            var migrators = services.GetServices<IEntityMigrator>().ToList();

            foreach (var step in context.Steps.Values.OrderBy(step => step.StepTypeId))
            {
                // Steps a resumed run already finished are skipped, but the Store step always runs
                // again.
                if (step.StepType != MigrationStepType.Store && step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors)
                    continue;

                //a pause or cancel asked for between two steps
                var (cancel, pause) = await runService.GetRequestsAsync(run.Id);

                // Cancel is checked first, so when both are requested the run ends Cancelled.
                if (cancel)
                    throw new MigrationCancelledException();

                if (pause)
                    throw new MigrationPausedException();

                // The current step and a fresh heartbeat are saved before the step works.
                context.Step = step;
                run.CurrentStepTypeId = step.StepTypeId;
                run.HeartbeatUtc = DateTime.UtcNow;
                await runService.UpdateRunAsync(run);

                try
                {
                    await RunStepAsync(context, migrators.FirstOrDefault(migrator => migrator.StepType == step.StepType));
                }
                catch (MigrationStepSkippedException exception)
                {
                    // A skipped step counts as Completed, so it does not make the run
                    // CompletedWithErrors; its reason is kept in Message.
                    step.Status = MigrationStepStatus.Completed;
                    step.Message = exception.Message;
                    await logService.LogAsync(settings, run.Id, step.StepType, MigrationLogLevel.Info, $"Step skipped: {exception.Message}");
                }
                catch (Exception exception) when (step.StepType != MigrationStepType.Store && !cancellationToken.IsCancellationRequested &&
                    exception is not (MigrationPausedException or MigrationCancelledException))
                {
                    //a failed step is recorded and the run goes on with the next one; without the Store step it cannot
                    step.Status = MigrationStepStatus.Failed;
                    // The step keeps only the message; the full exception text goes to the log.
                    step.LastError = exception.Message;
                    await logService.LogAsync(settings, run.Id, step.StepType, MigrationLogLevel.Error, exception.Message, exception.ToString());
                }

                // Only steps handled inside this loop are saved here; a step ended by an exception
                // that escapes the loop is saved after the outer catches.
                step.FinishedOnUtc = DateTime.UtcNow;
                await runService.UpdateStepAsync(step);
            }

            // Every step must be exactly Completed; one CompletedWithErrors or Failed step makes
            // the run CompletedWithErrors.
            run.Status = context.Steps.Values.All(step => step.Status == MigrationStepStatus.Completed)
                ? MigrationRunStatus.Completed
                : MigrationRunStatus.CompletedWithErrors;
        }
        catch (MigrationPausedException)
        {
            //the steps keep their cursors, a resume continues from there
            run.Status = MigrationRunStatus.Paused;
        }
        catch (Exception exception) when (exception is MigrationCancelledException || cancellationToken.IsCancellationRequested)
        {
            // Any exception raised after the token was cancelled also counts as a cancel, not a
            // failure.
            run.Status = MigrationRunStatus.Cancelled;

            if (context?.Step != null)
                context.Step.Status = MigrationStepStatus.Cancelled;
        }
        catch (Exception exception)
        {
            // This covers, for example, a failed Store step or a context that could not be built.
            run.Status = MigrationRunStatus.Failed;
            run.LastError = exception.Message;

            if (context?.Step != null)
            {
                context.Step.Status = MigrationStepStatus.Failed;
                context.Step.LastError = exception.Message;
            }

            await logService.LogAsync(settings, run.Id, context?.Step?.StepType, MigrationLogLevel.Error, exception.Message, exception.ToString());
        }

        // A paused step is not saved here; it keeps the state it last saved, which the resume
        // continues from.
        if (context?.Step != null && run.Status is MigrationRunStatus.Cancelled or MigrationRunStatus.Failed)
            await runService.UpdateStepAsync(context.Step);

        // A paused run has no finish time.
        run.FinishedOnUtc = run.Status == MigrationRunStatus.Paused ? null : DateTime.UtcNow;
        run.CancelRequested = run.PauseRequested = false;
        // The summary reads the steps back from the database; they were saved above, so it shows
        // their final status.
        run.SummaryJson = await GetSummaryJsonAsync(services, run);
        await runService.UpdateRunAsync(run);

        await logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info, $"Run {run.Status}.");
    }

    /// <summary>
    /// The run and its steps as JSON; a dry run loads nothing, so the first rows each step read show what an import would bring
    /// </summary>
    protected virtual async Task<string> GetSummaryJsonAsync(IServiceProvider services, MigrationRun run)
    {
        var stagingRepository = services.GetRequiredService<IRepository<MigrationStaging>>();
        var steps = new List<object>();

        foreach (var step in await services.GetRequiredService<MigrationRunService>().GetStepsAsync(run.Id))
        {
            // Samples exist only for dry runs: the first DryRunSamples staged rows of each step,
            // by id. Elsewhere they stay null and are left out of the JSON.
            var samples = run.Mode != MigrationRunMode.DryRun ? null : (await stagingRepository.Table
                    .Where(row => row.RunId == run.Id && row.StepTypeId == step.StepTypeId)
                    .OrderBy(row => row.Id)
                    .Take(WooCommerceMigrationDefaults.DryRunSamples)
                    .ToListAsync())
                .Select(row => new { EntityType = row.EntityType.ToString(), row.SourceKey, row.ParentKey });

            steps.Add(new
            {
                StepType = step.StepType.ToString(),
                Status = step.Status.ToString(),
                step.Expected,
                step.Extracted,
                step.Processed,
                step.Succeeded,
                step.Updated,
                step.Skipped,
                step.Failed,
                step.Message,
                step.LastError,
                Samples = samples
            });
        }

        // NullValueHandling.Ignore drops null fields such as FinishedOnUtc on a paused run.
        return JsonConvert.SerializeObject(new
        {
            RunId = run.Id,
            run.StoreId,
            run.SiteUrl,
            Mode = run.Mode.ToString(),
            Status = run.Status.ToString(),
            run.StartedOnUtc,
            run.FinishedOnUtc,
            run.LastError,
            Steps = steps
        }, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
    }

    #endregion

    #region Methods

    /// <summary>
    /// Starts a run in the background unless one is running; waits until it is going (at most StartWait)
    /// </summary>
    public virtual async Task<bool> TryStartAsync(int runId)
    {
        await _startGate.WaitAsync();

        try
        {
            // Refuses when this process still has a task running, or when a live lock is held by
            // any run.
            if (!_task.IsCompleted || !await TakeLockAsync(runId, false))
                return false;

            // RunContinuationsAsynchronously keeps this method's continuation from running on the
            // run's own thread when ExecuteAsync sets the result.
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var cancellation = new CancellationTokenSource();

            _runId = runId;
            _cancellation = cancellation;
            // The task is kept so the runner can tell when the run has ended.
            _task = Task.Run(() => RunAsync(runId, started, cancellation));

            await Task.WhenAny(started.Task, Task.Delay(WooCommerceMigrationDefaults.StartWait));

            // If the run signalled, its answer is returned. On a timeout, the result is true while
            // the task is still working and false if it ended without signalling.
            return started.Task.IsCompleted ? started.Task.Result : !_task.IsCompleted;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// Whether a run is working, in this process or (by the lock) in another one
    /// </summary>
    public virtual async Task<bool> IsRunningAsync()
    {
        // Another process counts as running only while its lock has not expired.
        return !_task.IsCompleted || (await ReadLockAsync()).Alive;
    }

    /// <summary>
    /// Whether this run is being worked, even if its heartbeat is old
    /// </summary>
    public virtual async Task<bool> IsAliveAsync(MigrationRun run)
    {
        // Checked locally first, so a working run counts as alive even if its heartbeat lags.
        if (!_task.IsCompleted && _runId == run.Id)
            return true;

        var (runId, alive) = await ReadLockAsync();

        return alive && runId == run.Id;
    }

    /// <summary>
    /// Stops the run at once if this process works it (the cancel flag stops it elsewhere)
    /// </summary>
    public virtual Task CancelAsync(int runId)
    {
        // The token reaches migrators through the context, and any exception raised after it is
        // set ends the run as Cancelled.
        if (_runId == runId && !_task.IsCompleted)
            _cancellation?.Cancel();

        return Task.CompletedTask;
    }

    #endregion
}
