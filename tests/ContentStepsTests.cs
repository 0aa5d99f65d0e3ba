/*
 * Integration tests that import content from a stubbed WooCommerce shop into a test host, then
 * check the resulting topics, blog posts, comments, policy topics, menus, map rows and redirect
 * rows, and how the host answers the shop's old addresses. Through IClassFixture one ImportedShop
 * is built for the whole class, so its two imports run once and every test reads the same store.
 * Tests read repositories through fresh scopes and send their own HTTP requests with automatic
 * redirects off, so each status code and Location header is seen as the host sent it. The one test
 * that changes shared settings puts them back in a finally block, because the other tests of the
 * class use the same host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Blogs;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Seo;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

/// <summary>
/// Pages, posts, policies, menus and redirects imported from the sample shop, and the host answering the shop's old URLs
/// </summary>
public class ContentStepsTests : IClassFixture<ContentStepsTests.ImportedShop>
{
    /// <summary>
    /// The sample shop imported twice, as an admin would: without the WordPress user (pages, published posts with their approved
    /// comments, policies; menus are skipped), then with it (drafts and held comments, menus, Redirection rules). With the user set,
    /// the posts' status list is stopped by the hidden strings, so the Posts step loads the rows its extract would have stored,
    /// read from the shop one status at a time.
    /// </summary>
    public sealed class ImportedShop : IAsyncLifetime
    {
        /// <summary>
        /// the stub shop both imports read from; DisposeAsync stops it after the host
        /// </summary>
        public WooShopServer Shop { get; private set; }

        public TestHost Host { get; private set; }

        /// <summary>
        /// id of the first run, the one started without the WordPress user; tests use it to pick
        /// that run's step and log rows out of the shared tables
        /// </summary>
        public int AnonymousRunId { get; private set; }

        /// <summary>
        /// order matters here: the shop must be up before the host connects to its base URL, and
        /// the PrivacyPolicy topic must exist before the first run so the Policies step meets it
        /// </summary>
        public async Task InitializeAsync()
        {
            Shop = await WooShopServer.StartAsync();
            Host = await TestHost.StartAsync();

            // the tuple assignment blanks the user and the application password together, so the
            // first run reads the shop without WordPress credentials
            await Host.ConnectAsync(Shop, settings =>
            {
                (settings.WordPressUsername, settings.WordPressApplicationPassword) = (string.Empty, string.Empty);
                settings.PrivacyPageSlug = "privacy-policy";
                settings.MaterializeProductRedirects = true;
            });

            //a topic of the store's own under the system name a new privacy policy topic would take
            await using (var before = Host.CreateScope())
                await before.ServiceProvider.GetRequiredService<IRepository<Topic>>().InsertAsync(new Topic { SystemName = "PrivacyPolicy", Title = "Privacy in short", Body = "<p>Our own summary.</p>" });

            //the dashboard's start action, without the WordPress user
            var response = await Host.Client.PostAsync("/Admin/WooCommerceMigrationRun/Start", new FormUrlEncodedContent(
                new[] { MigrationStepType.Pages, MigrationStepType.Posts, MigrationStepType.Policies, MigrationStepType.Menus, MigrationStepType.Redirects }
                    .Select(step => new KeyValuePair<string, string>("Steps", ((int)step).ToString()))));
            // the start action answers with JSON carrying success, message and runId; the message
            // becomes the assertion's failure text
            var started = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.True(started.GetProperty("success").GetBoolean(), started.GetProperty("message").GetString());
            AnonymousRunId = started.GetProperty("runId").GetInt32();
            // waiting here keeps the next ConnectAsync from changing settings while the first
            // import is still running
            await Host.WaitForRunAsync(AnonymousRunId);

            // connects again with no settings change, so the second run reads with the WordPress
            // user that the class summary relies on
            await Host.ConnectAsync(Shop);

            await using var scope = Host.CreateScope();
            var services = scope.ServiceProvider;
            // the product is made by hand because Products is not among this run's steps, yet
            // Menus and Redirects link to it
            await AddProductAsync(services);

            var runService = services.GetRequiredService<MigrationRunService>();
            // the run is created directly rather than through the start action, so the Posts rows
            // can be staged before the runner picks it up
            var run = await runService.CreateRunAsync(1, Shop.BaseUrl, MigrationRunMode.Import,
                [MigrationStepType.Categories, MigrationStepType.Brands, MigrationStepType.Posts, MigrationStepType.Menus, MigrationStepType.Redirects], null, 1);
            // staging must happen before TryStartAsync; once the run starts, the Posts step loads
            // these rows instead of reading the shop's post status list
            await StagePostsAsync(services, run);

            // TryStartAsync only reports whether the run could be started; WaitForRunAsync is what
            // blocks until it ends
            Assert.True(await services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
            await Host.WaitForRunAsync(run.Id);
        }

        /// <summary>
        /// shortcut for the plugin's own settings; the generic overload covers other settings
        /// classes such as LocalizationSettings, and both go through the host
        /// </summary>
        public Task SetAsync(Action<WooCommerceMigrationSettings> change) => SetAsync<WooCommerceMigrationSettings>(change);

        public Task SetAsync<TSettings>(Action<TSettings> change) where TSettings : ISettings, new() => Host.SetAsync(change);

        /// <summary>
        /// The canvas tote as the Products step leaves it (its status list is stopped too): product, slug and map row
        /// </summary>
        private static async Task AddProductAsync(IServiceProvider services)
        {
            var product = new Product { Name = "Canvas Tote", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
            await services.GetRequiredService<IProductService>().InsertProductAsync(product);
            // the slug the menu, redirect and old URL tests expect as the product's new address,
            // "/canvas-tote"
            await services.GetRequiredService<IUrlRecordService>().SaveSlugAsync(product, "canvas-tote", 0);
            // the map row ties the shop key "product:40" and the old path "/product/canvas-tote"
            // to the new product, which later steps use to resolve links to it
            await services.GetRequiredService<MigrationMapService>().SaveAsync(1, WooEntityType.Product, "product:40", nameof(Product), product.Id, 0,
                true, "canvas-tote", sourcePath: "/product/canvas-tote");
        }

        /// <summary>
        /// Stages what the Posts step's extract stores (NewRow): terms, posts and comments as the source reads them
        /// </summary>
        private static async Task StagePostsAsync(IServiceProvider services, MigrationRun run)
        {
            // loaded after the second ConnectAsync, so the source reads with the settings the
            // second run uses
            var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<WooCommerceMigrationSettings>();
            var source = services.GetRequiredService<IWooCommerceSource>();
            var rows = new List<MigrationStaging>();

            // SortOrder takes rows.Count before the row is added, so it numbers rows 0, 1, 2 and
            // onward across every family in the order they are read
            async Task ReadAsync(WooFamily family, WooEntityType entityType, string keyFamily, string status = null)
            {
                // with no status the family is read unfiltered; with "draft" the filter carries
                // the single pair ("status", "draft")
                var filter = status == null ? SourceFilter.None : SourceFilter.Of(("status", status));
                foreach (var item in await source.ReadAllAsync(settings, family, filter, CancellationToken.None))
                    rows.Add(new MigrationStaging
                    {
                        RunId = run.Id,
                        StepType = MigrationStepType.Posts,
                        EntityType = entityType,
                        SourceKey = WooKey.For(keyFamily, WooJson.Long(item, "id") ?? 0),
                        ParentKey = entityType == WooEntityType.Comment ? WooKey.For("post", WooJson.Long(item, "post") ?? 0) : null,
                        SortOrder = rows.Count,
                        Json = item.GetRawText(),
                        Status = StagingStatus.Pending,
                        CreatedOnUtc = DateTime.UtcNow
                    });
            }

            await ReadAsync(WooFamily.PostCategory, WooEntityType.PostCategory, "postcat");
            await ReadAsync(WooFamily.PostTag, WooEntityType.PostTag, "posttag");
            await ReadAsync(WooFamily.Author, WooEntityType.Author, "postauthor");
            // posts and comments are read one status at a time, publish then draft and approve
            // then hold, so published rows sort ahead of drafts and held comments
            foreach (var status in new[] { "publish", "draft" })
                await ReadAsync(WooFamily.Post, WooEntityType.Post, "post", status);
            foreach (var status in new[] { "approve", "hold" })
                await ReadAsync(WooFamily.Comment, WooEntityType.Comment, "comment", status);
            // all rows go in as one batch after every family has been read
            await services.GetRequiredService<MigrationStagingService>().InsertBatchAsync(rows);

            var runService = services.GetRequiredService<MigrationRunService>();
            // marking the Posts step Extracted, with only Post rows counted, makes the run treat
            // its extract as already done; terms, authors and comments are not counted
            var step = await runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Posts);
            step.Status = MigrationStepStatus.Extracted;
            step.Extracted = rows.Count(row => row.EntityType == WooEntityType.Post);
            await runService.UpdateStepAsync(step);
        }

        public async Task DisposeAsync()
        {
            // the host is disposed before the shop it was connected to
            await Host.DisposeAsync();
            await Shop.DisposeAsync();
        }
    }

    private readonly ImportedShop _shop;

    public ContentStepsTests(ImportedShop shop)
    {
        _shop = shop;
    }

    /// <summary>
    /// each call opens and disposes its own scope, and ToArray materialises the rows before the
    /// scope goes away
    /// </summary>
    private T[] GetAll<T>() where T : Nop.Core.BaseEntity
    {
        using var scope = _shop.Host.App.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IRepository<T>>().Table.ToArray();
    }

    private async Task<(HttpStatusCode Status, string Location)> GetAsync(string url, HttpMethod method = null)
    {
        // a separate client with AllowAutoRedirect off returns a 301 or 302 as it is, instead of
        // following it to the target
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = _shop.Host.Client.BaseAddress };
        using var response = await client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, url));
        // OriginalString keeps a relative target such as "/canvas-tote" exactly as the header
        // carried it; Location is null when the response has none
        return (response.StatusCode, response.Headers.Location?.OriginalString);
    }

    [Fact]
    public void PagesBecomeTopicsWithoutTheShopsSystemAndPolicyPages()
    {
        var topics = GetAll<Topic>();
        // imported pages take the system name "woo_page_" plus their slug
        var about = Assert.Single(topics, topic => topic.SystemName == "woo_page_about-us");
        Assert.Equal("About us", about.Title);
        Assert.StartsWith("<h2>Who we are", about.Body);
        Assert.DoesNotContain("[", about.Body);
        Assert.True(about.Published);
        // a non-zero id shows a template was set on the topic
        Assert.NotEqual(0, about.TopicTemplateId);
        // the topic also gets a UrlRecord, so it answers at "/about-us"
        Assert.Contains(GetAll<Nop.Core.Domain.Seo.UrlRecord>(), url => url.EntityName == nameof(Topic) && url.EntityId == about.Id && url.Slug == "about-us");

        //shop, cart, checkout, my account, terms and privacy are not pages of their own
        Assert.Single(topics, topic => topic.SystemName.StartsWith("woo_page_"));
    }

    [Fact]
    public void PostsComeWithTagsImageCommentsAndTermMaps()
    {
        //read without the WordPress user too
        Assert.Equal(MigrationStepStatus.Completed, GetAll<MigrationStep>().Single(step => step.RunId == _shop.AnonymousRunId && step.StepType == MigrationStepType.Posts).Status);

        var posts = GetAll<BlogPost>();
        // both runs include Posts, so a total of 3 also shows the second run did not add the first
        // run's published posts again
        Assert.Equal(3, posts.Length);
        // every post goes to language 1
        Assert.All(posts, post => Assert.Equal(1, post.LanguageId));

        var hike = Assert.Single(posts, post => post.Title == "Packing for a weekend hike");
        // tags are joined with commas and no spaces, in this order
        Assert.Equal("Guides,Hiking,Packing", hike.Tags);
        Assert.Contains("alt=\"A forest trail\"", hike.Body);
        Assert.True(hike.AllowComments);
        // a post without tags gets an empty string rather than null
        Assert.Equal("Caring for wool & merino", Assert.Single(posts, post => post.Tags == string.Empty).Title);

        //the draft is kept offline
        Assert.Equal(PostMigrator.HiddenPostEndDateUtc, Assert.Single(posts, post => post.Title == "Autumn collection preview").EndDateUtc);

        //the held comment waits for approval; each author is a guest
        var comments = GetAll<BlogComment>();
        // 4 comments in all, 3 of them on the hike post
        Assert.Equal(4, comments.Length);
        Assert.Equal(3, comments.Count(comment => comment.BlogPostId == hike.Id));
        Assert.False(Assert.Single(comments, comment => comment.CommentText == "Buy now at my site.").IsApproved);
        // as many distinct CustomerId values as comments, so no two comments share a customer
        Assert.Equal(4, comments.Select(comment => comment.CustomerId).Distinct().Count());

        var terms = GetAll<MigrationMap>().Where(map => map.EntityType is WooEntityType.PostCategory or WooEntityType.PostTag or WooEntityType.Author).ToArray();
        // 7 map rows across post categories, post tags and authors
        Assert.Equal(7, terms.Length);
        // a tag's map row keeps the shop's old path and, in ExtraJson, the blog tag URL that menus
        // and redirects point to
        Assert.Contains(terms, map => map.SourceKey == "posttag:4" && map.SourcePath == "/tag/hiking" && map.ExtraJson.Contains("\"url\":\"/blog/tag/Hiking\""));
    }

    [Fact]
    public void PoliciesFillTheBuiltInTopics()
    {
        var topics = GetAll<Topic>();
        // the shop's policy texts land in the store's built-in ConditionsOfUse and PrivacyInfo
        // topics
        Assert.Contains("These terms apply to every order", Assert.Single(topics, topic => topic.SystemName == "ConditionsOfUse").Body);
        Assert.Contains("We keep only what an order needs", Assert.Single(topics, topic => topic.SystemName == "PrivacyInfo").Body);

        //the built-in topics stay the store's own, and an unmapped topic under the policy's own system name is left alone
        Assert.All(GetAll<MigrationMap>().Where(map => map.EntityType == WooEntityType.Policy), map => Assert.False(map.CreatedByPlugin));
        // the topic inserted in InitializeAsync keeps its own body
        Assert.Equal("<p>Our own summary.</p>", Assert.Single(topics, topic => topic.SystemName == "PrivacyPolicy").Body);
    }

    [Fact]
    public void MenusLinkTheImportedContent()
    {
        //without the WordPress user the step is left out, saying what it needs
        Assert.Contains(GetAll<MigrationLog>(), log => log.RunId == _shop.AnonymousRunId && log.Message.Contains("recommends WordPressAuth —"));

        var menus = GetAll<Menu>();
        var header = Assert.Single(menus, menu => menu.Name == "Header navigation");
        Assert.Equal((int)MenuType.Main, header.MenuTypeId);
        Assert.Equal((int)MenuType.Footer, Assert.Single(menus, menu => menu.Name == "Footer links").MenuTypeId);

        //the theme location decides where a menu goes
        var explore = Assert.Single(menus, menu => menu.Name == "More to explore");
        // compares type and published flag as one tuple
        Assert.Equal(((int)MenuType.Footer, true), (explore.MenuTypeId, explore.Published));

        var items = GetAll<MenuItem>();
        // fails unless exactly one item has the title
        MenuItem Item(string title) => Assert.Single(items, item => item.Title == title);

        // 11 menu items across all the imported menus
        Assert.Equal(11, items.Length);
        // Bags is nested under Shop
        Assert.Equal(Item("Shop").Id, Item("Bags").ParentId);
        Assert.Equal(MenuItemType.Category, Item("Bags").MenuItemType);
        Assert.Equal(MenuItemType.Product, Item("Canvas Tote").MenuItemType);
        Assert.Equal(MenuItemType.TopicPage, Item("About us").MenuItemType);
        // a menu item for the post category "guides" points to the blog tag URL, as the redirect
        // for "/category/guides" does
        Assert.Equal("/blog/tag/Guides", Item("Journal").Url);
        Assert.Equal("/packing-for-a-weekend-hike", Item("Weekend hike").Url);
        Assert.Equal("/blog/tag/Hiking", Item("Hiking").Url);
        Assert.Equal("https://maps.example.org/", Item("Trail maps").Url);

        //a blog tag that was not imported links where its old address leads
        Assert.Equal("/blog/tag/trail-running", Item("Trail running").Url);
    }

    [Fact]
    public void RedirectsCoverRulesFixedPathsAndOldUrls()
    {
        // ToDictionary throws on a repeated SourcePath, so this also checks there is one redirect
        // row per path
        var redirects = GetAll<MigrationRedirect>().ToDictionary(redirect => redirect.SourcePath);

        Assert.Equal("/canvas-tote", redirects["/old-tote"].TargetUrl);
        // "/old-tote" carries its own 301, the row status the settings test later relies on
        Assert.Equal(301, redirects["/old-tote"].StatusCode);
        // "/sale" keeps 302 as its status
        Assert.Equal(302, redirects["/sale"].StatusCode);
        Assert.Equal("/productsearch", redirects["/shop"].TargetUrl);
        Assert.Equal("/packing-for-a-weekend-hike", redirects["/2025/03/packing-for-a-weekend-hike"].TargetUrl);
        Assert.Equal("/conditions-of-use", redirects["/terms-and-conditions"].TargetUrl);
        Assert.Equal("/blog/tag/Guides", redirects["/category/guides"].TargetUrl);
        Assert.Equal("/blog/tag/Hiking", redirects["/tag/hiking"].TargetUrl);
        // author pages have no page of their own here and go to the blog
        Assert.Equal("/blog", redirects["/author/mara"].TargetUrl);
        // the redirect built from the product's map row in AddProductAsync
        Assert.Equal("/canvas-tote", redirects["/product/canvas-tote"].TargetUrl);

        //a login match and a disabled rule are not imported
        Assert.False(redirects.ContainsKey("/members"));
        Assert.False(redirects.ContainsKey("/winter-specials"));
    }

    [Fact]
    public async Task TheHostAnswersTheShopsOldUrls()
    {
        Assert.Equal((HttpStatusCode.MovedPermanently, "/canvas-tote"), await GetAsync("/old-tote"));
        // the target is sent as the rule stores it, "/shop/", without following the separate
        // "/shop" rule in the same response
        Assert.Equal((HttpStatusCode.Redirect, "/shop/"), await GetAsync("/sale"));
        // the path's trailing slash is dropped before matching, and the query keeps orderby while
        // utm_source is removed
        Assert.Equal((HttpStatusCode.MovedPermanently, "/productsearch?orderby=price"), await GetAsync("/shop/?orderby=price&utm_source=mail"));
        // "/terms-and-conditions/" matches the row stored without the trailing slash
        Assert.Equal((HttpStatusCode.MovedPermanently, "/conditions-of-use"), await GetAsync("/terms-and-conditions/"));
        Assert.Equal((HttpStatusCode.MovedPermanently, "/packing-for-a-weekend-hike"), await GetAsync("/2025/03/packing-for-a-weekend-hike/"));
        // a request by post id reaches the same post as its dated path
        Assert.Equal((HttpStatusCode.MovedPermanently, "/packing-for-a-weekend-hike"), await GetAsync("/?p=30"));
        Assert.Equal((HttpStatusCode.MovedPermanently, "/canvas-tote"), await GetAsync("/product/canvas-tote/"));
        Assert.Equal((HttpStatusCode.MovedPermanently, "/"), await GetAsync("/home"));

        //the hit is counted on the row
        Assert.NotEqual(0, GetAll<MigrationRedirect>().Single(redirect => redirect.SourcePath == "/old-tote").HitCount);

        //the store's own addresses and unknown paths pass on
        foreach (var path in new[] { "/admin", "/cart", "/about-us/", "/no-such-page", "/pelnoria" })
            Assert.Equal((HttpStatusCode.NotFound, null), await GetAsync(path));
    }

    [Fact]
    public async Task RedirectRulesFollowTheSettings()
    {
        //a disabled Redirection rule is not followed
        Assert.Null((await GetAsync("/winter-specials")).Location);

        //HEAD is answered, POST passes on
        Assert.Equal(HttpStatusCode.MovedPermanently, (await GetAsync("/shop", HttpMethod.Head)).Status);
        Assert.Null((await GetAsync("/shop", HttpMethod.Post)).Location);

        // the fixture is shared by every test of the class, so the finally block must put these
        // settings back whether or not an assertion fails
        try
        {
            //the setting's status for rows without their own, the query string dropped
            await _shop.SetAsync(settings => (settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (302, false));
            Assert.Equal((HttpStatusCode.Redirect, "/productsearch"), await GetAsync("/shop?orderby=price"));
            // "/old-tote" keeps its own 301 although the default is now 302
            Assert.Equal(HttpStatusCode.MovedPermanently, (await GetAsync("/old-tote")).Status);

            //a language prefix stays in front of the target
            await _shop.SetAsync<LocalizationSettings>(settings => settings.SeoFriendlyUrlsForLanguagesEnabled = true);
            // "/en/shop" matches the "/shop" rule and the target gets "/en" in front, with the 302
            // set above still in force
            Assert.Equal((HttpStatusCode.Redirect, "/en/productsearch"), await GetAsync("/en/shop"));

            //with redirects off nothing is redirected
            await _shop.SetAsync(settings => settings.RedirectsEnabled = false);
            Assert.Null((await GetAsync("/shop")).Location);
        }
        finally
        {
            // restores what the other tests expect: redirects on, 301, query string kept, language
            // URLs off
            await _shop.SetAsync(settings => (settings.RedirectsEnabled, settings.RedirectStatusCode, settings.RedirectPreserveQueryString) = (true, 301, true));
            await _shop.SetAsync<LocalizationSettings>(settings => settings.SeoFriendlyUrlsForLanguagesEnabled = false);
        }
    }
}
