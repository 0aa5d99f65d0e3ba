// Stand-in for nopCommerce's stores (Nop.Core.Domain.Stores): a store, the entities limited to stores and their mappings.
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public int DisplayOrder { get; set; }
}

public partial interface IStoreMappingSupported
{
    bool LimitedToStores { get; }
}

public partial class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
