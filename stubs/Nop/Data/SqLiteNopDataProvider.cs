// Stand-in for nopCommerce's data provider: an SQLite file through linq2db and Microsoft.Data.Sqlite.
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.DataProvider.SQLite;
using Nop.Core;

namespace Nop.Data;

public partial class SqLiteNopDataProvider : INopDataProvider
{
    //the file is in WAL mode (set by the host), where NORMAL keeps it consistent without a disk flush on every commit
    private const string SynchronousPragma = "PRAGMA synchronous=NORMAL";

    protected readonly DataOptions _options;

    public SqLiteNopDataProvider(string connectionString)
    {
        _options = new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft)
            .UseAfterConnectionOpened(SetPragma, SetPragmaAsync);
    }

    private static void SetPragma(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SynchronousPragma;
        command.ExecuteNonQuery();
    }

    private static async Task SetPragmaAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = SynchronousPragma;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public DataContext CreateDataContext() => new(_options);

    public ITable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => CreateDataContext().GetTable<TEntity>();
}
