using System.Globalization;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;

/// <summary>
/// Connection settings and how they map onto API filter parameters - shared by the admin controller and the migration
/// steps, which all build their filters from the same settings page
/// </summary>
public class MigrationSettingsService
{
    #region Fields

    protected const string ResourcePrefix = "Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.";

    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILocalizationService _localizationService;
    protected readonly ISettingService _settingService;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreService _storeService;
    protected readonly IWooCommerceSource _source;
    protected readonly TaxSettings _taxSettings;

    #endregion

    #region Ctor

    public MigrationSettingsService(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILocalizationService localizationService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IWooCommerceSource source,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _localizationService = localizationService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _source = source;
        _taxSettings = taxSettings;
    }

    #endregion

    #region Methods

    protected Task<string> GetResourceAsync(string key)
    {
        return _localizationService.GetResourceAsync(ResourcePrefix + key);
    }

    /// <summary>
    /// Gets the localized name of a step type
    /// </summary>
    protected async Task<string> GetStepNameAsync(MigrationStepType stepType)
    {
        return await _localizationService.GetLocalizedEnumAsync(stepType);
    }

    /// <summary>
    /// Counts one WooCommerce collection - a 404 on the brands collection means the brands plugin is simply not installed
    /// </summary>
    protected async Task<ConnectionCountModel> CountAsync(WooCommerceMigrationSettings settings,
        WooFamily family, SourceFilter filter, MigrationStepType? stepType, string name,
        CancellationToken cancellationToken)
    {
        var count = new ConnectionCountModel
        {
            StepTypeId = stepType.HasValue ? (int)stepType.Value : 0,
            Name = name
        };

        try
        {
            count.Count = await _source.CountAsync(settings, family, filter, cancellationToken);
        }
        catch (WooApiException exception)
        {
            if (exception.IsNotFound && family == WooFamily.Brand)
            {
                count.Count = 0;
                return count;
            }

            count.Error = exception.Message;
        }

        return count;
    }

    /// <summary>
    /// Turns a failed connection into a message the admin can act on - the URL, where credentials are actually sent, and tells
    /// apart the firewall block, the wrong login, the permissions and the almost-always-used plain permalinks
    /// </summary>
    protected async Task<string> GetConnectionErrorAsync(WooCommerceMigrationSettings settings, WooApiException exception)
    {
        if (exception.IsFirewall)
            return string.Format(await GetResourceAsync("WooCommerceMigration.ConnectionErrorFirewall"), exception.StatusCode);

        if (exception.IsAuthenticationError || exception.IsForbidden)
            return await GetResourceAsync("WooCommerceMigration.ConnectionErrorAuthentication")
                + " " + (exception.Response?.ErrorMessage ?? exception.Message) + ".";

        if (exception.Code == "woocommerce_api_missing_consumer_key")
            return await GetResourceAsync("WooCommerceMigration.ConnectionErrorWooDeactivated");

        if (exception.StatusCode == 404 || exception.StatusCode == 0 || exception.Response?.IsHtml == true)
            return string.Format(await GetResourceAsync("WooCommerceMigration.ConnectionErrorPermalinks"),
                    NormalizeSiteUrl(settings.SiteUrl)) + " " + exception.Message + ".";

        return exception.Message;
    }

    /// <summary>
    /// Loads the migration settings of a store scope (0 = the default scope)
    /// </summary>
    public virtual async Task<WooCommerceMigrationSettings> LoadAsync(int storeId = 0)
    {
        return await _settingService.LoadSettingAsync<WooCommerceMigrationSettings>(storeId);
    }

    /// <summary>
    /// Resolves the store scope the global-scope controls of the settings page apply to
    /// </summary>
    public virtual async Task<int> GetTargetStoreIdAsync(int storeScope)
    {
        if (storeScope > 0)
            return storeScope;

        var store = (await _storeService.GetAllStoresAsync())
            .OrderBy(store => store.DisplayOrder)
            .ThenBy(store => store.Id)
            .FirstOrDefault();

        return store?.Id ?? 0;
    }

