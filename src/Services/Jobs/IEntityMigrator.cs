/*
 * Contract for one migration step: it names its step type and requirement, then counts, extracts,
 * loads and post-processes data through a shared MigrationContext.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>Extract plus load for one migration step.</summary>
public interface IEntityMigrator
{
    MigrationStepType StepType { get; }
    StepRequirement Requirement { get; }
    Task<int?> CountAsync(MigrationContext context);
    Task ExtractAsync(MigrationContext context);
    Task LoadAsync(MigrationContext context);
    Task PostLoadAsync(MigrationContext context);
}

public enum LoadOutcome { Inserted, Updated, Skipped }
