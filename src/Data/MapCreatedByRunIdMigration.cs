/*
 * Backfills MigrationMap: when CreatedByRunId exists, it adds ModifiedByRunId if absent, then
 * copies RunId into rows whose CreatedByRunId is 0.
 */
using System.Linq;
using FluentMigrator;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using LinqToDB;
using Nop.Data;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Data;

[NopMigration("2026/10/22 14:11:27:6305948",
    "MelveVo.WooCommerceMigrationToolkit map CreatedByRunId column", MigrationProcessType.Update)]
public class MapCreatedByRunIdMigration : Migration
{
    private const string MapTable = nameof(MigrationMap);
    private readonly INopDataProvider _dataProvider;

    public MapCreatedByRunIdMigration(INopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    public override void Up()
    {
        // Without CreatedByRunId nothing below runs, including the ModifiedByRunId addition.
        if (!Schema.Table(MapTable).Column(nameof(MigrationMap.CreatedByRunId)).Exists())
            return;

        if (!Schema.Table(MapTable).Column(nameof(MigrationMap.ModifiedByRunId)).Exists())
        {
            // The default of 0 gives existing rows a value for the non-nullable column.
            Alter.Table(MapTable)
                .AddColumn(nameof(MigrationMap.ModifiedByRunId)).AsInt32().NotNullable().WithDefaultValue(0);
        }

        // This is one set-based UPDATE, and rows that already hold a nonzero CreatedByRunId are
        // untouched, so a rerun changes nothing.
        _dataProvider.GetTable<MigrationMap>()
            .Where(map => map.CreatedByRunId == 0)
            .Set(map => map.CreatedByRunId, map => map.RunId)
            .Update();
    }

    public override void Down()
    {
    }
}
