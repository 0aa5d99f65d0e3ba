/*
 * Copies WordPress posts, their category, tag and author terms, and their comments into
 * nopCommerce blog posts and blog comments, in an extract phase and a load phase. ExtractAsync
 * stages raw source JSON per run and records progress in the step's ExtractCursor, using the
 * prefixes "posts:" and "commentsApi:" so a resumed run starts at the right subphase. LoadAsync
 * first writes mapping rows for the staged terms, then loads posts in batches. Before each batch
 * it fills the shared _comments dictionary, which LoadPostAsync reads through LoadCommentsAsync.
 * Mapping rows link source keys to nop ids and store modified dates and content hashes that
 * ShouldUpdate compares on later runs.
 */
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Blogs;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Infrastructure.Mapping;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WordPress posts and their comments into nopCommerce blog posts and blog comments.
/// </summary>
public class PostMigrator : EntityMigratorBase
{
    /// <summary>
    /// Fixed deactivation date used to re-hide imported posts when hidden posts should stay hidden.
    /// </summary>
    public static readonly DateTime HiddenPostEndDateUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    protected readonly IBlogService _blogService;
    /// <summary>
    /// Comment staging rows for the current load batch, keyed by parent post key. LoadAsync
    /// replaces the whole dictionary for each batch, so LoadCommentsAsync only finds comments of
    /// posts in that batch. The ordinal comparer means keys must match exactly.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _comments = new(StringComparer.Ordinal);

    public PostMigrator(MigrationServices services, IBlogService blogService)
        : base(services)
    {
        _blogService = blogService;
    }

    public override MigrationStepType StepType => MigrationStepType.Posts;

    #region Extract

    /// <summary>
    /// Runs three subphases (terms, posts, comments). Each finished subphase is saved to the step
    /// cursor so a restart skips it.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var step = context.Step;
        var settings = context.Settings;

        // Only a fresh step (nothing extracted, no cursor) clears earlier staging and reads the
        // taxonomies. A resumed step keeps the rows it already staged.
        if (step.Extracted == 0 && string.IsNullOrEmpty(step.ExtractCursor))
        {
            await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

            //taxonomies first
            foreach (var (family, entityType, keyFamily) in new[]
            {
                (WooFamily.PostCategory, WooEntityType.PostCategory, "postcat"),
                (WooFamily.PostTag, WooEntityType.PostTag, "posttag"),
                (WooFamily.Author, WooEntityType.Author, "postauthor")
            })
            {
                // A failing list call for one taxonomy only logs a warning, so the remaining
                // taxonomies and the posts still extract.
                try
                {
                    var items = await context.Source.ReadAllAsync(settings, family, SourceFilter.None, context.CancellationToken);
                    // Each term row is keyed by its family and id, with a missing id falling back
                    // to 0. Its position is the index in the returned list.
                    await _services.StagingService.InsertBatchAsync(items.Select((item, index)
                        => NewRow(context, entityType, WooKey.For(keyFamily, WooJson.Long(item, "id") ?? 0), null, index, item.GetRawText())).ToList());
                }
                catch (WooApiException ex)
                {
                    await WarnAsync(context, $"Could not list {family}: {ex.Message}");
                }
            }
        }

        // The explicit comparison with true means a null store is treated as not logged in.
        if (context.Store?.WordPressAuthenticated != true)
            await LogAsync(context, MigrationLogLevel.Info, "Not logged in to WordPress API, private and scheduled posts may be skipped.");

        //posts, subphase 1 and 2 kept in one cursor chain.
        var cursor = step.ExtractCursor ?? string.Empty;
        // A cursor with neither subphase prefix, including the empty default, means the post pages
        // are not finished yet, so post paging runs.
        if (!cursor.StartsWith("posts:", StringComparison.Ordinal) && !cursor.StartsWith("commentsApi:", StringComparison.Ordinal))
        {
            await ExtractPagedAsync(context, WooFamily.Post, MigrationSettingsService.BuildContentFilter(context.Store), (item, position) =>
                Task.FromResult<IList<MigrationStaging>>(
                [
                    NewRow(context, WooEntityType.Post, WooKey.For("post", WooJson.Long(item, "id") ?? 0), parentKey: null, position: position, json: item.GetRawText())
                ]));

            // Marks the posts as done. Saving right away means a restart after this point goes
            // straight to comments.
            step.ExtractCursor = "posts:";
            await SaveStepAsync(context);
        }

