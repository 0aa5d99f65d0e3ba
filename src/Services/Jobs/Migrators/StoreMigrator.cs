/*
 * Connects to the WooCommerce source once per run and records what later steps need: store
 * information on the context, environment settings in the map service, a store currency and the
 * tax classes. ExtractAsync runs between BeginExtractAsync and EndExtractAsync and reports its
 * findings as log lines and warnings rather than aborting. It covers unmet step requirements,
 * rejected WordPress credentials, detected plugins, currency and tax mismatches and old
 * WooCommerce versions. The context it fills is shared state, so this step's results feed the
 * steps that run after it.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;
using Nop.Core.Domain.Tax;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrator for the Store step, which treats the whole source site as a single item.
/// </summary>
public class StoreMigrator(
    MigrationServices services,
    ICurrencyService currencyService,
    TaxSettings taxSettings) : EntityMigratorBase(services)
{
    protected readonly ICurrencyService _currencyService = currencyService;
    /// <summary>
    /// Compared against the source's PricesIncludeTax flag further down.
    /// </summary>
    protected readonly TaxSettings _taxSettings = taxSettings;

    /// <summary>
    /// Turns a step requirement into the phrase used in the unmet-requirement warning; any value
    /// without a case of its own gets the generic "additional source access".
    /// </summary>
    protected static string GetRequirementText(StepRequirement requirement) => requirement switch
    {
        StepRequirement.WordPressAuth => "WordPressAuth — to read posts, pages, and product categories through /wp/v2",
        StepRequirement.RedirectionPlugin => "RedirectionPlugin — to resolve legacy WordPress link paths to imported nopCommerce nodes",
        StepRequirement.WordPressContent => "WordPressContent — to discover the source pages and articles",
        _ => "additional source access"
    };

    public override MigrationStepType StepType => MigrationStepType.Store;
    /// <summary>
    /// Always reports exactly one item, which matches the single success recorded at the end of
    /// ExtractAsync.
    /// </summary>
    public override Task<int?> CountAsync(MigrationContext context) => Task.FromResult<int?>(1);

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var settings = context.Settings;

        // The fetched store info is stored on the context, so later code in this step and any
        // later step can read it.
        var store = await _services.SettingsService.GetStoreInfoAsync(settings, context.CancellationToken);
        context.Store = store;
        // SiteUrl is only overwritten when the source reports a home URL, so an empty HomeUrl
        // keeps the run's existing value.
        if (!string.IsNullOrEmpty(store.HomeUrl)) context.Run.SiteUrl = store.HomeUrl;

        await LogAsync(context, MigrationLogLevel.Info,
            $"Connected to {context.Source.Name}: WordPress {store.WpVersion}, WooCommerce {store.WcVersion}, PHP {store.PhpVersion}, " +
            $"theme “{store.ThemeName}”, HPOS {(store.HposEnabled ? "enabled" : "not detected")}, authentication {store.AuthMode}" +
            (store.PlainPermalinks ? ". The source uses plain ?p=123 permalinks, so its own URLs are not clean REST paths." : string.Empty));

        // Unmet requirements are warnings, not errors.
        foreach (var step in context.Steps.Keys.Where(type => type != MigrationStepType.Store))
        {
            // Each enabled step other than Store is checked, and it is warned about only when the
            // source cannot satisfy its requirement.
            var requirement = MigrationSteps.GetRequirement(step);
            if (store.Satisfies(requirement)) continue;

            await WarnAsync(context,
                $"The {step} step is enabled but recommends {GetRequirementText(requirement)}. It will proceed without that data — some preserved URLs may be missed.");
        }

        // Warns only when credentials were entered and then rejected; a run with no WordPress
        // credentials gets no warning here.
        if (store.WordPressCredentialsEntered && !store.WordPressAuthenticated)
            await WarnAsync(context,
                $"The WordPress username “{settings.WordPressUsername}” and application password are configured but authentication was rejected ({store.WordPressError}). The connection will behave as if no password was provided — check that the username matches the source account and that the password is an Application Password." +
                " REST rate limits vary by media type — GET requests are far less aggressive than multipart POST, which is why this can surface only after hour one." +
                (store.PlainHttp ? " The site uses plain HTTP, so Basic authentication credentials travel in cleartext and can be rejected outright." : string.Empty));

        // Plugin checks pass their slugs to HasPlugin; each detection adds a warning and changes
        // nothing else.
        if (store.HasPlugin("faq-searcher", "faq-for-woocommerce-for-developers", "multiple-faqs-per-product"))
            await WarnAsync(context, "An FAQ plugin was detected. FAQ entries are duplicate content — they restate questions already made on product pages while contributing little structured data. They are not migrated; preserve their URLs as redirects pointing to the product, or rely on Google deprecating FAQPage rich results.");

        if (store.HasPlugin("wordpress-seo", "wordpress-seo-premium"))
            await WarnAsync(context, "Yoast SEO was detected. It supplies the breadcrumb trail and, on most installations, the Organization, WebSite, and Person entities of the global schema graph.");

        if (store.HasPlugin("perfmatters"))
            await WarnAsync(context, "Perfmatters was detected. Its Speed Booster script delays all JavaScript until interaction, which serves Googlebot its no-JavaScript markup. The target theme renders schema.org JSON-LD server-side, and rel=next/prev must remain as <a href> links.");

        // Entity counts are optional, so a failure here must not abort the step.
        try
        {
            // Only WooApiException is caught. On that failure Counts keeps whatever value it had
            // before, and any other exception still ends the step.
            context.Counts = await _services.SettingsService.GetCountsAsync(settings, store, context.CancellationToken);
        }
        catch (WooApiException exception)
        {
            await WarnAsync(context, $"Could not read entity counts: {exception.Message}");
        }

        // Persist the environment so each step can reason about the source without repeating API calls.
        if (!context.IsDryRun)
        {
            // Only these selected settings are kept, serialized to JSON as the extra data of one
            // map entry.
            var environment = new Dictionary<string, object>
            {
                ["HomeUrl"] = store.HomeUrl,
                ["ProductBase"] = store.ProductBase,
                ["ProductBaseHasCategory"] = store.ProductBaseHasCategory,
                ["CategoryBase"] = store.CategoryBase,
                ["TagBase"] = store.TagBase,
                ["BrandBase"] = store.BrandBase,
                ["PostPermalinkSample"] = store.PostPermalinkSample,
                ["HposEnabled"] = store.HposEnabled,
                ["SystemPageSlugs"] = store.SystemPageSlugs
            };

            // Saved under the Source entity type with an "environment" key and the run id, so a
            // later step can read it back by that key.
            await _services.MapService.SaveAsync(context.StoreId,
                WooEntityType.Source, WooKey.For("environment", string.Empty), "Store environment", 0,
                runId: context.Run.Id,
                extraJson: System.Text.Json.JsonSerializer.Serialize(environment));
        }

        // A source without a currency code gives a null StoreCurrency, and a lookup by an unknown
        // code also leaves it null, which the next checks handle.
        context.StoreCurrency = string.IsNullOrEmpty(store.CurrencyCode)
            ? null
            : await _currencyService.GetCurrencyByCodeAsync(store.CurrencyCode);

        // Currency handling only matters when the run includes orders, coupons or products, the
        // steps that import monetary amounts.
        var requiresCurrency = MigrationRunService.HasStep(context.Run, MigrationStepType.Orders)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.Coupons)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.Products);

        if (context.StoreCurrency is null && requiresCurrency && !string.IsNullOrEmpty(store.CurrencyCode))
        {
            // A code that matches the primary currency ignoring case, for example source "eur"
            // against primary "EUR", needs no action and produces no warning.
            if (!store.CurrencyCode.Equals(context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                switch (settings.UnknownCurrencyMode)
                {
                    // The when guard means a dry run with CreateCurrency does not match this case
                    // and falls through to the default branch.
                    case UnknownCurrencyMode.CreateCurrency when !context.IsDryRun:
                        // The new currency is unpublished, has a rate of 1 and a display order of
                        // 99, and uses the source code as both its name and its code.
                        var currency = new Currency
                        {
                            Name = store.CurrencyCode,
                            CurrencyCode = store.CurrencyCode,
                            Rate = 1m,
                            DisplayLocale = string.Empty,
                            CustomFormatting = string.Empty,
                            Published = false,
                            DisplayOrder = 99,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow,
                            RoundingType = RoundingType.Rounding001
                        };

                        await _currencyService.InsertCurrencyAsync(currency);
                        // Setting StoreCurrency here lets later steps in this run use the newly
                        // created currency.
                        context.StoreCurrency = currency;

                        await WarnAsync(context,
                            $"Created currency {store.CurrencyCode} as unpublished. Its exchange rate is fixed in the store currency; amounts are converted client-side for display, exactly as nopCommerce does for every other currency.");
                        break;

                    // The warning names the Fail the step setting.
                    case UnknownCurrencyMode.FailStep:
                        await WarnAsync(context,
                            $"The source uses currency {store.CurrencyCode}, which has no counterpart in nopCommerce, and the setting is Fail the step.");
                        break;

                    // Covers the remaining setting values and any dry run that asked for
                    // CreateCurrency.
                    default:
                        await WarnAsync(context,
                            $"The source uses currency {store.CurrencyCode}, which has no counterpart in nopCommerce. Amounts are imported as-is in the store’s primary currency {context.PrimaryCurrency?.CurrencyCode}");
                        break;
                }
            }
        }
        else if (context.StoreCurrency is not null && context.PrimaryCurrency is not null && context.StoreCurrency.Id != context.PrimaryCurrency.Id)
        {
            // Reached when the currency exists in nopCommerce but is not the primary one; amounts
            // stay unconverted and the current rate is shown for reference.
            await WarnAsync(context,
                $"The source uses currency {store.CurrencyCode}, which is not the store’s primary currency ({context.PrimaryCurrency.CurrencyCode}). " +
                $"Monetary values will be imported as-is; the current rate of {store.CurrencyCode} is {context.StoreCurrency.Rate}." +
                $" The original currency {store.CurrencyCode} and conversion rate are recorded on each order and refund.");
        }

        // Logged at Info level only when the source and target disagree on whether prices include
        // tax.
        if (store.PricesIncludeTax != _taxSettings.PricesIncludeTax)
        {
            await LogAsync(context, MigrationLogLevel.Info,
                $"The source stores prices including tax: {store.PricesIncludeTax}, but the store is configured to display prices with tax: {_taxSettings.PricesIncludeTax}." +
                " Imported amounts are not modified.");
        }

        // Applies only when the run has an Inventory step and a version can be parsed. A null from
        // GetWcVersion fails the pattern, so no message is logged.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Inventory)
            && store.GetWcVersion() is { } wc && wc < WooCommerceMigrationDefaults.ModifiedAfterMinVersion)
            await LogAsync(context, MigrationLogLevel.Info,
                $"WooCommerce {store.WcVersion} does not support filtering products by modified date, so the inventory step will read every variation.");

        // Stash tax classes for the tax rate step.
        context.Bag["TaxClasses"] = store.TaxClasses;

        // One success for the single store item, matching CountAsync.
        context.Step.Succeeded = 1;

        await EndExtractAsync(context, 1);

        // The step message is set after EndExtractAsync and summarizes the site, WooCommerce
        // version, currency, units, tax mode and authentication mode.
        context.Step.Message = $"{store.SiteName}, WooCommerce {store.WcVersion}, {store.CurrencyCode}, {store.WeightUnit} / {store.DimensionUnit}, " +
            $"tax included in price: {store.PricesIncludeTax}, authentication: {store.AuthMode}";
    }
}