    /// <summary>
    /// Determines whether the connection has all it needs to connect
    /// </summary>
    public static bool HasCredentials(WooCommerceMigrationSettings settings)
    {
        return settings != null
            && !string.IsNullOrEmpty(NormalizeSiteUrl(settings.SiteUrl))
            && !string.IsNullOrWhiteSpace(settings.ConsumerKey)
            && !string.IsNullOrWhiteSpace(settings.ConsumerSecret);
    }

    /// <summary>
    /// Determines whether both WordPress application-password credentials are entered (the source though may still have the
    /// Basic auth handler deactivated, so the authentication can not be known until one probe)
    /// </summary>
    public static bool HasWordPressCredentials(WooCommerceMigrationSettings settings)
    {
        return settings != null
            && !string.IsNullOrWhiteSpace(settings.WordPressUsername)
            && !string.IsNullOrWhiteSpace(settings.WordPressApplicationPassword);
    }

    /// <summary>
    /// Normalizes the store URL - adds the protocol, cuts off everything appended from the WordPress admin and whatever followed
    /// the site root, keeps it otherwise as given (including a subfolder, which a WordPress in a subfolder has)
    /// </summary>
    public static string NormalizeSiteUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;

        var normalized = url.Trim();

        if (!normalized.Contains("://", StringComparison.Ordinal))
            normalized = "https://" + normalized;

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
            return string.Empty;

        var path = uri.AbsolutePath.TrimEnd('/');

        //whatever WordPress appended to its address points into the middle of the API or the admin - the site root is this much back
        foreach (var tail in new[] { "/wp-admin", "/wp-json", "/wp-login.php" })
        {
            var index = path.IndexOf(tail, StringComparison.OrdinalIgnoreCase);

            if (index >= 0)
                path = path[..index];
        }

