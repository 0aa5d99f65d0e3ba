// Stand-in for nopCommerce's grid helper: fills a paged list model with one page of rows and the total count.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;

namespace Nop.Web.Framework.Models.Extensions;

public static class PagedListModelExtensions
{
    public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
        BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
        where TListModel : BasePagedListModel<TModel>
        where TModel : BaseNopModel
    {
        listModel.Data = await dataFillFunction().ToListAsync();
        listModel.RecordsTotal = objectList.TotalCount;

        return listModel;
    }
}
