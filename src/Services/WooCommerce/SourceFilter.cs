/*
 * Holds query key-value pairs and an optional field list; instances start empty or from tuples,
 * and field selection is added later as a new record.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

// Not an API call, only a wrapper to pass URL parameters
public record SourceFilter(IList<KeyValuePair<string, string>> Query, IList<string>? Fields)
{
  public static SourceFilter None { get; } = new SourceFilter(new List<KeyValuePair<string, string>>(), null);

  /// <summary>
  /// Null values are dropped, so Of(("page", "2"), ("search", null)) keeps one entry; Fields starts
  /// null.
  /// </summary>
  public static SourceFilter Of(params(string key, string? value)[] parameters) =>
    new SourceFilter(parameters.Where(pair => pair.value != null).Select(pair => new KeyValuePair<string, string>(pair.key, pair.value!)).ToList(), null);

  public SourceFilter WithFields(params string[] fields)
  {
    // The with expression leaves this instance's Fields unchanged and shares its Query list.
    return this with { Fields = fields };
  }
}
