// Stand-in for nopCommerce's topics (Nop.Core.Domain.Topics): a content page and the templates it is shown with.
using System;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Topics;

public partial class Topic : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string SystemName { get; set; }
    public bool IncludeInSitemap { get; set; }
    public int DisplayOrder { get; set; }
    public bool AccessibleWhenStoreClosed { get; set; }
    public bool IsPasswordProtected { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public bool Published { get; set; }
    public int TopicTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    /// <summary>
    /// Unlike nopCommerce's Topic, this one does not implement IAclSupported, so the flag is a
    /// plain column.
    /// </summary>
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime? AvailableStartDateTimeUtc { get; set; }
    public DateTime? AvailableEndDateTimeUtc { get; set; }
}

public partial class TopicTemplate : BaseEntity
{
    public string Name { get; set; }
}
