/*
 * Carries one migration run's state from step to step. Run supplies the store id and the preview
 * flag, Counts holds per-step totals, and Bag caches values under string keys so later steps reuse
 * them instead of loading them again. Run must be set before StoreId or IsDryRun is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Repositories;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

public class MigrationContext
{
    public MigrationContext()
    {
    }

    public IDictionary<MigrationStepType, MigrationStep> Steps { get; set; } = new Dictionary<MigrationStepType, MigrationStep>();

    public IList<ConnectionCountModel> Counts { get; set; } = new List<ConnectionCountModel>();

    public MigrationRun Run { get; set; }

    public MigrationStep Step { get; set; }

    public Store TargetStore { get; set; }

    public WooStoreInfo Store { get; set; }

    public WooCommerceMigrationSettings Settings { get; set; }

    public IWooCommerceSource Source { get; set; }

    public DateTime? PreviousCompletedRunStartedUtc { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public DateTime LastRequestCheckUtc { get; set; }

    public DateTime LastHeartbeatUtc { get; set; }

    public Language DefaultLanguage { get; set; }

    public Currency PrimaryCurrency { get; set; }

    public Currency StoreCurrency { get; set; }

    public IList<Language> Languages { get; set; } = new List<Language>();

    /// <summary>
    /// The product templates, set by the products step when it starts loading.
    /// </summary>
    public ProductTemplateRepository ProductTemplateRepository { get; set; }

    /// <summary>
    /// Reading this before Run is assigned throws a NullReferenceException.
    /// </summary>
    public int StoreId => Run.StoreId;

    public bool IsDryRun => Run.Mode == MigrationRunMode.DryRun;

    /// <summary>
    /// Keys compare case-sensitively, so "Products" and "products" are separate entries.
    /// </summary>
    public Dictionary<string, object> Bag { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Uses the same ordinal comparison as Bag, so strings differing only in case are separate
    /// entries.
    /// </summary>
    public HashSet<string> WarnedOnce { get; } = new(StringComparer.Ordinal);

    public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> factory)
    {
        // A cached value of another type counts as a miss: the factory runs and its result
        // replaces the entry.
        if (Bag.TryGetValue(key, out var value) && value is T typed)
        {
            return typed;
        }

        typed = await factory();
        Bag[key] = typed;

        return typed;
    }

    public (int? Count, bool AtLeast) GetCount(MigrationStepType stepType)
    {
        // The first entry for the step wins; with none, the result is (null, false).
        var count = Counts.FirstOrDefault(item => item.StepType == stepType);

        return (count?.Count, count?.AtLeast ?? false);
    }
}
