/*
 * Writes the posted configuration form back to the plugin settings for the store scope the
 * administrator has selected. The settings for that scope are loaded and every field is
 * overwritten from the model, with text inputs trimmed or nulls turned into empty strings, int ids
 * cast back to enums and the order dates converted to UTC. Each field is then saved with the
 * per-store override rule, and the grouped credential fields are saved as two units. Five
 * job-level fields always go to the all-stores record. After one cache clear, the settings are
 * reloaded so that a missing-credentials warning reflects what is actually stored.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

public partial class WooCommerceMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Posted values are written in three stages that must run in order: copy model values into the
    /// settings object, keep stored credential values for grouped fields whose own box is unticked,
    /// then persist each property. If the restore stage ran after saving, the posted credential
    /// values would already be stored.
    /// </summary>
    private async Task SaveSettingsAsync(ConfigurationModel model)
    {
        /* Scope all settings reads and writes to the active store so that per-store
         * "Override for this store" checkboxes on the admin form work. */
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The object is loaded for the same scope the Configure page used, so any property this
        // method does not assign would keep its loaded value.
        var settings = await _migrationSettingsService.LoadAsync(storeId);

        settings.Enabled = model.Enabled;
        // The URL is passed through MigrationSettingsService.NormalizeSiteUrl before storing, so
        // the stored value is the normalized form, not the raw input.
        settings.SiteUrl = MigrationSettingsService.NormalizeSiteUrl(model.SiteUrl);
        // Leading and trailing whitespace is trimmed from the key, and a null field is stored as
        // an empty string, so the setting never holds null.
        settings.ConsumerKey = model.ConsumerKey?.Trim() ?? string.Empty;
        // The secret is not trimmed; only null becomes an empty string, so any surrounding
        // whitespace the administrator enters is stored as typed.
        settings.ConsumerSecret = model.ConsumerSecret ?? string.Empty;
        settings.UseQueryStringAuth = model.UseQueryStringAuth;
        settings.WordPressUsername = model.WordPressUsername?.Trim() ?? string.Empty;
        // Every space is removed, not just those at the ends. For example, "abcd EFGH ijkl" is
        // stored as "abcdEFGHijkl", which matches the grouped form in which WordPress shows
        // application passwords.
        settings.WordPressApplicationPassword = model.WordPressApplicationPassword?.Replace(" ", string.Empty).Trim() ?? string.Empty;
        settings.ApiPageSize = model.ApiPageSize;
        settings.ReadParallelism = model.ReadParallelism;
        settings.RequestDelayMs = model.RequestDelayMs;
        settings.SlowResponseMs = model.SlowResponseMs;
        settings.LimitToTargetStore = model.LimitToTargetStore;
        settings.ImportCategories = model.ImportCategories;
        settings.MatchExistingCategoriesBySlug = model.MatchExistingCategoriesBySlug;
        settings.CategoriesParentCategoryId = model.CategoriesParentCategoryId;
        settings.ImportBrands = model.ImportBrands;
        // The dropdown ids are cast straight back to their enums, reversing the (int) casts in
        // Configure. No check here limits the id to a defined enum member.
        settings.BrandMode = (BrandMode)model.BrandModeId;
        settings.ImportProducts = model.ImportProducts;
        settings.ProductPublishMode = (ProductPublishMode)model.ProductPublishModeId;
        settings.ImportDraftProducts = model.ImportDraftProducts;
        settings.ExternalProductsMode = (ExternalProductsMode)model.ExternalProductsModeId;
        settings.MatchExistingProductsBy = (MatchExistingProductsBy)model.MatchExistingProductsById;
        settings.ImportTags = model.ImportTags;
        settings.GenerateShortDescription = model.GenerateShortDescription;
        // The SKU text for variable products is trimmed, and null becomes an empty string.
        settings.ProductSkuForVariable = model.ProductSkuForVariable?.Trim() ?? string.Empty;
        settings.TaxClassMode = (TaxClassMode)model.TaxClassModeId;
        settings.DefaultTaxCategoryId = model.DefaultTaxCategoryId;
        settings.NonVariationAttributesAsSpecifications = model.NonVariationAttributesAsSpecifications;
        settings.ImportShippingClassesAsSpecification = model.ImportShippingClassesAsSpecification;
        settings.FeaturedProductsOnHomepage = model.FeaturedProductsOnHomepage;
        settings.ScheduledSaleMode = (ScheduledSaleMode)model.ScheduledSaleModeId;
        settings.DownloadableFilesMode = (DownloadableFilesMode)model.DownloadableFilesModeId;
        settings.DefaultWarehouseId = model.DefaultWarehouseId;
        settings.SanitizeHtml = model.SanitizeHtml;
        settings.StripShortcodes = model.StripShortcodes;
        settings.ContentImagesMode = (ContentImagesMode)model.ContentImagesModeId;
        settings.DownloadImages = model.DownloadImages;
        settings.ImageDownloadParallelism = model.ImageDownloadParallelism;
        settings.SkipImagesLargerThanMb = model.SkipImagesLargerThanMb;
        settings.ImportVariationImagesAsCombinationPictures = model.ImportVariationImagesAsCombinationPictures;
        settings.RemoveMissingPictures = model.RemoveMissingPictures;
        settings.ImportInventory = model.ImportInventory;
        settings.ImportReviews = model.ImportReviews;
        settings.ImportUnapprovedReviews = model.ImportUnapprovedReviews;
        settings.ImportProductMeta = model.ImportProductMeta;
        // Only the ends of the meta key list are trimmed, so separators or spaces between keys are
        // stored unchanged.
        settings.ProductMetaKeys = model.ProductMetaKeys?.Trim() ?? string.Empty;
        settings.ImportSeoMetaFromYoast = model.ImportSeoMetaFromYoast;
        settings.OverwriteExisting = model.OverwriteExisting;
        settings.UpdateOnlyChanged = model.UpdateOnlyChanged;
        settings.OverwriteAdminEditableFields = model.OverwriteAdminEditableFields;
        settings.ImportCustomers = model.ImportCustomers;
        settings.CustomerRoles = model.CustomerRoles?.Trim() ?? string.Empty;
        settings.PasswordMode = (PasswordMode)model.PasswordModeId;
        // The fixed password is stored exactly as entered, with no trimming, so that leading or
        // trailing characters are kept.
        settings.FixedPassword = model.FixedPassword ?? string.Empty;
        settings.SendPasswordRecoveryOnlyToPayingCustomers = model.SendPasswordRecoveryOnlyToPayingCustomers;
        settings.DefaultCustomerRoleSystemName = model.DefaultCustomerRoleSystemName?.Trim() ?? string.Empty;
        settings.ExtraCustomerRoleSystemName = model.ExtraCustomerRoleSystemName?.Trim() ?? string.Empty;
        settings.ImportCustomersWithoutEmailAsGuests = model.ImportCustomersWithoutEmailAsGuests;
        settings.AllowInvalidEmails = model.AllowInvalidEmails;
        settings.ImportWordPressRolesAsRoles = model.ImportWordPressRolesAsRoles;
        settings.ImportOrders = model.ImportOrders;
        // The date picker value is in the administrator's time zone and is stored in UTC, the
        // reverse of the conversion in Configure. For example, 10:00 in a UTC+2 zone is stored as
        // 08:00 UTC. The time zone is fetched only when a date is present, and an empty picker
        // stores null, which removes that bound.
        settings.OrdersFromDateUtc = model.OrdersFromDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersFromDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        // Same conversion as the from-date, done separately so each bound can be null on its own.
        settings.OrdersToDateUtc = model.OrdersToDate.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.OrdersToDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : null;
        settings.ImportPendingOrders = model.ImportPendingOrders;
        settings.ImportCancelledOrders = model.ImportCancelledOrders;
        settings.ImportFailedOrders = model.ImportFailedOrders;
        settings.OrderNumberMode = (OrderNumberMode)model.OrderNumberModeId;
        settings.OrderNumberPrefix = model.OrderNumberPrefix?.Trim() ?? string.Empty;
        settings.PricesIncludeTaxMode = (PricesIncludeTaxMode)model.PricesIncludeTaxModeId;
        settings.UnknownCurrencyMode = (UnknownCurrencyMode)model.UnknownCurrencyModeId;
        settings.PaymentMethodFromWooCommerce = model.PaymentMethodFromWooCommerce;
        settings.CreateShipmentsFromTracking = model.CreateShipmentsFromTracking;
        settings.CreateShipmentsForCompletedOrders = model.CreateShipmentsForCompletedOrders;
        settings.ImportOrderNotes = model.ImportOrderNotes;
        settings.ImportRefundDetails = model.ImportRefundDetails;
        settings.PlaceholderProductsForDeletedProducts = model.PlaceholderProductsForDeletedProducts;
        settings.AdjustStockOnOrderImport = model.AdjustStockOnOrderImport;
        settings.ImportCoupons = model.ImportCoupons;
        settings.ImportExpiredCoupons = model.ImportExpiredCoupons;
        settings.RecordCouponUsage = model.RecordCouponUsage;
        settings.ImportPages = model.ImportPages;
        settings.TopicTemplateId = model.TopicTemplateId;
        settings.SkipWooCommerceSystemPages = model.SkipWooCommerceSystemPages;
        settings.ImportPolicies = model.ImportPolicies;
        settings.MapPoliciesToNopTopics = model.MapPoliciesToNopTopics;
        settings.TermsPageSlug = model.TermsPageSlug?.Trim() ?? string.Empty;
        settings.PrivacyPageSlug = model.PrivacyPageSlug?.Trim() ?? string.Empty;
        settings.ImportPosts = model.ImportPosts;
        settings.BlogLanguageId = model.BlogLanguageId;
        settings.PostCategoriesAsTags = model.PostCategoriesAsTags;
        settings.ImportComments = model.ImportComments;
        settings.EmbedFeaturedImageInBody = model.EmbedFeaturedImageInBody;
        settings.ImportMenus = model.ImportMenus;
        settings.ImportRedirects = model.ImportRedirects;
        settings.ImportRedirectionPluginRedirects = model.ImportRedirectionPluginRedirects;
        settings.RedirectsEnabled = model.RedirectsEnabled;
        settings.RedirectStatusCode = model.RedirectStatusCode;
        settings.RedirectPreserveQueryString = model.RedirectPreserveQueryString;
        settings.MaterializeProductRedirects = model.MaterializeProductRedirects;
        settings.FailOnErrorThresholdPercent = model.FailOnErrorThresholdPercent;
        settings.LogMode = (MigrationLogMode)model.LogModeId;
        // These five job-level fields are assigned here but are saved below with storeId 0, not
        // with the active scope.
        settings.StaleAfterMinutes = model.StaleAfterMinutes;
        settings.AutoResumeAfterRestart = model.AutoResumeAfterRestart;
        settings.StagingRetentionDays = model.StagingRetentionDays;
        settings.PasswordRecoveryBatchSize = model.PasswordRecoveryBatchSize;
        settings.LogRetentionDays = model.LogRetentionDays;

        // The three WooCommerce credential fields are treated as one group. If any of their boxes
        // is ticked, all three are saved as store-level values.
        var overridesCredentials = model.ConsumerKey_OverrideForStore
            || model.ConsumerSecret_OverrideForStore
            || model.UseQueryStringAuth_OverrideForStore;

        // The same grouping is applied to the WordPress username and application password.
        var overridesWordPressCredentials = model.WordPressUsername_OverrideForStore
            || model.WordPressApplicationPassword_OverrideForStore;

        // Only in a specific store scope can a partly ticked group occur in a way that matters. In
        // the all-stores scope every value is saved as global anyway, so this block is skipped.
        if (storeId > 0 && (overridesCredentials || overridesWordPressCredentials))
        {
            // Supplies the values kept for credential fields whose own box is unticked while the
            // group is still saved at store level.
            var existing = await _migrationSettingsService.LoadAsync(storeId);

            // For example, if the consumer key box is ticked but the secret box is not,
            // overridesCredentials is true and the secret is still saved as a store value. It
            // takes the value from this load instead of the posted field, so the posted secret is
            // not written.
            if (overridesCredentials && !model.ConsumerKey_OverrideForStore)
                settings.ConsumerKey = existing.ConsumerKey;
            if (overridesCredentials && !model.ConsumerSecret_OverrideForStore)
                settings.ConsumerSecret = existing.ConsumerSecret;
            if (overridesCredentials && !model.UseQueryStringAuth_OverrideForStore)
                settings.UseQueryStringAuth = existing.UseQueryStringAuth;
            // The WordPress pair follows the same rule: a field whose own box is unticked keeps
            // the loaded value while its partner's box is ticked.
            if (overridesWordPressCredentials && !model.WordPressUsername_OverrideForStore)
                settings.WordPressUsername = existing.WordPressUsername;
            if (overridesWordPressCredentials && !model.WordPressApplicationPassword_OverrideForStore)
                settings.WordPressApplicationPassword = existing.WordPressApplicationPassword;
        }

        // SaveSettingOverridablePerStoreAsync writes the value for storeId when the override flag
        // is true or the scope is all stores (0). Otherwise it deletes the store's own record, so
        // that store falls back to the all-stores value. An unticked box in a store scope
        // therefore removes that store's record instead of saving the posted value.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.Enabled, model.Enabled_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SiteUrl, model.SiteUrl_OverrideForStore, storeId, clearCache: false);
        // The credential fields use the group flag instead of their own model flags, so all three
        // are written or deleted together. This matches Configure, which shows one shared override
        // state for them.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ConsumerKey, overridesCredentials, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ConsumerSecret, overridesCredentials, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.UseQueryStringAuth, overridesCredentials, storeId, clearCache: false);
        // The WordPress username and application password are written or deleted together under
        // their own group flag.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.WordPressUsername, overridesWordPressCredentials, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.WordPressApplicationPassword, overridesWordPressCredentials, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ApiPageSize, model.ApiPageSize_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ReadParallelism, model.ReadParallelism_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RequestDelayMs, model.RequestDelayMs_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SlowResponseMs, model.SlowResponseMs_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.LimitToTargetStore, model.LimitToTargetStore_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportCategories, model.ImportCategories_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.MatchExistingCategoriesBySlug, model.MatchExistingCategoriesBySlug_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.CategoriesParentCategoryId, model.CategoriesParentCategoryId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportBrands, model.ImportBrands_OverrideForStore, storeId, clearCache: false);
        // The expression names the enum property BrandMode, while the flag comes from the model's
        // BrandModeId_OverrideForStore. The pairing follows the property, not the model name.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.BrandMode, model.BrandModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportProducts, model.ImportProducts_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ProductPublishMode, model.ProductPublishModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportDraftProducts, model.ImportDraftProducts_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ExternalProductsMode, model.ExternalProductsModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.MatchExistingProductsBy, model.MatchExistingProductsById_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportTags, model.ImportTags_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.GenerateShortDescription, model.GenerateShortDescription_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ProductSkuForVariable, model.ProductSkuForVariable_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.TaxClassMode, model.TaxClassModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.DefaultTaxCategoryId, model.DefaultTaxCategoryId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.NonVariationAttributesAsSpecifications, model.NonVariationAttributesAsSpecifications_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportShippingClassesAsSpecification, model.ImportShippingClassesAsSpecification_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.FeaturedProductsOnHomepage, model.FeaturedProductsOnHomepage_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ScheduledSaleMode, model.ScheduledSaleModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.DownloadableFilesMode, model.DownloadableFilesModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.DefaultWarehouseId, model.DefaultWarehouseId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SanitizeHtml, model.SanitizeHtml_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.StripShortcodes, model.StripShortcodes_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ContentImagesMode, model.ContentImagesModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.DownloadImages, model.DownloadImages_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImageDownloadParallelism, model.ImageDownloadParallelism_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SkipImagesLargerThanMb, model.SkipImagesLargerThanMb_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportVariationImagesAsCombinationPictures, model.ImportVariationImagesAsCombinationPictures_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RemoveMissingPictures, model.RemoveMissingPictures_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportInventory, model.ImportInventory_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportReviews, model.ImportReviews_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportUnapprovedReviews, model.ImportUnapprovedReviews_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportProductMeta, model.ImportProductMeta_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ProductMetaKeys, model.ProductMetaKeys_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportSeoMetaFromYoast, model.ImportSeoMetaFromYoast_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OverwriteExisting, model.OverwriteExisting_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.UpdateOnlyChanged, model.UpdateOnlyChanged_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OverwriteAdminEditableFields, model.OverwriteAdminEditableFields_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportCustomers, model.ImportCustomers_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.CustomerRoles, model.CustomerRoles_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PasswordMode, model.PasswordModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.FixedPassword, model.FixedPassword_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SendPasswordRecoveryOnlyToPayingCustomers, model.SendPasswordRecoveryOnlyToPayingCustomers_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.DefaultCustomerRoleSystemName, model.DefaultCustomerRoleSystemName_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ExtraCustomerRoleSystemName, model.ExtraCustomerRoleSystemName_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportCustomersWithoutEmailAsGuests, model.ImportCustomersWithoutEmailAsGuests_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.AllowInvalidEmails, model.AllowInvalidEmails_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportWordPressRolesAsRoles, model.ImportWordPressRolesAsRoles_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportOrders, model.ImportOrders_OverrideForStore, storeId, clearCache: false);
        // The override flags for the dates are named after the model's local-time fields, but the
        // values saved are the converted UTC properties.
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OrdersFromDateUtc, model.OrdersFromDate_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OrdersToDateUtc, model.OrdersToDate_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportPendingOrders, model.ImportPendingOrders_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportCancelledOrders, model.ImportCancelledOrders_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportFailedOrders, model.ImportFailedOrders_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OrderNumberMode, model.OrderNumberModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.OrderNumberPrefix, model.OrderNumberPrefix_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PricesIncludeTaxMode, model.PricesIncludeTaxModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.UnknownCurrencyMode, model.UnknownCurrencyModeId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PaymentMethodFromWooCommerce, model.PaymentMethodFromWooCommerce_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.CreateShipmentsFromTracking, model.CreateShipmentsFromTracking_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.CreateShipmentsForCompletedOrders, model.CreateShipmentsForCompletedOrders_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportOrderNotes, model.ImportOrderNotes_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportRefundDetails, model.ImportRefundDetails_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PlaceholderProductsForDeletedProducts, model.PlaceholderProductsForDeletedProducts_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.AdjustStockOnOrderImport, model.AdjustStockOnOrderImport_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportCoupons, model.ImportCoupons_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportExpiredCoupons, model.ImportExpiredCoupons_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RecordCouponUsage, model.RecordCouponUsage_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportPages, model.ImportPages_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.TopicTemplateId, model.TopicTemplateId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.SkipWooCommerceSystemPages, model.SkipWooCommerceSystemPages_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportPolicies, model.ImportPolicies_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.MapPoliciesToNopTopics, model.MapPoliciesToNopTopics_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.TermsPageSlug, model.TermsPageSlug_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PrivacyPageSlug, model.PrivacyPageSlug_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportPosts, model.ImportPosts_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.BlogLanguageId, model.BlogLanguageId_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.PostCategoriesAsTags, model.PostCategoriesAsTags_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportComments, model.ImportComments_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.EmbedFeaturedImageInBody, model.EmbedFeaturedImageInBody_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportMenus, model.ImportMenus_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportRedirects, model.ImportRedirects_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.ImportRedirectionPluginRedirects, model.ImportRedirectionPluginRedirects_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RedirectsEnabled, model.RedirectsEnabled_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RedirectStatusCode, model.RedirectStatusCode_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.RedirectPreserveQueryString, model.RedirectPreserveQueryString_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.MaterializeProductRedirects, model.MaterializeProductRedirects_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.FailOnErrorThresholdPercent, model.FailOnErrorThresholdPercent_OverrideForStore, storeId, clearCache: false);
        await _settingService.SaveSettingOverridablePerStoreAsync(
            settings, s => s.LogMode, model.LogModeId_OverrideForStore, storeId, clearCache: false);
        // These five fields are always saved to store 0, whatever scope is active, so they have
        // only an all-stores value. Configure reads them from the all-stores settings for the same
        // reason.
        await _settingService.SaveSettingAsync(settings, s => s.StaleAfterMinutes, 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, s => s.AutoResumeAfterRestart, 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, s => s.StagingRetentionDays, 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, s => s.PasswordRecoveryBatchSize, 0, clearCache: false);
        await _settingService.SaveSettingAsync(settings, s => s.LogRetentionDays, 0, clearCache: false);

        // Every save above passed clearCache: false. This single clear has to happen before the
        // reload below, or the reload could return values from before the save.
        await ClearSettingsCacheAsync();

        // After reloading, the settings reflect the outcome of the saves, including deleted store
        // records that now fall back to all-stores values. For example, a store that turned off
        // the Enabled override now gets the global Enabled value here.
        settings = await _migrationSettingsService.LoadAsync(storeId);
        // Only a warning is raised: the values are already saved, and an enabled configuration
        // without credentials is not rolled back.
        if (settings.Enabled && !MigrationSettingsService.HasCredentials(settings))
        {
            _notificationService.WarningNotification(
                await _localizationService.GetResourceAsync("MelveVo.WooCommerceMigrationToolkit.Admin.Config.CredentialsMissing"), true);
        }
    }
}
