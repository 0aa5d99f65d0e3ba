// Stand-in for nopCommerce's Nop.Services.Configuration.SettingService: each property a Setting row "{class}.{property}" per store, store 0 the default.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public partial class SettingService : ISettingService
{
    protected readonly IRepository<Setting> _settingRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    #region Utilities

    protected static string GetKey<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

    protected static PropertyInfo GetProperty<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        (keySelector.Body as MemberExpression)?.Member as PropertyInfo
        ?? throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");

    protected static IEnumerable<PropertyInfo> GetSettingProperties<T>() =>
        typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite);

    protected virtual Task<Dictionary<string, List<Setting>>> GetAllSettingsAsync() =>
        _staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, async () =>
            (await _settingRepository.Table.ToListAsync())
                .GroupBy(setting => setting.Name.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.ToList()));

    protected virtual async Task<Setting> GetSettingAsync(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        var settings = await GetAllSettingsAsync();
        if (!settings.TryGetValue(key, out var values))
            return null;

        return values.FirstOrDefault(setting => setting.StoreId == storeId)
            ?? (loadSharedValueIfNotFound && storeId > 0 ? values.FirstOrDefault(setting => setting.StoreId == 0) : null);
    }

    protected virtual async Task SetSettingAsync(Type type, string key, object value, int storeId)
    {
        var converter = TypeDescriptor.GetConverter(type);
        var text = value == null ? string.Empty : converter.ConvertToInvariantString(value);
        var setting = await GetSettingAsync(key, storeId, false);
        if (setting != null)
        {
            setting.Value = text;
            await _settingRepository.UpdateAsync(setting, false);
        }
        else
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId }, false);

        //the cached rows must see every write at once, so a deferred clear (clearCache: false) is not waited for
        await ClearCacheAsync();
    }

    #endregion

    #region Methods

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        var settings = new T();
        foreach (var property in GetSettingProperties<T>())
        {
            var setting = await GetSettingAsync(GetKey<T>(property.Name), storeId, true);
            if (setting == null)
                continue;

            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (!converter.CanConvertFrom(typeof(string)))
                continue;

            try
            {
                property.SetValue(settings, converter.ConvertFromInvariantString(setting.Value));
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException)
            {
                //a value of another type is left at the class default
            }
        }

        return settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        // nopCommerce skips properties whose type converter cannot convert from a string, but this
        // stub saves every readable and writable property.
        foreach (var property in GetSettingProperties<T>())
            await SetSettingAsync(property.PropertyType, GetKey<T>(property.Name), property.GetValue(settings), storeId);

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
    {
        var property = GetProperty(keySelector);
        await SetSettingAsync(property.PropertyType, GetKey<T>(property.Name), property.GetValue(settings), storeId);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
        {
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            return;
        }

        //the store uses the shared value again
        var setting = await GetSettingAsync(GetKey<T>(GetProperty(keySelector).Name), storeId, false);
        if (setting != null)
            await _settingRepository.DeleteAsync(setting, false);
        await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        return await GetSettingAsync(GetKey<T>(GetProperty(keySelector).Name), storeId, false) != null;
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties<T>().Select(property => GetKey<T>(property.Name)).ToList();
        await _settingRepository.DeleteAsync(setting => keys.Contains(setting.Name.ToLower()));
        await ClearCacheAsync();
    }

    public virtual Task ClearCacheAsync()
    {
        return _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey.Prefixes[0]);
    }

    #endregion
}
