// Stand-in for nopCommerce's Nop.Services.Configuration.NopSettingsDefaults: cache keys of the setting service.
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

public static partial class NopSettingsDefaults
{
    /// <summary>
    /// Gets the key caching every stored setting by name
    /// </summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
}
