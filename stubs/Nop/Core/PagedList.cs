// Stand-in for nopCommerce's Nop.Core.IPagedList<T> and PagedList<T>: one page of a longer list and the length of the whole.
using System.Collections.Generic;

namespace Nop.Core;

public partial interface IPagedList<T> : IList<T>
{
    int TotalCount { get; }
}

public partial class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IEnumerable<T> page, int totalCount) : base(page)
    {
        TotalCount = totalCount;
    }

    public int TotalCount { get; }
}
