// Stand-in for nopCommerce (Nop.Web.Framework.Models.Extensions): written from the plugin's calls, not nopCommerce's code.
using Nop.Core;

namespace Nop.Web.Framework.Models.Extensions;

public static class ModelExtensions
{
    /// <summary>
    /// Fills a grid page: the rows from dataFillFunction, the totals from the paged list, Draw echoed from the search
    /// </summary>
    public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
        BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
        where TListModel : BasePagedListModel<TModel>
        where TModel : BaseNopModel
    {
        ArgumentNullException.ThrowIfNull(listModel);

        var data = new List<TModel>();
        if (dataFillFunction is not null)
        {
            await foreach (var item in dataFillFunction())
                data.Add(item);
        }

        listModel.Data = data;
        listModel.Draw = searchModel?.Draw ?? 0;
        listModel.RecordsTotal = objectList?.TotalCount ?? data.Count;
        listModel.RecordsFiltered = listModel.RecordsTotal;

        return listModel;
    }
}
