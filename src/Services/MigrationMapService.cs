using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LinqToDB;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// The migration map: which nopCommerce entity a WooCommerce record became, which run made or last touched it,
/// and what a later run compares with (content hash, source date) or reads back (slug, path, extra JSON).
/// </summary>
public class MigrationMapService
{
    #region Fields

    protected readonly IRepository<MigrationMap> _mapRepository;

    //maps read or saved in this scope (a run or a request), by store and source key
    protected readonly ConcurrentDictionary<(int StoreId, string SourceKey), MigrationMap> _cache = new();

    #endregion

    #region Ctor

    public MigrationMapService(IRepository<MigrationMap> mapRepository)
    {
        _mapRepository = mapRepository;
    }

    #endregion

    #region Utilities

    protected MigrationMap Remember(MigrationMap map)
    {
        if (map != null)
            _cache[(map.StoreId, map.SourceKey)] = map;

        return map;
    }

    protected IQueryable<MigrationMap> Query(int storeId, WooEntityType[] types, int afterId = 0)
    {
        var typeIds = (types ?? []).Select(type => (int)type).ToArray();
        var query = _mapRepository.Table.Where(map => map.StoreId == storeId && map.Id > afterId);

        return typeIds.Length == 0 ? query : query.Where(map => typeIds.Contains(map.EntityTypeId));
    }

    #endregion

    #region Methods

