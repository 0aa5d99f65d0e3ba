using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// The Clear step ("clear store"): forgets the target store's migration records so that the next import starts afresh -
/// its map rows, the redirects its runs created, and the staging rows and logs of its finished runs. The nopCommerce
/// entities those runs created stay; removing them is the Undo step's work.
/// </summary>
public class ClearMigrator : EntityMigratorBase
{
    protected readonly IRepository<MigrationMap> _mapRepository;
    protected readonly MigrationRedirectService _redirectService;

    public ClearMigrator(MigrationServices services, IRepository<MigrationMap> mapRepository, MigrationRedirectService redirectService)
        : base(services)
    {
        _mapRepository = mapRepository;
        _redirectService = redirectService;
    }

    public override MigrationStepType StepType => MigrationStepType.Clear;

    public override async Task LoadAsync(MigrationContext context)
    {
        var maps = await _mapRepository.DeleteAsync(map => map.StoreId == context.StoreId);
        var redirects = await _redirectService.DeleteByRunAsync(0, context.StoreId);

        var runs = (await _services.RunService.SearchRunsAsync(context.StoreId))
            .Where(run => run.Id != context.Run.Id && MigrationRunService.IsFinal(run))
            .ToList();

        foreach (var run in runs)
        {
            await _services.StagingService.DeleteByRunAsync(run.Id);
            await _services.LogService.DeleteByRunAsync(run.Id);
        }

        context.Step.Succeeded = maps + redirects;
        context.Step.Message = $"{maps} map rows, {redirects} redirects, and the staging rows and logs of {runs.Count} finished runs cleared.";
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
        await SaveStepAsync(context);
    }
}
