// Stand-in for nopCommerce's Nop.Core.Domain.Localization.Language: a store language.
namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}
