/*
 * Validates the plugin's admin configuration form with FluentValidation rules that the constructor
 * registers, each with an error message fetched from the localization service. Every rule through
 * the error-threshold one runs only when the default scope is being edited
 * (ActiveStoreScopeConfiguration is 0) or when that field's per-store override flag is set. The
 * last four rules have no condition and always run. Credential rules also depend on a companion
 * field, so a blank consumer key or username leaves its related fields optional. IsSiteUrl
 * supplies the format check for the site URL.
 */
using System;
using FluentValidation;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// Represents configuration model validator
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    #region Methods

    /// <summary>
    /// Determines whether url is a valid site url: http(s) scheme + host, without a query string.
    /// </summary>
    /// <param name="url">URL</param>
    /// <returns>True if valid; otherwise false</returns>
    protected static bool IsSiteUrl(string url)
    {
        // A null input becomes an empty string, so the checks below never see null. Blank values
        // never reach here in practice, because the site URL rule only runs for non-blank input.
        var value = url?.Trim() ?? string.Empty;

        if (!value.Contains("://", StringComparison.Ordinal))
            value = "https://" + value;

        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrEmpty(uri.Host)
            && string.IsNullOrEmpty(uri.Query);
    }
    #endregion

    #region Ctor

    /// <summary>
    /// Rules are only registered here and are evaluated later, when a model is validated. Each
    /// message comes from a resource lookup started at construction time.
    /// </summary>
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // The site URL is required only once a consumer key has been entered. With an empty key, a
        // missing URL is allowed.
        RuleFor(model => model.SiteUrl)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.SiteUrl.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.SiteUrl_OverrideForStore) && !string.IsNullOrWhiteSpace(model.ConsumerKey));

        // The format is checked whenever the URL is non-blank, even without a consumer key. This
        // rule is separate from the required rule, so an empty URL fails only that one.
        RuleFor(model => model.SiteUrl)
            .Must(IsSiteUrl)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.SiteUrl.NotSiteUrl"))
            .When(model => !string.IsNullOrWhiteSpace(model.SiteUrl) && (model.ActiveStoreScopeConfiguration == 0 || model.SiteUrl_OverrideForStore));

        // The consumer secret follows the same rule as the site URL: it is mandatory only when a
        // consumer key is present.
        RuleFor(model => model.ConsumerSecret)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.ConsumerSecret.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.ConsumerSecret_OverrideForStore) && !string.IsNullOrWhiteSpace(model.ConsumerKey));

        // The application password is tied to the WordPress username rather than the consumer key.
        // Entering a username makes the password required.
        RuleFor(model => model.WordPressApplicationPassword)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.WordPressApplicationPassword.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.WordPressApplicationPassword_OverrideForStore) && !string.IsNullOrWhiteSpace(model.WordPressUsername));

        // The bounds come from shared defaults rather than literals, so changing those constants
        // changes what this form accepts.
        RuleFor(model => model.ApiPageSize)
            .InclusiveBetween(WooCommerceMigrationDefaults.MinPageSize, WooCommerceMigrationDefaults.MaxPageSize)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.ApiPageSize.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ApiPageSize_OverrideForStore);

        // Both ends are inclusive, so values 1 through 8 pass and 0 or 9 fail.
        RuleFor(model => model.ReadParallelism)
            .InclusiveBetween(1, 8)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.ReadParallelism.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ReadParallelism_OverrideForStore);

        // Zero is allowed and the maximum is 10000, inclusive.
        RuleFor(model => model.RequestDelayMs)
            .InclusiveBetween(0, 10000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.RequestDelayMs.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.RequestDelayMs_OverrideForStore);

        // Values below 500 are rejected, so 499 fails and 500 passes.
        RuleFor(model => model.SlowResponseMs)
            .InclusiveBetween(500, 60000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.SlowResponseMs.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SlowResponseMs_OverrideForStore);

        // Both ends are inclusive, so 1 through 16 pass and 17 fails.
        RuleFor(model => model.ImageDownloadParallelism)
            .InclusiveBetween(1, 16)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.ImageDownloadParallelism.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ImageDownloadParallelism_OverrideForStore);

        // Only negative values fail; zero passes.
        RuleFor(model => model.SkipImagesLargerThanMb)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.SkipImagesLargerThanMb.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SkipImagesLargerThanMb_OverrideForStore);

        // Zero is accepted here, along with any positive value.
        RuleFor(model => model.CategoriesParentCategoryId)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.CategoriesParentCategoryId.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.CategoriesParentCategoryId_OverrideForStore);

        // Zero passes along with any positive value; only negatives are rejected.
        RuleFor(model => model.DefaultWarehouseId)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.DefaultWarehouseId.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.DefaultWarehouseId_OverrideForStore);

        // Both checks apply only in the fixed-password mode and share the same message. For
        // example, "abc" passes NotEmpty but fails the six-character minimum, and the user still
        // sees the Required text.
        RuleFor(model => model.FixedPassword)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.FixedPassword.Required"))
            .MinimumLength(6)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.FixedPassword.Required"))
            .When(model => model.PasswordModeId == (int)PasswordMode.FixedPasswordFromSetting && (model.ActiveStoreScopeConfiguration == 0 || model.FixedPassword_OverrideForStore));

        // The range is checked only when both dates are set, and equal dates pass. If either date
        // is missing, the range is treated as open and not validated.
        RuleFor(model => model.OrdersToDate)
            .GreaterThanOrEqualTo(model => model.OrdersFromDate)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.OrdersToDate.InvalidRange"))
            .When(model => model.OrdersFromDate.HasValue && model.OrdersToDate.HasValue && (model.ActiveStoreScopeConfiguration == 0 || model.OrdersToDate_OverrideForStore));

        // An empty slug skips the check. Any forward or back slash fails, so the value must be a
        // single path segment.
        RuleFor(model => model.TermsPageSlug)
            .Must(slug => !slug.Contains('/') && !slug.Contains('\\'))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.TermsPageSlug.NoSlashes"))
            .When(model => !string.IsNullOrEmpty(model.TermsPageSlug) && (model.ActiveStoreScopeConfiguration == 0 || model.TermsPageSlug_OverrideForStore));

        // This uses the same slash rule as the terms slug, applied to the privacy slug under its
        // own override flag.
        RuleFor(model => model.PrivacyPageSlug)
            .Must(slug => !slug.Contains('/') && !slug.Contains('\\'))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.PrivacyPageSlug.NoSlashes"))
            .When(model => !string.IsNullOrEmpty(model.PrivacyPageSlug) && (model.ActiveStoreScopeConfiguration == 0 || model.PrivacyPageSlug_OverrideForStore));

        // The value is a percentage, inclusive of both ends, so 0 and 100 are both valid.
        RuleFor(model => model.FailOnErrorThresholdPercent)
            .InclusiveBetween(0, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.FailOnErrorThresholdPercent.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.FailOnErrorThresholdPercent_OverrideForStore);

        // This rule has no scope or override condition. It runs on every submit, so an
        // out-of-range value blocks saving even in a store scope without an override.
        RuleFor(model => model.StaleAfterMinutes)
            .InclusiveBetween(1, 60)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.StaleAfterMinutes.Range"));

        // This runs in every scope; zero passes and only negatives fail.
        RuleFor(model => model.StagingRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.StagingRetentionDays.Range"));

        // Both ends are inclusive, so 1 and 10000 pass and 0 fails, whatever the store scope.
        RuleFor(model => model.PasswordRecoveryBatchSize)
            .InclusiveBetween(1, 10000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.PasswordRecoveryBatchSize.Range"));

        // Like the other unconditional rules, this runs in every scope and rejects only negative
        // values.
        RuleFor(model => model.LogRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Plugins.MelveVo.WooCommerceMigrationToolkit.Fields.LogRetentionDays.Range"));
    }
    #endregion
}
