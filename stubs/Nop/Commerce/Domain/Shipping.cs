// Stand-in for nopCommerce (Nop.Core.Domain.Shipping): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus
{
    ShippingNotRequired = 10,
    NotYetShipped = 20,
    Shipped = 30,
    Delivered = 40
}

/// <summary>
/// A shipment of an order
/// </summary>
public class Shipment : BaseEntity
{
    public int OrderId { get; set; }

    public DateTime? ShippedDateUtc { get; set; }

    public DateTime? DeliveryDateUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class ShipmentSentEvent
{
    public ShipmentSentEvent(Shipment shipment) => Shipment = shipment;

    public Shipment Shipment { get; }
}

public class ShipmentDeliveredEvent
{
    public ShipmentDeliveredEvent(Shipment shipment) => Shipment = shipment;

    public Shipment Shipment { get; }
}
