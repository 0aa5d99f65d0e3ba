// Stand-in for nopCommerce's order service: orders, their items and notes, stored through repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Orders;

public partial interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task<int> GetTotalNumberOfItemsInAllShipmentsAsync(OrderItem orderItem);
    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public partial class OrderService : IOrderService
{
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderItem> _orderItemRepository;
    protected readonly IRepository<OrderNote> _orderNoteRepository;
    protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public OrderService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<OrderNote> orderNoteRepository,
        IRepository<ShipmentItem> shipmentItemRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public virtual Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

    public virtual Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber)
    {
        if (string.IsNullOrEmpty(customOrderNumber))
            return Task.FromResult<Order>(null);

        return _orderRepository.Table.Where(o => o.CustomOrderNumber == customOrderNumber).OrderBy(o => o.Id).FirstOrDefaultAsync();
    }

    public virtual Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

    public virtual Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

    /// <summary>
    /// Returns every item of the order in id order. nopCommerce's service can also filter the items
    /// by vendor and by shipping.
    /// </summary>
    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await _orderItemRepository.Table.Where(oi => oi.OrderId == orderId).OrderBy(oi => oi.Id).ToListAsync();

    public virtual Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

    public virtual async Task<int> GetTotalNumberOfItemsInAllShipmentsAsync(OrderItem orderItem) =>
        (await _shipmentItemRepository.Table.Where(si => si.OrderItemId == orderItem.Id).ToListAsync()).Sum(si => si.Quantity);

    /// <summary>
    /// Returns all notes of the order, whether or not they are shown to the customer. nopCommerce's
    /// service can also filter on that.
    /// </summary>
    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        await _orderNoteRepository.Table.Where(on => on.OrderId == orderId).OrderBy(on => on.CreatedOnUtc).ThenBy(on => on.Id).ToListAsync();

    public virtual Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
}
