using System.Threading.Tasks;
using FluentMigrator.Runner;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Data;

/// <summary>
/// Brings the plugin's tables and indexes up to the current model
/// </summary>
public static class SchemaRepair
{
    /// <summary>
    /// Applies the base schema again: it creates only the tables and indexes that are missing
    /// </summary>
    public static Task EnsureSchemaAsync()
    {
        EngineContext.Current.Resolve<IMigrationRunner>().Up(new SchemaMigration());

        return Task.CompletedTask;
    }
}
