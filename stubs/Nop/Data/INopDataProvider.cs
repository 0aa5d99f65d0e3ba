// Stand-in for nopCommerce's Nop.Data.INopDataProvider: access to the database tables.
using LinqToDB;
using Nop.Core;

namespace Nop.Data;

public partial interface INopDataProvider
{
    /// <summary>
    /// Gets a table query on a connection of its own
    /// </summary>
    ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;

    /// <summary>
    /// Creates a data context that opens a connection per operation
    /// </summary>
    DataContext CreateDataContext();
}
