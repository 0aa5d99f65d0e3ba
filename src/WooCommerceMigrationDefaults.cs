using System;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;

/// <summary>
/// Represents constants for the WooCommerce Migration Toolkit plugin
/// </summary>
public class WooCommerceMigrationDefaults
{
    /// <summary>
    /// Gets maximum length of key-value pair keys
    /// </summary>
    public const int KeyMaxLength = 255;

    /// <summary>
    /// Gets maximum length of URL paths
    /// </summary>
    public const int PathMaxLength = 2000;

    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.Plugin.Misc.WooCommerceMigrationToolkit";

    #region Routes

    /// <summary>
    /// Gets the route name for configuration
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.Misc.WooCommerceMigrationToolkit.Settings";

    /// <summary>
    /// Gets the route name for the migration dashboard
    /// </summary>
    public static string DashboardRouteName => "MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Dashboard";

    #endregion

    #region Localizable resources

    /// <summary>
    /// Gets the prefix of the localizable resource name
    /// </summary>
    public static string ResourcePrefix => "Plugins.MelveVo.Misc.WooCommerceMigrationToolkit.";

    #endregion

    #region Scheduled tasks

    /// <summary>
    /// Gets the watchdog task (system name, class name, period in seconds)
    /// that releases a stale run after a worker crash
    /// </summary>
    public static (string SystemName, string TypeName, int PeriodSeconds) WatchdogTask =>
        ($"{nameof(WooCommerceMigrationToolkit)}{SystemName}Watchdog",
            "MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.MigrationWatchdogTask", 300);

    #endregion

    #region API routes

    /// <summary>
    /// Gets the WooCommerce REST API namespace
    /// </summary>
    public static string WcNamespace => "wc/v3";

    /// <summary>
    /// Gets the WordPress REST API namespace
    /// </summary>
    public static string WpNamespace => "wp/v2";

    /// <summary>
    /// Gets the Redirection plugin REST API namespace
    /// </summary>
    public static string RedirectionNamespace => "redirection/v1";

    /// <summary>
    /// Gets the WordPress REST API base path
    /// </summary>
    public static string RestBase => "wp-json";

    #endregion

    #region Fetching limits

    /// <summary>
    /// Gets the maximum page size the WooCommerce API supports for paged collection endpoints
    /// </summary>
    public static int MaxPageSize => 100;

    /// <summary>
    /// Gets the default collection page size
    /// </summary>
    public static int DefaultPageSize => 100;

    /// <summary>
    /// Gets the minimum page size used when isolating oversized items
    /// </summary>
    public static int MinPageSize => 10;

    /// <summary>
    /// Gets the HTTP request timeout, in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 120;

    /// <summary>
    /// Gets the maximum number of attempts per request (initial plus retries)
    /// </summary>
    public static int MaxAttemptsPerRequest => 5;

    /// <summary>
    /// Gets the number of consecutive request timeouts that trigger page size halving
    /// </summary>
    public static int MaxConsecutiveTimeoutsBeforeHalving => 2;

    /// <summary>
    /// Gets the time added to the cool-down window when throttling is detected
    /// </summary>
    public static TimeSpan ThrottlePenalty => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Gets seconds of tolerated clock skew in OAuth 1.0a timestamps (signature validity window edge)
    /// </summary>
    public static int OAuthTimestampWindowSeconds => 900;

    /// <summary>
    /// Gets the User-Agent header sent with API requests
    /// </summary>
    public static string UserAgent =>
        $"nopCommerce ({"WooCommerce migration"}) {SystemName}; page size {MaxPageSize}";

    /// <summary>
    /// Gets the WooCommerce post meta key holding shipment tracking (AST standard)
    /// </summary>
    public static string ShipmentTrackingMetaKey => "_wc_shipment_tracking_items";

    /// <summary>
    /// Gets the minimum WooCommerce version supporting the "modified after" filter
    /// </summary>
    public static Version ModifiedAfterMinVersion => new(5, 8);

    #endregion

    #region Runner

    /// <summary>
    /// Gets the generic attribute key holding the run lock used for exclusion and cancellation signaling
    /// </summary>
    public static string RunLockKey => $"{nameof(WooCommerceMigrationToolkit)}.RunLock";

    /// <summary>
    /// Gets the prefix of the generic attribute keys holding run state (removed on uninstall)
    /// </summary>
    public static string StatePrefix => $"{nameof(WooCommerceMigrationToolkit)}.";

    /// <summary>
    /// Gets the lock time-to-live; a run whose heartbeat stops longer than this is considered crashed
    /// </summary>
    public static TimeSpan RunLockExpiration => TimeSpan.FromMinutes(10);