        if (settings.ImportComments)
        {
            // Public comment subphase: only approved comments, which can be read without a login.
            // Afterwards the cursor moves to "commentsApi:" so this read is not repeated.
            if (step.ExtractCursor?.StartsWith("posts:", StringComparison.Ordinal) ?? false)
            {
                await ExtractPagedAsync(context, WooFamily.Comment, SourceFilter.Of(("status", "approve")), (item, position) =>
                    Task.FromResult<IList<MigrationStaging>>(
                    [
                        NewRow(context, WooEntityType.Comment, WooKey.For("comment", WooJson.Long(item, "id") ?? 0),
                            json: item.GetRawText(), position: position, parentKey: WooKey.For("post", WooJson.Long(item, "post") ?? 0))
                    ]),
                    cursorPrefix: "posts:");
                step.ExtractCursor = "commentsApi:";
                await SaveStepAsync(context);
            }

            // With a WordPress login, held, spam and trashed comments are also read, along with
            // the approved ones again. A duplicate staged comment is harmless because
            // LoadCommentsAsync finds the map saved by the first copy and only syncs approval.
            if (context.Store?.WordPressAuthenticated ?? false)
            {
                await ExtractPagedAsync(context, WooFamily.Comment, SourceFilter.Of(("status", "hold,approve,spam,trash")), (item, position) =>
                    Task.FromResult<IList<MigrationStaging>>(
                    [
                        NewRow(context, WooEntityType.Comment, WooKey.For("comment", WooJson.Long(item, "id") ?? 0),
                            json: item.GetRawText(), position: position, parentKey: WooKey.For("post", WooJson.Long(item, "post") ?? 0))
                    ]),
                    cursorPrefix: "commentsApi:");
            }
        }

