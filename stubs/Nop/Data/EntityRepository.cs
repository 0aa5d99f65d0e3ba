// Stand-in for nopCommerce's Nop.Data.EntityRepository<TEntity>: the repository over linq2db, one connection per operation.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using LinqToDB;
using Nop.Core;

namespace Nop.Data;

public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    protected readonly INopDataProvider _dataProvider;

    public EntityRepository(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public IQueryable<TEntity> Table => _dataProvider.GetTable<TEntity>();

    public Task<TEntity> GetByIdAsync(int id)
    {
        return Table.FirstOrDefaultAsync(entity => entity.Id == id);
    }

    /// <summary>
    /// The publishEvent argument is ignored in all three writes, so no entity event is ever
    /// published, unlike nopCommerce's repository, which publishes inserted, updated or deleted
    /// events when it is true.
    /// </summary>
    public async Task InsertAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var db = _dataProvider.CreateDataContext();
        entity.Id = await db.InsertWithInt32IdentityAsync(entity);
    }

    public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var db = _dataProvider.CreateDataContext();
        await db.UpdateAsync(entity);
    }

    public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await using var db = _dataProvider.CreateDataContext();
        await db.DeleteAsync(entity);
    }

    public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return Table.Where(predicate).DeleteAsync();
    }
}
