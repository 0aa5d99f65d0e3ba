/*
 * Migrates redirects in two phases: extraction copies the Redirection plugin's rules into staging
 * rows, and loading turns each staged rule into a store redirect, skipping disabled, unsupported,
 * empty, self-targeting or Nop-routed ones. PostLoadAsync then adds redirects for fixed WordPress
 * paths and system page slugs. It also walks the migration map of pages, policies, posts and blog
 * archives, plus catalog entities when enabled, redirecting each recorded source path to its new
 * location. Redirects linked to an entity name and id are written with that link rather than as
 * plain text targets. The redirect service's cache is cleared once all redirects are written.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Engine;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports the Redirection plugin's redirect rules, then adds redirects from the old URLs of migrated pages, posts,
/// blog archives and, optionally, catalog entities to their new Nop URLs.
/// </summary>
public class RedirectMigrator : EntityMigratorBase
{
    protected readonly MigrationRedirectService _redirectService;

    public RedirectMigrator(MigrationServices services, MigrationRedirectService redirectService) : base(services)
    {
        _redirectService = redirectService;
    }

    public override MigrationStepType StepType => MigrationStepType.Redirects;

    /// <summary>
    /// Turns an absolute URL on the source site (with or without "www.") into a site-relative path; any other value is returned unchanged.
    /// </summary>
    protected static string? ToSitePath(MigrationContext context, string? url)
    {
        static string Bare(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;

        // Empty input, paths that already start with "/" and strings that are not absolute URIs
        // come back exactly as given.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith('/') || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        // Prefers the detected store's home URL and falls back to the normalized configured site
        // URL when no store is known.
        var homeUrl = context.Store?.HomeUrl ?? MigrationSettingsService.NormalizeSiteUrl(context.Settings.SiteUrl);
        if (!Uri.TryCreate(homeUrl, UriKind.Absolute, out var homeUri))
            return url;

        // Links to any other host stay absolute, so redirects to external sites are kept as they
        // are.
        if (!string.Equals(Bare(uri.Host), Bare(homeUri.Host), StringComparison.OrdinalIgnoreCase))
            return url;

        return (RestApiSource.GetRelativePath(uri.GetLeftPart(UriPartial.Path), homeUrl) ?? uri.AbsolutePath) + uri.Query;
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // With the import turned off, the step ends with zero rows and existing staging rows for
        // it are not deleted.
        if (!context.Settings.ImportRedirectionPluginRedirects)
        {
            await EndExtractAsync(context, 0);
            return;
        }

        // A null Store skips this check and goes straight to reading. The log message tells an
        // inactive plugin apart from one whose REST API cannot be reached.
        if (context.Store != null && !context.Store.Satisfies(StepRequirement.RedirectionPlugin))
        {
            await LogAsync(context, MigrationLogLevel.Info,
                context.Store.HasPlugin(WooPlugin.Redirection)
                    ? "The Redirection plugin is active but its REST API is not reachable with these credentials. Skipping plugin redirects."
                    : "The Redirection plugin is not active. Skipping plugin redirects.");
            await EndExtractAsync(context, 0);
            return;
        }

        // Removes this run's staged rows for the step before re-reading, so repeated extraction
        // does not duplicate them.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        try
        {
            var rules = await context.Source.ReadAllAsync(context.Settings, WooFamily.PluginRedirect, SourceFilter.None, context.CancellationToken);
            // The key uses the rule's "id" and falls back to its position in the list when the
            // rule has none. The raw JSON is staged for LoadRedirectAsync.
            var rows = rules.Select((rule, index) => NewRow(context, WooEntityType.PluginRedirect, WooKey.For("redirect", rule.Long("id") ?? index), null, index, rule.GetRawText())).ToList();
            await _services.StagingService.InsertBatchAsync(rows);
            await EndExtractAsync(context, rows.Count);
        }
        catch (WooApiException ex)
        {
            // An API failure becomes a warning and the step ends with zero rows instead of failing
            // the migration.
            await WarnAsync(context, "Could not read Redirection plugin redirects: " + ex.Message);
            await EndExtractAsync(context, 0);
        }
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Every staged PluginRedirect row is passed to LoadRedirectAsync, in batches of the
        // default load size.
        await LoadRootsAsync(context, [WooEntityType.PluginRedirect], WooCommerceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadRedirectAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadRedirectAsync(MigrationContext context, MigrationStaging row, System.Text.Json.JsonElement json)
    {
        // Accepts both field spellings ("url"/"action_data_url" or "from"/"to"). The target goes
        // through ToSitePath so same-site absolute targets become relative paths.
        var path = json.Str("url") ?? json.Str("from");
        var target = ToSitePath(context, json.Str("action_data_url") ?? json.Str("to"));
        var actionType = json.Str("action_type") ?? "url";
        var matchType = json.Str("match_type") ?? "url";

        // A missing "enabled" flag counts as enabled. A "status" of "disabled" also skips the
        // rule.
        if (!json.Bool("enabled", true) || json.Str("status") == "disabled")
            return LoadResult.Skipped("Disabled");

        if (json.Bool("group_trashed", false) || json.Bool("group_deleted", false))
        {
            await LogAsync(context, MigrationLogLevel.Info, $"Skipped redirect \"{path}\": its group is trashed or deleted.", null, WooEntityType.PluginRedirect, row.SourceKey);
            return LoadResult.Skipped("Trashed group");
        }

        // Only ordinary URL == URL rules carry over. The rest depend on behaviour a routed path cannot express, so they cannot be imported faithfully.
        if (actionType != "url" || matchType != "url")
        {
            await LogAsync(context, MigrationLogLevel.Info, $"Skipped redirect \"{path}\" ({matchType} match, {actionType} action): not supported by Nop routing.", null, WooEntityType.PluginRedirect, row.SourceKey);
            return LoadResult.Skipped(matchType + "/" + actionType + " unsupported");
        }

        // Checked after the type filter. The target can also be null here when neither target
        // field exists.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(target))
            return LoadResult.Skipped("Empty");

        // A path that Nop already routes is not redirected, so the Nop page there stays reachable.
        if (_redirectService.IsNopRoute(path))
        {
            await LogAsync(context, MigrationLogLevel.Info, $"Skipped redirect \"{path}\": the path is served by Nop routing.", null, WooEntityType.PluginRedirect, row.SourceKey);
            return LoadResult.Skipped("Nop route");
        }

        // If the target is itself a migrated slug, point at the entity and let the shared rule machinery resolve it (and keep it up to date if the slug changes).
        string? entityName = null;
        var entityId = 0;
        // Only relative targets are looked up: an exact path match first, then pattern resolution.
        // On a hit, the target, entity name and entity id are replaced by the service's result.
        if (target.StartsWith('/'))
        {
            var targetPath = MigrationRedirectService.NormalizePath(target);
            var existing = await _redirectService.FindByPathAsync(context.StoreId, targetPath) ?? await _redirectService.ResolvePatternAsync(context.StoreId, targetPath, null);
            if (existing != null)
            {
                (target, entityName, entityId) = existing.Value;
            }
        }

        // Compared after normalization and after any target rewrite, so a rule that leads back to
        // its own path is dropped.
        if (MigrationRedirectService.NormalizePath(path) == MigrationRedirectService.NormalizePath(target))
            return LoadResult.Skipped("Self");

        // A missing code defaults to 301. Any code other than 301 or 302, such as 307, is stored
        // as 0.
        var code = json.Int("code") ?? 301;
        if (code != 301 && code != 302)
            code = 0;

        // An existing redirect at the path is overwritten only when OverwriteExisting is set. The
        // map entry records the normalized source path, and the created flag picks Inserted or
        // Updated.
        var (redirect, created) = await _redirectService.UpsertAsync(context.StoreId, path, target, RedirectKind.PluginRedirect, entityName, entityId, code, context.Run.Id, context.Settings.OverwriteExisting);
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.PluginRedirect, row.SourceKey, NopEntityName.Redirect, redirect.Id, context.Run.Id, created, MigrationRedirectService.NormalizePath(path));
        return created ? LoadResult.Inserted(redirect.Id) : LoadResult.Updated(redirect.Id);
    }

    /// <summary>
    /// For every migrated entity of the given type with a recorded source path, adds a redirect that sends the
    /// old WordPress URL to the new Nop one.
    /// </summary>
    /// <returns>The number of redirects added.</returns>
    protected async Task<int> AddEntityRowsAsync(MigrationContext context, WooEntityType entityType, RedirectKind kind, params string[] entityNames)
    {
        // Pages through the map entries with afterId as a cursor until a batch comes back empty.
        // Only redirects that are newly created are counted.
        var created = 0;
        var afterId = 0;
        while (true)
        {
            await CheckRequestsAsync(context, false);
            var maps = await _services.MapService.GetForUndoAsync(0, context.StoreId, [entityType], afterId, WooCommerceMigrationDefaults.LoadBatchDefault);
            if (!maps.Any())
                break;

            foreach (var map in maps.Where(map => !string.IsNullOrEmpty(map.SourcePath)))
            {
                string? target;
                string? entityName = null;
                var entityId = 0;
                // With entity names given, the target is the entity's current Nop path and the
                // redirect is linked to that entity. Map entries with no Nop id or another entity
                // name are skipped. Without names, as for blog archives, the target is the "url"
                // stored in the map's ExtraJson.
                if (entityNames.Length > 0)
                {
                    if (map.NopEntityId == 0 || !entityNames.Contains(map.NopEntityName))
                        continue;

                    target = await _redirectService.GetEntityPathAsync(map.NopEntityName!, map.NopEntityId);
                    entityName = map.NopEntityName;
                    entityId = map.NopEntityId;
                }
                else
                {
                    target = string.IsNullOrEmpty(map.ExtraJson) ? null : WooJson.Str(WooJson.Parse(map.ExtraJson), "url");
                }

                // Skips entries with no target, a target equal to the source path, or a source
                // path that Nop routes itself.
                if (string.IsNullOrEmpty(target) || MigrationRedirectService.NormalizePath(target) == map.SourcePath || _redirectService.IsNopRoute(map.SourcePath))
                    continue;

                // Passes code 0 and overwrite false, so an existing redirect at the same path is
                // left in place and not counted.
                var (_, wasCreated) = await _redirectService.UpsertAsync(context.StoreId, map.SourcePath!, target, kind, entityName, entityId, 0, context.Run.Id, false);
                if (wasCreated)
                    created++;
            }

            // The next batch starts after the last map id of this one.
            afterId = maps[^1].Id;
            // A heartbeat is sent only once the configured interval has passed since the last one.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > WooCommerceMigrationDefaults.HeartbeatInterval)
                await HeartbeatAsync(context);
        }

        return created;
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Fixed WordPress paths and the store's system page slugs are sent to their Nop counterparts.
        var created = 0;
        // Each fixed WordPress path is redirected unless Nop already routes it.
        foreach (var (slug, target) in MigrationRedirectService.FixedPaths)
        {
            if (!_redirectService.IsNopRoute(slug))
            {
                var (_, wasCreated) = await _redirectService.UpsertAsync(context.StoreId, slug, target, RedirectKind.Manual, null, 0, 0, context.Run.Id, false);
                if (wasCreated)
                    created++;
            }
        }

        // With no store there are no slugs and nothing is added here. Keys without a known Nop
        // target are skipped.
        foreach (var (key, slug) in context.Store?.SystemPageSlugs ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(slug) || !MigrationRedirectService.SystemPageTargets.TryGetValue(key, out var target))
                continue;

            // The decoded slug becomes a rooted path. It is dropped if Nop routes it or if it
            // already equals its target.
            var path = "/" + SlugHelper.DecodeSlug(slug);
            if (_redirectService.IsNopRoute(path) || MigrationRedirectService.NormalizePath(path) == MigrationRedirectService.NormalizePath(target))
                continue;
            var (_, wasCreated) = await _redirectService.UpsertAsync(context.StoreId, path, target, RedirectKind.Manual, null, 0, 0, context.Run.Id, false);
            if (wasCreated)
                created++;
        }

        // Old URLs of migrated content.

        created += await AddEntityRowsAsync(context, WooEntityType.Page, RedirectKind.Page, NopEntityName.Page);
        // Policies are matched against Nop pages, like ordinary pages.
        created += await AddEntityRowsAsync(context, WooEntityType.Policy, RedirectKind.Policy, NopEntityName.Page);
        created += await AddEntityRowsAsync(context, WooEntityType.Post, RedirectKind.Post, NopEntityName.Post);
        // Blog archives pass no entity names, so their targets come from the "url" stored in
        // ExtraJson.
        created += await AddEntityRowsAsync(context, WooEntityType.PostCategory, RedirectKind.Blog);
        created += await AddEntityRowsAsync(context, WooEntityType.PostTag, RedirectKind.Blog);
        created += await AddEntityRowsAsync(context, WooEntityType.Author, RedirectKind.Blog);
        // Category, product and tag redirects are added only when MaterializeProductRedirects is
        // set.
        if (context.Settings.MaterializeProductRedirects)
        {
            created += await AddEntityRowsAsync(context, WooEntityType.Category, RedirectKind.Category, NopEntityName.Category);
            created += await AddEntityRowsAsync(context, WooEntityType.Product, RedirectKind.Product, NopEntityName.Product);
            created += await AddEntityRowsAsync(context, WooEntityType.Tag, RedirectKind.Tag, NopEntityName.ProductTag);
        }

        await _redirectService.ClearCacheAsync();
        // The reported count covers only newly created redirects from every source above, not
        // updated or skipped ones.
        context.Step.Message = $"{created} redirect(s) created.";
        await SaveStepAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
    }
}
