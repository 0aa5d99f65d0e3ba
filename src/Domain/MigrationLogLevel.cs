namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Level of a migration log line.
/// </summary>
public enum MigrationLogLevel
{
    Debug = 10,
    Info = 20,
    Warning = 30,
    Error = 40
}
