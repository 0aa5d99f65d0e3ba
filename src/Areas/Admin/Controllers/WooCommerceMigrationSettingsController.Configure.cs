/*
 * Builds and renders the migration plugin's admin configuration page for the store scope the
 * administrator has selected. The settings loaded for the active scope fill almost every field of
 * the model, while five job-level values are always read from the all-stores record (store 0).
 * When a specific store is selected, each field also gets an "override for this store" flag, true
 * when a store-level setting record already exists. The credential fields share flags and are
 * flagged as groups. The method then reads the current administrator's per-block hide flags and
 * returns the ConfigurationSettings view.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

public partial class WooCommerceMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// The permission filter runs before the body, so an administrator without the manage-plugins
    /// permission never reaches the settings loads or the view below.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        // Awaited on every request to this page and before any settings are read, so its work is
        // done by the time the view is built.
        await InstallLocaleResources.UpdateAsync();

        // A value of 0 is the "all stores" scope and a positive value is the store chosen in the
        // admin store switcher; that sign is what decides below whether a second load and the
        // override flags are needed.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The two loads differ only in store scope. With storeId 3, settings holds what LoadAsync
        // returns for store 3 and allStoresSettings holds a separate load for store 0. With
        // storeId 0, no second load is made and allStoresSettings refers to the same object as
        // settings, so the job-level fields read the same values either way.
        WooCommerceMigrationSettings settings = await _migrationSettingsService.LoadAsync(storeId),
            allStoresSettings = storeId > 0 ? await _migrationSettingsService.LoadAsync(0) : settings;
        // The current administrator is needed only for the hide-block generic attributes read
        // after the lists are prepared.
        var customer = await _workContext.GetCurrentCustomerAsync();
        // Enum settings are exposed to the form as int ids through casts, and the save path casts
        // them back to the enums. StaleAfterMinutes, AutoResumeAfterRestart, StagingRetentionDays,
        // PasswordRecoveryBatchSize, LogRetentionDays and showDebugInfo come from
        // allStoresSettings, so a store scope never shows store-level values for them. The order
        // dates are stored in UTC and converted to the administrator's time zone only when they
        // are non-null; a null date stays null. IsConfigured is whatever
        // MigrationSettingsService.HasCredentials reports for the scoped settings. Connection is
        // copied from the controller's _checkedConnection field.
        var config = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeId,
            Enabled = settings.Enabled,
            SiteUrl = settings.SiteUrl,
            ConsumerKey = settings.ConsumerKey,
            ConsumerSecret = settings.ConsumerSecret,
            UseQueryStringAuth = settings.UseQueryStringAuth,
            WordPressUsername = settings.WordPressUsername,
            WordPressApplicationPassword = settings.WordPressApplicationPassword,
            ApiPageSize = settings.ApiPageSize,
            ReadParallelism = settings.ReadParallelism,
            RequestDelayMs = settings.RequestDelayMs,
            SlowResponseMs = settings.SlowResponseMs,
            LimitToTargetStore = settings.LimitToTargetStore,
            ImportCategories = settings.ImportCategories,
            MatchExistingCategoriesBySlug = settings.MatchExistingCategoriesBySlug,
            CategoriesParentCategoryId = settings.CategoriesParentCategoryId,
            ImportBrands = settings.ImportBrands,
            BrandModeId = (int)settings.BrandMode,
            ImportProducts = settings.ImportProducts,
            ProductPublishModeId = (int)settings.ProductPublishMode,
            ImportDraftProducts = settings.ImportDraftProducts,
            ExternalProductsModeId = (int)settings.ExternalProductsMode,
            MatchExistingProductsById = (int)settings.MatchExistingProductsBy,
            ImportTags = settings.ImportTags,
            GenerateShortDescription = settings.GenerateShortDescription,
            ProductSkuForVariable = settings.ProductSkuForVariable,
            TaxClassModeId = (int)settings.TaxClassMode,
            DefaultTaxCategoryId = settings.DefaultTaxCategoryId,
            NonVariationAttributesAsSpecifications = settings.NonVariationAttributesAsSpecifications,
            ImportShippingClassesAsSpecification = settings.ImportShippingClassesAsSpecification,
            FeaturedProductsOnHomepage = settings.FeaturedProductsOnHomepage,
            ScheduledSaleModeId = (int)settings.ScheduledSaleMode,
            DownloadableFilesModeId = (int)settings.DownloadableFilesMode,
            DefaultWarehouseId = settings.DefaultWarehouseId,
            SanitizeHtml = settings.SanitizeHtml,
            StripShortcodes = settings.StripShortcodes,
            ContentImagesModeId = (int)settings.ContentImagesMode,
            DownloadImages = settings.DownloadImages,
            ImageDownloadParallelism = settings.ImageDownloadParallelism,
            SkipImagesLargerThanMb = settings.SkipImagesLargerThanMb,
            ImportVariationImagesAsCombinationPictures = settings.ImportVariationImagesAsCombinationPictures,
            RemoveMissingPictures = settings.RemoveMissingPictures,
            ImportInventory = settings.ImportInventory,
            ImportReviews = settings.ImportReviews,
            ImportUnapprovedReviews = settings.ImportUnapprovedReviews,
            ImportProductMeta = settings.ImportProductMeta,
            ProductMetaKeys = settings.ProductMetaKeys,
            ImportSeoMetaFromYoast = settings.ImportSeoMetaFromYoast,
            OverwriteExisting = settings.OverwriteExisting,
            UpdateOnlyChanged = settings.UpdateOnlyChanged,
            OverwriteAdminEditableFields = settings.OverwriteAdminEditableFields,
            ImportCustomers = settings.ImportCustomers,
            CustomerRoles = settings.CustomerRoles,
            PasswordModeId = (int)settings.PasswordMode,
            FixedPassword = settings.FixedPassword,
            SendPasswordRecoveryOnlyToPayingCustomers = settings.SendPasswordRecoveryOnlyToPayingCustomers,
            DefaultCustomerRoleSystemName = settings.DefaultCustomerRoleSystemName,
            ExtraCustomerRoleSystemName = settings.ExtraCustomerRoleSystemName,
            ImportCustomersWithoutEmailAsGuests = settings.ImportCustomersWithoutEmailAsGuests,
            AllowInvalidEmails = settings.AllowInvalidEmails,
            ImportWordPressRolesAsRoles = settings.ImportWordPressRolesAsRoles,
            ImportOrders = settings.ImportOrders,
            ImportPendingOrders = settings.ImportPendingOrders,
            ImportCancelledOrders = settings.ImportCancelledOrders,
            ImportFailedOrders = settings.ImportFailedOrders,
            OrderNumberModeId = (int)settings.OrderNumberMode,
            OrderNumberPrefix = settings.OrderNumberPrefix,
            PricesIncludeTaxModeId = (int)settings.PricesIncludeTaxMode,
            UnknownCurrencyModeId = (int)settings.UnknownCurrencyMode,
            PaymentMethodFromWooCommerce = settings.PaymentMethodFromWooCommerce,
            CreateShipmentsFromTracking = settings.CreateShipmentsFromTracking,
            CreateShipmentsForCompletedOrders = settings.CreateShipmentsForCompletedOrders,
            ImportOrderNotes = settings.ImportOrderNotes,
            ImportRefundDetails = settings.ImportRefundDetails,
            PlaceholderProductsForDeletedProducts = settings.PlaceholderProductsForDeletedProducts,
            AdjustStockOnOrderImport = settings.AdjustStockOnOrderImport,
            ImportCoupons = settings.ImportCoupons,
            ImportExpiredCoupons = settings.ImportExpiredCoupons,
            RecordCouponUsage = settings.RecordCouponUsage,
            ImportPages = settings.ImportPages,
            TopicTemplateId = settings.TopicTemplateId,
            SkipWooCommerceSystemPages = settings.SkipWooCommerceSystemPages,
            ImportPolicies = settings.ImportPolicies,
            MapPoliciesToNopTopics = settings.MapPoliciesToNopTopics,
            TermsPageSlug = settings.TermsPageSlug,
            PrivacyPageSlug = settings.PrivacyPageSlug,
            ImportPosts = settings.ImportPosts,
            BlogLanguageId = settings.BlogLanguageId,
            PostCategoriesAsTags = settings.PostCategoriesAsTags,
            ImportComments = settings.ImportComments,
            EmbedFeaturedImageInBody = settings.EmbedFeaturedImageInBody,
            ImportMenus = settings.ImportMenus,
            ImportRedirects = settings.ImportRedirects,
            ImportRedirectionPluginRedirects = settings.ImportRedirectionPluginRedirects,
            RedirectsEnabled = settings.RedirectsEnabled,
            RedirectStatusCode = settings.RedirectStatusCode,
            RedirectPreserveQueryString = settings.RedirectPreserveQueryString,
            MaterializeProductRedirects = settings.MaterializeProductRedirects,
            FailOnErrorThresholdPercent = settings.FailOnErrorThresholdPercent,
            LogModeId = (int)settings.LogMode,
            StaleAfterMinutes = allStoresSettings.StaleAfterMinutes,
            AutoResumeAfterRestart = allStoresSettings.AutoResumeAfterRestart,
            StagingRetentionDays = allStoresSettings.StagingRetentionDays,
            PasswordRecoveryBatchSize = allStoresSettings.PasswordRecoveryBatchSize,
            LogRetentionDays = allStoresSettings.LogRetentionDays,
            showDebugInfo = allStoresSettings.showDebugInfo,
            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            Connection = _checkedConnection,
            OrdersFromDate = settings.OrdersFromDateUtc is { } ordersFromDateUtc ? await _dateTimeHelper.ConvertToUserTimeAsync(ordersFromDateUtc, DateTimeKind.Utc) : null,
            OrdersToDate = settings.OrdersToDateUtc is { } ordersToDateUtc ? await _dateTimeHelper.ConvertToUserTimeAsync(ordersToDateUtc, DateTimeKind.Utc) : null
        };

        // Override flags only make sense when a specific store is selected. In the all-stores
        // scope this block is skipped, and every _OverrideForStore property keeps the value the
        // model gives it by default.
        if (storeId > 0)
        {
            // Each SettingExistsAsync call asks whether a setting record for that property exists
            // for this storeId. A record inherited from the all-stores scope does not count, so
            // the flag is true only for values actually overridden at store level.
            config.showDebugInfo_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.showDebugInfo, storeId);
            config.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeId);
            // For example, if store 3 has its own SiteUrl record but still inherits Enabled, the
            // Enabled checkbox shows unticked and the SiteUrl checkbox shows ticked for store 3.
            config.SiteUrl_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SiteUrl, storeId);

            // The consumer key, consumer secret and query-string auth flag share one override
            // state. The chained assignment gives all three model flags the same value, true when
            // any one of the three has a store record. The || operator stops at the first true
            // result, so later existence checks are skipped once one is found. The save path also
            // writes these three as a unit, so they are overridden or inherited together.
            config.ConsumerKey_OverrideForStore =
                config.ConsumerSecret_OverrideForStore =
                    config.UseQueryStringAuth_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ConsumerKey, storeId)
                                                                 || await _settingService.SettingExistsAsync(settings, x => x.ConsumerSecret, storeId)
                                                                 || await _settingService.SettingExistsAsync(settings, x => x.UseQueryStringAuth, storeId);

            // The WordPress username and application password are grouped the same way as the
            // WooCommerce credentials: one store record for either field marks both as overridden.
            config.WordPressUsername_OverrideForStore =
                config.WordPressApplicationPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WordPressUsername, storeId)
                                                                      || await _settingService.SettingExistsAsync(settings, x => x.WordPressApplicationPassword, storeId);

            // From here on, each field maps one-to-one to a single setting property, checked for
            // the same storeId.
            config.ApiPageSize_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiPageSize, storeId);
            config.ReadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ReadParallelism, storeId);
            config.RequestDelayMs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RequestDelayMs, storeId);
            config.SlowResponseMs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SlowResponseMs, storeId);
            config.LimitToTargetStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LimitToTargetStore, storeId);
            config.ImportCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCategories, storeId);
            config.MatchExistingCategoriesBySlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingCategoriesBySlug, storeId);
            config.CategoriesParentCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CategoriesParentCategoryId, storeId);
            config.ImportBrands_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBrands, storeId);
            // The model property is BrandModeId, but the existence check uses the enum setting
            // property BrandMode, because the setting key is derived from the settings class
            // member. The other *ModeId flags below follow the same pattern.
            config.BrandModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BrandMode, storeId);
            config.ImportProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProducts, storeId);
            config.ProductPublishModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPublishMode, storeId);
            config.ImportDraftProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDraftProducts, storeId);
            config.ExternalProductsModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExternalProductsMode, storeId);
            // The model flag is named MatchExistingProductsById, while the setting checked is
            // MatchExistingProductsBy. It is paired the same way when saving.
            config.MatchExistingProductsById_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingProductsBy, storeId);
            config.ImportTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTags, storeId);
            config.GenerateShortDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GenerateShortDescription, storeId);
            config.ProductSkuForVariable_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductSkuForVariable, storeId);
            config.TaxClassModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TaxClassMode, storeId);
            config.DefaultTaxCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxCategoryId, storeId);
            config.NonVariationAttributesAsSpecifications_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.NonVariationAttributesAsSpecifications, storeId);
            config.ImportShippingClassesAsSpecification_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportShippingClassesAsSpecification, storeId);
            config.FeaturedProductsOnHomepage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FeaturedProductsOnHomepage, storeId);
            config.ScheduledSaleModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ScheduledSaleMode, storeId);
            config.DownloadableFilesModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadableFilesMode, storeId);
            config.DefaultWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultWarehouseId, storeId);
            config.SanitizeHtml_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SanitizeHtml, storeId);
            config.StripShortcodes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.StripShortcodes, storeId);
            config.ContentImagesModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContentImagesMode, storeId);
            config.DownloadImages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadImages, storeId);
            config.ImageDownloadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageDownloadParallelism, storeId);
            config.SkipImagesLargerThanMb_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipImagesLargerThanMb, storeId);
            config.ImportVariationImagesAsCombinationPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportVariationImagesAsCombinationPictures, storeId);
            config.RemoveMissingPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RemoveMissingPictures, storeId);
            config.ImportInventory_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInventory, storeId);
            config.ImportReviews_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportReviews, storeId);
            config.ImportUnapprovedReviews_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportUnapprovedReviews, storeId);
            config.ImportProductMeta_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProductMeta, storeId);
            config.ProductMetaKeys_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductMetaKeys, storeId);
            config.ImportSeoMetaFromYoast_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportSeoMetaFromYoast, storeId);
            config.OverwriteExisting_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteExisting, storeId);
            config.UpdateOnlyChanged_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UpdateOnlyChanged, storeId);
            config.OverwriteAdminEditableFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteAdminEditableFields, storeId);
            config.ImportCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomers, storeId);
            config.CustomerRoles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerRoles, storeId);
            config.PasswordModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PasswordMode, storeId);
            config.FixedPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FixedPassword, storeId);
            config.SendPasswordRecoveryOnlyToPayingCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendPasswordRecoveryOnlyToPayingCustomers, storeId);
            config.DefaultCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultCustomerRoleSystemName, storeId);
            config.ExtraCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExtraCustomerRoleSystemName, storeId);
            config.ImportCustomersWithoutEmailAsGuests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomersWithoutEmailAsGuests, storeId);
            config.AllowInvalidEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowInvalidEmails, storeId);
            config.ImportWordPressRolesAsRoles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportWordPressRolesAsRoles, storeId);
            config.ImportOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrders, storeId);
            // The date pickers are bound to OrdersFromDate and OrdersToDate, but the stored
            // settings are the UTC properties, so the existence checks use OrdersFromDateUtc and
            // OrdersToDateUtc.
            config.OrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersFromDateUtc, storeId);
            config.OrdersToDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersToDateUtc, storeId);
            config.ImportPendingOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPendingOrders, storeId);
            config.ImportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCancelledOrders, storeId);
            config.ImportFailedOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportFailedOrders, storeId);
            config.OrderNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberMode, storeId);
            config.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberPrefix, storeId);
            config.PricesIncludeTaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PricesIncludeTaxMode, storeId);
            config.UnknownCurrencyModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnknownCurrencyMode, storeId);
            config.PaymentMethodFromWooCommerce_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentMethodFromWooCommerce, storeId);
            config.CreateShipmentsFromTracking_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsFromTracking, storeId);
            config.CreateShipmentsForCompletedOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsForCompletedOrders, storeId);
            config.ImportOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderNotes, storeId);
            config.ImportRefundDetails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRefundDetails, storeId);
            config.PlaceholderProductsForDeletedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PlaceholderProductsForDeletedProducts, storeId);
            config.AdjustStockOnOrderImport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdjustStockOnOrderImport, storeId);
            config.ImportCoupons_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCoupons, storeId);
            config.ImportExpiredCoupons_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportExpiredCoupons, storeId);
            config.RecordCouponUsage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RecordCouponUsage, storeId);
            config.ImportPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPages, storeId);
            config.TopicTemplateId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TopicTemplateId, storeId);
            config.SkipWooCommerceSystemPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipWooCommerceSystemPages, storeId);
            config.ImportPolicies_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPolicies, storeId);
            config.MapPoliciesToNopTopics_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapPoliciesToNopTopics, storeId);
            config.TermsPageSlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TermsPageSlug, storeId);
            config.PrivacyPageSlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PrivacyPageSlug, storeId);
            config.ImportPosts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPosts, storeId);
            config.BlogLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogLanguageId, storeId);
            config.PostCategoriesAsTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PostCategoriesAsTags, storeId);
            config.ImportComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportComments, storeId);
            config.EmbedFeaturedImageInBody_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EmbedFeaturedImageInBody, storeId);
            config.ImportMenus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportMenus, storeId);
            config.ImportRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirects, storeId);
            config.ImportRedirectionPluginRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirectionPluginRedirects, storeId);
            config.RedirectsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectsEnabled, storeId);
            config.RedirectStatusCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectStatusCode, storeId);
            config.RedirectPreserveQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectPreserveQueryString, storeId);
            config.MaterializeProductRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaterializeProductRedirects, storeId);
            config.FailOnErrorThresholdPercent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FailOnErrorThresholdPercent, storeId);
            config.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeId);
        }

        // PrepareListsAsync receives the model only after all values and override flags are set,
        // and it is given the same store scope used for loading.
        await PrepareListsAsync(config, storeId);
        // The hide flags are stored per administrator as generic attributes, not as plugin
        // settings, so they do not depend on the store scope. A missing attribute reads as the
        // default bool, false, so a block counts as not hidden until a value has been stored for
        // this customer.
        config.HideConnectionBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideConnectionBlock);
        config.HideCatalogBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideCatalogBlock);
        config.HideCustomersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideCustomersBlock);
        config.HideOrdersBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideOrdersBlock);
        config.HideContentBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideContentBlock);
        config.HideJobBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideJobBlock);
        config.HideDebugBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, WooCommerceMigrationDefaults.HideDebugBlock);

        // The view is addressed by full path under WooCommerceMigrationDefaults.ViewsPath, not by
        // convention, so renaming or moving the .cshtml file requires changing this string.
        return View($"{WooCommerceMigrationDefaults.ViewsPath}/ConfigurationSettings.cshtml", config);
    }
}
