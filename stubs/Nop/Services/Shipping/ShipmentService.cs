// Stand-in for nopCommerce's shipment and warehouse services: shipments with their items, and the stored warehouses.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public partial interface IShipmentService
{
    Task<Shipment> GetShipmentByIdAsync(int shipmentId);
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
    Task InsertShipmentAsync(Shipment shipment);
    Task UpdateShipmentAsync(Shipment shipment);
    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public partial interface IWarehouseService
{
    Task<IList<Warehouse>> GetAllWarehousesAsync();
}

public partial class ShipmentService : IShipmentService
{
    protected readonly IRepository<Shipment> _shipmentRepository;
    protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public virtual Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

    /// <summary>
    /// Returns every shipment of the order in id order. nopCommerce's service can also filter by
    /// shipping state and vendor.
    /// </summary>
    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        await _shipmentRepository.Table.Where(s => s.OrderId == orderId).OrderBy(s => s.Id).ToListAsync();

    public virtual Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);

    public virtual Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);

    public virtual Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
}

public partial class WarehouseService : IWarehouseService
{
    protected readonly IRepository<Warehouse> _warehouseRepository;

    public WarehouseService(IRepository<Warehouse> warehouseRepository)
    {
        _warehouseRepository = warehouseRepository;
    }

    public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync() =>
        await _warehouseRepository.Table.OrderBy(w => w.Name).ThenBy(w => w.Id).ToListAsync();
}
