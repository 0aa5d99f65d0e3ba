/*
 * Copies a store's terms-and-conditions and privacy-policy pages from the WordPress source into
 * nopCommerce topics in two phases. ExtractAsync fetches up to two pages and replaces this step's
 * staging rows with them. LoadAsync then passes each staged Policy row to LoadPolicyAsync. For
 * each row, LoadPolicyAsync reuses the topic already in the migration map, or takes over the
 * standard nopCommerce topic when the settings allow it, or creates a new topic. It then records
 * the outcome in the map together with a content hash and an extra JSON block.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WordPress privacy-policy and terms-and-conditions pages as nopCommerce topics.
/// </summary>
public class PolicyMigrator : TopicMigratorBase
{
    /// <summary>
    /// The supported policy types with the system name of the standard nopCommerce topic and the system name of a
    /// new topic.
    /// </summary>
    protected static readonly IReadOnlyDictionary<string, (string NopName, string SystemName)> _topics =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys are matched case-insensitively. A policy type missing from this table has no
            // standard topic, and LoadPolicyAsync gives it a "migrated-" system name instead.
            [WooKey.Policy] = (WooCommerceMigrationDefaults.PrivacyPolicyTopicSystemName, WooCommerceMigrationDefaults.PrivacyPolicyTopicName),
            [WooKey.TermsPolicy] = (WooCommerceMigrationDefaults.TermsConditionsTopicSystemName, WooCommerceMigrationDefaults.TermsConditionsTopicName)
        };

    public PolicyMigrator(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService, ITopicTemplateService topicTemplateService)
        : base(services, topicRepository, topicService, topicTemplateService)
    {
    }

    public override MigrationStepType StepType => MigrationStepType.Policies;

    /// <summary>
    /// The nopCommerce system names of the standard topics the migration may create.
    /// </summary>
    public static IReadOnlyList<string> NewTopicNames { get; } =
        _topics.Values.Select(names => names.SystemName).ToList();

    public override Task<int?> CountAsync(MigrationContext context)
    {
        // Always reports two items, the terms page and the privacy page, even when one of them
        // will not be found.
        return Task.FromResult<int?>(2);
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        var settings = context.Settings;
        // The step's existing staging rows for this run are removed first, so running the extract
        // again does not stage the pages twice.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);
        var rows = new List<MigrationStaging>();

        JsonElement? terms;
        // A configured slug wins over the store's terms page id. With neither, no terms row is
        // staged and the gap is only logged.
        if (!string.IsNullOrWhiteSpace(settings.TermsPageSlug))
            terms = await context.Source.GetContentAsync(settings, WooFamily.Page, 0L, settings.TermsPageSlug.Trim(), context.CancellationToken);
        else if (context.Store?.TermsPageId > 0)
            terms = await context.Source.GetContentAsync(settings, WooFamily.Page, context.Store.TermsPageId, null, context.CancellationToken);
        else
            terms = null;

        if (terms.HasValue)
            rows.Add(EntityMigratorBase.NewRow(context, WooEntityType.Policy,
                WooKey.For(WooKey.Policy, WooKey.TermsPolicy), null, 0, terms.Value.GetRawText()));
        else
            await LogAsync(context, MigrationLogLevel.Info, "No terms and conditions page was found; it is not migrated.");

        JsonElement? privacy;
        // Unlike the terms page, the privacy page is looked up only by slug and has no id
        // fallback.
        if (string.IsNullOrWhiteSpace(settings.PrivacyPageSlug))
            privacy = null;
        else
            privacy = await context.Source.GetContentAsync(settings, WooFamily.Page, 0L, settings.PrivacyPageSlug.Trim(), context.CancellationToken);

        if (privacy.HasValue)
            rows.Add(EntityMigratorBase.NewRow(context, WooEntityType.Policy,
                WooKey.For(WooKey.Policy, WooKey.Policy), null, 1, privacy.Value.GetRawText()));
        else
            await LogAsync(context, MigrationLogLevel.Info, "No privacy policy page was found for the slug: " + settings.PrivacyPageSlug);

        // All rows go in one batch. When neither page is found the list is empty and the count
        // passed on is 0.
        await _services.StagingService.InsertBatchAsync(rows);
        await EndExtractAsync(context, rows.Count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { WooEntityType.Policy }, WooCommerceMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadPolicyAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadPolicyAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        // The policy type is the text after the first colon of the source key. With no colon,
        // IndexOf returns -1, so the whole key is used.
        var type = row.SourceKey[(row.SourceKey.IndexOf(':') + 1)..];
        var slug = WooJson.Str(json, "slug");

        // Falls back to the policy type when the page has no rendered title, then decodes HTML
        // entities and cuts the result to 400 characters.
        var title = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(WooJson.Str(json, "title.rendered") ?? type), 400);
        var body = await CleanHtmlAsync(context, WooJson.Str(json, path: "content.rendered"), title);
        // A page whose cleaned body is blank is skipped before any topic or map is touched.
        if (string.IsNullOrWhiteSpace(body))
            return LoadResult.Skipped("The " + type + " page has no content.");
        var modifiedAt = WooJson.Date(json, "modified");
        // The hash covers the staged JSON, and ShouldUpdate compares it with the stored one.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var topic = map != null ? await _topicService.GetTopicByIdAsync(map.NopEntityId) : null;
        // A mapped topic that still exists is left as it is unless ShouldUpdate asks for a
        // refresh.
        if (topic != null && !ShouldUpdate(context, map, modifiedAt, hash))
            return LoadResult.Skipped(null, topic.Id);

        //the Extra block
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var extra = !string.IsNullOrEmpty(map?.ExtraJson)
            ? JsonNode.Parse(map.ExtraJson) as JsonObject ?? new JsonObject()
            : new JsonObject();
        extra["policyType"] = type;
        extra[nameof(WooJson.MediaId)] = WooJson.Long(json, PolicyPageFields.WpId);
        extra[nameof(WooJson.Link)] = WooJson.Str(json, PolicyPageFields.Link);

        //the standard nopCommerce topic for this type (when the settings map it); new types and nop topics that are
        //not mapped get a matching new topic instead. A row already in the map always keeps its own topic.
        _topics.TryGetValue(type, out var names);
        // For example, a type "refund" missing from _topics yields a default tuple with a null
        // SystemName, so the name becomes "migrated-refund".
        var systemName = names.SystemName ?? ("migrated-" + type);
        if (map == null)
        {
            // Without a map, an existing topic that already has this system name is not claimed.
            // It is only logged and dropped.
            topic = await GetUnmappedTopicAsync(systemName);
            if (topic != null)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    $"The nopCommerce topic '{title}' already uses this store's system name '{topic.SystemName}' and was not claimed without a WordPress migration map.",
                    entityType: WooEntityType.Policy, sourceKey: row.SourceKey, nopEntityId: topic.Id);
                topic = null;
            }
        }
        // Also reached when a mapped topic has since been deleted, because GetTopicByIdAsync then
        // returns null.
        if (topic == null && settings.MapPoliciesToNopTopics && names.NopName != null)
        {
            topic = await GetTopicBySystemNameAsync(names.NopName);
            if (topic != null)
            {
                // A taken-over standard topic is marked as not plugin-created, so its title, meta
                // title and store limits stay as they are. Its current body is kept in the extra
                // block before it is replaced.
                createdByPlugin = false;
                extra["nopBody"] = topic.Body;
            }
        }

        // A new topic gets a unique variant of the chosen system name and the template from
        // GetTopicTemplateIdAsync.
        var isNew = topic == null;
        if (isNew)
            topic = new Topic
            {
                SystemName = await GetUniqueSystemNameAsync(systemName),
                TopicTemplateId = await GetTopicTemplateIdAsync(context),
                IncludeInSitemap = true,
                DisplayOrder = 1,
                Published = true,
                LimitedToStores = settings.LimitToTargetStore
            };

        if (createdByPlugin)
        {
            topic.Title = title;
            topic.MetaTitle = CommonHelper.EnsureMaximumLength(
                WebUtility.HtmlDecode(WooJson.Str(json, path: "yoast_head_json.title") ?? title), 400);
            topic.LimitedToStores = settings.LimitToTargetStore;
        }
        // The body is replaced in every case, including on a taken-over standard topic.
        topic.Body = body;

        if (isNew)
        {
            await _topicService.InsertTopicAsync(topic);
            // The map is written right after the insert with the new topic id. The final save
            // below adds the hash, dates, extra block and source path.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Policy, row.SourceKey,
                nameof(Topic), topic.Id, context.Run.Id, createdByPlugin: true,
                slug: slug ?? type,
                wpId: WooJson.Long(json, PolicyPageFields.WpId) ?? 0L);
        }
        else
            await _topicService.UpdateTopicAsync(topic);

        //a plugin-created topic gets its slug when it is new, when admin-editable fields are overwritten or when it
        //has no active slug yet
        if (createdByPlugin && (isNew || settings.OverwriteAdminEditableFields ||
                string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, nameof(Topic), 0))))
            await _services.SlugHelper.EnsureSlugAsync(topic, slug, title, 0);
        // Store mappings are written only for plugin-created topics, so a taken-over standard
        // topic keeps its own.
        if (createdByPlugin)
            await this.SaveStoreMappingAsync(context, topic);

        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Policy, row.SourceKey,
            nameof(Topic), topic.Id, context.Run.Id, createdByPlugin,
            slug: slug ?? type, modifiedAt: modifiedAt, contentHash: hash, extraJson: extra.ToJsonString(),
            sourcePath: EntityMigratorBase.GetSourcePath(context, WooJson.Str(json, PolicyPageFields.Link)),
            wpId: WooJson.Long(json, PolicyPageFields.WpId) ?? 0L);
        // Reports Inserted for a topic created in this call, otherwise Updated, each with the
        // topic id.
        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }
}
