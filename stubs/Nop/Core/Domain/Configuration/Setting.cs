// Stand-in for nopCommerce's Nop.Core.Domain.Configuration.Setting: one stored setting value.
namespace Nop.Core.Domain.Configuration;

public partial class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
