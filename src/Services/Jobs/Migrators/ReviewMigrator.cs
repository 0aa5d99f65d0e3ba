/*
 * Copies WooCommerce product reviews into nopCommerce in three phases. Extraction stages approved
 * reviews first and then, only when the run settings allow it, held reviews. Loading turns each
 * staged row into a ProductReview linked to its migrated product and to a guest customer found or
 * created by email, and records the touched product IDs in the context bag. PostLoadAsync then
 * merges those IDs with the parent products of this run's review maps and recalculates each
 * product's rating totals once.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using System.Net;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WooCommerce product reviews into nopCommerce <see cref="ProductReview"/> entries. Loads
/// only approved reviews by default; unapproved reviews are an opt-in via the run settings. The
/// per-product average rating and review totals are recalculated once at the end.
/// </summary>
public class ReviewMigrator : EntityMigratorBase
{
    /// <summary>
    /// Bag key for the set of product IDs whose reviews were inserted or changed during loading;
    /// PostLoadAsync reads it to know which totals to recompute.
    /// </summary>
    protected const string ProductsBagKey = "Reviews.Products";
    protected readonly IProductReviewService _productReviewService;
    protected readonly IProductService _productService;

    public ReviewMigrator(MigrationServices services, IProductReviewService productReviewService, IProductService productService)
        : base(services)
    {
        _productReviewService = productReviewService;
        _productService = productService;
    }

    /// <summary>Loads one product review.</summary>
    protected async Task<LoadResult> LoadReviewAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // A missing product_id becomes 0, and a mapped ID that is not above zero skips the product
        // lookup, so reviews of unmigrated or deleted products are skipped rather than attached
        // elsewhere.
        var productId = WooJson.Long(json, "product_id") ?? 0;
        var productNopId = await _services.MapService.GetNopIdAsync(context.StoreId, WooKey.For(WooFamily.Product, productId));
        var product = productNopId > 0 ? await _productService.GetProductByIdAsync(productNopId) : null;
        if (product is null || product.Deleted)
            return LoadResult.Skipped("Product was not migrated", 0);

        // A missing rating reads as 0, so unrated reviews are logged as a warning and skipped
        // instead of being stored with a rating outside 1 to 5.
        var rating = WooJson.Int(json, "rating") ?? 0;
        if (rating <= 0)
        {
            await LogAsync(context, MigrationLogLevel.Warning,
                $"Review '{row.SourceKey}' of '{product.Name}' has no rating; skipped.",
                entityType: WooEntityType.ProductReview, sourceKey: row.SourceKey, nopEntityId: product.Id);
            return LoadResult.Skipped("No rating", 0);
        }

        // Only the exact status "approved" counts as approved; a held review, or any other status,
        // is stored as unapproved.
        var approved = WooJson.Str(json, "status") == "approved";
        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var review = map is null ? null : await _productReviewService.GetProductReviewByIdAsync(map.NopEntityId);

        var products = await context.GetOrAddAsync(ProductsBagKey, static () => Task.FromResult(new HashSet<int>()));

        if (review is not null)
        {
            // For an already-migrated review, only the approval flag is synced, and only when
            // ShouldUpdate allows it and the flag actually differs; the title, text and rating are
            // never rewritten here.
            if (!ShouldUpdate(context, map!, null, hash) || review.IsApproved == approved)
                return LoadResult.Skipped(null, review.Id);

            review.IsApproved = approved;
            await _productReviewService.UpdateProductReviewAsync(review);
            // Changing approval changes which reviews count toward the product's totals, so the
            // product is queued for recalculation.
            products.Add(product.Id);
            // Passes on the map's existing CreatedByPlugin value so that re-saving the map keeps
            // the original ownership flag.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductReview, row.SourceKey, WooKey.ReviewEntityName,
                review.Id, context.Run.Id, map!.CreatedByPlugin, parentNopEntityId: product.Id, contentHash: hash);
            return LoadResult.Updated(review.Id);
        }

        var reviewer = WebUtility.HtmlDecode(WooJson.Str(json, "author") ?? string.Empty).Trim();
        // Prefers the GMT timestamp, then the local one, and falls back to the current UTC time.
        var createdOn = WooJson.Date(json, "date_created_gmt") ?? WooJson.Date(json, "date_created") ?? DateTime.UtcNow;
        var customer = await GetOrCreateGuestByEmailAsync(context,
            email: WooJson.Str(json, "author_email"),
            name: reviewer,
            firstName: null,
            lastName: null,
            phone: null,
            createdOnUtc: createdOn,
            adminComment: "Guest Customer" + (string.IsNullOrEmpty(reviewer) ? string.Empty : " (" + reviewer + ")"),
            placeholderKey: null);

        var text = HtmlHelper.TextFromHtml(WooJson.Str(json, "content"));
        // The title is the first line of the plain text, truncated to 60 characters; with no text
        // it becomes "Review", or for example "Guest's review" when the reviewer is "Guest".
        var title = HtmlHelper.Truncate(HtmlHelper.SingleLine(text), 60);
        if (string.IsNullOrWhiteSpace(title))
            title = string.IsNullOrEmpty(reviewer) ? "Review" : reviewer + "'s review";

        // The rating is already above zero, so the clamp only caps high values, for example 7
        // becomes 5. An empty body falls back to the title so that ReviewText is never blank.
        review = new ProductReview
        {
            CustomerId = customer.Id,
            ProductId = product.Id,
            StoreId = context.StoreId,
            IsApproved = approved,
            Title = CommonHelper.EnsureMaximumLength(title, 400)!,
            ReviewText = string.IsNullOrWhiteSpace(text) ? title : text,
            Rating = Math.Clamp(rating, 1, 5),
            HelpfulYesTotal = 0,
            HelpfulNoTotal = 0,
            CustomerNotifiedOfReply = false,
            CreatedOnUtc = createdOn
        };

        await _productReviewService.InsertProductReviewAsync(review);
        products.Add(product.Id);

        // Keeps the author, the verified flag and the source status with the map as extra JSON;
        // only some of these values are copied into the review itself.
        var sourceData = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["author"] = reviewer,
            ["verified"] = WooJson.Bool(json, "verified"),
            ["status"] = WooJson.Str(json, "status")
        });
        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductReview, row.SourceKey, WooKey.ReviewEntityName,
            review.Id, context.Run.Id, createdByPlugin: true, parentNopEntityId: product.Id, contentHash: hash, extraJson: sourceData);
        return LoadResult.Inserted(review.Id);
    }



    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Reviews;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // The "UNAPPROVED" cursor marks the approved pass as finished, so a resumed extraction
        // goes straight to the held pass.
        if (context.Step.ExtractCursor?.StartsWith("UNAPPROVED", StringComparison.Ordinal) != true)
        {
            await ExtractPagedAsync(context, WooFamily.Review,
                SourceFilter.Of(("status", "approved")),
                flatten: (item, position) => Task.FromResult<IList<MigrationStaging>>([EntityMigratorBase.NewRow(context, WooEntityType.ProductReview,
                    WooKey.For(WooFamily.Review, WooJson.Long(item, "id") ?? 0), null, position, item.GetRawText())]));
            // The cursor is saved before the held pass starts so that a restart does not fetch
            // approved reviews again.
            context.Step.ExtractCursor = "UNAPPROVED";
            await SaveStepAsync(context);
        }

        if (context.Settings.ImportUnapprovedReviews)
        {
            await ExtractPagedAsync(context, WooFamily.Review,
                SourceFilter.Of(("status", "hold")),
                flatten: (item, position) => Task.FromResult<IList<MigrationStaging>>([EntityMigratorBase.NewRow(context, WooEntityType.ProductReview,
                    WooKey.For(WooFamily.Review, WooJson.Long(item, "id") ?? 0), null, position, item.GetRawText())]),
                cursorPrefix: "UNAPPROVED");
        }

        await EndExtractAsync(context);
    }
    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Product mappings are preloaded once before the batch loop, because LoadReviewAsync
        // resolves a product for every row.
        await _services.MapService.PreloadAsync(context.StoreId, WooEntityType.Product);
        await LoadRootsAsync(context, [WooEntityType.ProductReview], WooCommerceMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadReviewAsync(context, row, json));
    }

    /// <inheritdoc />
    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Recalculate each reviewed product's average rating and review totals once, in the finalize pass.
        if (context.IsDryRun)
            return;

        // Copies the bag's set so that the union below does not change it; a missing or wrongly
        // typed bag entry starts from an empty set.
        var productIds = context.Bag.TryGetValue(ProductsBagKey, out var bag) && bag is HashSet<int> set
            ? new HashSet<int>(set) : [];

        // Pages through this run's review maps by map ID, adding their parent products, so that
        // reviews saved under the run are covered even when the bag lacks them.
        var lastMapId = 0;
        while (true)
        {
            var maps = await _services.MapService.GetForUndoAsync(context.Run.Id, context.StoreId,
                [WooEntityType.ProductReview], lastMapId, WooCommerceMigrationDefaults.LoadBatchDefault);
            if (!maps.Any())
                break;
            productIds.UnionWith(maps.Where(map => map.ParentNopEntityId > 0).Select(map => map.ParentNopEntityId));
            // The last map's ID becomes the cursor for the next page; an empty page ends the loop.
            lastMapId = maps[^1].Id;
        }

        foreach (var productId in productIds)
        {
            await CheckRequestsAsync(context, false);
            var product = await _productService.GetProductByIdAsync(productId);
            // Products that have since been removed or marked deleted are skipped.
            if (product is not null && !product.Deleted)
                await _productReviewService.UpdateProductReviewTotalsAsync(product);
        }
    }
}
