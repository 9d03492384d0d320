// Stand-in for nopCommerce (Nop.Services.Orders): written from the plugin's calls, not nopCommerce's code.
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);

    Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);

    /// <summary>
    /// Orders that are not deleted, filtered by store, creation date and status ids (null or empty: any), newest first
    /// </summary>
    Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);

    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);

    Task InsertOrderNoteAsync(OrderNote orderNote);

    /// <summary>
    /// Parses an order's "rate:amount;rate:amount;" tax summary (invariant culture) into amounts per rate
    /// </summary>
    SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
}
