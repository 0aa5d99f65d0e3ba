/*
 * Migrates WordPress pages into topics in two phases. ExtractAsync pages through the source page
 * feed and stores each item as a staging row with its raw JSON, keyed by the page id. LoadAsync
 * later replays those rows through LoadPageAsync. For each row, LoadPageAsync drops system and
 * policy pages through GetSkipReason. It then finds an existing topic through the source map or by
 * system name, and skips the row when ShouldUpdate reports no change. Otherwise it inserts or
 * updates the topic, sets its slug and store mapping, and saves the map entry with modification
 * time, content hash and source metadata.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// WordPress pages → topics
/// </summary>
public class PageMigrator : TopicMigratorBase
{
    public PageMigrator(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService, ITopicTemplateService topicTemplateService)
        : base(services, topicRepository, topicService, topicTemplateService)
    {
    }

    public override MigrationStepType StepType => MigrationStepType.Pages;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // Extraction still runs without credentials; this only logs which fallback sources are
        // used.
        if (context.Store?.WordPressAuthenticated != true)
            await LogAsync(context, MigrationLogLevel.Info, "WordPress REST API credentials not configured; using frontend sitemap, Store API, and HTML body fallback.");

        var total = await ExtractPagedAsync(
            context,
            WooFamily.Page,
            MigrationSettingsService.BuildContentFilter(context.Store),
            (item, position) =>
            {
                // An item without a numeric id gets id 0 in its key.
                var id = WooJson.Long(item, "id") ?? 0;
                return Task.FromResult<IList<MigrationStaging>>([NewRow(context, WooEntityType.Page, WooKey.For("page", id), position: position, json: item.GetRawText())]);
            });

        await EndExtractAsync(context, total);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Only staging rows of type Page are loaded, in batches of the default load batch size.
        await LoadRootsAsync(context, [WooEntityType.Page], WooCommerceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadPageAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadPageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var slug = WooJson.Str(json, "slug");
        // The title falls back from the rendered title to the slug and then to the source key. It
        // is HTML-decoded and capped at 400 characters.
        var title = Nop.Core.CommonHelper.EnsureMaximumLength(
            System.Net.WebUtility.HtmlDecode(WooJson.Str(json, "title.rendered") ?? slug ?? row.SourceKey),
            400);

        // The skip check runs before any lookup, so a skipped page gets no topic and no map entry.
        if (GetSkipReason(context, json) is { } skipReason)
        {
            await LogAsync(context, MigrationLogLevel.Info, $"Page '{title}': {skipReason}", null, WooEntityType.Page, row.SourceKey);
            return LoadResult.Skipped(skipReason);
        }

        if (WooJson.Bool(json, "is_internal"))
            await WarnAsync(context, $"Page '{title}' appears to be internal/draft.", WooEntityType.Page, row.SourceKey);

        var modifiedAt = WooJson.Date(json, "modified");
        // The hash of the staged JSON and the modified date are passed to ShouldUpdate and stored
        // in the map at the end.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var topic = map is not null
            ? await _topicService.GetTopicByIdAsync(map.NopEntityId)
            : null;

        // Topic can only be non-null here when a map entry was found, so map is not null in this
        // branch.
        if (topic is not null && !ShouldUpdate(context, map!, modifiedAt, hash))
            return LoadResult.Skipped(nopEntityId: topic.Id);

        // Example: slug "about%20us" gives the prefix plus "about us". A page with no slug uses
        // the numeric id from the source key.
        var systemName = WooCommerceMigrationDefaults.PageTopicSystemNamePrefix + (!string.IsNullOrEmpty(slug)
            ? Uri.UnescapeDataString(slug)
            : WooKey.Id(row.SourceKey).ToString());

        if (map is null)
        {
            // The name lookup happens only when no map entry exists, letting a rerun attach to a
            // topic that already carries this system name instead of creating another.
            var byName = await GetUnmappedTopicAsync(systemName);
            if (byName is not null)
            {
                topic = byName;
                await LogAsync(context, MigrationLogLevel.Info, $"Page '{title}' linked to existing topic '{topic.SystemName}' by system name.", null, WooEntityType.Page, row.SourceKey, topic.Id);
            }
        }

        // A topic linked by name counts as an update, so it keeps its system name and template.
        var isNew = topic is null;
        // Without a map entry this is true, including for a topic linked by name.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var published = WooJson.Str(json, "status") == "publish";

        if (topic is null)
        {
            topic = new Topic
            {
                IncludeInSitemap = true,
                AccessibleWhenStoreClosed = false,
                IsPasswordProtected = false,
                SubjectToAcl = false,
                AvailableStartDateTimeUtc = null,
                AvailableEndDateTimeUtc = null
            };
        }

        if (isNew)
        {
            topic.SystemName = await GetUniqueSystemNameAsync(systemName);
            topic.TopicTemplateId = await GetTopicTemplateIdAsync(context);
        }

        // Published state and display order are set on insert and afterwards only when
        // OverwriteAdminEditableFields is on.
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            topic.Published = published;
            topic.DisplayOrder = WooJson.Int(json, "menu_order") ?? 0;
        }

        // Title, body, meta fields and store limitation are overwritten on every load that is not
        // skipped.
        topic.Title = title;
        topic.Body = await CleanHtmlAsync(context, WooJson.Str(json, "content.rendered"), title);
        topic.MetaTitle = Nop.Core.CommonHelper.EnsureMaximumLength(
            System.Net.WebUtility.HtmlDecode(WooJson.Str(json, "title.rendered") ?? title),
            400);
        // The excerpt is preferred. Otherwise the plain text of the content (or of the cleaned
        // body) is put on one line and truncated to 400 characters.
        topic.MetaDescription = WooJson.Str(json, "excerpt.rendered")
            ?? HtmlHelper.Truncate(HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(WooJson.Str(json, "content.rendered") ?? topic.Body)), 400);
        topic.LimitedToStores = settings.LimitToTargetStore;

        if (isNew)
        {
            await _topicService.InsertTopicAsync(topic);
            // A new topic is mapped right after insert. The full entry with hash and metadata is
            // saved again below.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Page, row.SourceKey, "Topic", topic.Id, context.Run.Id,
                createdByPlugin: true, slug: slug ?? string.Empty);
        }
        else
            await _topicService.UpdateTopicAsync(topic);

        // The slug is left alone for an existing topic unless overwriting is on or the topic has
        // no active slug. The slug lookup only runs when both earlier conditions are false.
        var setSlug = isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, "Topic"));
        if (setSlug)
            await _services.SlugHelper.EnsureSlugAsync(topic, slug, title);

        await SaveStoreMappingAsync(context, topic);

        if (!published)
            await LogAsync(context, MigrationLogLevel.Info, $"Page '{title}': {WooJson.Str(json, "status")} - imported as unpublished.", null, WooEntityType.Page, row.SourceKey, topic.Id);

        // Extra source fields are kept as JSON on the map entry. A missing wc_parent is stored as
        // 0.
        var sourceMeta = new System.Text.Json.Nodes.JsonObject
        {
            ["wc_parent"] = WooJson.Long(json, "wc_parent") ?? 0,
            ["legacy_post_id"] = WooJson.Str(json, "legacy_post_id"),
            ["status"] = WooJson.Str(json, "status"),
            ["topic_system_name"] = topic.SystemName
        };

        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Page, row.SourceKey, "Topic", topic.Id, context.Run.Id,
            createdByPlugin, slug: slug ?? string.Empty, modifiedAt: modifiedAt, contentHash: hash,
            extraJson: sourceMeta.ToJsonString(),
            sourcePath: GetSourcePath(context, WooJson.Str(json, "link")));

        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }

    /// <summary>
    /// Returns a skip reason for pages that must not become topics, or null to import the page.
    /// </summary>
    protected static string? GetSkipReason(MigrationContext context, JsonElement json)
    {
        var settings = context.Settings;
        var store = context.Store;
        var wpId = WooJson.Int(json, "id") ?? 0;
        var slug = WooJson.Str(json, "slug");

        // System pages are matched by id only when the setting is on, the store is known and the
        // id is positive, so id 0 never matches.
        if (settings.SkipWooCommerceSystemPages && store is not null && wpId > 0
            && new[] { store.ShopPageId, store.CartPageId, store.CheckoutPageId, store.MyAccountPageId }.Contains(wpId))
        {
            return "WooCommerce system page";
        }

        // Policy pages are skipped only when the run also includes the Policies step.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Policies))
        {
            // The terms page matches by stored page id only when no terms slug is configured;
            // otherwise it matches by slug. The privacy page matches only by slug. Slugs are
            // compared case-insensitively after trimming, so " Terms " matches "terms".
            var policyMatch = (string.IsNullOrWhiteSpace(settings.TermsPageSlug) && store?.TermsPageId > 0 && wpId == store.TermsPageId) ||
                (!string.IsNullOrWhiteSpace(settings.TermsPageSlug) && string.Equals(slug, settings.TermsPageSlug.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(settings.PrivacyPageSlug) && string.Equals(slug, settings.PrivacyPageSlug.Trim(), StringComparison.OrdinalIgnoreCase));

            if (policyMatch)
                return "Policy / terms / privacy page";
        }

        return null;
    }
}
