/*
 * Registers the migration toolkit as a nopCommerce miscellaneous plugin and manages its lifecycle.
 * Install repairs the database schema, saves a fully populated settings object, adds the watchdog
 * schedule task when none of its type exists, installs locale resources and then calls the base.
 * Update runs the schema repair again, raises the settings Version to 100 when it is lower,
 * ensures the watchdog task exists again and refreshes locales. Uninstall deletes generic
 * attributes whose key starts with the state prefix, the settings, the watchdog task and the enum
 * locale resources.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Data;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;
using System;
using System.Linq;
using System.Threading.Tasks;


namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;

public class WooCommerceMigrationPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    protected readonly INopUrlHelper _nopUrlHelper;
    /// <summary>
    /// Used only by UninstallAsync, for a bulk delete of stored migration state.
    /// </summary>
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public WooCommerceMigrationPlugin(INopUrlHelper nopUrlHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _nopUrlHelper = nopUrlHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The task is looked up by type before it is inserted. InstallAsync and UpdateAsync can
    /// therefore both call this method without creating a duplicate. An existing task is left as it
    /// is, so its interval or enabled flag is not refreshed.
    /// </summary>
    protected async Task InstallScheduleTasksAsync()
    {
        // The tuple is deconstructed by position. Its second element is the same TypeName that
        // UninstallAsync later uses to find the task.
        var (name, type, seconds) = WooCommerceMigrationDefaults.WatchdogTask;
        var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
        if (task == null)
        {
            // The task is created enabled, with LastEnabledUtc set to now. StopOnError is false,
            // so one failed run does not switch the task off.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask()
            {
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                Seconds = seconds,
                Name = name,
                Type = type,
                StopOnError = false
            });
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Builds the configuration link from the plugin's named route, so the admin link follows that
    /// route definition.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return _nopUrlHelper.RouteUrl(WooCommerceMigrationDefaults.ConfigurationRouteName);
    }

    /// <summary>
    /// The schema repair runs first, so the tables exist before anything else happens. The settings
    /// object then sets every property explicitly with the same values as the class initializers,
    /// except CustomerRoles, which is stored empty.
    /// </summary>
    public override async Task InstallAsync()
    {
        //database objects
        await SchemaRepair.EnsureSchemaAsync();

        // Default settings
        await _settingService.SaveSettingAsync(new WooCommerceMigrationSettings
        {
            Enabled = false,
            SiteUrl = string.Empty,
            ConsumerKey = string.Empty,
            ConsumerSecret = string.Empty,
            UseQueryStringAuth = false,
            WordPressUsername = string.Empty,
            WordPressApplicationPassword = string.Empty,
            ApiPageSize = 100,
            ReadParallelism = 3,
            RequestDelayMs = 0,
            SlowResponseMs = 2500,
            LimitToTargetStore = false,

            // Categories and brands
            ImportCategories = true,
            MatchExistingCategoriesBySlug = true,
            CategoriesParentCategoryId = 0,
            ImportBrands = true,
            BrandMode = BrandMode.Vendor,

            // Products
            ImportProducts = true,
            ProductPublishMode = ProductPublishMode.AsInWooCommerce,
            ImportDraftProducts = true,
            ExternalProductsMode = ExternalProductsMode.NonPurchasable,
            MatchExistingProductsBy = MatchExistingProductsBy.None,
            ImportTags = true,
            GenerateShortDescription = false,
            ProductSkuForVariable = string.Empty,
            TaxClassMode = TaxClassMode.CreateTaxCategories,
            DefaultTaxCategoryId = 0,
            NonVariationAttributesAsSpecifications = true,
            ImportShippingClassesAsSpecification = true,
            FeaturedProductsOnHomepage = true,
            ScheduledSaleMode = ScheduledSaleMode.TierPrice,
            DownloadableFilesMode = DownloadableFilesMode.LinkToOldUrl,
            DefaultWarehouseId = 0,

            // Images and content
            SanitizeHtml = true,
            StripShortcodes = true,
            ContentImagesMode = ContentImagesMode.Download,
            DownloadImages = true,
            ImageDownloadParallelism = 4,
            SkipImagesLargerThanMb = 20,
            ImportVariationImagesAsCombinationPictures = true,
            RemoveMissingPictures = false,
            ImportInventory = true,

            // Reviews and meta
            ImportReviews = true,
            ImportUnapprovedReviews = true,
            ImportProductMeta = false,
            ProductMetaKeys = string.Empty,
            ImportSeoMetaFromYoast = false,

            // Re-run behaviour
            OverwriteExisting = true,
            UpdateOnlyChanged = true,
            OverwriteAdminEditableFields = false,

            // Customers
            ImportCustomers = true,
            CustomerRoles = string.Empty,
            PasswordMode = PasswordMode.RandomPasswordNoEmail,
            FixedPassword = string.Empty,
            SendPasswordRecoveryOnlyToPayingCustomers = true,
            DefaultCustomerRoleSystemName = NopCustomerDefaults.RegisteredRoleName,
            ExtraCustomerRoleSystemName = string.Empty,
            ImportCustomersWithoutEmailAsGuests = true,
            AllowInvalidEmails = false,
            ImportWordPressRolesAsRoles = false,

            // Orders
            ImportOrders = true,
            OrdersFromDateUtc = null,
            OrdersToDateUtc = null,
            ImportPendingOrders = true,
            ImportCancelledOrders = true,
            ImportFailedOrders = false,
            OrderNumberMode = OrderNumberMode.WooCommerceNumber,
            OrderNumberPrefix = string.Empty,
            PricesIncludeTaxMode = PricesIncludeTaxMode.Auto,
            UnknownCurrencyMode = UnknownCurrencyMode.UsePrimaryRate1,
            PaymentMethodFromWooCommerce = true,
            CreateShipmentsFromTracking = true,
            CreateShipmentsForCompletedOrders = true,
            ImportOrderNotes = true,
            ImportRefundDetails = true,
            PlaceholderProductsForDeletedProducts = true,
            AdjustStockOnOrderImport = false,

            // Coupons
            ImportCoupons = true,
            ImportExpiredCoupons = true,
            RecordCouponUsage = true,

            // Content
            ImportPages = true,
            TopicTemplateId = 0,
            SkipWooCommerceSystemPages = true,
            ImportPolicies = true,
            MapPoliciesToNopTopics = true,
            TermsPageSlug = string.Empty,
            PrivacyPageSlug = string.Empty,
            ImportPosts = true,
            BlogLanguageId = 0,
            PostCategoriesAsTags = true,
            ImportComments = true,
            EmbedFeaturedImageInBody = true,

            // Menus and redirects
            ImportMenus = true,
            ImportRedirects = true,
            ImportRedirectionPluginRedirects = true,
            RedirectsEnabled = true,
            RedirectStatusCode = 301,
            RedirectPreserveQueryString = true,
            MaterializeProductRedirects = false,

            // Runtime
            FailOnErrorThresholdPercent = 25,
            LogMode = MigrationLogMode.All,
            StaleAfterMinutes = 3,
            AutoResumeAfterRestart = true,
            StagingRetentionDays = 7,
            PasswordRecoveryBatchSize = 200,
            LogRetentionDays = 30,
            showDebugInfo = false,

            Version = 100
        });

        // Runs after the settings are saved. Because the lookup comes first, repeating an install
        // does not add a second watchdog task.
        await InstallScheduleTasksAsync();
        //locales
        await Logger.InstallLocaleResources.InstallAsync();

        // The base install runs last, after all plugin data, the task and the locales are in
        // place.
        await base.InstallAsync();
    }

    /// <summary>
    /// Teardown mirrors install in reverse: state records, then settings, then the task, then
    /// locales. The base uninstall runs last.
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Matches only by key prefix, whatever the entity type, so every generic attribute written
        // under StatePrefix is removed in one delete.
        await _genericAttributeRepository.DeleteAsync(a => a.Key.StartsWith(WooCommerceMigrationDefaults.StatePrefix));

        // Deletes every stored setting key that belongs to WooCommerceMigrationSettings.
        await _settingService.DeleteSettingAsync<WooCommerceMigrationSettings>();

        // The null check lets uninstall finish even if the watchdog task was already deleted.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(WooCommerceMigrationDefaults.WatchdogTask.TypeName);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        //locales
        await Logger.InstallLocaleResources.UnInstallAsync("Enums.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.");
        await base.UninstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        //always create the current model
        await SchemaRepair.EnsureSchemaAsync();

        // The load fills missing keys with the class initializers. A missing Version key therefore
        // reads as 100 and skips the block below. A stored 90 enters the block and is raised to
        // 100.
        var settings = await _settingService.LoadSettingAsync<WooCommerceMigrationSettings>();
        if (settings.Version < 100)
        {
            settings.Version = 100;
            // Only the Version property is saved, so the other settings already stored are not
            // rewritten with the loaded values.
            await _settingService.SaveSettingAsync(settings, s => s.Version);
            // The setting cache is cleared so that later loads in this process see the new
            // Version.
            await _settingService.ClearCacheAsync();
        }
        //scheduled tasks
        await InstallScheduleTasksAsync();
        //locales
        await Logger.InstallLocaleResources.UpdateAsync();
        // The base update runs last, after the schema, settings, task and locales are up to date.
        await base.UpdateAsync(currentVersion, targetVersion);
    }
    #endregion
}
