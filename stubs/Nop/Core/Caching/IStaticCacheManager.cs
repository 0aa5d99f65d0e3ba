// Stand-in for nopCommerce's Nop.Core.Caching.IStaticCacheManager: the process-wide cache.
using System;
using System.Threading.Tasks;

namespace Nop.Core.Caching;

public partial interface IStaticCacheManager
{
    /// <summary>
    /// Lacks nopCommerce's SetAsync and ClearAsync.
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}