    public static string GetContentHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty)));

    public static string GetPathHash(int storeId, string path) => MigrationRedirectService.GetPathHash(storeId, path);

    public virtual async Task<MigrationMap> GetAsync(int storeId, string sourceKey)
    {
        if (string.IsNullOrEmpty(sourceKey))
            return null;

        if (_cache.TryGetValue((storeId, sourceKey), out var cached))
            return cached;

        return Remember(await _mapRepository.Table.FirstOrDefaultAsync(map => map.StoreId == storeId && map.SourceKey == sourceKey));
    }

    public virtual async Task<int> GetNopIdAsync(int storeId, string sourceKey) => (await GetAsync(storeId, sourceKey))?.NopEntityId ?? 0;

    /// <summary>
    /// Reads the maps of many keys at once; they stay at hand for the single lookups that follow.
    /// </summary>
    public virtual async Task<IDictionary<string, MigrationMap>> GetManyAsync(int storeId, IEnumerable<string> sourceKeys)
    {
        var result = new Dictionary<string, MigrationMap>(StringComparer.Ordinal);
        var missing = new List<string>();

        foreach (var key in sourceKeys.Where(key => !string.IsNullOrEmpty(key)).Distinct())
        {
            if (_cache.TryGetValue((storeId, key), out var map))
                result[key] = map;
            else
                missing.Add(key);
        }

        foreach (var chunk in missing.Chunk(WooCommerceMigrationDefaults.SqlInChunk))
        {
            foreach (var map in await _mapRepository.Table.Where(map => map.StoreId == storeId && chunk.Contains(map.SourceKey)).ToListAsync())
                result[map.SourceKey] = Remember(map);
        }

        return result;
    }

    /// <summary>
    /// Keeps every map of a type at hand for the lookups of a step.
    /// </summary>
    public virtual async Task PreloadAsync(int storeId, WooEntityType type)
    {
        foreach (var map in await GetByTypeAsync(storeId, type))
            Remember(map);
    }

    public virtual async Task<MigrationMap> GetByIdAsync(int id) => await _mapRepository.GetByIdAsync(id);

    public virtual async Task<IList<MigrationMap>> GetByTypeAsync(int storeId, WooEntityType type) =>
        await Query(storeId, [type]).ToListAsync();

    public virtual async Task<MigrationMap> GetBySlugAsync(int storeId, WooEntityType type, string slug) =>
        await Query(storeId, [type]).Where(map => map.Slug == slug).OrderBy(map => map.Id).FirstOrDefaultAsync();

    public virtual async Task<MigrationMap> GetByPathAsync(int storeId, string path) =>
        await Query(storeId, null).Where(map => map.SourcePath == path).OrderBy(map => map.Id).FirstOrDefaultAsync();

    public virtual async Task<MigrationMap> GetBySourceIdAsync(int storeId, WooEntityType[] types, long sourceId) =>
        await Query(storeId, types).Where(map => map.SourceId == sourceId).OrderBy(map => map.Id).FirstOrDefaultAsync();

    /// <summary>
    /// Gets a batch of the maps a run saved last, in id order after <paramref name="afterId"/>.
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetByRunAsync(int runId, int storeId, WooEntityType[] types, int afterId, int count) =>
        await Query(storeId, types, afterId).Where(map => map.RunId == runId).OrderBy(map => map.Id).Take(count).ToListAsync();

    /// <summary>
    /// Gets a batch of the maps a run created or saved last (every run's when <paramref name="runId"/> is 0), in id order.
    /// </summary>
    public virtual async Task<IList<MigrationMap>> GetForUndoAsync(int runId, int storeId, WooEntityType[] types, int afterId, int count) =>
        await Query(storeId, types, afterId).Where(map => runId == 0 || map.CreatedByRunId == runId || map.RunId == runId)
            .OrderBy(map => map.Id).Take(count).ToListAsync();

    public virtual async Task<IPagedList<MigrationMap>> SearchAsync(int? storeId, int? entityTypeId, int? runId, string searchText,
        int pageIndex, int pageSize)
    {
        var query = _mapRepository.Table;

        if (storeId.HasValue)
            query = query.Where(map => map.StoreId == storeId.Value);
        if (entityTypeId.HasValue)
            query = query.Where(map => map.EntityTypeId == entityTypeId.Value);
        if (runId.HasValue)
            query = query.Where(map => map.RunId == runId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            query = query.Where(map => map.SourceKey.Contains(text) || map.Slug.Contains(text) || map.SourcePath.Contains(text) || map.NopEntityName.Contains(text));
        }

        return await query.OrderByDescending(map => map.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Whether any map points at a nopCommerce entity.
    /// </summary>
    public virtual async Task<bool> IsMappedAsync(string nopEntityName, int nopEntityId) =>
        await _mapRepository.Table.AnyAsync(map => map.NopEntityName == nopEntityName && map.NopEntityId == nopEntityId);

    public virtual async Task<int> GetTotalCountAsync() => await _mapRepository.Table.CountAsync();

    /// <summary>
    /// Records what a source record became. A new map remembers the run that created it; a value left null (or 0)
    /// keeps what an earlier save stored.
    /// </summary>
    public virtual async Task SaveAsync(int storeId, WooEntityType entityType, string sourceKey, string nopEntityName, int nopEntityId,
        int runId, bool createdByPlugin = false, string slug = null, int parentNopEntityId = 0, DateTime? modifiedAt = null,
        string contentHash = null, string extraJson = null, string sourcePath = null, long wpId = 0)
    {
        var map = await GetAsync(storeId, sourceKey);
        var isNew = map == null;

        map ??= new MigrationMap { StoreId = storeId, SourceKey = sourceKey, CreatedByRunId = runId };
        if (!isNew && map.CreatedByRunId != runId)
            map.ModifiedByRunId = runId;

        map.EntityType = entityType;
        map.SourceId = wpId > 0 ? wpId : map.SourceId > 0 ? map.SourceId : WooKey.Id(sourceKey);
        map.NopEntityName = nopEntityName;
        map.NopEntityId = nopEntityId;
        map.RunId = runId;
        map.CreatedByPlugin = createdByPlugin;
        map.Slug = slug ?? map.Slug;
        map.ParentNopEntityId = parentNopEntityId > 0 ? parentNopEntityId : map.ParentNopEntityId;
        map.SourceModifiedUtc = modifiedAt ?? map.SourceModifiedUtc;
        map.ContentHash = contentHash ?? map.ContentHash;
        map.ExtraJson = extraJson ?? map.ExtraJson;
        map.SourcePath = sourcePath ?? map.SourcePath;
        map.UpdatedOnUtc = DateTime.UtcNow;

        if (isNew)
            await _mapRepository.InsertAsync(map, false);
        else
            await _mapRepository.UpdateAsync(map, false);

        Remember(map);
    }

    public virtual async Task DeleteAsync(MigrationMap map)
    {
        await _mapRepository.DeleteAsync(map, false);
        _cache.TryRemove((map.StoreId, map.SourceKey), out _);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        foreach (var chunk in ids.Chunk(WooCommerceMigrationDefaults.SqlInChunk))
            await _mapRepository.DeleteAsync(map => chunk.Contains(map.Id));

        _cache.Clear();
    }

    #endregion
}
