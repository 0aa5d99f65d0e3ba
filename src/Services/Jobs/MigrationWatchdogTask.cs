/*
 * Scheduled watchdog that, once the plugin is confirmed installed, loads the store-0 settings and
 * runs three independent phases in order: it marks stale Running runs as Interrupted and may
 * restart one of them, it sends pending password-recovery messages, and it deletes old logs and
 * staging rows. Each phase has its own try/catch, so a failure is logged through the platform
 * logger and the next phase still runs. Interruption marking comes before resuming, so runs marked
 * in this pass can be resumed in the same pass.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Watchdog: detects interrupted runs (background job dead after restart/timeout), resumes them (if allowed)
/// and cleans up old logs/staging.
/// </summary>
public class MigrationWatchdogTask : IScheduleTask
{
    protected readonly Nop.Services.Logging.ILogger _logger;
    protected readonly Nop.Services.Plugins.IPluginService _pluginService;
    protected readonly MigrationJobRunner _jobRunner;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly PasswordRecoveryService _passwordRecoveryService;

    public MigrationWatchdogTask(
        Nop.Services.Logging.ILogger logger,
        Nop.Services.Plugins.IPluginService pluginService,
        MigrationJobRunner jobRunner,
        MigrationLogService logService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        PasswordRecoveryService passwordRecoveryService)
    {
        _logger = logger;
        _pluginService = pluginService;
        _jobRunner = jobRunner;
        _logService = logService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _passwordRecoveryService = passwordRecoveryService;
    }

    protected async Task ResumeInterruptedRunsAsync(WooCommerceMigrationSettings settings)
    {
        // Captured before any run is marked, so the resume phase below is skipped whenever a job
        // was already running when this pass started.
        var jobRunning = await _jobRunner.IsRunningAsync();
        // The setting is clamped to 1–60 minutes, so a value of 0 becomes one minute and 90
        // becomes sixty.
        var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

        // Mark Running runs whose job is dead (lock expired or process gone) as Interrupted
        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
        {
            // A run is marked only when it is stale by this threshold and the runner also reports
            // it not alive; if either check fails, the run is left Running.
            if (!MigrationRunService.IsStale(run, staleAfter)
                || await _jobRunner.IsAliveAsync(run))
                continue;

            run.Status = MigrationRunStatus.Interrupted;
            run.LastError = "Přerušeno: úloha neběží (restart aplikace nebo vypršení časového limitu).";
            await _runService.UpdateRunAsync(run);

            // The stored CurrentStepTypeId is cast directly to the step enum for the log entry.
            await _logService.LogAsync(settings, run.Id, (MigrationStepType)run.CurrentStepTypeId,
                MigrationLogLevel.Warning, run.LastError);
        }

        // Resume Interrupted runs (if allowed and no new job started)
        if (!settings.AutoResumeAfterRestart || jobRunning)
            return;

        foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Interrupted))
        {
            // The run's own store settings are loaded here, so a store whose settings are disabled
            // is never auto-resumed, even when global auto-resume is on.
            var options = await _settingsService.LoadAsync(run.StoreId);
            if (!options.Enabled)
                continue;

            if (await _jobRunner.TryStartAsync(run.Id))
            {
                await _logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info,
                    "Migrace automaticky obnovena watchdogem.");
                // Stops after the first successful start; when TryStartAsync returns false, the
                // loop moves on to the next Interrupted run.
                break; // only one run at a time
            }
        }
    }

    protected async Task DeleteOldDataAsync(WooCommerceMigrationSettings settings)
    {
        // A retention of zero or less turns off log cleanup entirely.
        if (settings.LogRetentionDays > 0)
        {
            // With 30 days, entries older than the current UTC time minus 30 days are removed.
            var threshold = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
            await _logService.DeleteOlderThanAsync(threshold);
        }

        if (settings.StagingRetentionDays > 0)
        {
            var threshold = DateTime.UtcNow.AddDays(-settings.StagingRetentionDays);
            var runs = await _runService.GetFinishedRunsAsync(threshold);
            foreach (var run in runs)
            {
                // Only finished runs older than the threshold that still hold staging rows get a
                // delete call; runs with a count of zero are skipped.
                if (await _stagingService.CountAsync(run.Id) > 0)
                    await _stagingService.DeleteByRunAsync(run.Id);
            }
        }
    }

    public async Task ExecuteAsync()
    {
        var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<Nop.Services.Plugins.IPlugin>(
            WooCommerceMigrationDefaults.SystemName,
            Nop.Services.Plugins.LoadPluginsMode.InstalledOnly);
        if (plugin?.Installed != true)
            return;

        // Store 0 supplies the settings for every phase; per-store settings are consulted only to
        // decide whether a run may be resumed.
        var settings = await _settingsService.LoadAsync(storeId: 0);

        try
        {
            await ResumeInterruptedRunsAsync(settings);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{WooCommerceMigrationDefaults.SystemName} - resume interrupted run failed: {ex.Message}", ex);
        }

        try
        {
            // The batch size per pass is clamped to 1–10000.
            await _passwordRecoveryService.SendPendingAsync(
                Math.Clamp(settings.PasswordRecoveryBatchSize, 1, 10000));
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{WooCommerceMigrationDefaults.SystemName} - password recovery failed: {ex.Message}", ex);
        }

        try
        {
            await DeleteOldDataAsync(settings);
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{WooCommerceMigrationDefaults.SystemName} - delete old data failed: {ex.Message}", ex);
        }
    }
}
