// Stand-in for nopCommerce's Nop.Core.Domain.Localization.LocaleStringResource: one text of a language.
namespace Nop.Core.Domain.Localization;

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}