        return uri.Scheme + "://" + uri.Authority.ToLowerInvariant() + path;
    }

    /// <summary>
    /// Gets the customer roles of the store like the stock WooCommerce export does - comma-separated and lowercased, empty means customers
    /// </summary>
    public static IList<string> GetCustomerRoles(WooCommerceMigrationSettings settings)
    {
        var roles = (settings.CustomerRoles ?? string.Empty)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => role.ToLowerInvariant()).Distinct().ToList();

        if (!roles.Any())
            return ["customer"];

        //there is no orphaned user role, it asks for the users whose role was deleted
        return roles.Contains("wooo_user_orphaned") ? new List<string> { "wooo_user_orphaned" } : roles;
    }

    /// <summary>
    /// Builds the WooCommerce statuses one orders request asks for from the flags of the settings
    /// </summary>
    public static IList<string> BuildOrderStatuses(WooCommerceMigrationSettings settings)
    {
        var statuses = new List<string>();

        if (settings.ImportPendingOrders)
            statuses.AddRange(["pending", "on-hold"]);

        statuses.AddRange(["processing", "completed", "refunded"]);

        if (settings.ImportCancelledOrders)
            statuses.Add("cancelled");

        if (settings.ImportFailedOrders)
            statuses.Add("failed");

        return statuses;
    }

    /// <summary>
    /// Builds the parameters every orders collection request has - the statuses and the date window of the settings. NOT the
    /// Pending checkout drafts, which carry the "checkout-draft" status and get skipped instead.
    /// </summary>
    /// <param name="settings">Connection settings</param>
    /// <param name="store">Detected store info - when the site runs a status the store info does not know, it is imported as well</param>
    public static SourceFilter BuildOrdersFilter(WooCommerceMigrationSettings settings, WooStoreInfo store = null)
    {
        //the drafts of the checkout flow are never an order, so never asked for
        var others = (store?.OrderStatuses ?? new List<string>()).Where(status =>
            !WooCommerceMigrationDefaults.DefaultOrderStatuses.Contains(status) && status != "checkout-draft" && status != "trash" && status != "auto-draft");

        var parameters = new List<(string, string)>
        {
            ("status", string.Join(",", BuildOrderStatuses(settings).Concat(others)))
        };

        //inclusive on both ends, in UTC, and skipped when empty
        if (settings.OrdersFromDateUtc.HasValue)
            parameters.Add(("after", settings.OrdersFromDateUtc.Value.ToString("O", CultureInfo.InvariantCulture)));

        if (settings.OrdersToDateUtc.HasValue)
            parameters.Add(("before", settings.OrdersToDateUtc.Value.ToString("O", CultureInfo.InvariantCulture)));

        if (settings.OrdersFromDateUtc.HasValue || settings.OrdersToDateUtc.HasValue)
            parameters.Add(("exclude_deleted", "false"));

        return SourceFilter.Of(parameters.ToArray());
    }

    /// <summary>
    /// Builds the parameters of the products collection request - the statuses it has to include (draft and pending ones are
    /// skipped unless the settings say otherwise, published is about it)
    /// </summary>
    public static SourceFilter BuildProductsFilter(WooCommerceMigrationSettings settings)
    {
        return SourceFilter.Of(("status", settings.ImportDraftProducts ? "publish,draft,pending,private,future" : "publish,private"));
    }

    /// <summary>
    /// Builds the parameters of the content collections - with authenticated WordPress access every status is asked for,
    /// otherwise only the published ones, since WordPress hides the rest from anonymous requests
    /// </summary>
    public static SourceFilter BuildContentFilter(WooStoreInfo store)
    {
        return store?.WordPressAuthenticated == true
            ? SourceFilter.Of(("status", "publish,draft,pending,private,future"))
            : SourceFilter.Of(("status", "publish"));
    }

    /// <summary>
    /// The settings without the secrets, as JSON to keep beside a conversion
    /// </summary>
    public static string ToOptionsJson(WooCommerceMigrationSettings settings)
    {
        var sanitized = JsonConvert.DeserializeObject<WooCommerceMigrationSettings>(JsonConvert.SerializeObject(settings));

        sanitized.ConsumerSecret = string.Empty;
        sanitized.WordPressApplicationPassword = string.IsNullOrEmpty(settings.WordPressApplicationPassword) ? string.Empty : WooCommerceMigrationDefaults.SecretMask;
        sanitized.FixedPassword = string.IsNullOrEmpty(settings.FixedPassword) ? string.Empty : WooCommerceMigrationDefaults.SecretMask;

        return JsonConvert.SerializeObject(sanitized, Formatting.Indented);
    }

    /// <summary>
    /// Overwrites the settings with a conversion's saved settings, never overwriting the connection - the secrets are masked in
    /// there, and the URL is not copied either, because a job migrates from the site the source scope is set to and a stale URL
    /// from another store of the previous store scope must not assign to the source by mistake
    /// </summary>
    public static WooCommerceMigrationSettings FromOptionsJson(string optionsJson, WooCommerceMigrationSettings currentSettings)
    {
        WooCommerceMigrationSettings saved = null;

        if (!string.IsNullOrWhiteSpace(optionsJson))
            try { saved = JsonConvert.DeserializeObject<WooCommerceMigrationSettings>(optionsJson); }
            catch (JsonException) { }

        if (saved == null)
            return currentSettings;

        saved.SiteUrl = currentSettings.SiteUrl;
        saved.ConsumerKey = currentSettings.ConsumerKey;
        saved.ConsumerSecret = currentSettings.ConsumerSecret;
        saved.UseQueryStringAuth = currentSettings.UseQueryStringAuth;
        saved.WordPressUsername = currentSettings.WordPressUsername;
        saved.WordPressApplicationPassword = currentSettings.WordPressApplicationPassword;
        saved.FixedPassword = currentSettings.FixedPassword;
        saved.showDebugInfo = currentSettings.showDebugInfo;

        return saved;
    }

    /// <summary>
    /// Gets the detected store info of the source
    /// </summary>
    public virtual async Task<WooStoreInfo> GetStoreInfoAsync(WooCommerceMigrationSettings settings, CancellationToken cancellationToken)
    {
        return await _source.GetStoreInfoAsync(settings, cancellationToken);
    }

    /// <summary>
    /// Counts the source collections - so what the conversion would import, honouring the settings - with the plugin families the
    /// selectable steps presume
    /// </summary>
    /// <param name="settings">Connection settings</param>
    /// <param name="store">Detected store info</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public virtual async Task<IList<ConnectionCountModel>> GetCountsAsync(WooCommerceMigrationSettings settings,
        WooStoreInfo store, CancellationToken cancellationToken)
    {
        store ??= await GetStoreInfoAsync(settings, cancellationToken);

        var counts = new List<ConnectionCountModel>
        {
            await CountAsync(settings, WooFamily.Category, SourceFilter.None, MigrationStepType.Categories,
                await GetStepNameAsync(MigrationStepType.Categories), cancellationToken),
            await CountAsync(settings, WooFamily.Brand, SourceFilter.None, MigrationStepType.Brands,
                await GetStepNameAsync(MigrationStepType.Brands), cancellationToken),
            await CountAsync(settings, WooFamily.Product, BuildProductsFilter(settings), MigrationStepType.Products,
                await GetStepNameAsync(MigrationStepType.Products), cancellationToken)
        };

        //approved only, unless the import of unapproved reviews is on
        var reviews = await CountAsync(settings, WooFamily.Review, SourceFilter.Of(("status", "approved")), MigrationStepType.Reviews,
            await GetStepNameAsync(MigrationStepType.Reviews), cancellationToken);

        if (settings.ImportUnapprovedReviews && reviews.Count.HasValue)
        {
            var unapproved = await CountAsync(settings, WooFamily.Review, SourceFilter.Of(("status", "hold")), null, string.Empty, cancellationToken);

            reviews.Count += unapproved.Count ?? 0;
        }

        counts.Add(reviews);

        var customers = new ConnectionCountModel
        {
            StepTypeId = (int)MigrationStepType.Customers,
            Name = await GetStepNameAsync(MigrationStepType.Customers),
            Count = 0
        };

        //customers are one GET per configured role, so the sum is enough
        foreach (var role in GetCustomerRoles(settings))
        {
            var roleCount = await CountAsync(settings, WooFamily.Customer, SourceFilter.Of(("role", role)), null, string.Empty, cancellationToken);

            if (roleCount.Count.HasValue)
                customers.Count += roleCount.Count;
            else
            {
                customers.Count = null;
                customers.Error = roleCount.Error;
                break;
            }
        }

        counts.Add(customers);

        counts.Add(await CountAsync(settings, WooFamily.Coupon, SourceFilter.None, MigrationStepType.Coupons,
            await GetStepNameAsync(MigrationStepType.Coupons), cancellationToken));
        counts.Add(await CountAsync(settings, WooFamily.Order, BuildOrdersFilter(settings, store), MigrationStepType.Orders,
            await GetStepNameAsync(MigrationStepType.Orders), cancellationToken));
        counts.Add(await CountAsync(settings, WooFamily.Page, BuildContentFilter(store), MigrationStepType.Pages,
            await GetStepNameAsync(MigrationStepType.Pages), cancellationToken));
        counts.Add(await CountAsync(settings, WooFamily.Post, BuildContentFilter(store), MigrationStepType.Posts,
            await GetStepNameAsync(MigrationStepType.Posts), cancellationToken));
        counts.Add(await CountAsync(settings, WooFamily.Comment, SourceFilter.Of(("status", "approve,hold")),
            null, await GetResourceAsync("WooCommerceMigration.ConnectionCountComments"), cancellationToken));

        //menus by the same rule the step uses
        if (store.Satisfies(StepRequirement.WordPressAuth))
            counts.Add(await CountAsync(settings, WooFamily.Menu, SourceFilter.None, MigrationStepType.Menus,
                await GetStepNameAsync(MigrationStepType.Menus), cancellationToken));

        return counts;
    }

    /// <summary>
    /// Checks the connection and gathers everything needed to decide which steps can run
    /// </summary>
    public virtual async Task<ConnectionInfoModel> CheckConnectionAsync(WooCommerceMigrationSettings settings,
        int storeId, CancellationToken cancellationToken)
    {
        var result = new ConnectionInfoModel
        {
            CheckedOnUtc = DateTime.UtcNow,
            SiteUrl = NormalizeSiteUrl(settings.SiteUrl)
        };

        if (!HasCredentials(settings))
        {
            result.Error = await GetResourceAsync("WooCommerceMigration.ConnectionIncomplete");
            return result;
        }

        WooStoreInfo store;

        try
        {
            store = await GetStoreInfoAsync(settings, cancellationToken);
        }
        catch (WooApiException exception)
        {
            result.Error = await GetConnectionErrorAsync(settings, exception);

            return result;
        }

        result.Success = true;
        result.SiteName = store.SiteName;
        result.SiteUrl = store.HomeUrl;
        result.WpVersion = store.WpVersion;
        result.WcVersion = store.WcVersion;
        result.PhpVersion = store.PhpVersion;
        result.Language = store.Language;
        result.CurrencyCode = store.CurrencyCode;
        result.PricesIncludeTax = store.PricesIncludeTax;
        result.WeightUnit = store.WeightUnit;
        result.DimensionUnit = store.DimensionUnit;
        result.ResponseMs = store.ResponseMs;
        result.AuthMode = await GetResourceAsync($"WooCommerceMigration.AuthMode{store.AuthMode}");

        var yes = await _localizationService.GetResourceAsync("Admin.Common.Yes");
        var no = await _localizationService.GetResourceAsync("Admin.Common.No");

        result.WordPressAccess = store.WordPressAuthenticated
            ? string.Format(await GetResourceAsync("WooCommerceMigration.WordPressAccessGranted"),
                store.WordPressUserName, store.CanReadMenus ? yes : no, store.CanReadSettings ? yes : no)
            : await GetResourceAsync("WooCommerceMigration.WordPressAccessNone");

        result.PermalinkStructure = store.PlainPermalinks
            ? await GetResourceAsync("WooCommerceMigration.PermalinksPlain")
            : string.Format(await GetResourceAsync("WooCommerceMigration.PermalinksPretty"),
                JoinPermalinkBase(store.ProductBase, (store.ProductBaseHasCategory ? "/%cat%" : string.Empty) + "/%slug%"),
                JoinPermalinkBase(store.CategoryBase, "/%slug%"), JoinPermalinkBase(store.TagBase, "/%slug%"),
                store.PostPermalinkSample ?? "/%postname%/");

        result.DetectedPlugins = store.ActivePlugins
            .Where(plugin => store.DetectedPlugins.Contains(plugin.Plugin.Split('/')[0]))
            .Select(plugin => string.IsNullOrEmpty(plugin.Version) ? plugin.Name : plugin.Name + " " + plugin.Version).ToList();

        var nopCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        result.NopPrimaryCurrencyCode = nopCurrency?.CurrencyCode;
        result.CurrencyExistsInNop = !string.IsNullOrEmpty(store.CurrencyCode) && await _currencyService.GetCurrencyByCodeAsync(store.CurrencyCode) != null;

        if (!string.Equals(store.CurrencyCode, result.NopPrimaryCurrencyCode, StringComparison.OrdinalIgnoreCase))
            result.Warnings.Add(string.Format(await GetResourceAsync("WooCommerceMigration.WarningCurrency"), store.CurrencyCode, result.NopPrimaryCurrencyCode));

        if (store.PricesIncludeTax != _taxSettings.PricesIncludeTax)
            result.Warnings.Add(string.Format(await GetResourceAsync("WooCommerceMigration.WarningPricesIncludeTax"), store.PricesIncludeTax ? yes : no, _taxSettings.PricesIncludeTax ? yes : no));

        if (store.HasPlugin("comments-cleaner"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningCommentsCleaner"));

        if (store.HasPlugin("customer-subscriptions-for-woocommerce", "woocommerce-subscriptions"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningSubscriptions"));

        if (store.HasPlugin("vc-konnect-brands"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningBrands"));

        if (store.HasPlugin("doing-it-wrong-notice"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningDebugNotice"));

        if (store.HasPlugin("active-comments-age-settings", "throttle", "limit-login-attempts-reloaded"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningSecurityPlugin"));

        if (store.HasPlugin("sitepress-multilingual-cms", "polylang"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningMultilingual"));

        if (store.HasPlugin("sdm-link-gen"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningDownloadLinks"));

        if (store.HasPlugin("advanced-custom-fields"))
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningCustomFields"));

        if (!string.IsNullOrEmpty(store.EffectiveSiteUrl) && !string.Equals(store.EffectiveSiteUrl, store.SiteUrl, StringComparison.OrdinalIgnoreCase))
            result.Warnings.Add(string.Format(await GetResourceAsync("WooCommerceMigration.WarningSiteUrl"), store.SiteUrl, store.EffectiveSiteUrl));

        if (store.PlainHttp)
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningPlainHttp"));

        if (store.WordPressCredentialsEntered && !store.WordPressAuthenticated)
            result.Warnings.Add(string.Format(await GetResourceAsync("WooCommerceMigration.WarningWordPressAuth"), settings.WordPressUsername, store.WordPressError));
        else if (store.WordPressAuthenticated && !store.CanReadMenus)
            result.Warnings.Add(await GetResourceAsync("WooCommerceMigration.WarningWordPressMenus"));

        if (store.ResponseMs > 2000 && settings.ReadParallelism > 1)
            result.Warnings.Add(string.Format(await GetResourceAsync("WooCommerceMigration.WarningSlowSite"), store.ResponseMs));

        result.Counts = await GetCountsAsync(settings, store, cancellationToken);

        foreach (var step in MigrationSteps.GetSelectableSteps())
        {
            var requirement = MigrationSteps.GetRequirement(step);
            var available = store.Satisfies(requirement);

            result.AvailableSteps.Add(new ConnectionStepModel
            {
                StepTypeId = (int)step,
                Name = await GetStepNameAsync(step),
                Available = available,
                Reason = available ? null : await GetResourceAsync($"WooCommerceMigration.StepUnavailable.{requirement}")
            });
        }

        return result;
    }

    /// <summary>
    /// The connection check, cached briefly so the page and its counts do not send the same requests twice
    /// </summary>
    public virtual async Task<ConnectionInfoModel> GetCachedConnectionAsync(WooCommerceMigrationSettings settings,
        int storeId, CancellationToken cancellationToken)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(WooCommerceMigrationDefaults.ConnectionCacheKey, storeId);
        cacheKey.CacheTime = 1;

        return await _staticCacheManager.GetAsync(cacheKey, async () => await CheckConnectionAsync(settings, storeId, cancellationToken));
    }

    /// <summary>
    /// Clears every cached connection check
    /// </summary>
    public virtual async Task ClearConnectionCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(WooCommerceMigrationDefaults.ConnectionCachePrefix);
    }

    /// <summary>
    /// Appends the tail to a permalink base, or gives a placeholder when the base is unknown
    /// </summary>
    internal static string JoinPermalinkBase(string basePath, string tail)
    {
        if (basePath != null)
            return basePath + tail;

        return "-";
    }

    #endregion
}
