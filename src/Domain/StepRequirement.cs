namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// What the source must offer for a step to run.
/// </summary>
public enum StepRequirement
{
    None = 0,
    WooCommerce = 10,
    WordPressContent = 20,
    WordPressAuth = 30,
    RedirectionPlugin = 40
}
