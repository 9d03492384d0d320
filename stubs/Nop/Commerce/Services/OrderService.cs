// Stand-in for nopCommerce (Nop.Services.Orders): written from the plugin's calls, not nopCommerce's code.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public class OrderService : IOrderService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public virtual Task<Order> GetOrderByIdAsync(int orderId) =>
        _orderRepository.GetByIdAsync(orderId);

    public virtual Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds) =>
        _orderRepository.GetByIdsAsync(orderIds);

    /// <summary>
    /// This stub filters only by store, creation dates and status ids, while nopCommerce's search
    /// also takes vendor, customer, product and other filters.
    /// </summary>
    public virtual async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        List<int> osIds = null, List<int> psIds = null, List<int> ssIds = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await _orderRepository.GetAllPagedAsync(query =>
        {
            query = query.Where(o => !o.Deleted);
            if (storeId > 0)
                query = query.Where(o => o.StoreId == storeId);
            if (createdFromUtc.HasValue)
                query = query.Where(o => o.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(o => o.CreatedOnUtc <= createdToUtc.Value);
            if (osIds?.Count > 0)
                query = query.Where(o => osIds.Contains(o.OrderStatusId));
            if (psIds?.Count > 0)
                query = query.Where(o => psIds.Contains(o.PaymentStatusId));
            if (ssIds?.Count > 0)
                query = query.Where(o => ssIds.Contains(o.ShippingStatusId));

            return query.OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id);
        }, pageIndex, pageSize);
    }

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await _orderItemRepository.GetAllAsync(query => query.Where(i => i.OrderId == orderId).OrderBy(i => i.Id));

    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        await _orderNoteRepository.GetAllAsync(query => query.Where(n => n.OrderId == orderId).OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id));

    public virtual async Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        ArgumentNullException.ThrowIfNull(orderNote);
        await _orderNoteRepository.InsertAsync(orderNote);
    }

    public virtual SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
    {
        var taxRates = new SortedDictionary<decimal, decimal>();
        if (string.IsNullOrWhiteSpace(taxRatesStr))
            return taxRates;

        foreach (var part in taxRatesStr.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var values = part.Split(':');
            if (values.Length != 2
                || !decimal.TryParse(values[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate)
                || !decimal.TryParse(values[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                continue;

            taxRates[rate] = taxRates.GetValueOrDefault(rate) + amount;
        }

        return taxRates;
    }
}
