// Stand-in for nopCommerce's Nop.Core.Domain.Common.GenericAttribute: a key/value stored against any entity.
namespace Nop.Core.Domain.Common;

public partial class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }

    public string KeyGroup { get; set; }

    public string Key { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
