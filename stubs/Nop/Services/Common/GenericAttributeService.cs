// Stand-in for nopCommerce's Nop.Services.Common.GenericAttributeService: rows keyed by entity type name, entity id, key and store.
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial class GenericAttributeService : IGenericAttributeService
{
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

    public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
    {
        _genericAttributeRepository = genericAttributeRepository;
    }

    /// <summary>
    /// This stub queries the repository on each call, where nopCommerce reads an entity's
    /// attributes through a cache.
    /// </summary>
    protected virtual Task<GenericAttribute> GetAsync(BaseEntity entity, string key, int storeId)
    {
        var keyGroup = entity.GetType().Name;
        return _genericAttributeRepository.Table
            .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup && attribute.Key == key && attribute.StoreId == storeId)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var attribute = await GetAsync(entity, key, storeId);
        if (string.IsNullOrEmpty(attribute?.Value))
            return defaultValue;

        return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
    }

    public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var text = value == null ? string.Empty : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
        var attribute = await GetAsync(entity, key, storeId);
        if (attribute != null && string.IsNullOrEmpty(text))
            await DeleteAttributeAsync(attribute);
        else if (attribute != null)
        {
            attribute.Value = text;
            await UpdateAttributeAsync(attribute);
        }
        else if (!string.IsNullOrEmpty(text))
            await _genericAttributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id,
                KeyGroup = entity.GetType().Name,
                Key = key,
                Value = text,
                StoreId = storeId
            });
    }

    /// <summary>
    /// nopCommerce stamps CreatedOrUpdatedDateUTC with the current time on update and insert, but
    /// this stub leaves it unchanged, also on the insert in SaveAttributeAsync.
    /// </summary>
    public virtual Task UpdateAttributeAsync(GenericAttribute attribute) => _genericAttributeRepository.UpdateAsync(attribute);

    public virtual Task DeleteAttributeAsync(GenericAttribute attribute) => _genericAttributeRepository.DeleteAsync(attribute);
}
