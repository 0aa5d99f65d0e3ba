/*
 * Runs the catalog migration steps end to end against the sample shop through the plugin's job
 * runner and checks the catalog entities, pictures, slugs and links they leave behind. Each test
 * starts a WooShopServer and a TestHost connected to it; RunAsync then creates a run, marks the
 * staged steps as extracted, inserts staging rows built by StageProductsAsync or an inline lambda,
 * and waits for the runner to finish. The rows are the shop's own JSON read over its REST API,
 * sometimes altered with With, so a test can change one field before the load. Results are read
 * back with GetAllAsync and the step counters with StepsAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

/// <summary>
/// The catalog steps (issue 9) on the sample shop, run by the job runner. The products and inventory requests carry status lists whose
/// commas the hidden strings spoil, so the shop refuses them: their loads run from staged rows holding what the extract stores.
/// </summary>
public class CatalogStepsTests
{

    /// <summary>
    /// Connects a new host to the shop with product meta import on and the two meta keys the staged
    /// rows use; change runs last, so a test can override these as well.
    /// </summary>
    private static async Task<TestHost> StartAsync(WooShopServer shop, Action<WooCommerceMigrationSettings> change = null)
    {
        var host = await TestHost.StartAsync();
        await host.ConnectAsync(shop, settings =>
        {
            settings.ImportProductMeta = true;
            // Space separated; StageProductsAsync splits this same setting, so the staged meta
            // rows follow its order.
            settings.ProductMetaKeys = "_fernwood_care _country_of_origin";
            change?.Invoke(settings);
        });
        return host;
    }

    /// <summary>
    /// Reads a collection as the shop serves it
    /// </summary>
    private static async Task<JsonElement[]> ReadAsync(WooShopServer shop, string route)
    {
        // A client of its own with Basic authentication from the test key and secret, so the rows
        // staged are the JSON the shop serves for those credentials.
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(TestHost.ConsumerKey + ":" + TestHost.ConsumerSecret)));
        using var document = JsonDocument.Parse(await client.GetStringAsync(shop.BaseUrl + "/wp-json/wc/v3/" + route));
        // Clone detaches each element from the document, which is disposed when the method
        // returns.
        return document.RootElement.EnumerateArray().Select(item => item.Clone()).ToArray();
    }

    /// <summary>
    /// Sets or replaces one top-level property and serializes the result; strings and numbers
    /// convert to JsonNode implicitly, e.g. With(json, "price", "") leaves an empty price.
    /// </summary>
    private static string With(string json, string name, JsonNode value)
    {
        var node = JsonNode.Parse(json)!;
        node[name] = value;
        return node.ToJsonString();
    }

    /// <summary>
    /// One pending staging row: key becomes SourceKey, parentKey ties a child row to its product's
    /// key, and position becomes SortOrder.
    /// </summary>
    private static MigrationStaging Row(int runId, MigrationStepType step, WooEntityType type, string key, string parentKey, int position, string json) =>
        new() { RunId = runId, StepType = step, EntityType = type, SourceKey = key, ParentKey = parentKey, SortOrder = position, Json = json, Status = StagingStatus.Pending, CreatedOnUtc = DateTime.UtcNow };

    /// <summary>
    /// The rows the Products extract stages for the shop's products (ids), their variations, meta and the shipping classes
    /// </summary>
    private static async Task<List<MigrationStaging>> StageProductsAsync(WooShopServer shop, int runId, WooCommerceMigrationSettings settings, params long[] ids)
    {
        // A meta key's index in this array becomes its row's SortOrder, e.g. _country_of_origin
        // gets 1.
        var keys = settings.ProductMetaKeys.Split(' ');
        // All shipping classes are staged, whichever products are asked for, keyed
        // shippingclass:<id> and ordered by their place in the reply.
        var rows = (await ReadAsync(shop, "products/shipping_classes"))
            .Select((item, index) => Row(runId, MigrationStepType.Products, WooEntityType.ShippingClass, "shippingclass:" + item.GetProperty("id"), null, index, item.GetRawText())).ToList();
        // Positions count only the products kept, in the order the shop lists them, so with two
        // ids the first listed gets 0 and the second 1.
        var position = 0;
        // The status filter is URL-encoded, %2C being the comma, so drafts are listed with
        // published products; only the requested ids are kept.
        foreach (var product in (await ReadAsync(shop, "products?status=publish%2Cdraft")).Where(item => ids.Contains(item.GetProperty("id").GetInt64())))
        {
            var key = "product:" + product.GetProperty("id");
            rows.Add(Row(runId, MigrationStepType.Products, WooEntityType.Product, key, null, position++, product.GetRawText()));
            // Only meta entries whose key is in the setting are staged, as ProductMeta rows keyed
            // product:<id>:<meta key> with the product key as parent.
            rows.AddRange(product.GetProperty("meta_data").EnumerateArray().Where(meta => keys.Contains(meta.GetProperty("key").GetString()))
                .Select(meta => Row(runId, MigrationStepType.ProductMeta, WooEntityType.ProductMeta, key + ":" + meta.GetProperty("key").GetString(), key,
                    Array.IndexOf(keys, meta.GetProperty("key").GetString()), meta.GetRawText())));
            // Variations are read per variable product and staged under its key, with the
            // variation's menu_order as SortOrder.
            if (product.GetProperty("type").GetString() == "variable")
                rows.AddRange((await ReadAsync(shop, $"products/{product.GetProperty("id")}/variations")).Select(variation =>
                    Row(runId, MigrationStepType.Products, WooEntityType.ProductVariation, "variation:" + variation.GetProperty("id"), key, variation.GetProperty("menu_order").GetInt32(), variation.GetRawText())));
        }

        return rows;
    }

    /// <summary>
    /// Creates a run of the steps; the staged steps count as extracted and only load. Starts it as the dashboard does and waits for its end
    /// </summary>
    private static async Task<MigrationRun> RunAsync(TestHost host, Func<int, WooCommerceMigrationSettings, Task<List<MigrationStaging>>> stage,
        MigrationStepType[] staged, params MigrationStepType[] steps)
    {
        int runId;
        await using (var scope = host.CreateScope())
        {
            var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();
            var run = await runService.CreateRunAsync(1, "https://localhost", MigrationRunMode.Import, steps, null, 1);
            runId = run.Id;
            foreach (var stepType in staged)
            {
                // GetOrCreateStepAsync makes the step record before the runner starts, so its
                // status can be set to Extracted now.
                var step = await runService.GetOrCreateStepAsync(runId, stepType);
                step.Status = MigrationStepStatus.Extracted;
                await runService.UpdateStepAsync(step);
            }

            // Rows are built with the settings as stored, so the overrides a test passed to
            // StartAsync shape them; a null stage inserts no rows.
            if (stage != null)
                await scope.ServiceProvider.GetRequiredService<MigrationStagingService>().InsertBatchAsync(
                    await stage(runId, await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<WooCommerceMigrationSettings>()));

            // TryStartAsync must accept the run; the scope used to start it is disposed before the
            // wait.
            Assert.True(await scope.ServiceProvider.GetRequiredService<MigrationJobRunner>().TryStartAsync(runId));
        }

        // Waits outside the scope until the run ends and returns it for the status checks.
        return await host.WaitForRunAsync(runId);
    }

    private static async Task<Dictionary<MigrationStepType, MigrationStep>> StepsAsync(TestHost host, int runId)
    {
        await using var scope = host.CreateScope();
        // Keyed by step type; ToDictionary throws if a run holds two steps of one type.
        return (await scope.ServiceProvider.GetRequiredService<MigrationRunService>().GetStepsAsync(runId)).ToDictionary(step => step.StepType);
    }

    /// <summary>
    /// The five catalog steps; the run also gets a Store step, which the checks below leave out of
    /// the counters.
    /// </summary>
    private static readonly MigrationStepType[] Catalog =
        [MigrationStepType.Categories, MigrationStepType.Brands, MigrationStepType.Products, MigrationStepType.Reviews, MigrationStepType.ProductMeta];

    [Fact]
    public async Task CatalogImportLeavesTheShopsCatalogAndASecondRunChangesNothing()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await StartAsync(shop);
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<Menu>>().InsertAsync(new Menu { Name = "Categories", MenuTypeId = (int)MenuType.Categories, DisplayAllCategories = true });

        // Products 40, 41 and 44 to 47 are staged and only Products is marked extracted; the other
        // steps in Catalog extract for themselves.
        var run = await RunAsync(host, (runId, settings) => StageProductsAsync(shop, runId, settings, 40, 41, 44, 45, 46, 47), [MigrationStepType.Products], Catalog);
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        Assert.Equal(shop.BaseUrl, run.SiteUrl);
        // The run records its source as a map row whose extra JSON holds the shop URL.
        Assert.Contains(await host.GetAllAsync<MigrationMap>(), map => map.EntityType == WooEntityType.Source && map.ExtraJson.Contains(shop.BaseUrl));

        //categories with the child under its parent, pictures and slugs; brands as vendors
        var categories = (await host.GetAllAsync<Category>()).ToDictionary(category => category.Name);
        // The child category Hats must be linked to the Clothing row the same run created.
        Assert.Equal(categories["Clothing"].Id, categories["Hats"].ParentCategoryId);
        Assert.True(categories["Bags"].PictureId > 0 && categories["Hats"].PictureId > 0);
        var slugs = await host.GetAllAsync<UrlRecord>();
        Assert.Contains(slugs, slug => slug.EntityName == nameof(Category) && slug.EntityId == categories["Books & Maps"].Id && slug.Slug == "books-maps");
        Assert.True((await host.GetAllAsync<Menu>()).Single().Published);
        var vendors = (await host.GetAllAsync<Vendor>()).ToDictionary(vendor => vendor.Name);
        Assert.True(vendors["Fernwood"].PictureId > 0);

        //products: prices, scheduled sale, stock, categories, brand, tags, pictures, specifications, meta, relations, slugs
        var products = (await host.GetAllAsync<Product>()).ToDictionary(product => product.Name);
        // Six products for six staged ids: variation rows do not become products of their own.
        Assert.Equal(6, products.Count);
        var tote = products["Canvas Tote"];
        var beanie = products["Wool Beanie"];
        Assert.Equal((34.95M, true, 25), (tote.Price, tote.ShowOnHomepage, tote.StockQuantity));
        // The tote's sale price with an end date becomes a tier price of 29.95 beside the regular
        // price of 34.95.
        Assert.Contains(await host.GetAllAsync<TierPrice>(), price => price.ProductId == tote.Id && price.Price == 29.95M && price.EndDateTimeUtc != null);
        // The variable beanie loads as a simple product priced 19 whose stock is managed by
        // attributes.
        Assert.Equal((ProductType.SimpleProduct, 19M, ManageInventoryMethod.ManageStockByAttributes), (beanie.ProductType, beanie.Price, beanie.ManageInventoryMethod));
        Assert.False(products["Leather Wallet"].Published);
        Assert.True(products["Black Forest Trail Map"].DisableBuyButton);
        var guide = products["Black Forest Trail Guide (PDF)"];
        // The downloadable guide: download on, shipping off, 5 downloads allowed and 30 days of
        // expiry.
        Assert.Equal((true, false, 5, 30), (guide.IsDownload, guide.IsShipEnabled, guide.MaxNumberOfDownloads, guide.DownloadExpirationDays));
        // The product's download keeps the shop's file URL rather than a stored copy.
        Assert.EndsWith("/trail-guide.pdf", (await host.GetAllAsync<Download>()).Single(download => download.Id == guide.DownloadId).DownloadUrl);
        Assert.Contains(await host.GetAllAsync<ProductCategory>(), link => link.ProductId == beanie.Id && link.CategoryId == categories["Hats"].Id);
        Assert.Equal(vendors["Fernwood"].Id, tote.VendorId);
        // Three tag mappings counted over all six products.
        Assert.Equal(3, (await host.GetAllAsync<ProductProductTagMapping>()).Length);
        var pictures = (await host.GetAllAsync<Picture>()).ToDictionary(picture => picture.Id);
        // The beanie's pictures in display order are a PNG and then a JPEG, so the shop's image
        // order is kept.
        Assert.Equal(["image/png", "image/jpeg"], (await host.GetAllAsync<ProductPicture>()).Where(picture => picture.ProductId == beanie.Id)
            .OrderBy(picture => picture.DisplayOrder).Select(picture => pictures[picture.PictureId].MimeType));
        var specifications = await host.GetAllAsync<ProductSpecificationAttribute>();
        // The tote gets four specification attributes, one of them its care meta value.
        Assert.Equal(4, specifications.Count(specification => specification.ProductId == tote.Id));
        Assert.Contains(specifications, specification => specification.ProductId == tote.Id && specification.CustomValue == "Wipe clean");
        Assert.Contains(await host.GetAllAsync<RelatedProduct>(), link => link.ProductId1 == tote.Id && link.ProductId2 == products["Hiking Socks"].Id);
        Assert.Contains(await host.GetAllAsync<CrossSellProduct>(), link => link.ProductId1 == tote.Id && link.ProductId2 == beanie.Id);
        Assert.Contains(slugs, slug => slug.EntityName == nameof(Product) && slug.EntityId == beanie.Id && slug.Slug == "wool-beanie");

        //reviews, approved and on hold, with the product totals
        Assert.Equal(3, (await host.GetAllAsync<ProductReview>()).Length);
        // The tote's totals: one approved review rated 5 and one on hold, out of three reviews
        // overall.
        Assert.Equal((1, 5, 1), (tote.ApprovedTotalReviews, tote.ApprovedRatingSum, tote.NotApprovedTotalReviews));

        //a second run finds everything up to date
        var counts = await CountAsync(host);
        run = await RunAsync(host, (runId, settings) => StageProductsAsync(shop, runId, settings, 40, 41, 44, 45, 46, 47), [MigrationStepType.Products], Catalog);
        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // For every step but Store all processed items are skipped, none succeeded or updated; the
        // step type sits in both tuples so a failure names the step.
        Assert.All((await StepsAsync(host, run.Id)).Values.Where(step => step.StepType != MigrationStepType.Store),
            step => Assert.Equal((step.StepType, 0, 0, step.Processed), (step.StepType, step.Succeeded, step.Updated, step.Skipped)));
        Assert.Equal(counts, await CountAsync(host));

        //and a third updates what changed
        run = await RunAsync(host, async (runId, settings) =>
        {
            // The third run stages only the tote (40) and the socks (46); the socks' regular price
            // becomes 15.90 and the tote's care meta becomes a serialized array of two entries,
            // the second null.
            var rows = await StageProductsAsync(shop, runId, settings, 40, 46);
            var socks = rows.Single(row => row.SourceKey == "product:46");
            socks.Json = With(socks.Json, "regular_price", "15.90");
            var care = rows.Single(row => row.SourceKey == "product:40:_fernwood_care");
            care.Json = With(care.Json, "value", "a:2:{s:4:\"care\";s:10:\"Wipe clean\";s:4:\"wash\";N;}");
            return rows;
        }, [MigrationStepType.Products], MigrationStepType.Products, MigrationStepType.ProductMeta);
        var step = (await StepsAsync(host, run.Id))[MigrationStepType.Products];
        // Socks updated, tote skipped; neither counts as a new success.
        Assert.Equal((0, 1, 1), (step.Succeeded, step.Updated, step.Skipped));
        Assert.Equal(15.9M, (await host.GetAllAsync<Product>()).Single(product => product.Name == "Hiking Socks").Price);
        // The serialized meta is flattened into name: value pairs joined by " | ", the null entry
        // giving an empty value.
        Assert.Contains(await host.GetAllAsync<ProductSpecificationAttribute>(), specification => specification.ProductId == tote.Id && specification.CustomValue == "care: Wipe clean | wash: ");
        // Counts unchanged: the updates change rows in place and add none.
        Assert.Equal(counts, await CountAsync(host));
    }

    [Fact]
    public async Task VariablePriceAndSkuShippingOnlyTaxAndBigImageTemplate()
    {
        await using var shop = await WooShopServer.StartAsync();
        // SKU format for variable products; the asserts show {0} filled with the product name.
        await using var host = await StartAsync(shop, settings => settings.ProductSkuForVariable = "WOO-{0}");
        // A big-image template for simple products, inserted before the run; every loaded product
        // is expected to use it.
        var template = new ProductTemplate { Name = "Big image " + (int)ProductType.SimpleProduct, ViewPath = "ProductTemplate.BigImage", DisplayOrder = 50 };
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<ProductTemplate>>().InsertAsync(template);

        //a variable product without a price of its own, and a product taxed on shipping only
        await RunAsync(host, async (runId, settings) =>
        {
            var rows = await StageProductsAsync(shop, runId, settings, 40, 41);
            var beanie = rows.Single(row => row.SourceKey == "product:41");
            // The beanie loses its own price, which makes it 17 after the load instead of the 19
            // seen in the full catalog run.
            beanie.Json = With(beanie.Json, "price", "");
            var tote = rows.Single(row => row.SourceKey == "product:40");
            // Taxed on shipping only, the tote must still not be tax exempt.
            tote.Json = With(tote.Json, "tax_status", "shipping");
            return rows;
        }, [MigrationStepType.Products], MigrationStepType.Products);

        var products = (await host.GetAllAsync<Product>()).ToDictionary(product => product.Name);
        Assert.Equal((17M, "WOO-Wool Beanie"), (products["Wool Beanie"].Price, products["Wool Beanie"].Sku));
        Assert.False(products["Canvas Tote"].IsTaxExempt);
        Assert.All(products.Values, product => Assert.Equal(template.Id, product.ProductTemplateId));
    }

    private static async Task<int[]> CountAsync(TestHost host) =>
    [
        (await host.GetAllAsync<Category>()).Length, (await host.GetAllAsync<Vendor>()).Length, (await host.GetAllAsync<Product>()).Length,
        (await host.GetAllAsync<Picture>()).Length, (await host.GetAllAsync<ProductPicture>()).Length, (await host.GetAllAsync<ProductReview>()).Length,
        (await host.GetAllAsync<ProductSpecificationAttribute>()).Length, (await host.GetAllAsync<RelatedProduct>()).Length, (await host.GetAllAsync<UrlRecord>()).Length
    ];

    [Fact]
    public async Task InventoryRefreshesTheStockOfImportedProducts()
    {
        await using var shop = await WooShopServer.StartAsync();
        // Create-currency mode lets the Store step add the shop's currency, EUR, unpublished.
        await using var host = await StartAsync(shop, settings => settings.UnknownCurrencyMode = UnknownCurrencyMode.CreateCurrency);
        await RunAsync(host, (runId, settings) => StageProductsAsync(shop, runId, settings, 40, 46), [MigrationStepType.Products], MigrationStepType.Products);

        //the Store step created the shop's currency, unpublished
        Assert.Contains(await host.GetAllAsync<Currency>(), currency => currency.CurrencyCode == "EUR" && !currency.Published);

        //a standalone inventory run with the stock the shop now reports
        await host.SetAsync<WooCommerceMigrationSettings>(settings => settings.ImportProducts = false);

        // Inventory rows are built from the live product list, ids 40 and 46 only, with stock set
        // to 18 for the tote and 0 for the socks.
        var run = await RunAsync(host, async (runId, _) => (await ReadAsync(shop, "products")).Where(item => item.GetProperty("id").GetInt64() is 40 or 46).Select((item, index) =>
            Row(runId, MigrationStepType.Inventory, WooEntityType.Product, "product:" + item.GetProperty("id"), null, index,
                With(item.GetRawText(), "stock_quantity", item.GetProperty("id").GetInt64() == 40 ? 18 : 0))).ToList(), [MigrationStepType.Inventory], MigrationStepType.Inventory);

        var step = (await StepsAsync(host, run.Id))[MigrationStepType.Inventory];
        // The step completes with one product updated and one skipped.
        Assert.Equal((MigrationStepStatus.Completed, 1, 1), (step.Status, step.Updated, step.Skipped));
        var tote = (await host.GetAllAsync<Product>()).Single(product => product.Name == "Canvas Tote");
        Assert.Equal(18, tote.StockQuantity);
        // The history entry holds the change from the first run's 25 to 18, i.e. -7.
        Assert.Contains(await host.GetAllAsync<StockQuantityHistory>(), entry => entry.ProductId == tote.Id && entry.QuantityAdjustment == -7);
    }

    [Fact]
    public async Task SkipRules()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await StartAsync(shop, settings =>
        {
            // Drafts off and no brand mode, so the draft product is skipped and no brands are
            // read.
            settings.ImportDraftProducts = false;
            settings.BrandMode = BrandMode.None;
        });

        //a draft product and a grouped one
        var run = await RunAsync(host, async (runId, settings) =>
        {
            var rows = await StageProductsAsync(shop, runId, settings, 40, 45);
            var tote = rows.Single(row => row.SourceKey == "product:40");
            // A grouped_products list on the tote makes it a grouped product, which the load skips
            // with a warning.
            tote.Json = With(tote.Json, "grouped_products", new JsonArray(46));
            return rows;
        }, [MigrationStepType.Products], Catalog);

        var steps = await StepsAsync(host, run.Id);
        // Both products are skipped and none succeeds, so no product rows exist.
        Assert.Equal((0, 2), (steps[MigrationStepType.Products].Succeeded, steps[MigrationStepType.Products].Skipped));
        Assert.Empty(await host.GetAllAsync<Product>());
        Assert.Contains(await host.GetAllAsync<MigrationLog>(), log => log.LogLevel == MigrationLogLevel.Warning && log.Message.Contains("grouped product"));

        //reviews of products not migrated are skipped; without a brand mode no brand is read
        Assert.Equal((3, 3), (steps[MigrationStepType.Reviews].Extracted, steps[MigrationStepType.Reviews].Skipped));
        Assert.Empty(await host.GetAllAsync<ProductReview>());
        Assert.Equal(0, steps[MigrationStepType.Brands].Extracted);
        Assert.Empty(await host.GetAllAsync<Vendor>());
    }
}
