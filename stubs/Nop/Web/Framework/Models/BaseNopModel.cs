// Stand-in for nopCommerce's model records: the bases of the admin models, search models and grid pages.
using System.Collections.Generic;

namespace Nop.Web.Framework.Models;

public partial record BaseNopModel
{
}

public partial record BaseNopEntityModel : BaseNopModel
{
    public int Id { get; set; }
}

public partial record BaseSearchModel : BaseNopModel
{
    public const int DefaultGridPageSize = 15;

    /// <summary>1-based page number posted by the grid</summary>
    public int Page { get; set; }

    public int PageSize { get; set; }

    public void SetGridPageSize()
    {
        Page = 1;
        PageSize = DefaultGridPageSize;
    }
}

public partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    public IEnumerable<T> Data { get; set; }

    public int RecordsTotal { get; set; }
}
