/*
 * Every read and delete but the two id-based ones is built on Query, which narrows rows to a run
 * and, optionally, a step and a set of entity types. Rows are written in bulk, then read back in
 * batches of pending root rows by an id cursor. Children are fetched by parent key in chunks that
 * bound the size of the IN list. Rows are removed by key, by run or by step. Failed rows of a step
 * can be set back to Pending for another pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LinqToDB;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// The staging table: WooCommerce records a run has read, waiting to be loaded into nopCommerce.
/// </summary>
public class MigrationStagingService
{
    #region Fields

    protected readonly IRepository<MigrationStaging> _stagingRepository;

    #endregion

    #region Ctor

    public MigrationStagingService(IRepository<MigrationStaging> stagingRepository)
    {
        _stagingRepository = stagingRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// A null or empty types array means no type filter.
    /// </summary>
    protected IQueryable<MigrationStaging> Query(int runId, MigrationStepType? stepType = null, WooEntityType[] types = null)
    {
        // Converted to ints so Contains translates to an IN test on EntityTypeId.
        var typeIds = (types ?? []).Select(type => (int)type).ToArray();
        var query = _stagingRepository.Table.Where(row => row.RunId == runId);

        if (stepType.HasValue)
            query = query.Where(row => row.StepTypeId == (int)stepType.Value);

        return typeIds.Length == 0 ? query : query.Where(row => typeIds.Contains(row.EntityTypeId));
    }

    #endregion

    #region Methods

    public virtual async Task InsertBatchAsync(IList<MigrationStaging> rows)
    {
        // Rows are grouped by StagingInsertBatch, but each row is still inserted one at a time
        // within its chunk.
        foreach (var chunk in rows.Chunk(WooCommerceMigrationDefaults.StagingInsertBatch))
        {
            foreach (var row in chunk)
                await _stagingRepository.InsertAsync(row, false);
        }
    }

    public virtual async Task UpdateAsync(IList<MigrationStaging> rows)
    {
        foreach (var row in rows)
            await _stagingRepository.UpdateAsync(row, false);
    }

    /// <summary>
    /// Gets the next pending rows of the root types of a step, in id order after <paramref name="afterId"/>.
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetPendingBatchAsync(int runId, MigrationStepType stepType, WooEntityType[] rootTypes,
        int afterId, int batchSize) =>
        await Query(runId, stepType, rootTypes)
            .Where(row => row.Id > afterId && row.StatusId == (int)StagingStatus.Pending)
            .OrderBy(row => row.Id).Take(batchSize).ToListAsync();

    /// <summary>
    /// Empty keys are dropped and duplicates removed before chunking by SqlInChunk. No step filter
    /// applies, so children staged by any step of the run are returned. Order is by id within each
    /// chunk, not across the whole result.
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetChildrenAsync(int runId, IEnumerable<string> parentKeys, WooEntityType? entityType = null)
    {
        var result = new List<MigrationStaging>();

        foreach (var chunk in parentKeys.Where(key => !string.IsNullOrEmpty(key)).Distinct().Chunk(WooCommerceMigrationDefaults.SqlInChunk))
        {
            // Passing null for types leaves every entity type in when entityType is not given.
            var query = Query(runId, types: entityType.HasValue ? [entityType.Value] : null).Where(row => chunk.Contains(row.ParentKey));
            result.AddRange(await query.OrderBy(row => row.Id).ToListAsync());
        }

        return result;
    }

    public virtual async Task<IList<MigrationStaging>> GetAllAsync(int runId, MigrationStepType stepType, WooEntityType entityType) =>
        await Query(runId, stepType, [entityType]).OrderBy(row => row.Id).ToListAsync();

    public virtual async Task<int> CountAsync(int runId, MigrationStepType? stepType = null, WooEntityType[] types = null) =>
        await Query(runId, stepType, types).CountAsync();

    /// <summary>
    /// Deletes the rows of the given keys of the steps, with the rows staged under them.
    /// </summary>
    public virtual async Task<int> DeleteByKeysAsync(int runId, MigrationStepType[] stepTypes, IList<string> sourceKeys)
    {
        var stepTypeIds = stepTypes.Select(stepType => (int)stepType).ToArray();
        var deleted = 0;

        // A row goes when its own key or its ParentKey is in the chunk, so children leave with
        // their parents. Only rows of the listed steps are touched.
        foreach (var chunk in sourceKeys.Chunk(WooCommerceMigrationDefaults.SqlInChunk))
        {
            deleted += await _stagingRepository.DeleteAsync(row => row.RunId == runId && stepTypeIds.Contains(row.StepTypeId) &&
                (chunk.Contains(row.SourceKey) || chunk.Contains(row.ParentKey)));
        }

        return deleted;
    }

    /// <summary>
    /// Returns the number of rows deleted, across all steps of the run.
    /// </summary>
    public virtual async Task<int> DeleteByRunAsync(int runId) => await _stagingRepository.DeleteAsync(row => row.RunId == runId);

    /// <summary>
    /// Without entityType, every row of the step is removed.
    /// </summary>
    public virtual async Task DeleteStepAsync(int runId, MigrationStepType stepType, WooEntityType? entityType = null) =>
        await Query(runId, stepType, entityType.HasValue ? [entityType.Value] : null).DeleteAsync();

    /// <summary>
    /// Sets the failed rows of a step pending again.
    /// </summary>
    /// <returns>The number of rows reset</returns>
    public virtual async Task<int> ResetFailedAsync(int runId, MigrationStepType stepType) =>
        await Query(runId, stepType).Where(row => row.StatusId == (int)StagingStatus.Failed)
            .Set(row => row.StatusId, (int)StagingStatus.Pending)
            .Set(row => row.Error, (string)null)
            .UpdateAsync();

    #endregion
}
