/*
 * Sets up and tears down the database tables and indexes for the plugin's six entities through
 * FluentMigrator. Up first creates any missing table from its entity mapping, then adds each named
 * index only if it is absent, so a rerun after a partial install creates only what is still
 * missing. Index names share a per-table prefix and are checked through IndexExists before each
 * Create call. Down drops whichever of the six tables are present, and the database removes their
 * indexes with them.
 */
using FluentMigrator;
using FluentMigrator.Builders.Create.Index;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Data
{
    /// <summary>
    /// Creates the six tables that back the plugin's entities.
    ///
    /// • MigrationRun             — top-level migration run header
    /// • MigrationStep            — pipeline step per run (status, counts, parameters)
    /// • MigrationStaging         — raw imported row per source object
    /// • MigrationMap             — source → Nop entity mapping with decision
    /// • MigrationRedirect        — source slug → Nop target URL
    /// • MigrationLog             — operational log entries
    /// </summary>
    [NopMigration("2026/10/21 09:51:42:3094867", "MelveVo.WooCommerceMigrationToolkit base schema", MigrationProcessType.Installation)]
    public class SchemaMigration : Migration
    {
        /// <summary>
        /// Each prefix is used as IX_{prefix}_{suffix}, so RunIndexPrefix with suffix StatusCode
        /// gives IX_ZENDATRA_WooCommerceMigration_Run_StatusCode; Up builds the same string for the
        /// existence check and for Create.Index, so the two must stay identical.
        /// </summary>
        private const string RunIndexPrefix = "ZENDATRA_WooCommerceMigration_Run";
        private const string StepIndexPrefix = "ZENDATRA_WooCommerceMigration_Step";
        private const string StagingIndexPrefix = "ZENDATRA_WooCommerceMigration_Staging";
        private const string MapIndexPrefix = "ZENDATRA_WooCommerceMigration_Map";
        private const string RedirectIndexPrefix = "ZENDATRA_WooCommerceMigration_Redirect";
        private const string LogIndexPrefix = "ZENDATRA_WooCommerceMigration_Log";

        /// <summary>
        /// Checks if an index exists on a table by name.
        /// </summary>
        private bool IndexExists(string tableName, string indexName)
        {
            // Queries the live schema when the migration runs; Up calls this before each
            // Create.Index so an index that already has the name is left alone rather than raising
            // a duplicate-name error.
            return Schema.Table(tableName).Index(indexName).Exists();
        }

        /// <summary>
        /// All tables are created before the index section, because every index targets a table
        /// built here; moving an index block above its table's creation would fail on a fresh
        /// database.
        /// </summary>
        public override void Up()
        {
            // A table counts as present when its Id column exists; TableFor builds the table from
            // the entity's mapped properties, so the column set comes from the entity class rather
            // than from this file.
            if (!Schema.Table(nameof(MigrationRun)).Column(nameof(MigrationRun.Id)).Exists())
                Create.TableFor<MigrationRun>();

            if (!Schema.Table(nameof(MigrationStep)).Column(nameof(MigrationStep.Id)).Exists())
                Create.TableFor<MigrationStep>();

            if (!Schema.Table(nameof(MigrationStaging)).Column(nameof(MigrationStaging.Id)).Exists())
                Create.TableFor<MigrationStaging>();

            if (!Schema.Table(nameof(MigrationMap)).Column(nameof(MigrationMap.Id)).Exists())
                Create.TableFor<MigrationMap>();

            if (!Schema.Table(nameof(MigrationRedirect)).Column(nameof(MigrationRedirect.Id)).Exists())
                Create.TableFor<MigrationRedirect>();

            if (!Schema.Table(nameof(MigrationLog)).Column(nameof(MigrationLog.Id)).Exists())
                Create.TableFor<MigrationLog>();

            // Create indexes for MigrationRun
            if (!IndexExists(nameof(MigrationRun), $"IX_{RunIndexPrefix}_ProfileId_StartedUtc"))
            {
                // Key order is ProfileId, then StartedUtc, so the index serves queries that filter
                // by profile and then order or range over start time, but not queries on
                // StartedUtc alone.
                Create.Index($"IX_{RunIndexPrefix}_ProfileId_StartedUtc")
                    .OnTable(nameof(MigrationRun))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationRun.StartedUtc)).Ascending()
                    .WithOptions().NonClustered();
            }
            if (!IndexExists(nameof(MigrationRun), $"IX_{RunIndexPrefix}_StatusCode"))
            {
                // Descending only sets the stored order of LastStatusCode; the database can still
                // scan the index in either direction.
                Create.Index($"IX_{RunIndexPrefix}_StatusCode")
                    .OnTable(nameof(MigrationRun))
                    .OnColumn(nameof(MigrationRun.LastStatusCode)).Descending()
                    .WithOptions().NonClustered();
            }

            // Create indexes for MigrationStep
            if (!IndexExists(nameof(MigrationStep), $"IX_{StepIndexPrefix}_RunId_Order"))
            {
                // Unique on RunId plus OrderIndex: within one run no two steps may share an order
                // position, so inserting a step with an OrderIndex already used in that run fails.
                Create.Index($"IX_{StepIndexPrefix}_RunId_Order")
                    .OnTable(nameof(MigrationStep))
                    .OnColumn(nameof(MigrationStep.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStep.OrderIndex)).Ascending()
                    .WithOptions().Unique()
                    .WithOptions().NonClustered();
            }

            // Create indexes for MigrationStaging
            if (!IndexExists(nameof(MigrationStaging), $"IX_{StagingIndexPrefix}_RunId_Order_StartedUtc_Id"))
            {
                // nameof returns only the member name, so these resolve to the columns OrderIndex
                // and StartedUtc on the MigrationStaging table; the type before the dot plays no
                // part in the generated index.
                Create.Index($"IX_{StagingIndexPrefix}_RunId_Order_StartedUtc_Id")
                    .OnTable(nameof(MigrationStaging))
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStep.OrderIndex)).Ascending()
                    .OnColumn(nameof(MigrationRun.StartedUtc)).Ascending()
                    .OnColumn(nameof(MigrationStaging.Id)).Ascending()
                    .WithOptions().NonClustered();
            }
            // Pairs RunId with MappingStatus so one run's staging rows can be filtered by mapping
            // status without touching other runs.
            if (!IndexExists(nameof(MigrationStaging), $"IX_{StagingIndexPrefix}_RunId_MappingStatus"))
            {
                Create.Index($"IX_{StagingIndexPrefix}_RunId_MappingStatus")
                    .OnTable(nameof(MigrationStaging))
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.MappingStatus)).Ascending()
                    .WithOptions().NonClustered();
            }
            // Not unique, so the schema itself allows the same ExternalId more than once within a
            // run.
            if (!IndexExists(nameof(MigrationStaging), $"IX_{StagingIndexPrefix}_RunId_ExternalId"))
            {
                Create.Index($"IX_{StagingIndexPrefix}_RunId_ExternalId")
                    .OnTable(nameof(MigrationStaging))
                    .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                    .OnColumn(nameof(MigrationStaging.ExternalId)).Ascending()
                    .WithOptions().NonClustered();
            }

            // Create indexes for MigrationMap
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_Profile_External"))
            {
                // Unique per ProfileId and ExternalId, so each ExternalId has at most one map row
                // per profile across all runs; ProfileId is named through MigrationRun but
                // resolves to the ProfileId column of MigrationMap.
                Create.Index($"IX_{MapIndexPrefix}_Profile_External")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationMap.ExternalId)).Ascending()
                    .WithOptions().Unique()
                    .WithOptions().NonClustered();
            }
            // Supports going from a Nop entity back to its map rows by TargetType and NopId; it is
            // not unique, so several map rows may name the same target.
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_TargetType_NopId"))
            {
                Create.Index($"IX_{MapIndexPrefix}_TargetType_NopId")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationMap.TargetType)).Ascending()
                    .OnColumn(nameof(MigrationMap.NopId)).Ascending()
                    .WithOptions().NonClustered();
            }
            // Key order lets one profile's map rows be narrowed by TargetType and then by
            // Decision.
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_Profile_TargetType_Decision"))
            {
                Create.Index($"IX_{MapIndexPrefix}_Profile_TargetType_Decision")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationMap.TargetType)).Ascending()
                    .OnColumn(nameof(MigrationMap.Decision)).Ascending()
                    .WithOptions().NonClustered();
            }
            // SourceSlug is named through MigrationRedirect, but nameof yields only SourceSlug, so
            // the index is on that column of MigrationMap; unlike the redirect index below, it is
            // not unique.
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_Profile_SourceSlug"))
            {
                Create.Index($"IX_{MapIndexPrefix}_Profile_SourceSlug")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationRedirect.SourceSlug)).Ascending()
                    .WithOptions().NonClustered();
            }
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_Profile_Kind_TargetType"))
            {
                Create.Index($"IX_{MapIndexPrefix}_Profile_Kind_TargetType")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationMap.Kind)).Ascending()
                    .OnColumn(nameof(MigrationMap.TargetType)).Ascending()
                    .WithOptions().NonClustered();
            }
            // Single-column index for finding every map row written by one run.
            if (!IndexExists(nameof(MigrationMap), $"IX_{MapIndexPrefix}_RunId"))
            {
                Create.Index($"IX_{MapIndexPrefix}_RunId")
                    .OnTable(nameof(MigrationMap))
                    .OnColumn(nameof(MigrationMap.RunId)).Ascending()
                    .WithOptions().NonClustered();
            }

            // Create indexes for MigrationRedirect
            if (!IndexExists(nameof(MigrationRedirect), $"IX_{RedirectIndexPrefix}_Profile_SourceSlug"))
            {
                // Unique per ProfileId and SourceSlug: a profile holds at most one redirect per
                // source slug, so a second redirect for the same slug and profile is rejected.
                Create.Index($"IX_{RedirectIndexPrefix}_Profile_SourceSlug")
                    .OnTable(nameof(MigrationRedirect))
                    .OnColumn(nameof(MigrationRun.ProfileId)).Ascending()
                    .OnColumn(nameof(MigrationRedirect.SourceSlug)).Ascending()
                    .WithOptions().Unique()
                    .WithOptions().NonClustered();
            }
            // Lets all redirects created by one run be found without scanning other runs.
            if (!IndexExists(nameof(MigrationRedirect), $"IX_{RedirectIndexPrefix}_RunId"))
            {
                Create.Index($"IX_{RedirectIndexPrefix}_RunId")
                    .OnTable(nameof(MigrationRedirect))
                    .OnColumn(nameof(MigrationRedirect.RunId)).Ascending()
                    .WithOptions().NonClustered();
            }

            // Create indexes for MigrationLog
            if (!IndexExists(nameof(MigrationLog), $"IX_{LogIndexPrefix}_Run_StatusCode"))
            {
                // LastStatusCode is named through MigrationRun, so the second key column is
                // LastStatusCode on the MigrationLog table.
                Create.Index($"IX_{LogIndexPrefix}_Run_StatusCode")
                    .OnTable(nameof(MigrationLog))
                    .OnColumn(nameof(MigrationLog.RunId)).Ascending()
                    .OnColumn(nameof(MigrationRun.LastStatusCode)).Ascending()
                    .WithOptions().NonClustered();
            }
            // Leaves out RunId, unlike the index above, so log entries can be filtered by status
            // across all runs, highest codes first.
            if (!IndexExists(nameof(MigrationLog), $"IX_{LogIndexPrefix}_StatusCode"))
            {
                Create.Index($"IX_{LogIndexPrefix}_StatusCode")
                    .OnTable(nameof(MigrationLog))
                    .OnColumn(nameof(MigrationRun.LastStatusCode)).Descending()
                    .WithOptions().NonClustered();
            }
        }

        /// <summary>
        /// Drops the tables in the listed order; a table without an Id column is skipped, so Down
        /// also works on a partly installed database.
        /// </summary>
        public override void Down()
        {
            foreach (var table in new[]
            {
                nameof(MigrationRun),
                nameof(MigrationStep),
                nameof(MigrationStaging),
                nameof(MigrationMap),
                nameof(MigrationRedirect),
                nameof(MigrationLog)
            })
            {
                // Uses the literal Id, the same column Up checks through nameof for each entity.
                if (Schema.Table(table).Column("Id").Exists())
                    Delete.Table(table);
            }
        }

    }
}
