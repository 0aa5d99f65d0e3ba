/*
 * Drives the plugin's admin controllers over HTTP through a TestHost client, as a browser would,
 * and checks both the returned HTML or JSON and what ends up in the settings store or database.
 * Configuration posts go through GetFormAsync, which scrapes the current form so every post
 * carries the fields the page would send, overridden by the test's changes and tagged with the
 * pressed button. Tests that need a shop start a WooShopServer first and save its BaseUrl and the
 * test credentials. Every test starts its own host and disposes it, so tests share no state. The
 * validator test calls ConfigurationValidator directly, one model per rule.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Validators;
using MigrationMap = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.MigrationMap;
using MigrationStepType = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.MigrationStepType;
using WooEntityType = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain.WooEntityType;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using WooCommerce.Stub;
using Xunit;

namespace Tests;

/// <summary>
/// The admin pages as a user runs them: configuration, connection check, log file, dashboard, preview and map
/// </summary>
public class AdminPagesTests
{
    /// <summary>
    /// Route prefixes of the three admin controllers; an action name is appended to each, e.g.
    /// Settings + "Configure" gives /Admin/WooCommerceMigrationSettings/Configure.
    /// </summary>
    private const string Settings = "/Admin/WooCommerceMigrationSettings/";
    private const string Run = "/Admin/WooCommerceMigrationRun/";
    private const string Map = "/Admin/WooCommerceMigrationMap/";

    /// <summary>
    /// Gets the fields the configuration form posts as the browser would send them, with the given changes
    /// </summary>
    private static async Task<List<KeyValuePair<string, string>>> GetFormAsync(HttpClient client, string button, Dictionary<string, string> changes)
    {
        // The page is fetched anew on every call, so the scraped values are the settings saved so
        // far, not the model's defaults.
        var html = await client.GetStringAsync(Settings + "Configure");
        // Keeps only the form holding the save button: LastIndexOf searches backwards from the
        // button for the nearest preceding <form, and the slice ends at the first </form> after
        // it, so other forms on the page contribute no fields.
        var start = html.LastIndexOf("<form", html.IndexOf("name=\"save\""));
        html = html[start..html.IndexOf("</form>", start)];

        var fields = new List<KeyValuePair<string, string>>();
        // Matches single input tags and whole select elements; Singleline lets .*? cross the
        // option lines, and being lazy it stops at the select's own closing tag.
        foreach (Match tag in Regex.Matches(html, "<input [^>]*>|<select [^>]*>.*?</select>", RegexOptions.Singleline))
        {
            // Returns the HTML-decoded value of a double-quoted attribute, or null when the tag
            // lacks it; the \s before the name keeps name= from matching the tail of another
            // attribute such as data-name=.
            string Attribute(string name, string text) =>
                Regex.Match(text, $"\\s{name}=\"([^\"]*)\"") is { Success: true } match ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;

            // A select sends the value of its selected option, or null when none is marked
            // selected because the empty match has no value attribute; an unchecked checkbox sends
            // nothing, as a browser would; any other input sends its value attribute.
            var value = tag.Value.StartsWith("<select")
                ? Attribute("value", Regex.Match(tag.Value, "<option [^>]*selected[^>]*>").Value)
                : tag.Value.Contains("type=\"checkbox\"") && !tag.Value.Contains("checked") ? null : Attribute("value", tag.Value);
            // Unnamed fields and fields without a value are dropped, and names the test changes
            // are skipped here, so each changed field is posted once, with the new value.
            if (Attribute("name", tag.Value) is { } name && value != null && !changes.ContainsKey(name))
                fields.Add(new(name, value));
        }

        // Changes go after the scraped fields; a changed name the form does not contain is still
        // posted.
        fields.AddRange(changes.Select(change => new KeyValuePair<string, string>(change.Key, change.Value)));
        // The pressed button is posted with its name as both key and value, the pair a submit
        // button with that name and value sends.
        fields.Add(new(button, button));
        return fields;
    }

    /// <summary>
    /// Posts the scraped form and requires 200 OK: the tests read results and validation messages
    /// from the re-rendered page, not from a redirect.
    /// </summary>
    private static async Task<string> PostConfigurationAsync(TestHost host, string button, Dictionary<string, string> changes)
    {
        var response = await host.Client.PostAsync(Settings + "Configure", new FormUrlEncodedContent(await GetFormAsync(host.Client, button, changes)));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Reads the stored settings through a fresh scope; storeId 0 loads the values shared by all
    /// stores.
    /// </summary>
    private static async Task<WooCommerceMigrationSettings> LoadSettingsAsync(TestHost host, int storeId = 0)
    {
        await using var scope = host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<WooCommerceMigrationSettings>(storeId);
    }

    /// <summary>
    /// Form changes that enable the plugin against the given shop with the test key; another
    /// secret, as in the connection test, makes the shop refuse the credentials.
    /// </summary>
    private static Dictionary<string, string> ShopSettings(WooShopServer shop, string secret = TestHost.ConsumerSecret) => new()
    {
        ["Enabled"] = "true",
        ["SiteUrl"] = shop.BaseUrl,
        ["ConsumerKey"] = TestHost.ConsumerKey,
        ["ConsumerSecret"] = secret
    };

    /// <summary>
    /// Posts the fields form-encoded and parses the body as JSON without checking the status code,
    /// so a non-JSON reply fails in JsonDocument.Parse.
    /// </summary>
    private static async Task<JsonElement> PostJsonAsync(TestHost host, string url, params (string Name, string Value)[] fields)
    {
        var response = await host.Client.PostAsync(url, new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task ConfigurationPageOpensFromThePluginsUrl()
    {
        // The configuration URL is asked of the plugin itself, so the route it reports is the one
        // checked to serve the form.
        await using var host = await TestHost.StartAsync();
        string url;
        await using (var scope = host.CreateScope())
            url = scope.ServiceProvider.GetRequiredService<WooCommerceMigrationPlugin>().GetConfigurationPageUrl();

        var html = await host.Client.GetStringAsync(url);

        Assert.Contains("name=\"SiteUrl\"", html);
        Assert.Contains("name=\"check-connection\"", html);
        Assert.Contains("Consumer key", html);
    }

    [Fact]
    public async Task SavingStoresTheSettingsAndAMistakeStoresNothing()
    {
        await using var host = await TestHost.StartAsync();

        // The site URL carries a /wp-admin/ path and a trailing slash, which the save reduces to
        // the site root, as the next assertion requires.
        var html = await PostConfigurationAsync(host, "save", new() { ["SiteUrl"] = "https://shop.example/wp-admin/", ["ApiPageSize"] = "50", ["ConsumerKey"] = "ck_1", ["ConsumerSecret"] = "cs_1" });
        Assert.Contains("The settings have been saved.", html);
        var settings = await LoadSettingsAsync(host);
        Assert.Equal("https://shop.example", settings.SiteUrl);
        Assert.Equal(50, settings.ApiPageSize);

        // Two mistakes in one post, an empty URL and a page size of 5, below the 10 to 100 range:
        // both messages appear and none of the posted values is stored, not even the valid
        // consumer key ck_2.
        html = await PostConfigurationAsync(host, "save", new() { ["SiteUrl"] = "", ["ConsumerKey"] = "ck_2", ["ApiPageSize"] = "5" });
        Assert.Contains("Enter the site URL.", html);
        Assert.Contains("Enter a page size from 10 to 100.", html);
        settings = await LoadSettingsAsync(host);
        Assert.Equal(("https://shop.example", "ck_1", 50), (settings.SiteUrl, settings.ConsumerKey, settings.ApiPageSize));
    }

    [Fact]
    public async Task CheckConnectionNamesTheShopOrTheError()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();

        // With the right credentials the page names the shop and its WooCommerce version and shows
        // a row of counts, 4 categories for the sample data.
        var html = await PostConfigurationAsync(host, "check-connection", ShopSettings(shop));
        Assert.Contains("Connected to Fernwood Outfitters (WooCommerce 9.4.2).", html);
        Assert.Matches("<td>Categories</td>\\s*<td>4 </td>", html);

        // Same settings with a wrong secret: the refusal is reported on the page, still with
        // status 200.
        html = await PostConfigurationAsync(host, "check-connection", ShopSettings(shop, "cs_wrong"));
        Assert.Contains("The connection failed: The consumer key or secret was refused:", html);
    }

    [Fact]
    public async Task LogFileIsDownloadedAndCleared()
    {
        await using var host = await TestHost.StartAsync();
        // Logs through the service from the root provider, so the log file holds a line before the
        // download.
        await host.App.Services.GetRequiredService<ZENDATRALogger>().LogMessageAsync("first request");

        var response = await host.Client.GetAsync(Settings + "GetLogFile");
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("first request", await response.Content.ReadAsStringAsync());

        // The client follows the redirect back to Configure, so RequestMessage holds the final URL
        // and the content is the Configure page with the notice.
        response = await host.Client.PostAsync(Settings + "ClearLogFile", null);
        Assert.EndsWith(Settings + "Configure", response.RequestMessage!.RequestUri!.AbsolutePath);
        Assert.Contains("The log file has been cleared.", await response.Content.ReadAsStringAsync());

        // Once the file is cleared, GetLogFile answers with a message in place of the log.
        Assert.Contains("There is no log file yet.", await host.Client.GetStringAsync(Settings + "GetLogFile"));
    }

    [Fact]
    public async Task DashboardListsTheStepsAndPreviewCountsThem()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        // Saves the shop's settings first; the dashboard and preview are expected to reach the
        // shop with them.
        await PostConfigurationAsync(host, "save", ShopSettings(shop));

        var html = await host.Client.GetStringAsync(Run + "Index");
        Assert.Contains("connected to Fernwood Outfitters", html);
        // One Steps checkbox per selectable step, so a step added to
        // MigrationSteps.GetSelectableSteps must also be rendered on the page.
        Assert.Equal(MigrationSteps.GetSelectableSteps().Count(), Regex.Matches(html, "name=\"Steps\"").Count);

        // The step is posted as the integer value of its MigrationStepType, as the Steps checkbox
        // sends it; the reply's counts array holds one entry per step, and Categories should count
        // the shop's 4.
        var preview = await PostJsonAsync(host, Run + "Preview", ("Steps", ((int)MigrationStepType.Categories).ToString()));
        Assert.True(preview.GetProperty("success").GetBoolean());
        var categories = preview.GetProperty("counts").EnumerateArray().Single(count => count.GetProperty("stepTypeId").GetInt32() == (int)MigrationStepType.Categories);
        Assert.Equal(4, categories.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task MapListIsSearchedDeletedAndExported()
    {
        await using var host = await TestHost.StartAsync();
        await using (var scope = host.CreateScope())
        {
            var repository = scope.ServiceProvider.GetRequiredService<IRepository<MigrationMap>>();
            // Three product map rows for store 1 are inserted directly; only blue-shirt and
            // red-shirt contain "shirt".
            foreach (var slug in new[] { "blue-shirt", "red-shirt", "green-hat" })
                await repository.InsertAsync(new MigrationMap { StoreId = 1, EntityType = WooEntityType.Product, SourceKey = "product:" + slug, Slug = slug, NopEntityName = "Product", NopEntityId = 1 });
        }

        Assert.Contains("id=\"search-form\"", await host.Client.GetStringAsync(Map + "List"));

        // The grid posts its search and paging as form fields; the search keeps the two shirt
        // rows, whose ids drive the deletes below.
        var list = await PostJsonAsync(host, Map + "MapList", ("SearchText", "shirt"), ("Page", "1"), ("PageSize", "15"));
        var ids = list.GetProperty("data").EnumerateArray().Select(map => map.GetProperty("id").GetInt32()).ToArray();
        Assert.Equal(2, ids.Length);

        // One row goes through the single delete and the other through the bulk delete, so both
        // actions are covered and only green-hat remains.
        await PostJsonAsync(host, Map + "Delete", ("id", ids[0].ToString()));
        await PostJsonAsync(host, Map + "DeleteSelected", ("selectedIds", ids[1].ToString()));

        // Export with an empty form returns the remaining map rows as CSV.
        var csv = await host.Client.PostAsync(Map + "Export", new FormUrlEncodedContent([]));
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // TrimEnd drops the final newline before the split, leaving a header line and the one
        // green-hat row, whose fields are quoted.
        var lines = (await csv.Content.ReadAsStringAsync()).TrimEnd().Split('\n');
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"green-hat\"", lines[1]);
    }

    [Fact]
    public async Task ValidatorRejectsEachMistake()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        // The validator is built by hand with the host's localization service, outside any HTTP
        // request.
        var validator = new ConfigurationValidator(scope.ServiceProvider.GetRequiredService<ILocalizationService>());
        var valid = new ConfigurationModel
        {
            SiteUrl = "https://shop.example", ConsumerKey = "ck", ConsumerSecret = "cs", ApiPageSize = 100, ReadParallelism = 3, RequestDelayMs = 0,
            SlowResponseMs = 3000, ImageDownloadParallelism = 4, FailOnErrorThresholdPercent = 10, StaleAfterMinutes = 5, PasswordRecoveryBatchSize = 100
        };
        // The baseline must be valid, so each mistake below fails on its one changed value alone.
        Assert.True((await validator.ValidateAsync(valid)).IsValid);

        // Every case copies the valid model with one change and names the single property expected
        // to carry the error; ranges are probed just past their edges, e.g. ReadParallelism 9,
        // RequestDelayMs 10001, SlowResponseMs 499, StaleAfterMinutes 61, and a WordPress user
        // name given alone puts the error on the application password.
        var mistakes = new (ConfigurationModel Model, string Property)[]
        {
            (valid with { SiteUrl = "" }, "SiteUrl"),
            (valid with { SiteUrl = "ftp://shop.example" }, "SiteUrl"),
            (valid with { SiteUrl = "https://shop.example/?q=1" }, "SiteUrl"),
            (valid with { ConsumerSecret = "" }, "ConsumerSecret"),
            (valid with { WordPressUsername = "admin" }, "WordPressApplicationPassword"),
            (valid with { ApiPageSize = 5 }, "ApiPageSize"),
            (valid with { ReadParallelism = 9 }, "ReadParallelism"),
            (valid with { RequestDelayMs = 10001 }, "RequestDelayMs"),
            (valid with { SlowResponseMs = 499 }, "SlowResponseMs"),
            (valid with { ImageDownloadParallelism = 0 }, "ImageDownloadParallelism"),
            (valid with { SkipImagesLargerThanMb = -1 }, "SkipImagesLargerThanMb"),
            (valid with { CategoriesParentCategoryId = -1 }, "CategoriesParentCategoryId"),
            (valid with { DefaultWarehouseId = -1 }, "DefaultWarehouseId"),
            (valid with { PasswordModeId = 20, FixedPassword = "12345" }, "FixedPassword"),
            (valid with { OrdersFromDate = new(2024, 2, 1), OrdersToDate = new(2024, 1, 1) }, "OrdersToDate"),
            (valid with { TermsPageSlug = "legal/terms" }, "TermsPageSlug"),
            (valid with { PrivacyPageSlug = "legal\\privacy" }, "PrivacyPageSlug"),
            (valid with { FailOnErrorThresholdPercent = 101 }, "FailOnErrorThresholdPercent"),
            (valid with { StaleAfterMinutes = 61 }, "StaleAfterMinutes"),
            (valid with { StagingRetentionDays = -1 }, "StagingRetentionDays"),
            (valid with { PasswordRecoveryBatchSize = 0 }, "PasswordRecoveryBatchSize"),
            (valid with { LogRetentionDays = -1 }, "LogRetentionDays")
        };
        // Assert.Single fails when a case gives no error or more than one, so each rule is checked
        // in isolation.
        foreach (var (model, property) in mistakes)
            Assert.Equal(property, Assert.Single((await validator.ValidateAsync(model)).Errors).PropertyName);
    }
}
