using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// Parsing of the options stored on a run record: the Undo pipeline stores its target run and
/// purge mode in MigrationRun.OptionsJson.
/// </summary>
public static class MigrationUndoOptions
{
    public const string UndoRunIdKey = "UndoOfRunId";
    public const string HardDeleteKey = "HardDeleteKey";

    public static (int UndoRunId, bool HardDelete) Read(string optionsJson)
    {
        if (string.IsNullOrWhiteSpace(optionsJson))
            return (0, false);

        try
        {
            var json = JObject.Parse(optionsJson);

            return (json.Value<int?>(UndoRunIdKey) ?? 0,
                json.Value<bool?>(HardDeleteKey) ?? false);
        }
        catch (JsonException)
        {
            return (0, false);
        }
    }
}
