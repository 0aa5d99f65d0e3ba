/*
 * Builds the plugin's English texts as a key-to-text dictionary and writes them to, or removes
 * them from, the localization service taken from the engine container. Each key is one of a
 * handful of prefix constants plus a suffix. The hand-written set is rebuilt on every read of
 * Resources, and GetResources extends that fresh copy with one generated text for each member name
 * of each enum in the domain namespace. InstallAsync and UpdateAsync pass the same full
 * dictionary, so an update both adds new keys and rewrites existing ones. UnInstallAsync deletes
 * by exact key first and then by prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;

/// <summary>
/// Installs, updates and removes the plugin's English texts
/// </summary>
public static class InstallLocaleResources
{
    #region Resources

    /// <summary>
    /// Prefix of the dashboard, run, undo, clear, step description and admin page texts. Changing
    /// it renames every key built from it. UpdateAsync would then add the renamed keys while the
    /// old ones stay stored, because nothing here deletes keys that have dropped out of the
    /// dictionary. UnInstallAsync would remove those old keys only if they fall under the prefix
    /// its caller passes.
    /// </summary>
    private const string Plugin = "Plugins.MelveVo.Misc.WooCommerceMigrationToolkit.";
    /// <summary>
    /// Prefix of the log and redirect grid texts and of the settings debug key. It is also the
    /// start of Fields and Connection, so changing it moves all of these groups of keys together.
    /// For example, Admin + "Log.RunId" yields
    /// "Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Log.RunId".
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.";
    /// <summary>
    /// Prefix of the settings field labels, one key per setting name: Fields + "ApiPageSize" ends
    /// in "Fields.ApiPageSize". The validation messages for the same fields sit under Validation,
    /// which is not built from Admin, so renaming one group does not move the other.
    /// </summary>
    private const string Fields = Admin + "Fields.";
    /// <summary>
    /// Prefix of the connection check texts: errors, warnings, authentication mode names and step
    /// availability reasons. The StepUnavailable keys end in the member names of StepRequirement
    /// (None, WooCommerce, WordPressContent, WordPressAuth and RedirectionPlugin), one key for each
    /// of its five values.
    /// </summary>
    private const string Connection = Admin + "WooCommerceMigration.";
    /// <summary>
    /// Prefix of the validation messages, written out in full rather than built from Admin. Each
    /// key is the field name followed by the rule, such as "ApiPageSize.Range" or
    /// "SiteUrl.Required". The ranges stated in these texts, such as a page size of 10 to 100 or 1
    /// to 8 parallel requests, are only words here; this class checks nothing.
    /// </summary>
    private const string Validation = "Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.";
    /// <summary>
    /// Prefix of the configuration page texts, such as the "Automatic" topic template choice and
    /// the "Program setting" redirect choice. That redirect choice is the stored code 0, which the
    /// redirect middleware answers with 301.
    /// </summary>
    private const string Configuration = "Plugins.ZENDATRA.WooCommerce.Configuration.";
    /// <summary>
    /// Prefix of the log file messages. It is the only prefix here that starts with
    /// "Admin.Plugins.", so an uninstall prefix that covers the other admin keys need not cover
    /// these; the exact-key delete in UnInstallAsync still removes them.
    /// </summary>
    private const string Logs = "Admin.Plugins.WooCommerceMigrationToolkit.Logs.";

    /// <summary>
    /// Gets the texts by resource key (add a key here and it is installed on the next update)
    /// </summary>
    private static Dictionary<string, string> Resources => new()
    {
        //dashboard and runs
        [Plugin + "Estimate"] = "About {0} requests, roughly {1} ({2} ms per request, {3} in parallel).",
        [Plugin + "Dashboard.Disabled"] = "The migration is disabled. Enable it on the configuration page to start a run.",
        [Plugin + "OnboardingGuide.NumberReuse.Step2"] = "Set an order number prefix so imported order numbers do not collide with new orders.",
        [Plugin + "Run.AlreadyRunning"] = "Another run is already in progress.",
        [Plugin + "Run.CancelRequested"] = "Cancellation requested.",
        [Plugin + "Run.CancelUnavailable"] = "This run cannot be cancelled.",
        [Plugin + "Run.ChooseStore"] = "Choose the store to import into.",
        [Plugin + "Run.ChooseStoreClear"] = "Choose the store to clear.",
        [Plugin + "Run.CredentialsMissing"] = "Enter the WooCommerce site URL, consumer key and consumer secret first.",
        [Plugin + "Run.DeleteRunning"] = "A running run cannot be deleted.",
        [Plugin + "Run.Deleted"] = "The run has been deleted.",
        [Plugin + "Run.Disabled"] = "The migration is disabled.",
        [Plugin + "Run.NoSteps"] = "Select at least one step.",
        [Plugin + "Run.NotFound"] = "The run was not found.",
        [Plugin + "Run.PauseRequested"] = "Pause requested.",
        [Plugin + "Run.PauseUnavailable"] = "This run cannot be paused.",
        [Plugin + "Run.ResumeUnavailable"] = "This run cannot be resumed.",
        [Plugin + "Run.Resumed"] = "Run #{0} resumed.",
        [Plugin + "Run.Started"] = "Run #{0} started.",
        [Plugin + "Undo.AllStarted"] = "Undo of all runs started (run #{0}).",
        [Plugin + "Undo.AlreadyRunning"] = "Another run is already in progress.",
        [Plugin + "Undo.ChooseStore"] = "Choose the store whose runs to undo.",
        [Plugin + "Undo.Started"] = "Undo of run #{0} started (run #{1}).",
        [Plugin + "Undo.Unavailable"] = "This run cannot be undone.",
        [Plugin + "Clear.AlreadyRunning"] = "Another run is already in progress.",
        [Plugin + "Clear.Started"] = "Clearing the store started (run #{0}).",
        [Plugin + "StagingDelete.Result"] = "{0} staged records deleted.",
        [Plugin + "StagingDelete.RunActive"] = "The staged records of an active run cannot be deleted.",
        [Plugin + "StepDescription.Store"] = "Reads the shop's settings: currency, tax and permalinks.",
        [Plugin + "StepDescription.Categories"] = "Product categories with their images.",
        [Plugin + "StepDescription.Brands"] = "Brands as manufacturers or vendors.",
        [Plugin + "StepDescription.Products"] = "Products, variations, attributes, tags and pictures.",
        [Plugin + "StepDescription.Inventory"] = "Stock quantities.",
        [Plugin + "StepDescription.Reviews"] = "Product reviews.",
        [Plugin + "StepDescription.Customers"] = "Customers, their addresses and roles.",
        [Plugin + "StepDescription.Coupons"] = "Coupons as discounts.",
        [Plugin + "StepDescription.Orders"] = "Orders with items, notes, refunds and shipments.",
        [Plugin + "StepDescription.Pages"] = "Pages as topics.",
        [Plugin + "StepDescription.Posts"] = "Blog posts and comments.",
        [Plugin + "StepDescription.Policies"] = "Terms and privacy pages as the store's policy topics.",
        [Plugin + "StepDescription.Menus"] = "Navigation menus.",
        [Plugin + "StepDescription.Redirects"] = "Redirects of the old shop URLs.",
        [Plugin + "StepDescription.ProductMeta"] = "Selected product meta fields as specifications.",
        [Plugin + "StepDescription.Undo"] = "Removes what runs created.",
        [Plugin + "StepDescription.Clear"] = "Clears the store.",

        //admin pages
        [Plugin + "Page.Configuration"] = "WooCommerce migration settings",
        [Plugin + "Page.Dashboard"] = "WooCommerce migration",
        [Plugin + "Page.Map"] = "Migration map",
        [Plugin + "Page.Run"] = "Migration run #{0}",
        [Plugin + "Page.GetLogFile"] = "Download the log file",
        [Plugin + "Page.ClearLogFile"] = "Clear the log file",
        [Plugin + "Page.OverrideForStore"] = "Override for this store",
        [Plugin + "Page.Save"] = "Save",
        [Plugin + "Page.CheckConnection"] = "Check connection",
        [Plugin + "Page.Connection"] = "Connection",
        [Plugin + "Page.Connection.Success"] = "Connected",
        [Plugin + "Page.Connection.Site"] = "Site",
        [Plugin + "Page.Connection.Versions"] = "Versions",
        [Plugin + "Page.Connection.Language"] = "Language",
        [Plugin + "Page.Connection.Currency"] = "Currency (store currency, known to the store)",
        [Plugin + "Page.Connection.PricesIncludeTax"] = "Prices include tax",
        [Plugin + "Page.Connection.Units"] = "Weight and dimension units",
        [Plugin + "Page.Connection.Access"] = "Access",
        [Plugin + "Page.Connection.Permalinks"] = "Permalinks",
        [Plugin + "Page.Connection.Plugins"] = "Plugins",
        [Plugin + "Page.Connection.ResponseMs"] = "Response time (ms)",
        [Plugin + "Page.Step"] = "Step",
        [Plugin + "Page.Count"] = "Count",
        [Plugin + "Page.Available"] = "Available",
        [Plugin + "Page.Steps"] = "Steps",
        [Plugin + "Page.Preview"] = "Preview",
        [Plugin + "Page.Start"] = "Start",
        [Plugin + "Page.LatestRun"] = "Latest run",
        [Plugin + "Page.TargetStore"] = "Store:",
        [Plugin + "Page.ChooseStore"] = "Choose a store to run the migration for.",
        [Plugin + "Page.OtherRunExecuting"] = "A run for another store is in progress.",
        [Plugin + "Page.NotConfigured"] = "not configured",
        [Plugin + "Page.Connected"] = "connected to {0} (WooCommerce {1}, {2} ms)",
        [Plugin + "Page.NotConnected"] = "not connected: {0}",
        [Plugin + "Page.OrdersFromDate"] = "Orders from",
        [Plugin + "Page.OrdersToDate"] = "Orders to",
        [Plugin + "Page.DryRun"] = "Dry run (writes nothing to the store)",
        [Plugin + "Page.HardDelete"] = "Delete permanently",
        [Plugin + "Page.UndoAll"] = "Undo all runs",
        [Plugin + "Page.UndoAll.Confirm"] = "Undo everything the runs imported?",
        [Plugin + "Page.ClearStore"] = "Clear the store",
        [Plugin + "Page.ClearStore.Confirm"] = "Clear the store?",
        [Plugin + "Page.Runs"] = "Runs",
        [Plugin + "Page.Mode"] = "Mode",
        [Plugin + "Page.Status"] = "Status",
        [Plugin + "Page.Store"] = "Store",
        [Plugin + "Page.Created"] = "Created",
        [Plugin + "Page.Started"] = "Started",
        [Plugin + "Page.Finished"] = "Finished",
        [Plugin + "Page.Undo"] = "Undo",
        [Plugin + "Page.Delete"] = "Delete",
        [Plugin + "Page.Delete.Confirm"] = "Delete this run?",
        [Plugin + "Page.Pause"] = "Pause",
        [Plugin + "Page.Resume"] = "Resume",
        [Plugin + "Page.Cancel"] = "Cancel",
        [Plugin + "Page.DeleteStaging"] = "Delete staged records",
        [Plugin + "Page.DownloadSummary"] = "Download the summary",
        [Plugin + "Page.Expected"] = "Expected",
        [Plugin + "Page.Extracted"] = "Read",
        [Plugin + "Page.Processed"] = "Processed",
        [Plugin + "Page.Succeeded"] = "Created",
        [Plugin + "Page.Updated"] = "Updated",
        [Plugin + "Page.Skipped"] = "Skipped",
        [Plugin + "Page.Failed"] = "Failed",
        [Plugin + "Page.Message"] = "Message",
        [Plugin + "Page.LastLogs"] = "Latest log entries",
        [Plugin + "Page.TopErrors"] = "Most frequent errors",
        [Plugin + "Page.Site"] = "Site",
        [Plugin + "Page.CurrentStep"] = "Current step",
        [Plugin + "Page.Elapsed"] = "Elapsed",
        [Plugin + "Page.StagingRows"] = "Staged records",
        [Plugin + "Page.LastError"] = "Last error",
        [Plugin + "Page.IsStale"] = "Interrupted",
        [Plugin + "Page.PauseRequested"] = "Pause requested",
        [Plugin + "Page.CancelRequested"] = "Cancellation requested",
        [Plugin + "Page.RunId"] = "Run",
        [Plugin + "Page.EntityType"] = "Type",
        [Plugin + "Page.SearchText"] = "Text",
        [Plugin + "Page.Search"] = "Search",
        [Plugin + "Page.Export"] = "Export CSV",
        [Plugin + "Page.DeleteSelected"] = "Delete selected",
        [Plugin + "Page.SourceKey"] = "Source key",
        [Plugin + "Page.SourceId"] = "Source id",
        [Plugin + "Page.Slug"] = "Slug",
        [Plugin + "Page.SourcePath"] = "Source path",
        [Plugin + "Page.NopEntity"] = "Store entity",
        [Plugin + "Page.CreatedByPlugin"] = "Created by the migration",

        //connection check
        [Connection + "ConnectionErrorFirewall"] = "The site refused the request (HTTP {0}); a firewall or security plugin may block the REST API.",
        [Connection + "ConnectionErrorAuthentication"] = "The consumer key or secret was refused:",
        [Connection + "ConnectionErrorWooDeactivated"] = "WooCommerce seems to be deactivated on the site.",
        [Connection + "ConnectionErrorPermalinks"] = "The REST API of {0} was not found; check the site URL and that permalinks are not plain:",
        [Connection + "ConnectionCountComments"] = "Comments",
        [Connection + "ConnectionIncomplete"] = "Enter the site URL, consumer key and consumer secret.",
        [Connection + "AuthModeBasicHeader"] = "HTTP Basic header",
        [Connection + "AuthModeQueryString"] = "Query string",
        [Connection + "AuthModeOAuth1"] = "OAuth 1.0a",
        [Connection + "WordPressAccessGranted"] = "Granted",
        [Connection + "WordPressAccessNone"] = "None",
        [Connection + "PermalinksPlain"] = "Plain",
        [Connection + "PermalinksPretty"] = "Pretty",
        [Connection + "WarningCurrency"] = "The shop's currency {0} differs from the store's primary currency {1}.",
        [Connection + "WarningPricesIncludeTax"] = "Prices include tax in the shop: {0}; in the store: {1}.",
        [Connection + "WarningCommentsCleaner"] = "A comments cleaner plugin is active: reviews and comments may be missing.",
        [Connection + "WarningSubscriptions"] = "Subscriptions are not migrated.",
        [Connection + "WarningBrands"] = "A brands plugin is active: check the brand mode.",
        [Connection + "WarningDebugNotice"] = "A debug notice plugin is active: API answers may hold notices.",
        [Connection + "WarningSecurityPlugin"] = "A security plugin is active: it may throttle or block the API.",
        [Connection + "WarningMultilingual"] = "A multilingual plugin is active: only one language is migrated.",
        [Connection + "WarningDownloadLinks"] = "A download link plugin is active: download links may not work.",
        [Connection + "WarningCustomFields"] = "Custom fields are not migrated.",
        [Connection + "WarningSiteUrl"] = "The site URL {0} differs from the address the site reports, {1}.",
        [Connection + "WarningPlainHttp"] = "The site is reached over plain HTTP.",
        [Connection + "WarningWordPressAuth"] = "The WordPress user {0} could not sign in: {1}",
        [Connection + "WarningWordPressMenus"] = "Menus need a WordPress user allowed to edit the theme.",
        [Connection + "WarningSlowSite"] = "The site answers slowly ({0} ms per request).",
        [Connection + "StepUnavailable.None"] = "Available.",
        [Connection + "StepUnavailable.WooCommerce"] = "Needs the WooCommerce REST API.",
        [Connection + "StepUnavailable.WordPressContent"] = "Needs the WordPress REST API.",
        [Connection + "StepUnavailable.WordPressAuth"] = "Needs a WordPress user and application password.",
        [Connection + "StepUnavailable.RedirectionPlugin"] = "Needs the Redirection plugin.",

        //configuration page
        [Configuration + "TaxCalculationCategory.UseDefault"] = "Use the default tax category",
        [Configuration + "TopicTemplateId.Auto"] = "Automatic",
        [Configuration + "LanguageId.Default"] = "Default language",
        [Configuration + "Redirects.ProgramSetting"] = "Program setting",
        [Configuration + "Warehouse.None"] = "None",
        [Configuration + "Configuration.Saved"] = "The settings have been saved.",
        [Configuration + "YourSiteId.CheckConnection.Success"] = "Connected to {0} (WooCommerce {1}).",
        [Configuration + "YourSiteId.CheckConnection.Error"] = "The connection failed: {0}",
        ["MelveVo.WooCommerceMigrationToolkit.Admin.Config.CredentialsMissing"] = "The migration is enabled but the consumer key or secret is missing.",
        [Logs + "GetLogFile.Success"] = "The log file has been cleared.",
        [Logs + "GetLogFile.Error"] = "The log file could not be read or cleared: {0}",
        [Logs + "GetLogFile.NoFile"] = "There is no log file yet.",
        [Admin + "Settings.showDebugInfo"] = "Show debug information",

        //settings fields
        [Fields + "Enabled"] = "Enabled",
        [Fields + "SiteUrl"] = "Site URL",
        [Fields + "ConsumerKey"] = "Consumer key",
        [Fields + "ConsumerSecret"] = "Consumer secret",
        [Fields + "UseQueryStringAuth"] = "Send credentials in the query string",
        [Fields + "WordPressUsername"] = "WordPress user name",
        [Fields + "WordPressApplicationPassword"] = "WordPress application password",
        [Fields + "ApiPageSize"] = "API page size",
        [Fields + "ReadParallelism"] = "Parallel requests",
        [Fields + "RequestDelayMs"] = "Delay between requests (ms)",
        [Fields + "SlowResponseMs"] = "Slow response threshold (ms)",
        [Fields + "LimitToTargetStore"] = "Limit to the target store",
        [Fields + "ImportCategories"] = "Import categories",
        [Fields + "MatchExistingCategoriesBySlug"] = "Match existing categories by slug",
        [Fields + "CategoriesParentCategoryId"] = "Parent category ID",
        [Fields + "ImportBrands"] = "Import brands",
        [Fields + "BrandMode"] = "Brands as",
        [Fields + "ImportProducts"] = "Import products",
        [Fields + "ProductPublishMode"] = "Publish products",
        [Fields + "ImportDraftProducts"] = "Import draft products",
        [Fields + "ExternalProductsMode"] = "External products",
        [Fields + "MatchExistingProductsBy"] = "Match existing products by",
        [Fields + "ImportTags"] = "Import tags",
        [Fields + "GenerateShortDescription"] = "Generate short descriptions",
        [Fields + "ProductSkuForVariable"] = "SKU of variable products",
        [Fields + "TaxClassMode"] = "Tax classes",
        [Fields + "DefaultTaxCategoryId"] = "Default tax category",
        [Fields + "NonVariationAttributesAsSpecifications"] = "Other attributes as specifications",
        [Fields + "ImportShippingClassesAsSpecification"] = "Shipping classes as a specification",
        [Fields + "FeaturedProductsOnHomepage"] = "Featured products on the home page",
        [Fields + "ScheduledSaleMode"] = "Scheduled sale prices",
        [Fields + "DownloadableFilesMode"] = "Downloadable files",
        [Fields + "DefaultWarehouseId"] = "Default warehouse",
        [Fields + "SanitizeHtml"] = "Sanitize HTML",
        [Fields + "StripShortcodes"] = "Strip shortcodes",
        [Fields + "ContentImagesMode"] = "Images in content",
        [Fields + "DownloadImages"] = "Download images",
        [Fields + "ImageDownloadParallelism"] = "Parallel image downloads",
        [Fields + "SkipImagesLargerThanMb"] = "Skip images larger than (MB)",
        [Fields + "ImportVariationImagesAsCombinationPictures"] = "Variation images as combination pictures",
        [Fields + "RemoveMissingPictures"] = "Remove pictures missing in the shop",
        [Fields + "ImportInventory"] = "Import inventory",
        [Fields + "ImportReviews"] = "Import reviews",
        [Fields + "ImportUnapprovedReviews"] = "Import unapproved reviews",
        [Fields + "ImportProductMeta"] = "Import product meta",
        [Fields + "ProductMetaKeys"] = "Product meta keys",
        [Fields + "ImportSeoMetaFromYoast"] = "Import SEO meta from Yoast",
        [Fields + "OverwriteExisting"] = "Overwrite existing entities",
        [Fields + "UpdateOnlyChanged"] = "Update only changed entities",
        [Fields + "OverwriteAdminEditableFields"] = "Overwrite fields edited in the admin",
        [Fields + "ImportCustomers"] = "Import customers",
        [Fields + "CustomerRoles"] = "Customer roles",
        [Fields + "PasswordMode"] = "Passwords",
        [Fields + "FixedPassword"] = "Fixed password",
        [Fields + "SendPasswordRecoveryOnlyToPayingCustomers"] = "Password recovery e-mails only to paying customers",
        [Fields + "DefaultCustomerRoleSystemName"] = "Default customer role",
        [Fields + "ExtraCustomerRoleSystemName"] = "Extra customer role",
        [Fields + "ImportCustomersWithoutEmailAsGuests"] = "Customers without e-mail as guests",
        [Fields + "AllowInvalidEmails"] = "Allow invalid e-mails",
        [Fields + "ImportWordPressRolesAsRoles"] = "WordPress roles as customer roles",
        [Fields + "ImportOrders"] = "Import orders",
        [Fields + "OrdersFromDateUtc"] = "Orders from",
        [Fields + "OrdersToDateUtc"] = "Orders to",
        [Fields + "ImportPendingOrders"] = "Import pending orders",
        [Fields + "ImportCancelledOrders"] = "Import cancelled orders",
        [Fields + "ImportFailedOrders"] = "Import failed orders",
        [Fields + "OrderNumberMode"] = "Order numbers",
        [Fields + "OrderNumberPrefix"] = "Order number prefix",
        [Fields + "PricesIncludeTaxMode"] = "Prices include tax",
        [Fields + "UnknownCurrencyMode"] = "Unknown currencies",
        [Fields + "PaymentMethodFromWooCommerce"] = "Payment method from WooCommerce",
        [Fields + "CreateShipmentsFromTracking"] = "Shipments from tracking data",
        [Fields + "CreateShipmentsForCompletedOrders"] = "Shipments for completed orders",
        [Fields + "ImportOrderNotes"] = "Import order notes",
        [Fields + "ImportRefundDetails"] = "Import refund details",
        [Fields + "PlaceholderProductsForDeletedProducts"] = "Placeholder products for deleted products",
        [Fields + "AdjustStockOnOrderImport"] = "Adjust stock on order import",
        [Fields + "ImportCoupons"] = "Import coupons",
        [Fields + "ImportExpiredCoupons"] = "Import expired coupons",
        [Fields + "RecordCouponUsage"] = "Record coupon usage",
        [Fields + "ImportPages"] = "Import pages",
        [Fields + "TopicTemplateId"] = "Topic template",
        [Fields + "SkipWooCommerceSystemPages"] = "Skip WooCommerce system pages",
        [Fields + "ImportPolicies"] = "Import policies",
        [Fields + "MapPoliciesToNopTopics"] = "Policies into the store's policy topics",
        [Fields + "TermsPageSlug"] = "Terms page slug",
        [Fields + "PrivacyPageSlug"] = "Privacy page slug",
        [Fields + "ImportPosts"] = "Import posts",
        [Fields + "BlogLanguageId"] = "Blog language",
        [Fields + "PostCategoriesAsTags"] = "Post categories as tags",
        [Fields + "ImportComments"] = "Import comments",
        [Fields + "EmbedFeaturedImageInBody"] = "Featured image in the post body",
        [Fields + "ImportMenus"] = "Import menus",
        [Fields + "ImportRedirects"] = "Import redirects",
        [Fields + "ImportRedirectionPluginRedirects"] = "Import Redirection plugin rules",
        [Fields + "RedirectsEnabled"] = "Redirect old URLs",
        [Fields + "RedirectStatusCode"] = "Redirect status code",
        [Fields + "RedirectPreserveQueryString"] = "Keep the query string",
        [Fields + "MaterializeProductRedirects"] = "Store product and category redirects",
        [Fields + "FailOnErrorThresholdPercent"] = "Stop a step above this error rate (%)",
        [Fields + "LogMode"] = "Log",
        [Fields + "StaleAfterMinutes"] = "Run interrupted after (minutes)",
        [Fields + "AutoResumeAfterRestart"] = "Resume interrupted runs",
        [Fields + "StagingRetentionDays"] = "Keep staged records (days)",
        [Fields + "PasswordRecoveryBatchSize"] = "Password recovery e-mails per run",
        [Fields + "LogRetentionDays"] = "Keep the log (days)",

        //validation
        [Validation + "SiteUrl.Required"] = "Enter the site URL.",
        [Validation + "SiteUrl.NotSiteUrl"] = "Enter the site's address (http or https, no query string).",
        [Validation + "ConsumerSecret.Required"] = "Enter the consumer secret.",
        [Validation + "WordPressApplicationPassword.Required"] = "Enter the application password.",
        [Validation + "ApiPageSize.Range"] = "Enter a page size from 10 to 100.",
        [Validation + "ReadParallelism.Range"] = "Enter 1 to 8 parallel requests.",
        [Validation + "RequestDelayMs.Range"] = "Enter a delay from 0 to 10000 ms.",
        [Validation + "SlowResponseMs.Range"] = "Enter a threshold from 500 to 60000 ms.",
        [Validation + "ImageDownloadParallelism.Range"] = "Enter 1 to 16 parallel downloads.",
        [Validation + "SkipImagesLargerThanMb.Range"] = "Enter 0 or more.",
        [Validation + "CategoriesParentCategoryId.Range"] = "Enter 0 or more.",
        [Validation + "DefaultWarehouseId.Range"] = "Enter 0 or more.",
        [Validation + "FixedPassword.Required"] = "Enter a password of at least 6 characters.",
        [Validation + "OrdersToDate.InvalidRange"] = "The end date must not be before the start date.",
        [Validation + "TermsPageSlug.NoSlashes"] = "Enter the slug without slashes.",
        [Validation + "PrivacyPageSlug.NoSlashes"] = "Enter the slug without slashes.",
        [Validation + "FailOnErrorThresholdPercent.Range"] = "Enter 0 to 100.",
        [Validation + "StaleAfterMinutes.Range"] = "Enter 1 to 60 minutes.",
        [Validation + "StagingRetentionDays.Range"] = "Enter 0 or more days.",
        [Validation + "PasswordRecoveryBatchSize.Range"] = "Enter 1 to 10000.",
        [Validation + "LogRetentionDays.Range"] = "Enter 0 or more days.",

        //log and redirect grids
        [Admin + "Log.RunId"] = "Run",
        [Admin + "Log.StepType"] = "Step",
        [Admin + "Log.LogLevel"] = "Level",
        [Admin + "Log.EntityType"] = "Entity type",
        [Admin + "Log.SourceKey"] = "Source key",
        [Admin + "Log.NopEntityId"] = "Store entity ID",
        [Admin + "Log.Message"] = "Message",
        [Admin + "Log.Details"] = "Details",
        [Admin + "Log.CreatedOn"] = "Created on",
        [Admin + "Log.Search.CreatedFrom"] = "Created from",
        [Admin + "Log.Search.CreatedTo"] = "Created to",
        [Admin + "Log.Search.EntityType"] = "Entity type",
        [Admin + "Log.Search.LogLevel"] = "Level",
        [Admin + "Log.Search.RunId"] = "Run",
        [Admin + "Log.Search.SearchText"] = "Text",
        [Admin + "Log.Search.StepType"] = "Step",
        [Admin + "Redirects.Fields.CreatedOn"] = "Created on",
        [Admin + "Redirects.Fields.CurrentTarget"] = "Current target",
        [Admin + "Redirects.Fields.FollowEntity"] = "Follow the entity",
        [Admin + "Redirects.Fields.HitCount"] = "Hits",
        [Admin + "Redirects.Fields.IsActive"] = "Active",
        [Admin + "Redirects.Fields.Kind"] = "Kind",
        [Admin + "Redirects.Fields.LastHit"] = "Last hit",
        [Admin + "Redirects.Fields.NopEntity"] = "Store entity",
        [Admin + "Redirects.Fields.RunId"] = "Run",
        [Admin + "Redirects.Fields.SourcePath"] = "Old path",
        [Admin + "Redirects.Fields.StatusCode"] = "Status code",
        [Admin + "Redirects.Fields.StoreId"] = "Store",
        [Admin + "Redirects.Fields.TargetUrl"] = "Target URL",
        [Admin + "Redirects.Search.Kind"] = "Kind",
        [Admin + "Redirects.Search.RunId"] = "Run",
        [Admin + "Redirects.Search.SearchText"] = "Path",
        [Admin + "Redirects.Search.Store"] = "Store",
        [Admin + "Redirects.Test.Path"] = "Test a path",
    };

    /// <summary>
    /// Gets the resources with the names of the plugin's enum values ("Enums.{type}.{value}"), written as words
    /// </summary>
    private static Dictionary<string, string> GetResources()
    {
        // Resources is an expression-bodied property, so this read builds a new dictionary. The
        // TryAdd calls below fill only this copy, and each call of GetResources starts again from
        // the hand-written texts. As a result InstallAsync, UpdateAsync and UnInstallAsync each
        // work on the full set, enum keys included, without sharing any state.
        var resources = Resources;
        // Takes every enum declared in the same assembly and namespace as MigrationRun, such as
        // BrandMode, MigrationRunStatus and WooEntityType; the static name classes of that
        // namespace and enums elsewhere get no entries. Each key is "Enums." plus the type's full
        // name and the member name. The text puts a space where a lowercase letter or digit meets
        // a capital: CompletedWithErrors becomes "Completed With Errors", UsePrimaryRate1 becomes
        // "Use Primary Rate1", and OAuth1 stays "OAuth1". TryAdd keeps any existing entry, but no
        // hand-written key starts with "Enums.", so every generated one is added.
        foreach (var type in typeof(MigrationRun).Assembly.GetTypes().Where(type => type.IsEnum && type.Namespace == typeof(MigrationRun).Namespace))
            foreach (var name in Enum.GetNames(type))
                resources.TryAdd($"Enums.{type.FullName}.{name}", Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " "));

        // This dictionary, the hand-written texts plus the enum texts, is what both install paths
        // write and what UnInstallAsync uses as its exact key list. A key present here is
        // therefore installed by the one and removed by the other.
        return resources;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes every text from GetResources through the localization service taken from the engine
    /// container, so the container must be ready before this runs. It does the same work as
    /// UpdateAsync, so running it on a store that already has these keys updates them instead of
    /// adding them again.
    /// </summary>
    public static Task InstallAsync()
    {
        // One call passes the whole dictionary rather than one call per key. AddOrUpdate sets
        // existing keys to the English text, so any value edited under one of these keys is
        // replaced whenever install runs.
        return EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>
    /// Adds the texts that are new and updates the changed ones
    /// </summary>
    public static Task UpdateAsync()
    {
        // Adding a key to Resources, or a member to a domain enum, is enough for its text to
        // appear after this runs. Keys that have been removed from the dictionary are not deleted
        // here and keep their last stored text.
        return EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(GetResources());
    }

    /// <summary>
    /// Removes the plugin's texts and every text under the given prefix
    /// </summary>
    public static async Task UnInstallAsync(string resourcePrefix)
    {
        // Resolved once and used for both deletes below.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deletes by exact name: every hand-written key and every generated Enums key, including
        // "MelveVo.WooCommerceMigrationToolkit.Admin.Config.CredentialsMissing" and the Validation
        // and Logs keys, which sit outside the plugin's other prefixes. The list comes from the
        // current dictionary, so keys installed from an earlier set of texts but no longer listed
        // are not matched here.
        await localizationService.DeleteLocaleResourcesAsync(GetResources().Keys.ToList());
        // Then deletes every text whose key starts with the prefix the caller passes, which
        // catches stored keys that the exact list no longer names. Keys outside both the list and
        // this prefix stay in the database after uninstall.
        await localizationService.DeleteLocaleResourcesAsync(resourcePrefix);
    }

    #endregion
}
