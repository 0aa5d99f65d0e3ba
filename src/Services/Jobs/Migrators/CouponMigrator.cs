using System.Text;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates WooCommerce coupons into nopCommerce <see cref="Discount"/>s: the coupon code and its constraints, product
/// / category targeting, usage limits, expiry and free shipping.
/// A coupon Woo can grant both a percent discount and free shipping, so a "Free shipping" coupon is migrated as <b>two</b>
/// Discounts sharing the same code — the value one plus a 100 % free-shipping one. The free-shipping Discount is recorded
/// under <c>&lt;key&gt;.shipping</c>.
/// </summary>
public class CouponMigrator : EntityMigratorBase
{
    protected readonly ICategoryService _categoryService;
    protected readonly IDiscountService _discountService;
    protected readonly IProductService _productService;

    public CouponMigrator(MigrationServices services, ICategoryService categoryService, IDiscountService discountService, IProductService productService)
        : base(services)
    {
        _categoryService = categoryService;
        _discountService = discountService;
        _productService = productService;
    }

    public override MigrationStepType StepType => MigrationStepType.Coupons;

    #region ExtractAsync
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var count = await ExtractPagedAsync(context, WooFamily.Coupon, SourceFilter.None,
            (item, position) => Task.FromResult<IList<MigrationStaging>>(
                [NewRow(context, WooEntityType.Coupon, WooKey.For("code", WooJson.Long(item, "id") ?? 0), null, position, item.GetRawText())]));

