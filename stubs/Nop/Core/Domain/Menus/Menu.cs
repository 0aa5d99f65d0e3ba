// Stand-in for nopCommerce's menus (Nop.Core.Domain.Menus): a menu, its items and their kinds.
using LinqToDB.Mapping;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Menus;

public partial class Menu : BaseEntity, IStoreMappingSupported
{
    public string Name { get; set; }
    public int MenuTypeId { get; set; }
    public string CssClass { get; set; }
    public int DisplayOrder { get; set; }
    public bool DisplayAllCategories { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}

public partial class MenuItem : BaseEntity
{
    public int MenuId { get; set; }
    public int ParentId { get; set; }
    public string Title { get; set; }
    public int MenuItemTypeId { get; set; }
    public int? EntityId { get; set; }
    public string RouteName { get; set; }
    public string Url { get; set; }
    public int Template { get; set; }
    public int DisplayOrder { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }

    [NotColumn]
    public MenuItemType MenuItemType
    {
        get => (MenuItemType)MenuItemTypeId;
        set => MenuItemTypeId = (int)value;
    }
}

public enum MenuType
{
    Main = 1,
    Footer = 2,
    Categories = 3
}

public enum MenuItemType
{
    StandardPage = 1,
    CustomLink = 2,
    TopicPage = 3,
    Product = 4,
    Category = 5,
    Manufacturer = 6,
    Vendor = 7
}
