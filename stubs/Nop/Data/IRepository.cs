// Stand-in for nopCommerce's Nop.Data.IRepository<TEntity>: stored entities of one type.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Nop.Core;

namespace Nop.Data;

public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Gets a linq2db query over the table
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int id);

    Task InsertAsync(TEntity entity, bool publishEvent = true);

    Task UpdateAsync(TEntity entity, bool publishEvent = true);

    Task DeleteAsync(TEntity entity, bool publishEvent = true);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
