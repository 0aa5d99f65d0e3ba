// Stand-in for nopCommerce's Nop.Core.Domain.Catalog.Category: a catalog category.
using System;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public partial class Category : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    /// <summary>
    /// Unlike nopCommerce's Category, this stub lacks members such as MetaKeywords, SubjectToAcl,
    /// ShowOnHomepage and IncludeInTopMenu.
    /// </summary>
    public string Name { get; set; }
    public string Description { get; set; }
    public int CategoryTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public int ParentCategoryId { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