        // The step total counts post rows only. Term and comment rows do not add to it.
        var total = await _services.StagingService.CountAsync(context.Run.Id, StepType, new[] { WooEntityType.Post });
        await EndExtractAsync(context, total);
    }

    #endregion

    #region Transform and load

    /// <summary>
    /// Term maps come first. Posts then load in batches, and each post loads its own comments after
    /// it is saved.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        //taxonomy maps first so post terms can resolve them
        await MapTermsAsync(context);

        // The first callback receives each batch and rebuilds _comments from the comment children
        // of that batch's post keys. LoadPostAsync then reads that dictionary.
        await LoadRootsAsync(context, new[] { WooEntityType.Post }, WooCommerceMigrationDefaults.LoadBatchDefault, async batch =>
        {
            var postKeys = batch.Select(row => row.SourceKey).ToList();
            var comments = await _services.StagingService.GetChildrenAsync(context.Run.Id, postKeys, WooEntityType.Comment);
            // Comment rows are staged with a post parent key, which is why the null-forgiving
            // ParentKey is used as the group key.
            _comments = comments
                .GroupBy(row => row.ParentKey!)
                .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        }, (row, json) => LoadPostAsync(context, row, json));
    }

    protected async Task LoadCommentsAsync(MigrationContext context, string postKey, BlogPost post)
    {
        // Does nothing when comment import is off or the post has no staged comments in this
        // batch.
        if (!context.Settings.ImportComments || !_comments.TryGetValue(postKey, out var comments))
            return;

        var skipped = 0;
        // Sorted by the id part of the source key, so comments insert in source id order.
        foreach (var comment in comments.OrderBy(row => WooKey.Id(row.SourceKey)))
        {
            var json = WooJson.Parse(comment.Json);
            var status = WooJson.Str(json, "status");

            // Spam and trashed comments are never imported. They are only counted for the summary
            // log.
            if (status == "spam" || status == "trash")
            {
                skipped++;
                continue;
            }

            // Only "approve" or "publish" give an approved comment. For example, "hold" imports as
            // unapproved.
            var approved = status == "approve" || status == "publish";

            //already imported comments only follow the approval state
            var existing = await _services.MapService.GetAsync(context.StoreId, comment.SourceKey);
            // A map whose blog comment was deleted yields null here, so the comment is inserted
            // again below.
            var blogComment = existing == null ? null : await _blogService.GetBlogCommentByIdAsync(existing.NopEntityId);
            if (blogComment != null)
            {
                // For an existing comment, only the approval flag is synced, and only when
                // OverwriteExisting is on. The text and author stay as first imported.
                if (context.Settings.OverwriteExisting && blogComment.IsApproved != approved)
                {
                    blogComment.IsApproved = approved;
                    await _blogService.UpdateBlogCommentAsync(blogComment);
                }

                continue;
            }

            // Falls back to the raw content field when the rendered one is missing. A comment
            // whose text is empty after stripping HTML is skipped.
            var text = HtmlHelper.TextFromHtml(WooJson.Str(json, "content") ?? WooJson.Str(json, "content._raw"));
            if (string.IsNullOrWhiteSpace(text))
            {
                skipped++;
                continue;
            }

            var author = WebUtility.HtmlDecode(WooJson.Str(json, "author_name") ?? string.Empty).Trim();
            // Creation date prefers the GMT date, then the local date, then the current time.
            var createdOn = WooJson.Date(json, "date_gmt") ?? WooJson.Date(json, "date") ?? DateTime.UtcNow;

            // The comment author is resolved to a guest customer by email. The admin comment
            // records the author name when one is given.
            var customer = await GetOrCreateGuestByEmailAsync(context,
                WooJson.Str(json, "author_email"),
                author,
                null, null, null, createdOn,
                adminComment: "Imported WooCommerce comment" + (string.IsNullOrEmpty(author) ? string.Empty : " author: " + author));

            blogComment = new BlogComment
            {
                BlogPostId = post.Id,
                CustomerId = customer.Id,
                CommentText = text.Trim(),
                IsApproved = approved,
                StoreId = context.StoreId,
                CreatedOnUtc = createdOn
            };
            await _blogService.InsertBlogCommentAsync(blogComment);

            // The source parent comment id is kept only in the map's extra JSON, together with the
            // author and the source status.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Comment, comment.SourceKey, MigrationMappingObjectName.BlogComment,
                blogComment.Id, context.Run.Id, true, null, post.Id, extraJson: new System.Text.Json.Nodes.JsonObject
                {
                    ["author"] = author,
                    ["status"] = status,
                    ["parent"] = WooJson.Long(json, "parent") ?? 0
                }.ToJsonString());
        }

        // One summary entry per post rather than one per skipped comment.
        if (skipped > 0)
            await LogAsync(context, MigrationLogLevel.Info, $"{skipped} comments skipped on post '{post.Title}'.", entityType: WooEntityType.Post, sourceKey: postKey, nopEntityId: post.Id);
    }

    /// <summary>
    /// Resolves the source language id for imported posts, an invalid configured id falls back to the default language.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <returns>The nopCommerce language id assigned to imported posts.</returns>
    public static int GetBlogLanguageId(MigrationContext context)
    {
        var languageId = context.Settings.BlogLanguageId;
        // Example: BlogLanguageId 0, or an id not found in context.Languages, falls back to the
        // default language, then to the first language, then to 0 when there are none.
        if (languageId > 0 && context.Languages.Any(language => language.Id == languageId))
            return languageId;

        return context.DefaultLanguage?.Id ?? context.Languages.FirstOrDefault()?.Id ?? 0;
    }

    protected async Task<LoadResult> LoadPostAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var slug = WooJson.Str(json, "slug");
        // Title falls back to the slug, then to the source key. It is HTML-decoded and cut to 400
        // characters.
        var title = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(WooJson.Str(json, "title.rendered") ?? slug ?? row.SourceKey), 400);
        var modifiedAt = WooJson.Date(json, "modified_gmt");
        // The hash is taken over the raw staged JSON. It is passed to ShouldUpdate and stored in
        // the map at the end.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        // A map whose blog post was deleted yields null, so the post is created anew.
        var post = map == null ? null : await _blogService.GetBlogPostByIdAsync(map.NopEntityId);

        // An unchanged post is skipped, but its comments still load so that new comments on old
        // posts import.
        if (post != null && !ShouldUpdate(context, map, modifiedAt, hash))
        {
            await LoadCommentsAsync(context, row.SourceKey, post); //comments still checked
            return LoadResult.Skipped(nopEntityId: post.Id);
        }

        //sticky posts are not available in nopCommerce v4.80
        if (WooJson.Bool(json, "sticky"))
            await WarnAsync(context, $"Post '{title}' is sticky. Sticky posts are not available in nopCommerce v4.80, flag not migrated.", WooEntityType.Post, row.SourceKey);

        var isNew = post == null;
        // Any status other than "publish", such as draft, private or future, makes a hidden post.
        var published = WooJson.Str(json, "status") == "publish";
        var body = await CleanHtmlAsync(context, WooJson.Str(json, "content.rendered"), title);
        var excerpt = await CleanHtmlAsync(context, WooJson.Str(json, "excerpt.rendered"), title);
        // Plain-text summary taken from the excerpt, or from the body when the excerpt is empty.
        // It feeds the overview and the meta description.
        var shortText = HtmlHelper.TextFromHtml(string.IsNullOrWhiteSpace(excerpt) ? body : excerpt);
        var createdAt = WooJson.Date(json, "date_gmt") ?? DateTime.UtcNow;

        // CreatedOnUtc and IncludeInSitemap are set only on a new post and are left alone on
        // updates.
        post ??= new BlogPost { IncludeInSitemap = true, CreatedOnUtc = createdAt };

        // The language is chosen only on first import, so later runs keep an admin's language
        // change.
        post.LanguageId = isNew ? GetBlogLanguageId(context) : post.LanguageId;
        post.Title = title;
        // Without an excerpt, the overview is the encoded first 300 characters of the body text.
        post.BodyOverview = string.IsNullOrWhiteSpace(excerpt) ? HtmlHelper.Encode(HtmlHelper.Truncate(shortText, 300)) : excerpt;
        post.Tags = GetTags(context, json);
        post.AllowComments = WooJson.Str(json, "comment_status") == "open";
        post.MetaTitle = CommonHelper.EnsureMaximumLength(WebUtility.HtmlDecode(WooJson.Str(json, "yoast_head_json.title") ?? title), 400);
        // Uses the source head metadata description when present. Otherwise it uses the summary
        // flattened to one line and cut to 400 characters.
        post.MetaDescription = WooJson.Str(json, "yoast_head_json.description") ?? HtmlHelper.Truncate(HtmlHelper.SingleLine(shortText), 400);
        post.LimitedToStores = settings.LimitToTargetStore;

        // Visibility dates are written for new posts, or when admin-editable fields may be
        // overwritten.
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            //drafts and hidden posts go offline through dates
            post.StartDateUtc = published ? createdAt : null;
            // Hidden posts get a fixed past end date, which takes them offline. A published post
            // starts at its creation date with no end date.
            post.EndDateUtc = published ? null : HiddenPostEndDateUtc;
        }

        //body and image resolve after the post has an id
        post.Body = body;

        // New posts are inserted before the image step so post.Id exists for the picture map. The
        // map is saved at once, so a later run finds this post instead of inserting a second one.
        if (isNew)
        {
            await _blogService.InsertBlogPostAsync(post);
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Post, row.SourceKey, MigrationMappingObjectName.BlogPost, post.Id,
                context.Run.Id, true, slug ?? string.Empty);
        }

        //only the embedded featured image is inserted
        string imageHtml = await GetImageHtmlAsync(context, row, json, title, post.Id);

        // The image HTML is prepended to the freshly cleaned body rather than to the stored body,
        // so repeated loads do not stack images.
        post.Body = imageHtml + body;
        // An empty body falls back to the encoded title.
        if (string.IsNullOrWhiteSpace(post.Body))
            post.Body = HtmlHelper.Encode(title);

        // Also runs for new posts, to save the body that now includes the image.
        await _blogService.UpdateBlogPostAsync(post);

        //slug follows the wordpress path from the first migration, later refreshes respect admin edits
        var setSlug = isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(post.Id, MigrationMappingObjectName.BlogPost, 0));
        if (setSlug)
            await _services.SlugHelper.EnsureSlugAsync(post, slug, title, 0);

        await SaveStoreMappingAsync(context, post);

        if (!published)
            await LogAsync(context, MigrationLogLevel.Info, $"Post '{title}' imported as hidden post (wordpress status '{WooJson.Str(json, "status")}').", entityType: WooEntityType.Post, sourceKey: row.SourceKey, nopEntityId: post.Id);

        // Final map save, storing the modified date and hash that later runs compare.
        // CreatedByPlugin is preserved from an existing map.
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Post, row.SourceKey, MigrationMappingObjectName.BlogPost, post.Id, context.Run.Id,
            map?.CreatedByPlugin ?? true, slug ?? string.Empty, modifiedAt: modifiedAt, contentHash: hash,
            extraJson: new System.Text.Json.Nodes.JsonObject
            {
                ["rendered"] = WooJson.Str(json, "title.rendered"),
                ["content"] = System.Text.Json.Nodes.JsonNode.Parse((WooJson.Get(json, "content")?.GetRawText()) ?? "{}"),
                ["excerpt"] = System.Text.Json.Nodes.JsonNode.Parse((WooJson.Get(json, "excerpt")?.GetRawText()) ?? "{}"),
                ["sticky"] = WooJson.Bool(json, "sticky"),
                ["status"] = WooJson.Str(json, "status")
            }.ToJsonString(), sourcePath: GetSourcePath(context, WooJson.Str(json, "link")));

        // Comments load after the post is saved because they need post.Id.
        await LoadCommentsAsync(context, row.SourceKey, post);

        return isNew ? LoadResult.Inserted(post.Id) : LoadResult.Updated(post.Id);
    }

    /// <summary>
    /// Builds the tag string from the post's tag terms, category terms join when the option is on, except WordPress 'Uncategorized'.
    /// </summary>
    protected static string GetTags(MigrationContext context, JsonElement json)
    {
        // Since && binds tighter than ||, categories are kept only when PostCategoriesAsTags is
        // on. Example: terms post_tag "Tips", category "News" and category slug "uncategorized",
        // with the option on, give "Tips,News". Commas inside names become spaces because the
        // result is comma-joined. Case-insensitive duplicates keep their first spelling.
        var tags = WooJson.Arr(json, "terms")
            .Where(term => WooJson.Str(term, "taxonomy") == "post_tag" || WooJson.Str(term, "taxonomy") == "category" && context.Settings.PostCategoriesAsTags)
            .Where(term => WooJson.Str(term, "taxonomy") != "category" || WooJson.Str(term, "slug") != "uncategorized")
            .Select(term => WebUtility.HtmlDecode(WooJson.Str(term, "name") ?? string.Empty).Replace(',', ' ').Trim())
            .Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return string.Join(",", tags);
    }

    /// <summary>
    /// Returns the HTML embedding a post's featured image as the head image when available and indicated in the settings, 
    /// otherwise returns an empty string when no image is available.
    /// </summary>
    /// <param name="context">Migration context.</param>
    /// <param name="row">Staging of the post being processed, its key scopes the cached picture map.</param>
    /// <param name="json">Json of the post to use.</param>
    /// <param name="title">Title of the post to use.</param>
    /// <param name="postId">Imported blog post id, associated with the image picture.</param>
    /// <returns>The image HTML.</returns>
    protected async Task<string> GetImageHtmlAsync(MigrationContext context, MigrationStaging row, JsonElement json, string title, int postId)
    {
        // Returns empty when embedding is off or the post JSON has no image URL.
        var url = WooJson.Str(json, "imageUrl");
        if (!context.Settings.EmbedFeaturedImageInBody || string.IsNullOrEmpty(url))
            return string.Empty;

        // The alt text falls back to the title and is flattened to one line.
        var alt = HtmlHelper.SingleLine(string.IsNullOrWhiteSpace(WooJson.Str(json, "imageAlt")) ? title : WooJson.Str(json, "imageAlt"));

        // Without downloads, the tag points at the source image URL.
        if (!context.Settings.DownloadImages)
            return $"<img src=\"{WebUtility.HtmlEncode(url)}\" alt=\"{WebUtility.HtmlEncode(alt)}\" data-galrora-migrated=\"remote\"/>";

        // The key is scoped to the post id, so each post maps at most one featured picture.
        var imageKey = WooKey.For("wp-image", $"post-{WooKey.Id(row.SourceKey)}");
        var imageMap = await _services.MapService.GetAsync(context.StoreId, imageKey);
        var picture = imageMap == null ? null : await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId);

        //downloads when the picture is missing or the image url changed
        if (picture == null || imageMap.ExtraJson != url)
        {
            // A failed download logs a warning and returns empty, so the post gets no head image.
            // An existing picture is left unchanged.
            var (data, contentType, reason) = (await DownloadImagesAsync(context, [url]))[url];
            if (data == null)
            {
                await WarnAsync(context, $"Featured image not migrated for '{title}': {reason}", WooEntityType.Post, row.SourceKey);
                return string.Empty;
            }

            // When only the URL changed, the existing picture is updated in place, keeping its id.
            picture = picture == null
                ? await InsertPictureAsync(data, contentType, title, alt)
                : await UpdatePictureAsync(picture, data, contentType, title, alt);

            // The source URL is stored as the map's extra JSON. The next run compares it to decide
            // whether to download again.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Media, imageKey, MigrationMappingObjectName.Picture, picture.Id, context.Run.Id,
                true, null, postId, extraJson: url);
        }

        // Target size 0 asks for the picture URL without a resize.
        var imageSrc = await _services.PictureService.GetPictureUrlAsync(picture.Id, targetSize: 0, defaultPictureType: PictureType.Entity);
        return $"<img src=\"{WebUtility.HtmlEncode(imageSrc)}\" alt=\"{WebUtility.HtmlEncode(alt)}\" data-galrora-migrated=\"remote\"/>";
    }

    #endregion

    #region Terms

    /// <summary>
    /// Stores mapping rows for the taxonomy terms staged in the extract.
    /// </summary>
    /// <param name="context">Migration context.</param>
    protected async Task MapTermsAsync(MigrationContext context)
    {
        // Writes a map row for every staged term with nop id 0. Authors are tagged with the
        // Customer object name, and the other terms with None.
        foreach (var (entityType, family) in new[] { (WooEntityType.PostCategory, "postcategory"), (WooEntityType.PostTag, "posttag"), (WooEntityType.Author, "postauthor") })
        {
            var terms = await _services.StagingService.GetAllAsync(context.Run.Id, MigrationStepType.Posts, entityType);
            foreach (var term in terms)
            {
                var json = WooJson.Parse(term.Json);
                var name = WebUtility.HtmlDecode(WooJson.Str(json, "name") ?? WooJson.Str(json, "slug") ?? string.Empty).Trim();
                // Example: a tag named "Summer Sale" gives "/blog/tag/Summer%20Sale". Categories
                // get a tag URL only when they become tags and are not "uncategorized". Everything
                // else maps to "/blog".
                var url = entityType switch
                {
                    WooEntityType.PostCategory when context.Settings.PostCategoriesAsTags && WooJson.Str(json, "slug") != "uncategorized" => "/blog/tag/" + Uri.EscapeDataString(name),
                    WooEntityType.PostTag => "/blog/tag/" + Uri.EscapeDataString(name),
                    _ => "/blog"
                };

                // The key is built from this loop's family string and the term id, with a missing
                // id falling back to 0.
                await _services.MapService.SaveAsync(context.StoreId, entityType, WooKey.For(family, WooJson.Long(json, "id") ?? 0),
                    entityType == WooEntityType.Author ? MigrationMappingObjectName.Customer : MigrationMappingObjectName.None, 0, context.Run.Id,
                    true, WooJson.Str(json, "slug") ?? string.Empty,
                    extraJson: new System.Text.Json.Nodes.JsonObject
                    {
                        ["title.rendered"] = name,
                        ["url"] = url,
                        ["count"] = WooJson.Int(json, "count")
                    }.ToJsonString(), sourcePath: GetSourcePath(context, WooJson.Str(json, "link")));
            }
        }
    }

    #endregion
}
