using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// The run log shown on the progress page.
/// </summary>
public class MigrationLogService
{
    #region Fields

    protected readonly IRepository<MigrationLog> _logRepository;

    #endregion

    #region Ctor

    public MigrationLogService(IRepository<MigrationLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes a log line unless the log mode of the settings leaves out its level (a mode keeps the levels from its own value up).
    /// </summary>
    public virtual async Task LogAsync(WooCommerceMigrationSettings settings, int runId, MigrationStepType? stepType, MigrationLogLevel level,
        string message, string details = null, WooEntityType? entityType = null, string sourceKey = null, int nopEntityId = 0)
    {
        if ((int)level < (int)settings.LogMode)
            return;

        await _logRepository.InsertAsync(new MigrationLog
        {
            RunId = runId,
            StepTypeId = (int?)stepType,
            LogLevel = level,
            Message = message,
            Details = details,
            EntityTypeId = (int?)entityType,
            SourceKey = sourceKey,
            NopEntityId = nopEntityId,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Gets the newest lines of a run, newest first.
    /// </summary>
    public virtual async Task<IList<MigrationLog>> GetLastAsync(int runId, int count) =>
        await _logRepository.Table.Where(log => log.RunId == runId).OrderByDescending(log => log.Id).Take(count).ToListAsync();

    /// <summary>
    /// Gets the most frequent error messages of a run.
    /// </summary>
    public virtual async Task<IList<(string Message, int Count)>> GetTopErrorsAsync(int runId, int count)
    {
        var errors = await _logRepository.Table
            .Where(log => log.RunId == runId && log.LogLevelId == (int)MigrationLogLevel.Error)
            .GroupBy(log => log.Message)
            .Select(group => new { Message = group.Key, Count = group.Count() })
            .OrderByDescending(error => error.Count).Take(count)
            .ToListAsync();

        return errors.Select(error => (error.Message, error.Count)).ToList();
    }

    public virtual async Task DeleteByRunAsync(int runId) => await _logRepository.DeleteAsync(log => log.RunId == runId);

    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc) => await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);

    #endregion
}
