using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// Run/Step Lifecycle-Verwaltung – CRUD, Statuswechsel, Query.
/// </summary>
public class MigrationRunService
{
    protected readonly IRepository<MigrationRun> _runRepository;
    protected readonly IRepository<MigrationStep> _stepRepository;
    protected readonly MigrationStagingService _stagingService;

    public MigrationRunService(IRepository<MigrationRun> runRepository,
        IRepository<MigrationStep> stepRepository,
        MigrationStagingService stagingService)
    {
        _runRepository = runRepository;
        _stepRepository = stepRepository;
        _stagingService = stagingService;
    }

    /// <summary>Bit einer Stufe im StepsMask.</summary>
    public static long StepBit(MigrationStepType stepType) => 1L << (int)stepType;

    /// <summary>Prüft, ob ein Run eine Stufe enthält.</summary>
    public static bool HasStep(MigrationRun run, MigrationStepType stepType)
        => (run.StepsMask & StepBit(stepType)) != 0;

    /// <summary>Legt einen neuen Run an.</summary>
    public virtual async Task<MigrationRun> CreateRunAsync(int storeId, string siteUrl, MigrationRunMode mode,
        IEnumerable<MigrationStepType> steps, string? optionsJson, int customerId)
    {
        var now = DateTime.UtcNow;
        var run = new MigrationRun
        {
            StoreId = storeId,
            SiteUrl = CommonHelper.EnsureMaximumLength(siteUrl, 255),
            Status = MigrationRunStatus.Created,
            Mode = mode,
            StepsMask = steps.Aggregate(0L, (bits, step) => bits | StepBit(step)),
            OptionsJson = optionsJson,
            StartedByCustomerId = customerId,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        await _runRepository.InsertAsync(run, false);

        return run;
    }

    /// <summary>Ruft einen Run ab.</summary>
    public virtual async Task<MigrationRun?> GetRunByIdAsync(int runId)
        => await _runRepository.Table.Where(run => run.Id == runId).FirstOrDefaultAsync();

    /// <summary>Liefert den zuletzt angelegten Run eines Shops.</summary>
    public virtual async Task<MigrationRun?> GetLatestRunAsync(int storeId)
        => await _runRepository.Table
            .Where(run => run.StoreId == storeId)
            .OrderByDescending(run => run.Id)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Liefert den letzten abgeschlossenen Import-Lauf des Shops vor beforeRunId.
    /// Mit withAnyStep zaehlt nur ein Lauf, der mindestens eine der Stufen enthaelt. Ohne Treffer null.
    /// </summary>
    public virtual async Task<MigrationRun?> GetLastCompletedImportRunAsync(int storeId, int beforeRunId,
        params MigrationStepType[] withAnyStep)
    {
        var importMode = (int)MigrationRunMode.Import;
        var completed = new[] { (int)MigrationRunStatus.Completed, (int)MigrationRunStatus.CompletedWithErrors };

        var baseQuery = _runRepository.Table.Where(run =>
            run.StoreId == storeId &&
            run.Id < beforeRunId &&
            run.ModeId == importMode &&
            completed.Contains(run.StatusId));

        if (withAnyStep == null || withAnyStep.Length == 0)
            return await baseQuery.OrderByDescending(run => run.Id).FirstOrDefaultAsync();

        var mask = withAnyStep.Aggregate(0L, (bits, step) => bits | StepBit(step));
        var lastId = int.MaxValue;

        while (true)
        {
            var page = await baseQuery
                .Where(run => run.Id < lastId)
                .OrderByDescending(run => run.Id)
                .Take(50)
                .ToListAsync();

            if (!page.Any())
                return null;

            var match = page.FirstOrDefault(run => (run.StepsMask & mask) != 0);
            if (match != null)
                return match;

            lastId = page[^1].Id;
        }
    }

    /// <summary>Paginierte Liste der Runs.</summary>
    public virtual async Task<IPagedList<MigrationRun>> SearchRunsAsync(int? storeId = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _runRepository.Table;

        if (storeId.HasValue)
            query = query.Where(run => run.StoreId == storeId.Value);

        return await query
            .OrderByDescending(run => run.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>Liefert Runs mit einem der angegebenen Status.</summary>
    public virtual async Task<IList<MigrationRun>> GetRunsByStatusAsync(params MigrationRunStatus[] statuses)
    {
        var statusIds = statuses.Select(status => (int)status).ToArray();

        return await _runRepository.Table
            .Where(run => statusIds.Contains(run.StatusId))
            .OrderBy(run => run.Id)
            .ToListAsync();
    }

    /// <summary>Liefert abgeschlossene Runs, die vor dem Stichtag beendet wurden.</summary>
    public virtual async Task<IList<MigrationRun>> GetFinishedRunsAsync(DateTime finishedBeforeUtc)
        => await _runRepository.Table
            .Where(run => run.FinishedOnUtc.HasValue && run.FinishedOnUtc < finishedBeforeUtc)
            .OrderBy(run => run.Id)
            .ToListAsync();

    /// <summary>Aktualisiert einen Run (Status, Heartbeat, Fehler, Abschluss).</summary>
    public virtual async Task UpdateRunAsync(MigrationRun run)
    {
        run.UpdatedOnUtc = DateTime.UtcNow;
        run.LastError = CommonHelper.EnsureMaximumLength(run.LastError, 4000);
        run.MachineName = CommonHelper.EnsureMaximumLength(run.MachineName, 100);

        await _runRepository.UpdateAsync(run, false);
    }

    /// <summary>Löscht einen Lauf inkl. Stufen.</summary>
    public virtual async Task DeleteRunAsync(MigrationRun run)
    {
        await _stepRepository.DeleteAsync(step => step.RunId == run.Id);
        await _runRepository.DeleteAsync(run, false);
    }

    /// <summary>
    /// Prueft bei einem laufenden Run, ob ein Abbruch/ein Pause-Wunsch vorliegt (nicht gefunden => Abbruch).
    /// </summary>
    public virtual async Task<(bool Cancel, bool Pause)> GetRequestsAsync(int runId)
    {
        var flags = await _runRepository.Table
            .Where(run => run.Id == runId)
            .Select(run => new { run.CancelRequested, run.PauseRequested })
            .FirstOrDefaultAsync();

        return flags == null
            ? (true, false)
            : (flags.CancelRequested, flags.PauseRequested);
    }

    /// <summary>Setzt/zieht Cancel- und Pause-Wunsch eines Runs zurueck.</summary>
    public virtual async Task SetRequestsAsync(int runId, bool? cancel, bool? pause)
    {
        if (cancel == null && pause == null)
            return;

        var update = _runRepository.Table
            .Where(run => run.Id == runId)
            .Set(run => run.UpdatedOnUtc, DateTime.UtcNow);

        if (cancel.HasValue)
            update = update.Set(run => run.CancelRequested, cancel.Value);

        if (pause.HasValue)
            update = update.Set(run => run.PauseRequested, pause.Value);

        await update.UpdateAsync();
    }

    /// <summary>
    /// Prüft, ob ein Lauf im Status Running länger als der angegebene Zeitraum keinen Herzschlag (Heartbeat) hatte.
    /// </summary>
    public static bool IsStale(MigrationRun run, TimeSpan staleAfter)
    {
        if (run.Status != MigrationRunStatus.Running)
            return false;

        var lastActivityUtc = run.HeartbeatUtc ?? run.StartedOnUtc ?? run.UpdatedOnUtc;

        return DateTime.UtcNow - lastActivityUtc > staleAfter;
    }

    /// <summary>Prüft, ob der Run einen Endstatus hat.</summary>
    public static bool IsFinal(MigrationRun run)
    {
        return run.Status switch
        {
            MigrationRunStatus.Completed => true,
            MigrationRunStatus.CompletedWithErrors => true,
            MigrationRunStatus.Failed => true,
            MigrationRunStatus.Cancelled => true,
            _ => false
        };
    }

    #region Steps

    /// <summary>Liefert alle Stufen eines Runs in Reihenfolge.</summary>
    public virtual async Task<IList<MigrationStep>> GetStepsAsync(int runId)
        => await _stepRepository.Table
            .Where(step => step.RunId == runId)
            .OrderBy(step => step.StepTypeId)
            .ToListAsync();

    /// <summary>Liefert eine Stufe eines Runs; legt sie neu an, wenn nicht vorhanden.</summary>
    public virtual async Task<MigrationStep> GetOrCreateStepAsync(int runId, MigrationStepType stepType)
    {
        var stepTypeId = (int)stepType;

        var step = await _stepRepository.Table
            .Where(entity => entity.RunId == runId && entity.StepTypeId == stepTypeId)
            .FirstOrDefaultAsync();

        if (step != null)
            return step;

        step = new MigrationStep
        {
            RunId = runId,
            StepType = stepType,
            Status = MigrationStepStatus.Pending
        };

        await _stepRepository.InsertAsync(step, false);

        return step;
    }

    /// <summary>Aktualisiert eine Stufe.</summary>
    public virtual async Task UpdateStepAsync(MigrationStep step)
    {
        step.LastError = CommonHelper.EnsureMaximumLength(step.LastError, 4000);
        step.Message = CommonHelper.EnsureMaximumLength(step.Message, 1000);
        step.ExtractCursor = CommonHelper.EnsureMaximumLength(step.ExtractCursor, 500);
        await _stepRepository.UpdateAsync(step, false);
    }

    /// <summary>
    /// Macht einen (nicht sauber beendeten) Lauf wieder fortsetzbar.
    /// Nur Stufen mit Status CompletedWithErrors, Failed oder Cancelled werden angefasst. Wurden bereits
    /// Zeilen verarbeitet (bzw. bei CompletedWithErrors oder ProductMeta), werden fehlgeschlagene
    /// Staging-Zeilen auf pending zurueckgesetzt, die Zaehler korrigiert und die Stufe laedt erneut.
    /// Sonst werden die Staging-Zeilen der Stufe geloescht und sie wird neu extrahiert.
    /// Fehler und Endzeit der Stufe werden geloescht.
    /// Aufrufer (Resume-Endpunkt) muss sicherstellen, dass der Lauf nicht mehr ausgeführt wird.
    /// </summary>
    public virtual async Task PrepareStepsForResumeAsync(int runId)
    {
        var steps = await GetStepsAsync(runId);

        foreach (var step in steps)
        {
            if (step.Status is not
                (MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed or MigrationStepStatus.Cancelled))
                continue;

            if (step.Status == MigrationStepStatus.CompletedWithErrors || step.Processed != 0 ||
                step.StepType == MigrationStepType.ProductMeta)
            {
                var resetCount = await _stagingService.ResetFailedAsync(runId, step.StepType);
                step.Failed = Math.Max(0, step.Failed - resetCount);
                step.Processed = Math.Max(0, step.Processed - resetCount);
                step.LastStagingId = 0;
                step.Status = MigrationStepStatus.Loading;
            }
            else
            {
                await _stagingService.DeleteStepAsync(runId, step.StepType);
                step.Status = MigrationStepStatus.Pending;
                step.Extracted = 0;
                step.ExtractCursor = null;
                step.LastStagingId = 0;
            }

            step.LastError = null;
            step.FinishedOnUtc = null;
            await UpdateStepAsync(step);
        }
    }

    #endregion
}
