// Stand-in for nopCommerce's Nop.Core.Caching.CacheKey: a cache key with the prefixes it is removed by.
using System.Collections.Generic;
using System.Linq;

namespace Nop.Core.Caching;

public partial class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>
    /// Gets or sets the cache time in minutes
    /// </summary>
    public int CacheTime { get; set; } = 60;
}
