// Stand-in for nopCommerce's SEO types (Nop.Core.Domain.Seo): a slug of an entity, the mark of entities with slugs, SEO settings.
using System.Collections.Generic;
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Seo;

public partial class UrlRecord : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public string Slug { get; set; }
    public bool IsActive { get; set; }
    public int LanguageId { get; set; }
}

public partial interface ISlugSupported
{
}

public partial class SeoSettings : ISettings
{
    public List<string> ReservedUrlRecordSlugs { get; set; }
}
