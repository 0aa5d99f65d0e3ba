// Stand-in for nopCommerce's discount service: discounts and their usage history, stored through repositories.
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Discounts;

public partial interface IDiscountService
{
    Task<Discount> GetDiscountByIdAsync(int discountId);
    Task InsertDiscountAsync(Discount discount);
    Task UpdateDiscountAsync(Discount discount);
    Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
        int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory);
}

public partial class DiscountService : IDiscountService
{
    protected readonly IRepository<Discount> _discountRepository;
    protected readonly IRepository<DiscountUsageHistory> _discountUsageHistoryRepository;

    public DiscountService(IRepository<Discount> discountRepository, IRepository<DiscountUsageHistory> discountUsageHistoryRepository)
    {
        _discountRepository = discountRepository;
        _discountUsageHistoryRepository = discountUsageHistoryRepository;
    }

    public virtual Task<Discount> GetDiscountByIdAsync(int discountId) => _discountRepository.GetByIdAsync(discountId);

    public virtual Task InsertDiscountAsync(Discount discount) => _discountRepository.InsertAsync(discount);

    public virtual Task UpdateDiscountAsync(Discount discount) => _discountRepository.UpdateAsync(discount);

    public virtual Task<IPagedList<DiscountUsageHistory>> GetAllDiscountUsageHistoryAsync(int? discountId = null, int? orderId = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _discountUsageHistoryRepository.Table;
        if (discountId > 0)
            query = query.Where(h => h.DiscountId == discountId.Value);
        if (orderId > 0)
            query = query.Where(h => h.OrderId == orderId.Value);

        return query.OrderByDescending(h => h.CreatedOnUtc).ThenByDescending(h => h.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertDiscountUsageHistoryAsync(DiscountUsageHistory discountUsageHistory) =>
        _discountUsageHistoryRepository.InsertAsync(discountUsageHistory);
}
