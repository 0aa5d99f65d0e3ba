// Stand-in for nopCommerce's Nop.Core.BaseEntity: the base of every stored entity.
using LinqToDB.Mapping;

namespace Nop.Core;

public abstract partial class BaseEntity
{
    [PrimaryKey, Identity]
    public int Id { get; set; }
}