    /// <summary>
    /// Gets the heartbeat interval (comfortably below the lock time-to-live)
    /// </summary>
    public static TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets the maximum time a run waits for the background task to start
    /// </summary>
    public static TimeSpan StartWait => TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gets the SQL Server INSERT batch size for the staging buffers (below the 2100 parameter limit)
    /// </summary>
    public static int StagingInsertBatch => 500;

    /// <summary>
    /// Gets the per-type load batch sizes
    /// </summary>
    public static int LoadBatchProducts => 100;
    public static int LoadBatchCustomers => 200;
    public static int LoadBatchOrders => 50;
    public static int LoadBatchDefault => 200;

    /// <summary>
    /// Gets the SQL IN(...) chunk size for staging lookups (below SQL Server parameter limit)
    /// </summary>
    public static int SqlInChunk => 500;

    /// <summary>
    /// Gets the minimum processed items before the error threshold is evaluated
    /// </summary>
    public static int ErrorThresholdMinimumProcessed => 20;

    /// <summary>
    /// Gets the number of sample rows produced on a dry run
    /// </summary>
    public static int DryRunSamples => 20;

    /// <summary>
    /// Gets the maximum length of a single logged HTTP body
    /// </summary>
    public static int MaxLoggedBodyLength => 100_000;

    #endregion

    #region Synthetic data

    /// <summary>
    /// Gets the placeholder email domain for guest orders without a usable email
    /// </summary>
    public static string PlaceholderEmailDomain => "no-email.invalid";

    /// <summary>
    /// Gets the map key prefix for synthetic deleted-product record entries
    /// </summary>
    public static string DeletedProductKeyPrefix => "__deleted_product__";

    /// <summary>
    /// Gets the map key prefix for guest order pseudo-customers
    /// </summary>
    public static string GuestEmailKeyPrefix => "guest:";

    /// <summary>
    /// Gets the map key prefix for imported comment authors without a local user
    /// </summary>
    public static string CommentAuthorKeyPrefix => "comment-author:";

    #endregion

    #region Map keys

    /// <summary>
    /// Gets the map key prefix for images (image ID or base file name)
    /// </summary>
    public static string ImageKeyPrefix => "image:";

    /// <summary>
    /// Gets the map key prefix for category image reuse based on WooCommerce attachment IDs
    /// </summary>
    public static string CategoryImageKeyPrefix => ImageKeyPrefix;

    /// <summary>
    /// Gets the map key prefix for WordPress post image reuse (author avatars) based on attachment IDs
    /// </summary>
    public static string PostImageKeyPrefix => ImageKeyPrefix;

    /// <summary>
    /// Gets the map key prefix for brands (attribute ID + brand ID)
    /// </summary>
    public static string BrandKeyPrefix => "brand:";

    /// <summary>
    /// Gets the map key prefix for product meta keys (meta key)
    /// </summary>
    public static string MetaKeyPrefix => "meta:";

    /// <summary>
    /// Gets the map key prefix for nop menus (WP menu ID + menu location slug)
    /// </summary>
    public static string NopMenuKeyPrefix => "nopmenu:";

    /// <summary>
    /// Gets the map key prefix for tax classes (slug)
    /// </summary>
    public static string TaxClassKeyPrefix => "taxclass:";

    /// <summary>
    /// Gets the map key prefix for shipping classes (WooCommerce shipping class ID)
    /// </summary>
    public static string ShippingClassKeyPrefix => "shipclass:";

    /// <summary>
    /// Gets the prefix of placeholder SKUs
    /// </summary>
    public static string PlaceholderSkuPrefix => "general:";

    #endregion

    /// <summary>
    /// Gets known WooCommerce plugin slugs; connection test warns when any of them is inactive at the source
    /// </summary>
    public static string[] KnownPlugins { get; } =
    [
        "woocommerce-subscriptions",
        "woocommerce-memberships",
        "woocommerce-bookings",
        "woocommerce-product-addons",
        "woocommerce-gateway-paypal-checkout-for-woocommerce",
        "woocommerce-gateway-paypal-express-checkout",
        "woocommerce-germanized",
        "funnelkit-automations",
        "chaty",
        "flexible-shipping",
        "wp-discourse",
        "wetail",
        "advanced-coupons-for-woocommerce",
        "wp-guppy",
        "coupon-auto-apply",
    ];

    #region Micro-plugin defaults

    /// <summary>
    /// Gets the default order statuses to import
    /// </summary>
    public static string[] DefaultOrderStatuses { get; } =
    [
        "completed",
        "processing",
        "pending",
        "on-hold",
        "failed",
        "checkout-draft",
        "refunded",
        "cancelled"
    ];

