// Stand-in for nopCommerce's Nop.Services.Common.IGenericAttributeService: key/values stored against any entity.
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;

namespace Nop.Services.Common;

public partial interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);

    Task UpdateAttributeAsync(GenericAttribute attribute);

    Task DeleteAttributeAsync(GenericAttribute attribute);
}
