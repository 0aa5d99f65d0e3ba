namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Outcome of loading one staging row: what happened, to which nopCommerce entity, and why.
/// </summary>
public class LoadResult
{
    public LoadOutcome Outcome { get; init; }

    public int NopEntityId { get; init; }

    public string Message { get; init; }

    public static LoadResult Inserted(int nopEntityId) => new() { Outcome = LoadOutcome.Inserted, NopEntityId = nopEntityId };

    public static LoadResult Updated(int nopEntityId) => new() { Outcome = LoadOutcome.Updated, NopEntityId = nopEntityId };

    public static LoadResult Skipped(string message = null, int nopEntityId = 0) =>
        new() { Outcome = LoadOutcome.Skipped, Message = message, NopEntityId = nopEntityId };
}
