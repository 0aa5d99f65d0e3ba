// Stand-in for nopCommerce's in-memory static cache: entries by key, removable by key or prefix.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Nop.Core.Caching;

public partial class MemoryCacheManager : IStaticCacheManager
{
    protected readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, CacheKey Key)> _entries = new();

    protected static string Format(string text, object[] parameters) =>
        parameters?.Length > 0 ? string.Format(CultureInfo.InvariantCulture, text, parameters) : text;

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
            return (T)entry.Value;

        var value = await acquire();
        if (key.CacheTime > 0 && value != null)
            _entries[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime), key);

        return value;
    }

    /// <summary>
    /// Parameters go to string.Format unchanged, whereas nopCommerce first turns an entity
    /// parameter into its Id, so pass ids here to get the same key.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        return new CacheKey(Format(cacheKey.Key, cacheKeyParameters),
            cacheKey.Prefixes.Select(prefix => Format(prefix, cacheKeyParameters)).ToArray())
        {
            CacheTime = cacheKey.CacheTime
        };
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(Format(cacheKey.Key, cacheKeyParameters), out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = Format(prefix, prefixParameters);
        foreach (var (key, entry) in _entries)
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || entry.Key.Prefixes.Contains(prefix))
                _entries.TryRemove(key, out _);

        return Task.CompletedTask;
    }
}
