// Stand-in for nopCommerce (Nop.Services.Shipping): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public interface IShipmentService
{
    /// <summary>
    /// Shipments of an order; shipped: true only sent ones
    /// </summary>
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null);
}

public class ShipmentService : IShipmentService
{
    private readonly IRepository<Shipment> _shipmentRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository) => _shipmentRepository = shipmentRepository;

    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null)
    {
        return await _shipmentRepository.GetAllAsync(query =>
        {
            query = query.Where(s => s.OrderId == orderId);
            if (shipped == true)
                query = query.Where(s => s.ShippedDateUtc != null);

            return query.OrderBy(s => s.CreatedOnUtc).ThenBy(s => s.Id);
        });
    }
}