        await EndExtractAsync(context, count);
    }
    #endregion

    #region LoadAsync
    public override async Task LoadAsync(MigrationContext context)
    {
        await _services.MapService.PreloadAsync(context.StoreId, WooEntityType.Product);
        await _services.MapService.PreloadAsync(context.StoreId, WooEntityType.Category);

        await LoadRootsAsync(context, [WooEntityType.Coupon], WooCommerceMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadCouponAsync(context, row, json));
    }

    /// <summary>
    /// Builds a human-readable migration note from the coupon constraints.
    /// </summary>
    protected static string Describe(JsonElement coupon)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"WooCommerce coupon #{WooJson.Long(coupon, "id")} — {WooJson.Str(coupon, "discount_type")} = {WooJson.Str(coupon, "amount")}.");

        if (!string.IsNullOrWhiteSpace(WooJson.Str(coupon, "description")))
        {
            sb.AppendLine($"Description: {HtmlHelper.SingleLine(WooJson.Str(coupon, "description"))}");
        }

        sb.AppendLine($"Usage: {WooJson.Int(coupon, "usage_count") ?? 0} used so far, {WooJson.Arr(coupon, "used_by").Count()} customer(s) have redeemed it.");

        if ((WooJson.Dec(coupon, "minimum_amount") ?? 0) > 0) sb.AppendLine($"Minimum spend: {WooJson.Str(coupon, "minimum_amount")}.");
        if ((WooJson.Dec(coupon, "maximum_amount") ?? 0) > 0) sb.AppendLine($"Maximum spend: {WooJson.Str(coupon, "maximum_amount")}.");
        if (WooJson.Bool(coupon, "individual_use", false)) sb.AppendLine("Not combinable with other coupons (individual use).");

        if (WooJson.Ids(coupon, "product_ids").Any())
            sb.AppendLine($"Applies to product(s): {string.Join(", ", WooJson.Ids(coupon, "product_ids"))}.");

        if (WooJson.Ids(coupon, "excluded_product_ids").Any())
            sb.AppendLine($"Does not apply to product(s): {string.Join(", ", WooJson.Ids(coupon, "excluded_product_ids"))}.");

        if (WooJson.Strings(coupon, "product_categories").Any())
            sb.AppendLine($"Applies to category(ies): {string.Join(", ", WooJson.Strings(coupon, "product_categories"))}.");

        if (WooJson.Str(coupon, "discount_type") == "fixed_product")
            sb.AppendLine("Fixed discount was applied per product.");

        if (WooJson.Str(coupon, "discount_type") == "fixed_cart" && (WooJson.Ids(coupon, "product_ids").Any() || WooJson.Ids(coupon, "product_categories").Any()))
        {
            sb.AppendLine($"Fixed-cart discount was limited to product(s) {string.Join(", ", WooJson.Ids(coupon, "product_ids"))} / category(ies) {string.Join(", ", WooJson.Ids(coupon, "product_categories"))}: a nopCommerce order discount excludes the other line items from its side of the calculation, so the net order total comes out the same, but per-line tax and report figures can diverge from WooCommerce.");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Applies the product / category targeting of the coupon to a saved discount, skipping mappings that already exist.
    /// </summary>
    protected async Task SaveAssignmentsAsync(MigrationContext context, Discount discount, JsonElement coupon)
    {
        if (discount.DiscountType == DiscountType.AssignedToSkus)
        {
            foreach (var wooId in WooJson.Ids(coupon, "product_ids"))
            {
                var map = await _services.MapService.GetAsync(context.StoreId, WooKey.For("product", wooId))
                          ?? await _services.MapService.GetAsync(context.StoreId, WooKey.For("variation", wooId));

                // an unmigrated product drops out of the mapping
                var productId = map == null ? 0 : map.NopEntityName == nameof(Product) ? map.NopEntityId : map.ParentNopEntityId;
                if (productId != 0 && await _productService.GetDiscountAppliedToProductAsync(productId, discount.Id) == null)
                {
                    await _productService.InsertDiscountProductMappingAsync(new DiscountProductMapping { DiscountId = discount.Id, EntityId = productId });
                }
            }
        }
        else if (discount.DiscountType == DiscountType.AssignedToCategories)
        {
            foreach (var wooId in WooJson.Ids(coupon, "product_categories"))
            {
                var categoryId = await _services.MapService.GetNopIdAsync(context.StoreId, WooKey.For("category", wooId));
                if (categoryId != 0 && await _categoryService.GetDiscountAppliedToCategoryAsync(categoryId, discount.Id) == null)
                {
                    await _categoryService.InsertDiscountCategoryMappingAsync(new DiscountCategoryMapping { DiscountId = discount.Id, EntityId = categoryId });
                }
            }
        }
    }

    /// <summary>
    /// Saves one nopCommerce <see cref="Discount"/> built from a Woo coupon, keyed by <paramref name="key"/>. A coupon Woo grants
    /// free shipping on top of a percent or fixed discount is migrated as two Discounts sharing the same code — the value one plus
    /// a 100 % free-shipping one (<paramref name="freeShippingOnly"/>) — so the customer still gets the percentage and gets the
    /// shipping waived too; nopCommerce has no combined coupon type.
    /// </summary>
    protected async Task<(Discount Discount, bool IsNew)> SaveDiscountAsync(MigrationContext context, JsonElement coupon, string key, bool freeShippingOnly)
    {
        var code = WooJson.Str(coupon, "code")?.Trim() ?? key;

        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var discount = map == null ? null : await _discountService.GetDiscountByIdAsync(map.NopEntityId);
        var isNew = discount == null;
        discount ??= new Discount();

        if (code.Length > 100)
        {
            await WarnAsync(context, $"Coupon code \"{code}\" is longer than the 100 characters nopCommerce allows — it was shortened.", WooEntityType.Coupon, key);
        }

        // the admin grid lists the Name only, so the label carries the code plus the coupon's description
        var excerpt = HtmlHelper.SingleLine(WooJson.Str(coupon, "description"));

        var baseName = string.IsNullOrWhiteSpace(excerpt) || string.Equals(excerpt, code, StringComparison.OrdinalIgnoreCase)
            ? code
            : $"{code} — {excerpt}";

        // the shipping-part discount is told apart by its name, while its coupon code stays the same as the value one's
        discount.Name = CommonHelper.EnsureMaximumLength(freeShippingOnly ? $"{code} (Free shipping)" : baseName, 200);
        discount.RequiresCouponCode = true;
        discount.CouponCode = CommonHelper.EnsureMaximumLength(code, 100);
        discount.AdminComment = Describe(coupon);

        discount.StartDateUtc = WooJson.Date(coupon, "date_created");
        var expiry = WooJson.Date(coupon, "date_expires");
        discount.EndDateUtc = expiry;
        discount.IsActive = !expiry.HasValue || expiry.Value > DateTime.UtcNow;

        discount.IsCumulative = !WooJson.Bool(coupon, "individual_use", false);

        var maximumQuantity = WooJson.Int(coupon, "limit_usage_to_x_items");
        discount.MaximumDiscountedQuantity = maximumQuantity is > 0 ? maximumQuantity.Value : null;
        discount.VendorId = null;
        discount.AppliedToSubCategories = true;

        var usageLimit = WooJson.Int(coupon, "usage_limit");
        var usageLimitPerUser = WooJson.Int(coupon, "usage_limit_per_user");
        if (usageLimit is > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesOnly;
            discount.LimitationTimes = usageLimit.Value;
        }
        else if (usageLimitPerUser is > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesPerCustomer;
            discount.LimitationTimes = usageLimitPerUser.Value;
        }
        else
        {
            discount.DiscountLimitation = DiscountLimitationType.Unlimited;
            discount.LimitationTimes = 0;
        }

        var type = WooJson.Str(coupon, "discount_type");
        var amount = WooJson.Dec(coupon, "amount") ?? 0;

        discount.MaximumDiscountAmount = null;

        if (freeShippingOnly)
        {
            discount.DiscountType = DiscountType.AssignedToShipping;
            discount.UsePercentage = true;
            discount.DiscountPercentage = 100;
            discount.DiscountAmount = 0;
        }
        else
        {
            // any type ending in 'percent' is a percentage; percentages and 'fixed_product' target the coupon's products or
            // categories when it has them, everything else applies to the order subtotal
            var percent = type is not null && type.EndsWith("percent", StringComparison.OrdinalIgnoreCase);
            var perProductLine = percent || type == "fixed_product";

            var productIds = WooJson.Ids(coupon, "product_ids");
            var categoryIds = WooJson.Ids(coupon, "product_categories");

            discount.DiscountType = perProductLine && productIds.Any()
                ? DiscountType.AssignedToSkus
                : perProductLine && categoryIds.Any()
                    ? DiscountType.AssignedToCategories
                    : DiscountType.AssignedToOrderSubTotal;

            if (type != "percent" && type != "fixed_cart" && type != "fixed_product")
            {
                await WarnOnceAsync(context, "CouponType:" + type, $"Coupon discount type \"{type}\" is not one nopCommerce has — it was migrated as a {(percent ? "percentage" : "fixed amount")} discount ({(perProductLine ? "per product line" : "off the whole order")}).");
            }

            if (type == "fixed_product" && discount.DiscountType == DiscountType.AssignedToOrderSubTotal)
            {
                await WarnAsync(context, $"Coupon \"{code}\" was assigned to the order subtotal because it has no supported product/category scope.", WooEntityType.Coupon, key);
            }

            if (percent)
            {
                discount.UsePercentage = true;
                discount.DiscountPercentage = Math.Round(amount, 4);
                discount.DiscountAmount = 0;
            }
            else
            {
                discount.UsePercentage = false;
                discount.DiscountAmount = await ToPrimaryAsync(context, amount);
                discount.DiscountPercentage = 0;
            }
        }

        if (isNew)
        {
            await _discountService.InsertDiscountAsync(discount);

            // a shipping-part key is recorded with the suffixed code
            var secondary = key.EndsWith(".shipping", StringComparison.Ordinal);
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Coupon, key, nameof(Discount), discount.Id, context.Run.Id,
                true, secondary ? code.ToLowerInvariant() + ".shipping" : code.ToLowerInvariant());
        }
        else
        {
            await _discountService.UpdateDiscountAsync(discount);
        }

        if (!freeShippingOnly)
        {
            await SaveAssignmentsAsync(context, discount, coupon);
        }

        return (discount, isNew);
    }

    protected async Task<LoadResult> LoadCouponAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        var code = WooJson.Str(json, "code")?.Trim();
        if (string.IsNullOrEmpty(code))
        {
            return LoadResult.Skipped("Coupon had no code.");
        }

        var expiry = WooJson.Date(json, "date_expires");
        if (!settings.ImportExpiredCoupons && expiry is not null && expiry < DateTime.UtcNow)
        {
            return LoadResult.Skipped("Expired coupon.");
        }

        var type = WooJson.Str(json, "discount_type");
        if (type is "fixed_cart" or "fixed_product" && (WooJson.Dec(json, "amount") ?? 0) > 0 && IsCurrencyBlocked(context))
        {
            return LoadResult.Skipped("Skipped: coupon amount is fixed in a different currency and there is no Converter with an exchange rate — it was not migrated with the wrong value.");
        }

        var hash = MigrationMapService.GetContentHash(row.Json);
        var modifiedAt = WooJson.Date(json, "date_modified");

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var existing = map == null ? null : await _discountService.GetDiscountByIdAsync(map.NopEntityId);

        if (existing != null && !ShouldUpdate(context, map, modifiedAt, hash))
        {
            return LoadResult.Skipped(null, map.NopEntityId);
        }

        // a coupon Woo grants free shipping on top of a percent or fixed discount is migrated as two Discounts sharing the same
        // code — the value one plus a 100 % free-shipping one — because nopCommerce has no combined coupon type; a free-shipping-only
        // coupon (amount 0) is one free-shipping Discount
        var freeShipping = WooJson.Bool(json, "free_shipping", false);
        var amount = WooJson.Dec(json, "amount") ?? 0;
        var shippingKey = row.SourceKey + ".shipping";
        var shippingSaved = false;

        (Discount Discount, bool IsNew) saved;
        if (freeShipping && amount == 0)
        {
            saved = await SaveDiscountAsync(context, json, row.SourceKey, true);
        }
        else
        {
            saved = await SaveDiscountAsync(context, json, row.SourceKey, false);
            if (freeShipping)
            {
                var shipping = await SaveDiscountAsync(context, json, shippingKey, true);
                await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Coupon, shippingKey, nameof(Discount), shipping.Discount.Id, context.Run.Id,
                    shipping.IsNew || ((await _services.MapService.GetAsync(context.StoreId, shippingKey))?.CreatedByPlugin ?? true), code.ToLowerInvariant() + ".shipping");
                shippingSaved = true;
            }
        }

        if (!shippingSaved)
        {
            // a coupon may have lost its free shipping in the WooCommerce data since the last migration — deactivate the
            // shipping-part discount left over from then, but only when the plugin created it (never a merchant's own discount)
            var shippingMap = await _services.MapService.GetAsync(context.StoreId, shippingKey);
            var oldShipping = shippingMap?.CreatedByPlugin == true
                ? await _discountService.GetDiscountByIdAsync(shippingMap.NopEntityId)
                : null;

            if (oldShipping is { IsActive: true })
            {
                oldShipping.IsActive = false;
                await _discountService.UpdateDiscountAsync(oldShipping);
                await LogAsync(context, MigrationLogLevel.Info, $"Coupon \"{code}\" is no longer migrated with free shipping, so its free-shipping discount was deactivated in nopCommerce.", null, WooEntityType.Coupon, shippingKey, oldShipping.Id);
            }
        }

        await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Coupon, row.SourceKey, nameof(Discount), saved.Discount.Id, context.Run.Id,
            map?.CreatedByPlugin ?? true, code.ToLowerInvariant(), 0, modifiedAt, hash);

        return saved.IsNew ? LoadResult.Inserted(saved.Discount.Id) : LoadResult.Updated(saved.Discount.Id);
    }
    #endregion
}
