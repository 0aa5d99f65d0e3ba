/*
 * Adds a nonclustered index on MigrationMap over StoreId, EntityTypeId and SourceId, skipping the
 * step when SourceId is missing or the index already exists.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Data;

[NopMigration("2026/10/22 12:29:03:8471659",
    "MelveVo.WooCommerceMigrationToolkit map index on the WordPress identifier", MigrationProcessType.Update)]
public class MapSourceIdIndexMigration : Migration
{
    private const string MapTable = nameof(MigrationMap);
    private const string IndexName = "IX_" + MapTable + "_Store_SourceId";

    public override void Up()
    {
        // Both checks let the migration run again harmlessly and keep it from indexing a schema
        // that lacks SourceId.
        if (!Schema.Table(MapTable).Column(nameof(MigrationMap.SourceId)).Exists() ||
            Schema.Table(MapTable).Index(IndexName).Exists())
        {
            return;
        }
        
        // With this column order, lookups that filter by store, then entity type, then source id
        // can seek on the index.
        Create.Index(IndexName)
            .OnTable(MapTable)
            .OnColumn(nameof(MigrationMap.StoreId)).Ascending()
            .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
            .OnColumn(nameof(MigrationMap.SourceId)).Ascending()
            .WithOptions().NonClustered();
    }

    public override void Down()
    {
    }
}
