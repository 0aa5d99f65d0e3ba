// Stand-in for nopCommerce's Nop.Core.BaseEntity: the base of every stored entity.
namespace Nop.Core;

public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
