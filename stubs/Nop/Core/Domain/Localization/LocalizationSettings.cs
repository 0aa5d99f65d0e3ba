// Stand-in for nopCommerce's Nop.Core.Domain.Localization.LocalizationSettings: localization settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Localization;

public partial class LocalizationSettings : ISettings
{
    public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
}
