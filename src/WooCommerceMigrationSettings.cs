/*
 * Holds every option of the WooCommerce migration toolkit in one nop ISettings object, which nop's
 * setting service loads and saves one property at a time. The properties are switches, mode
 * choices from the plugin's enums, numeric limits and text values. Nothing here sets defaults or
 * checks ranges, so an unset property holds its type's default of false, 0 or null.
 */
using System;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;

public class WooCommerceMigrationSettings : ISettings
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Normalized before use; content image rewriting falls back to it only when the store has no
    /// home URL.
    /// </summary>
    public string SiteUrl { get; set; }

    public string ConsumerKey { get; set; }

    public string ConsumerSecret { get; set; }

    public bool UseQueryStringAuth { get; set; }

    public string WordPressUsername { get; set; }

    public string WordPressApplicationPassword { get; set; }

    public int ApiPageSize { get; set; }

    public int ReadParallelism { get; set; }

    public int RequestDelayMs { get; set; }

    public int SlowResponseMs { get; set; }

    public bool LimitToTargetStore { get; set; }

    public bool ImportCategories { get; set; }

    public bool MatchExistingCategoriesBySlug { get; set; }

    public int CategoriesParentCategoryId { get; set; }

    public bool ImportBrands { get; set; }

    public BrandMode BrandMode { get; set; }

    public bool ImportProducts { get; set; }

    public ProductPublishMode ProductPublishMode { get; set; }

    public bool ImportDraftProducts { get; set; }

    public ExternalProductsMode ExternalProductsMode { get; set; }

    public MatchExistingProductsBy MatchExistingProductsBy { get; set; }

    public bool ImportTags { get; set; }

    public bool GenerateShortDescription { get; set; }

    public string ProductSkuForVariable { get; set; }

    public TaxClassMode TaxClassMode { get; set; }

    public int DefaultTaxCategoryId { get; set; }

    public bool NonVariationAttributesAsSpecifications { get; set; }

    public bool ImportShippingClassesAsSpecification { get; set; }

    public bool FeaturedProductsOnHomepage { get; set; }

    public ScheduledSaleMode ScheduledSaleMode { get; set; }

    public DownloadableFilesMode DownloadableFilesMode { get; set; }

    public int DefaultWarehouseId { get; set; }

    public bool SanitizeHtml { get; set; }

    public bool StripShortcodes { get; set; }

    /// <summary>
    /// Content images are rewritten only when this is Download; any other value returns the HTML
    /// unchanged.
    /// </summary>
    public ContentImagesMode ContentImagesMode { get; set; }

    public bool DownloadImages { get; set; }

    /// <summary>
    /// Clamped to 1 through 16 when downloading content images, so 0 or a negative value behaves as
    /// 1.
    /// </summary>
    public int ImageDownloadParallelism { get; set; }

    /// <summary>
    /// Zero or negative passes 0 as the byte limit. A positive value is multiplied by 1024 × 1024
    /// as a long, so 2048 gives 2,147,483,648 without int overflow.
    /// </summary>
    public int SkipImagesLargerThanMb { get; set; }

    public bool ImportVariationImagesAsCombinationPictures { get; set; }

    public bool RemoveMissingPictures { get; set; }

    public bool ImportInventory { get; set; }

    public bool ImportReviews { get; set; }

    public bool ImportUnapprovedReviews { get; set; }

    public bool ImportProductMeta { get; set; }

    public string ProductMetaKeys { get; set; }

    public bool ImportSeoMetaFromYoast { get; set; }

    public bool OverwriteExisting { get; set; }

    public bool UpdateOnlyChanged { get; set; }

    public bool OverwriteAdminEditableFields { get; set; }

    public bool ImportCustomers { get; set; }

    public string CustomerRoles { get; set; }

    public PasswordMode PasswordMode { get; set; }

    public string FixedPassword { get; set; }

    public bool SendPasswordRecoveryOnlyToPayingCustomers { get; set; }

    public string DefaultCustomerRoleSystemName { get; set; }

    public string ExtraCustomerRoleSystemName { get; set; }

    public bool ImportCustomersWithoutEmailAsGuests { get; set; }

    public bool AllowInvalidEmails { get; set; }

    public bool ImportWordPressRolesAsRoles { get; set; }

    public bool ImportOrders { get; set; }

    /// <summary>
    /// Nullable, so this bound can be stored with no value.
    /// </summary>
    public DateTime? OrdersFromDateUtc { get; set; }

    public DateTime? OrdersToDateUtc { get; set; }

    public bool ImportPendingOrders { get; set; }

    public bool ImportCancelledOrders { get; set; }

    public bool ImportFailedOrders { get; set; }

    public OrderNumberMode OrderNumberMode { get; set; }

    public string OrderNumberPrefix { get; set; }

    public PricesIncludeTaxMode PricesIncludeTaxMode { get; set; }

    public UnknownCurrencyMode UnknownCurrencyMode { get; set; }

    public bool PaymentMethodFromWooCommerce { get; set; }

    public bool CreateShipmentsFromTracking { get; set; }

    public bool CreateShipmentsForCompletedOrders { get; set; }

    public bool ImportOrderNotes { get; set; }

    public bool ImportRefundDetails { get; set; }

    public bool PlaceholderProductsForDeletedProducts { get; set; }

    public bool AdjustStockOnOrderImport { get; set; }

    public bool ImportCoupons { get; set; }

    public bool ImportExpiredCoupons { get; set; }

    public bool RecordCouponUsage { get; set; }

    public bool ImportPages { get; set; }

    public int TopicTemplateId { get; set; }

    public bool SkipWooCommerceSystemPages { get; set; }

    public bool ImportPolicies { get; set; }

    public bool MapPoliciesToNopTopics { get; set; }

    public string TermsPageSlug { get; set; }

    public string PrivacyPageSlug { get; set; }

    public bool ImportPosts { get; set; }

    public int BlogLanguageId { get; set; }

    public bool PostCategoriesAsTags { get; set; }

    public bool ImportComments { get; set; }

    public bool EmbedFeaturedImageInBody { get; set; }

    public bool ImportMenus { get; set; }

    public bool ImportRedirects { get; set; }

    public bool ImportRedirectionPluginRedirects { get; set; }

    public bool RedirectsEnabled { get; set; }

    public int RedirectStatusCode { get; set; }

    public bool RedirectPreserveQueryString { get; set; }

    public bool MaterializeProductRedirects { get; set; }

    public int FailOnErrorThresholdPercent { get; set; }

    public MigrationLogMode LogMode { get; set; }

    public int StaleAfterMinutes { get; set; }

    public bool AutoResumeAfterRestart { get; set; }

    public int StagingRetentionDays { get; set; }

    public int PasswordRecoveryBatchSize { get; set; }

    public int LogRetentionDays { get; set; }

    /// <summary>
    /// nop builds each setting's stored key from the class and property name, so renaming this
    /// lower-case property, or any other, stops previously saved values from loading.
    /// </summary>
    public bool showDebugInfo { get; set; }

    public int Version { get; set; }
}
