// Stand-in for nopCommerce's catalog enums (Nop.Core.Domain.Catalog).
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// nopCommerce numbers these 5 and 10, and this stub uses 1 and 2.
/// </summary>
public enum ProductType
{
    SimpleProduct = 1,
    GroupedProduct = 2
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1,
    AllowQtyBelow0AndNotifyCustomer = 2
}

public enum LowStockActivity
{
    Nothing = 0
}

public enum DownloadActivationType
{
    WhenOrderIsPaid = 0
}

public enum AttributeControlType
{
    DropdownList = 1,
    RadioList = 2
}

public enum AttributeValueType
{
    Simple = 0
}

public enum SpecificationAttributeType
{
    Option = 0,
    CustomText = 1
}

public enum ProductUrlStructureType
{
    Product = 0,
    CategoryProduct = 1
}
