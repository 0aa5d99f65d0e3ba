/*
 * Holds every option of the WooCommerce migration as one flat settings object, with an initializer
 * default on each property. The plugin saves a filled-in instance when it installs, reads it back
 * during update to check Version, and deletes it on uninstall. nopCommerce's setting service
 * stores each public property under its own key. When an object is loaded, any key that has no
 * stored value keeps the initializer shown here. Properties are grouped by area: connection,
 * performance, catalogue, customers, orders, coupons, content, redirects and runtime controls.
 */
using System;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain
{
    public class WooCommerceMigrationSettings
    {
        /// <summary>
        /// Starts false here and in InstallAsync, so a fresh install stays switched off until an
        /// administrator turns it on.
        /// </summary>
        public bool Enabled { get; set; } = false;

        // Connection
        public string SiteUrl { get; set; } = string.Empty;
        /// <summary>
        /// The REST key and secret start empty. InstallAsync also stores empty strings, so no
        /// connection credentials exist until the configuration is saved.
        /// </summary>
        public string ConsumerKey { get; set; } = string.Empty;
        public string ConsumerSecret { get; set; } = string.Empty;
        /// <summary>
        /// False by default. Like every connection field, it is only stored by this object, not
        /// read anywhere.
        /// </summary>
        public bool UseQueryStringAuth { get; set; } = false;
        /// <summary>
        /// The WordPress username and application password are kept separately from the WooCommerce
        /// key pair and also start empty.
        /// </summary>
        public string WordPressUsername { get; set; } = string.Empty;
        public string WordPressApplicationPassword { get; set; } = string.Empty;

        // Performance
        public int ApiPageSize { get; set; } = 100;
        /// <summary>
        /// Parallelism starts at 3 and the per-request delay at 0. The properties impose no range,
        /// so a zero or negative value reaches whatever reads them unchanged.
        /// </summary>
        public int ReadParallelism { get; set; } = 3;
        public int RequestDelayMs { get; set; } = 0;
        public int SlowResponseMs { get; set; } = 2500;
        /// <summary>
        /// A plain flag with a default of false. No store id is held next to it in this object.
        /// </summary>
        public bool LimitToTargetStore { get; set; } = false;

        // Categories and brands
        public bool ImportCategories { get; set; } = true;
        public bool MatchExistingCategoriesBySlug { get; set; } = true;
        /// <summary>
        /// Id defaults of 0 here, in DefaultTaxCategoryId, DefaultWarehouseId, TopicTemplateId and
        /// BlogLanguageId match what InstallAsync stores.
        /// </summary>
        public int CategoriesParentCategoryId { get; set; } = 0;
        public bool ImportBrands { get; set; } = true;
        public BrandMode BrandMode { get; set; } = BrandMode.Vendor;

        // Products
        public bool ImportProducts { get; set; } = true;
        public ProductPublishMode ProductPublishMode { get; set; } = ProductPublishMode.AsInWooCommerce;
        public bool ImportDraftProducts { get; set; } = true;
        public ExternalProductsMode ExternalProductsMode { get; set; } = ExternalProductsMode.NonPurchasable;
        /// <summary>
        /// Defaults to the None member of MatchExistingProductsBy, and InstallAsync writes the same
        /// value.
        /// </summary>
        public MatchExistingProductsBy MatchExistingProductsBy { get; set; } = MatchExistingProductsBy.None;
        public bool ImportTags { get; set; } = true;
        public bool GenerateShortDescription { get; set; } = false;
        /// <summary>
        /// An empty string by default and at install, so no SKU is preset for variable products.
        /// </summary>
        public string ProductSkuForVariable { get; set; } = string.Empty;
        public TaxClassMode TaxClassMode { get; set; } = TaxClassMode.CreateTaxCategories;
        public int DefaultTaxCategoryId { get; set; } = 0;
        public bool NonVariationAttributesAsSpecifications { get; set; } = true;
        public bool ImportShippingClassesAsSpecification { get; set; } = true;
        public bool FeaturedProductsOnHomepage { get; set; } = true;
        public ScheduledSaleMode ScheduledSaleMode { get; set; } = ScheduledSaleMode.TierPrice;
        public DownloadableFilesMode DownloadableFilesMode { get; set; } = DownloadableFilesMode.LinkToOldUrl;
        public int DefaultWarehouseId { get; set; } = 0;
        public bool SanitizeHtml { get; set; } = true;
        public bool StripShortcodes { get; set; } = true;
        public ContentImagesMode ContentImagesMode { get; set; } = ContentImagesMode.Download;
        public bool DownloadImages { get; set; } = true;
        /// <summary>
        /// Image download parallelism defaults to 4, separate from the ReadParallelism of 3 above.
        /// </summary>
        public int ImageDownloadParallelism { get; set; } = 4;
        /// <summary>
        /// A whole number of megabytes with a default of 20 and no lower or upper bound enforced
        /// here.
        /// </summary>
        public int SkipImagesLargerThanMb { get; set; } = 20;
        public bool ImportVariationImagesAsCombinationPictures { get; set; } = true;
        public bool RemoveMissingPictures { get; set; } = false;
        public bool ImportInventory { get; set; } = true;

        // Reviews and meta
        public bool ImportReviews { get; set; } = true;
        public bool ImportUnapprovedReviews { get; set; } = true;
        public bool ImportProductMeta { get; set; } = false;
        /// <summary>
        /// Stays empty by default and ImportProductMeta starts false, so both settings start
        /// unused.
        /// </summary>
        public string ProductMetaKeys { get; set; } = string.Empty;
        public bool ImportSeoMetaFromYoast { get; set; } = false;

        // Re-run / update behaviour
        public bool OverwriteExisting { get; set; } = true;
        /// <summary>
        /// OverwriteExisting and UpdateOnlyChanged both start true, while
        /// OverwriteAdminEditableFields starts false.
        /// </summary>
        public bool UpdateOnlyChanged { get; set; } = true;
        public bool OverwriteAdminEditableFields { get; set; } = false;

        // Customers and roles
        public bool ImportCustomers { get; set; } = true;
        /// <summary>
        /// The initializer is "Customers", but InstallAsync stores an empty string. After install
        /// the stored empty value is what loads, and "Customers" applies only when no key exists.
        /// </summary>
        public string CustomerRoles { get; set; } = "Customers";
        public PasswordMode PasswordMode { get; set; } = PasswordMode.RandomPasswordNoEmail;
        public string FixedPassword { get; set; } = string.Empty;
        public bool SendPasswordRecoveryOnlyToPayingCustomers { get; set; } = true;
        /// <summary>
        /// Reads nopCommerce's own registered-role constant rather than a literal, so it always
        /// holds the same system name as the built-in Registered role.
        /// </summary>
        public string DefaultCustomerRoleSystemName { get; set; } = Nop.Core.Domain.Customers.NopCustomerDefaults.RegisteredRoleName;
        public string ExtraCustomerRoleSystemName { get; set; } = string.Empty;
        public bool ImportCustomersWithoutEmailAsGuests { get; set; } = true;
        public bool AllowInvalidEmails { get; set; } = false;
        public bool ImportWordPressRolesAsRoles { get; set; } = false;

        // Orders
        public bool ImportOrders { get; set; } = true;
        /// <summary>
        /// Both order date bounds are nullable and start null. InstallAsync also saves them as
        /// null.
        /// </summary>
        public DateTime? OrdersFromDateUtc { get; set; } = null;
        public DateTime? OrdersToDateUtc { get; set; } = null;
        public bool ImportPendingOrders { get; set; } = true;
        public bool ImportCancelledOrders { get; set; } = true;
        public bool ImportFailedOrders { get; set; } = false;
        /// <summary>
        /// OrderNumberPrefix below starts empty, so no text is added in front by default.
        /// </summary>
        public OrderNumberMode OrderNumberMode { get; set; } = OrderNumberMode.WooCommerceNumber;
        public string OrderNumberPrefix { get; set; } = string.Empty;
        public PricesIncludeTaxMode PricesIncludeTaxMode { get; set; } = PricesIncludeTaxMode.Auto;
        public UnknownCurrencyMode UnknownCurrencyMode { get; set; } = UnknownCurrencyMode.UsePrimaryRate1;
        public bool PaymentMethodFromWooCommerce { get; set; } = true;
        public bool CreateShipmentsFromTracking { get; set; } = true;
        public bool CreateShipmentsForCompletedOrders { get; set; } = true;
        public bool ImportOrderNotes { get; set; } = true;
        public bool ImportRefundDetails { get; set; } = true;
        public bool PlaceholderProductsForDeletedProducts { get; set; } = true;
        public bool AdjustStockOnOrderImport { get; set; } = false;

        // Coupons
        public bool ImportCoupons { get; set; } = true;
        public bool ImportExpiredCoupons { get; set; } = true;
        public bool RecordCouponUsage { get; set; } = true;

        // Content: pages, policies, posts
        public bool ImportPages { get; set; } = true;
        public int TopicTemplateId { get; set; } = 0;
        public bool SkipWooCommerceSystemPages { get; set; } = true;
        public bool ImportPolicies { get; set; } = true;
        public bool MapPoliciesToNopTopics { get; set; } = true;
        public string TermsPageSlug { get; set; } = string.Empty;
        public string PrivacyPageSlug { get; set; } = string.Empty;
        public bool ImportPosts { get; set; } = true;
        public int BlogLanguageId { get; set; } = 0;
        public bool PostCategoriesAsTags { get; set; } = true;
        public bool ImportComments { get; set; } = true;
        public bool EmbedFeaturedImageInBody { get; set; } = true;

        // Menus and redirects
        public bool ImportMenus { get; set; } = true;
        public bool ImportRedirects { get; set; } = true;
        public bool ImportRedirectionPluginRedirects { get; set; } = true;
        public bool RedirectsEnabled { get; set; } = true;
        /// <summary>
        /// Stored as a plain int with a default of 301. Nothing in this class limits it to redirect
        /// codes.
        /// </summary>
        public int RedirectStatusCode { get; set; } = 301;
        public bool RedirectPreserveQueryString { get; set; } = true;
        public bool MaterializeProductRedirects { get; set; } = false;

        // Live runtime controls
        public int FailOnErrorThresholdPercent { get; set; } = 25;
        /// <summary>
        /// Starts at MigrationLogMode.All.
        /// </summary>
        public MigrationLogMode LogMode { get; set; } = MigrationLogMode.All;
        /// <summary>
        /// StaleAfterMinutes starts at 3. StagingRetentionDays starts at 7 and LogRetentionDays at
        /// 30, each a plain int with no bound enforced.
        /// </summary>
        public int StaleAfterMinutes { get; set; } = 3;
        public bool AutoResumeAfterRestart { get; set; } = true;
        public int StagingRetentionDays { get; set; } = 7;
        /// <summary>
        /// Defaults to 200 both here and in InstallAsync.
        /// </summary>
        public int PasswordRecoveryBatchSize { get; set; } = 200;

        // Log cleanup
        public int LogRetentionDays { get; set; } = 30;

        /// <summary>
        /// Off by default and at install.
        /// </summary>
        public bool showDebugInfo { get; set; } = false;
        /// <summary>
        /// Starts at 100, which is also the value InstallAsync saves. UpdateAsync raises any stored
        /// value below 100 to 100, for example 90 becomes 100.
        /// </summary>
        public int Version { get; set; } = 100;
    }
}
