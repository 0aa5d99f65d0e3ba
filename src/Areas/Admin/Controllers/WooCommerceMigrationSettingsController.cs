/*
 * Admin settings controller for the WooCommerce migration plugin. It builds dropdown lists for the
 * configuration page and handles two POST actions that share the "Configure" action name, picked
 * by which submit button sent the form. Both POST actions validate the model, save the debug flag
 * and the other settings, clear the settings caches, and then return the parameterless Configure()
 * result. The connection check also reloads the saved settings, runs the check, and keeps the
 * outcome in a per-request field before rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services.Customers;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Services.Topics;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

public partial class WooCommerceMigrationSettingsController : BaseAdminController
{
    #region Fields

    /// <summary>
    /// Writes to the plugin's own log; LogMessageAsync only goes through it when debug output is
    /// switched on.
    /// </summary>
    protected readonly ZENDATRALogger _zendatraLogger;
    protected readonly ICustomerService _customerService;
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILanguageService _languageService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreContext _storeContext;
    protected readonly ITaxCategoryService _taxCategoryService;
    protected readonly ITopicTemplateService _topicTemplateService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly IWorkContext _workContext;
    /// <summary>
    /// Loads the plugin settings for a store scope and runs connection checks against them.
    /// </summary>
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationSettingsService _migrationSettingsService;

    /// <summary>
    /// Null until CheckConnection runs. It is set on this controller instance, so it holds the
    /// check result for the rest of that request.
    /// </summary>
    protected ConnectionInfoModel? _checkedConnection;

    #endregion

    #region Ctor

    /// <summary>
    /// All dependencies arrive through ASP.NET Core dependency injection and are stored unchanged.
    /// </summary>
    public WooCommerceMigrationSettingsController(
        ZENDATRALogger zendatraLogger,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        ITaxCategoryService taxCategoryService,
        ITopicTemplateService topicTemplateService,
        IWarehouseService warehouseService,
        IWorkContext workContext,
        MigrationMapService mapService,
        MigrationSettingsService migrationSettingsService)
    {
        _zendatraLogger = zendatraLogger;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _taxCategoryService = taxCategoryService;
        _topicTemplateService = topicTemplateService;
        _warehouseService = warehouseService;
        _workContext = workContext;
        _mapService = mapService;
        _migrationSettingsService = migrationSettingsService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Each call reloads the settings for store 0, the all-stores scope, so a per-store override of
    /// showDebugInfo does not affect this check. When the flag is off, the message is dropped
    /// silently.
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        var settings = await _migrationSettingsService.LoadAsync(0);
        if (settings.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// The setting service is saved with clearCache false elsewhere, so this method has to run
    /// after saves. Without it, the next LoadAsync could return stale values. Removing the
    /// connection-prefix entries stops cached connection data built from the old settings from
    /// being reused.
    /// </summary>
    protected async Task ClearSettingsCacheAsync()
    {
        await _settingService.ClearCacheAsync();

        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        await _staticCacheManager.RemoveByPrefixAsync(WooCommerceMigrationDefaults.ConnectionCachePrefix);
    }

    /// <summary>
    /// The argument only fixes TEnum. Every member of the enum is listed, whatever value is passed.
    /// Rebuilding each item from Text and Value alone drops any Selected flag. For example, passing
    /// ProductPublishMode.AsInWooCommerce yields one localized item per ProductPublishMode member,
    /// none selected.
    /// </summary>
    protected static async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(TEnum value) where TEnum : struct
    {
        return (await value.ToSelectListAsync(
            markCurrentAsSelected: false,
            valuesToExclude: null,
            useLocalization: true))
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
    }

    /// <summary>
    /// Items are appended to the model's lists, so the lists should start empty on each request.
    /// Each entity-backed list starts with a localized "0" entry that stands for default, auto or
    /// none, followed by real ids as strings.
    /// </summary>
    protected async Task PrepareListsAsync(ConfigurationModel model, int storeScope)
    {
        model.AvailableProductPublishModes =
            await GetEnumSelectListAsync(ProductPublishMode.AsInWooCommerce);

        model.AvailableMatchExistingProductsBy =
            await GetEnumSelectListAsync(MatchExistingProductsBy.None);

        model.AvailableBrandModes =
            await GetEnumSelectListAsync(BrandMode.Vendor);

        model.AvailableExternalProductsModes =
            await GetEnumSelectListAsync(ExternalProductsMode.NonPurchasable);

        model.AvailableTaxClassModes =
            await GetEnumSelectListAsync(TaxClassMode.CreateTaxCategories);

        model.AvailableScheduledSaleModes =
           await GetEnumSelectListAsync(ScheduledSaleMode.TierPrice);

        model.AvailableDownloadableFilesModes =
            await GetEnumSelectListAsync(DownloadableFilesMode.LinkToOldUrl);

        model.AvailableContentImagesModes =
            await GetEnumSelectListAsync(ContentImagesMode.Download);

        model.AvailablePasswordModes =
            await GetEnumSelectListAsync(PasswordMode.RandomPasswordNoEmail);

        model.AvailableOrderNumberModes =
            await GetEnumSelectListAsync(OrderNumberMode.WooCommerceNumber);

        model.AvailablePricesIncludeTaxModes =
            await GetEnumSelectListAsync(PricesIncludeTaxMode.Auto);

        model.AvailableUnknownCurrencyModes =
            await GetEnumSelectListAsync(UnknownCurrencyMode.UsePrimaryRate1);

        model.AvailableLogModes =
            await GetEnumSelectListAsync(MigrationLogMode.All);

        model.AvailableTaxCategories.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.TaxCalculationCategory.UseDefault"),
            "0"));
        foreach (var taxCategory in await _taxCategoryService.GetAllTaxCategoriesAsync())
        {
            model.AvailableTaxCategories.Add(new SelectListItem(taxCategory.Name, taxCategory.Id.ToString()));
        }

        model.AvailableTopicTemplates.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.TopicTemplateId.Auto"),
            "0"));
        foreach (var topicTemplate in await _topicTemplateService.GetAllTopicTemplatesAsync())
        {
            model.AvailableTopicTemplates.Add(new SelectListItem(topicTemplate.Name, topicTemplate.Id.ToString()));
        }

        model.AvailableLanguages.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.LanguageId.Default"),
            "0"));
        // Hidden languages are included and no store filter is applied, so every language can be
        // chosen.
        foreach (var language in await _languageService.GetAllLanguagesAsync(showHidden: true, storeId: 0))
        {
            model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));
        }

        // Role items use SystemName as the value, not the numeric id. Hidden roles are included,
        // but roles without a system name and the Guests and Administrators roles are left out.
        foreach (var customerRole in (await _customerService.GetAllCustomerRolesAsync(true))
            .Where(role => !string.IsNullOrEmpty(role.SystemName) &&
                role.SystemName != NopCustomerDefaults.GuestsRoleName &&
                role.SystemName != NopCustomerDefaults.AdministratorsRoleName))
        {
            model.AvailableCustomerRoles.Add(new SelectListItem(
                customerRole.Name,
                customerRole.SystemName));
        }

        // This keeps a stored default role visible even when the filter above removed it or it no
        // longer exists. For example, a saved "Administrators" is left out above, then added back
        // with "Administrators" as both text and value, so the dropdown can still show it.
        if (!string.IsNullOrEmpty(model.DefaultCustomerRoleSystemName) &&
            !model.AvailableCustomerRoles.Any(item => item.Value == model.DefaultCustomerRoleSystemName))
        {
            model.AvailableCustomerRoles.Add(new SelectListItem(
                model.DefaultCustomerRoleSystemName,
                model.DefaultCustomerRoleSystemName));
        }

        // Only two redirect choices are offered: "0" for the program setting and "301".
        model.AvailableRedirectStatusCodes.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.Redirects.ProgramSetting"),
            "0"));
        model.AvailableRedirectStatusCodes.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("301 Moved Permanently"),
            "301"));

        model.AvailableWarehouses.Add(new SelectListItem(
            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.Warehouse.None"),
            "0"));
        foreach (var warehouse in await _warehouseService.GetAllWarehousesAsync())
        {
            model.AvailableWarehouses.Add(new SelectListItem(warehouse.Name, warehouse.Id.ToString()));
        }
    }

    /// <summary>
    /// The scope is the store currently selected in the admin panel (0 means all stores). The
    /// loaded settings object for that scope is changed and then saved.
    /// </summary>
    protected async Task SaveDebugSettingsAsync(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeScope);

        settings.showDebugInfo = model.showDebugInfo;
        // The overridable save writes or removes the store-specific value depending on the
        // override checkbox. Store id 0 and clearCache false are passed, and the cache is cleared
        // right after.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings,
            x => x.showDebugInfo,
            model.showDebugInfo_OverrideForStore,
            0,
            false);

        await ClearSettingsCacheAsync();
    }

    #endregion

    #region Methods

    /// <summary>
    /// FormValueRequired routes this POST only when the "save" button's form key is present.
    /// ActionName lets it share the Configure URL with CheckConnection.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // When validation fails, nothing is saved and the page is rebuilt from stored settings,
        // not from the posted values.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        // The debug flag is saved first, so it is already stored when SaveSettingsAsync runs.
        await SaveDebugSettingsAsync(model);
        await SaveSettingsAsync(model);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync(
                "Plugins.ZENDATRA.WooCommerce.Configuration.Configuration.Saved"));

        // The page is rendered directly rather than redirected, so the notification shows on this
        // response.
        return await Configure();
    }

    /// <summary>
    /// Chosen when the form carries the "check-connection" key.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("check-connection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CheckConnection(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        // The submitted values are saved first, so the check uses what the admin just typed rather
        // than older stored settings.
        await SaveDebugSettingsAsync(model);
        await SaveSettingsAsync(model);

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // Reloaded after the save and cache clear, so it holds the values just written.
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        // HttpContext.RequestAborted cancels the check if the browser drops the request.
        _checkedConnection = await _migrationSettingsService.CheckConnectionAsync(
            settings,
            await _migrationSettingsService.GetTargetStoreIdAsync(storeScope),
            HttpContext.RequestAborted);

        if (_checkedConnection.Success)
        {
            // The success resource is formatted with {0} = SiteName and {1} = WcVersion.
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.YourSiteId.CheckConnection.Success"),
                _checkedConnection.SiteName,
                _checkedConnection.WcVersion));
        }
        else
        {
            // The error resource is formatted with {0} = the check's Error text.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.ZENDATRA.WooCommerce.Configuration.YourSiteId.CheckConnection.Error"),
                _checkedConnection.Error));
        }

        // The page is rebuilt while _checkedConnection still holds this request's result.
        return await Configure();
    }

    #endregion
}