    /// <summary>
    /// Gets the system name of the no-charge payment method assigned to imported orders
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Gets the payment method name prefix
    /// </summary>
    public static string PaymentMethodPrefix => "NoCharge_";

    /// <summary>
    /// Gets the system name of the fixed rate shipping method carrying imported orders and their shipments
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// Gets the name of the specification attribute holding the imported shipping class
    /// </summary>
    public static string ShippingClassSpecificationAttributeName => "WooCommerce shipping class";

    /// <summary>
    /// Gets the system name prefix of imported customer roles
    /// </summary>
    public static string RolePrefix => "WooCommerce_";

    /// <summary>
    /// Gets the system name prefix of imported page topics (preserved WooCommerce pages)
    /// </summary>
    public static string PageTopicSystemNamePrefix => "woo_page_";

    /// <summary>
    /// Gets the slug suffix format used when a new slug (preserved page path segment or category path) collides
    /// (ordinal suffix such as "-2", "-3"...)
    /// </summary>
    public static string ReservedSlugSuffixFormat => "-{0}";

    /// <summary>
    /// Gets the maximum length of a new slug (URL slug length cap plus margin for the collision suffix)
    /// </summary>
    public static int NewSlugMaxLength => 200;

    /// <summary>
    /// Gets the WooCommerce order meta key of shipment tracking URLs
    /// </summary>
    public static string ShipmentTrackingUrlAttribute => "_advanced_shipment_tracking_url";

    /// <summary>
    /// Gets the customer attribute marking that a password recovery message was sent
    /// </summary>
    public static string PasswordRecoverySentAttribute => "WoocommerceCustomerPasswordRecoverySent";

    /// <summary>
    /// Gets the customer attribute marking a pending password recovery
    /// </summary>
    public static string PasswordRecoveryPendingAttribute => "WoocommerceCustomerPasswordRecovery";

    #endregion

    #region Redirect cache

    /// <summary>
    /// Gets the cache key of the full Redirection rules snapshot
    /// </summary>
    public static CacheKey RedirectCacheKey => new("Plugin.Misc.WooCommerceMigrationToolkit.redirect.rules.{0}");

    /// <summary>
    /// Gets the cache key of the source paths indexed by target slug (inverse index for fast removal)
    /// </summary>
    public static CacheKey RedirectSlugCacheKey => new("Plugin.Misc.WooCommerceMigrationToolkit.redirect.slug.{0}-{1}-{2}");

    /// <summary>
    /// Gets the cache key of the (target slug, source path) pairs indexed by path (exact-match lookup)
    /// </summary>
    public static CacheKey RedirectPathCacheKey => new("Plugin.Misc.WooCommerceMigrationToolkit.redirect.path.{0}-{1}");

    /// <summary>
    /// Gets the cache key of the (target slug, source path) pairs indexed by query string (exact-match lookup)
    /// </summary>
    public static CacheKey RedirectQueryCacheKey => new("Plugin.Misc.WooCommerceMigrationToolkit.redirect.query.{0}-{1}-{2}");

    /// <summary>
    /// Gets the cache key prefix of the redirect data
    /// </summary>
    public static string RedirectCachePrefix => "Plugin.Misc.WooCommerceMigrationToolkit.redirect.";

    #endregion

    #region Connection cache

    /// <summary>
    /// Gets the cache key of the source connection status block
    /// </summary>
    public static CacheKey ConnectionCacheKey => new("Plugin.Misc.WooCommerceMigrationToolkit.connection");

    /// <summary>
    /// Gets the cache key prefix of the connection status block
    /// </summary>
    public static string ConnectionCachePrefix => "Plugin.Misc.WooCommerceMigrationToolkit.connection.";

    #endregion

    #region Admin UI

    /// <summary>
    /// Gets the name of the HTML field that hides the connection block of the configuration page
    /// </summary>
    public static string HideConnectionBlock => "hide-connection-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the catalog block of the configuration page
    /// </summary>
    public static string HideCatalogBlock => "hide-catalog-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the customers block of the configuration page
    /// </summary>
    public static string HideCustomersBlock => "hide-customers-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the orders block of the configuration page
    /// </summary>
    public static string HideOrdersBlock => "hide-orders-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the content block of the configuration page
    /// </summary>
    public static string HideContentBlock => "hide-content-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the job block of the configuration page
    /// </summary>
    public static string HideJobBlock => "hide-job-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the debug block of the configuration page
    /// </summary>
    public static string HideDebugBlock => "hide-debug-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the source resource search block of the dashboard
    /// </summary>
    public static string HideMapSearchBlock => "hide-map-search-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the source redirect lookup block of the dashboard
    /// </summary>
    public static string HideRedirectSearchBlock => "hide-redirect-search-block";

