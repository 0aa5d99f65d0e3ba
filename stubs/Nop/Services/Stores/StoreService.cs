// Stand-in for nopCommerce's store and store mapping services: the stored stores and the stores an entity is limited to.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public partial interface IStoreMappingService
{
    Task SaveStoreMappingsAsync<TEntity>(TEntity entity, int[] storeIds) where TEntity : BaseEntity, IStoreMappingSupported;
}

public partial class StoreService : IStoreService
{
    protected readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual async Task<IList<Store>> GetAllStoresAsync() =>
        await _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync();

    public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
}

public partial class StoreMappingService : IStoreMappingService
{
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
    {
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>Limits the entity to exactly the given stores</summary>
    public virtual async Task SaveStoreMappingsAsync<TEntity>(TEntity entity, int[] storeIds) where TEntity : BaseEntity, IStoreMappingSupported
    {
        var entityName = typeof(TEntity).Name;
        var existing = await _storeMappingRepository.Table
            .Where(sm => sm.EntityId == entity.Id && sm.EntityName == entityName).ToListAsync();

        // Takes the store ids as given, so an id with no stored store still gets a mapping.
        // nopCommerce's service walks the stored stores instead, so an unknown id adds no mapping.
        foreach (var mapping in existing.Where(sm => !storeIds.Contains(sm.StoreId)))
            await _storeMappingRepository.DeleteAsync(mapping);

        foreach (var storeId in storeIds.Distinct().Where(id => existing.All(sm => sm.StoreId != id)))
            await _storeMappingRepository.InsertAsync(new StoreMapping { EntityId = entity.Id, EntityName = entityName, StoreId = storeId });
    }
}
