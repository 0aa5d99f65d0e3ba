namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;

/// <summary>
/// Password given to imported customers (20 is the fixed password of the settings).
/// </summary>
public enum PasswordMode
{
    RandomPasswordNoEmail = 10,
    FixedPasswordFromSetting = 20,
    RandomPasswordAndQueuePasswordRecovery = 30
}
