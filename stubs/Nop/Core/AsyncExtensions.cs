// Stand-in for nopCommerce's async LINQ extensions (declared in System.Linq as it does): run queries through linq2db asynchronously.
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqToDB.Async;
using Nop.Core;

namespace System.Linq;

public static partial class AsyncIEnumerableExtensions
{
    public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source)
        => AsyncExtensions.ToListAsync(source);

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source)
        => AsyncExtensions.FirstOrDefaultAsync(source);

    public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => AsyncExtensions.FirstOrDefaultAsync(source, predicate);

    public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source)
        => AsyncExtensions.CountAsync(source);

    public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate)
        => AsyncExtensions.AnyAsync(source, predicate);

    /// <summary>Reads one page (pageIndex from 0) and the total row count of a query</summary>
    public static async Task<IPagedList<TSource>> ToPagedListAsync<TSource>(this IQueryable<TSource> source, int pageIndex, int pageSize)
    {
        var totalCount = await AsyncExtensions.CountAsync(source);
        var skip = (long)Math.Max(pageIndex, 0) * Math.Max(pageSize, 1);
        var page = skip >= totalCount
            ? new List<TSource>()
            : await AsyncExtensions.ToListAsync(source.Skip((int)skip).Take(Math.Max(pageSize, 1)));

        return new PagedList<TSource>(page, totalCount);
    }

    /// <summary>Projects each element with an asynchronous selector, one after another</summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, ValueTask<TResult>> selector)
    {
        foreach (var item in source)
            yield return await selector(item);
    }
}
