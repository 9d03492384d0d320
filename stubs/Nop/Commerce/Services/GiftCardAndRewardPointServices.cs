// Stand-in for nopCommerce (Nop.Services.Orders): written from the plugin's calls, not nopCommerce's code.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public class GiftCardService : IGiftCardService
{
    private readonly IRepository<GiftCard> _giftCardRepository;
    private readonly IRepository<GiftCardUsageHistory> _usageHistoryRepository;

    public GiftCardService(IRepository<GiftCard> giftCardRepository, IRepository<GiftCardUsageHistory> usageHistoryRepository)
    {
        _giftCardRepository = giftCardRepository;
        _usageHistoryRepository = usageHistoryRepository;
    }

    public virtual Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) =>
        _giftCardRepository.GetByIdAsync(giftCardId);

    public virtual async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return await _usageHistoryRepository.GetAllAsync(query => query.Where(h => h.UsedWithOrderId == order.Id).OrderBy(h => h.Id));
    }
}

public interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
}

public class RewardPointService : IRewardPointService
{
    private readonly IRepository<RewardPointsHistory> _historyRepository;

    public RewardPointService(IRepository<RewardPointsHistory> historyRepository) => _historyRepository = historyRepository;

    public virtual Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId) =>
        _historyRepository.GetByIdAsync(rewardPointsHistoryId);
}