    /// <summary>
    /// Gets the name of the HTML field that hides the communication log lookup block of the dashboard
    /// </summary>
    public static string HideLogSearchBlock => "hide-log-search-block";

    #endregion

    #region URL path segments skipped when deriving a page path

    /// <summary>
    /// Gets the WordPress URL path segments not taken into account (for safety) when deriving a page path from its URL
    /// </summary>
    public static string[] WordPressSkippedSegments { get; } =
    [
        "wp-content",
        "wp-includes",
        "wp-admin",
        "wp-json",
        "uploads"
    ];

    #endregion

    /// <summary>
    /// Gets the query string keys that are dropped when building redirect rules and preserved page paths
    /// (analytics, advertising and UI parameters matter no more after migration)
    /// </summary>
    public static string[] DroppedQueryKeys { get; } =
    [
        "replytocom",
        "utm_source",
        "utm_medium",
        "utm_campaign",
        "utm_term",
        "utm_content",
        "fbclid",
        "gclid",
        "dclid",
        "mc_cid",
        "mc_eid",
        "_ga",
        "_gl",
        "added-to-cart"
    ];

    #region Migration texts and keys

    /// <summary>
    /// Gets the path of the plugin views
    /// </summary>
    public static string ViewsPath => "~/Areas/Admin/Views";

    /// <summary>
    /// Gets the id of the map entry holding the source store settings (permalink bases)
    /// </summary>
    public static string SettingsKey => "settings";

    /// <summary>
    /// Gets the text that stands in for a secret in saved run options
    /// </summary>
    public static string SecretMask => "********";

    /// <summary>
    /// Gets the names of exported files
    /// </summary>
    public static class ExportFile
    {
        public static string Maps => "WooCommerceMigrationMaps.csv";
    }

    /// <summary>
    /// Gets the format of dates sent to the WooCommerce REST API
    /// </summary>
    public static string DateTimeFormat => "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>
    /// Gets the nopCommerce entity names written to the map for guests and tax classes
    /// </summary>
    public static string ExternalNameGuest => "Customer";
    public static string ExternalNameTaxClass => "TaxCategory";

    /// <summary>
    /// Gets the slug and the name of the WooCommerce standard tax class
    /// </summary>
    public static string TaxClassDefault => "standard";
    public static string TaxClassStandard => "Standard";

    /// <summary>
    /// Gets the host prefix that marks the same site as the bare host name
    /// </summary>
    public static string WwwPrefix => "www.";

    /// <summary>
    /// Gets the error of an SVG image when SVG uploads are disabled
    /// </summary>
    public static string MessageSvgUploadsDisabled => "SVG images are skipped because SVG uploads are disabled in the media settings.";

    /// <summary>
    /// Gets the WooCommerce order statuses and the completion date field read by the order step
    /// </summary>
    public const string CompletedStatus = "completed";
    public const string LegacyCompletedStatus = "wc-completed";
    public static string RefundedStatus => "refunded";
    public static string OnHoldStatus => "on-hold";
    public static string CompletedDateMeta => "date_completed";

    /// <summary>
    /// Gets the message prefix of stock changes made by imported orders
    /// </summary>
    public static string InventoryMessagePrefix => "Imported WooCommerce order ";

    /// <summary>
    /// Gets the keys of values the order step keeps in the run context
    /// </summary>
    public static string ContextBagUnmatchedProducts => "orders:unmatched-products";
    public static string ContextBagOrdersLastDate => "orders:last-date";

    /// <summary>
    /// Gets the system names of the standard nopCommerce policy topics and of the topics the migration creates
    /// </summary>
    public static string PrivacyPolicyTopicSystemName => "PrivacyInfo";
    public static string PrivacyPolicyTopicName => "PrivacyPolicy";
    public static string TermsConditionsTopicSystemName => "ConditionsOfUse";
    public static string TermsConditionsTopicName => "TermsAndConditions";

    /// <summary>
    /// Gets the nopCommerce entity names of menus and categories in the map
    /// </summary>
    public static string NopMenuName => "Menu";
    public static string NopCategoryName => "Category";

    /// <summary>
    /// Gets the keys of the menu visibility snapshots kept in the map
    /// </summary>
    public static string MenuBeforeExtraKey => "publishedBeforeMigration";
    public static string MenuBeforeRunExtraKey => "publishedBeforeRun";
    public static string MenuSetByMigrationExtraKey => "publishedByMigration";

    #endregion
}
