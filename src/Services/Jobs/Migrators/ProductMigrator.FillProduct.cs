/*
 * Copies a WooCommerce product's JSON onto a Nop Product without saving it: name, descriptions,
 * SEO fields, admin comment, prices, type, SKU, tax, shipping, quantity limits and template.
 * Published, display order and homepage are written only for new products or when overwriting is
 * enabled, and defaults such as stock display and creation date only for new ones. The caller
 * inserts or updates the product. The sale part of the price is left to the tier price step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{

    public virtual async Task FillProductAsync(
        MigrationContext context,
        Product product,
        JsonElement json,
        IList<(string Key, JsonElement Json)> variations,
        bool isNew)
    {
        var settings = context.Settings;
        var rawType = WooJson.Str(json, "type");
        // The name is read from "Name" before "name", HTML-decoded, made single-line and cut to
        // 400 characters. This single-line form also feeds the description cleaning and the meta
        // title.
        var rawName = System.Net.WebUtility.HtmlDecode(WooJson.Str(json, "Name")
            ?? WooJson.Str(json, "name") ?? "");
        var name = HtmlHelper.SingleLine(rawName);
        product.Name = CommonHelper.EnsureMaximumLength(name, 400);
        var fullDescription = await CleanHtmlAsync(context, WooJson.Str(json, "description"), name);
        // WooCommerce subscription fields - Billable Length, Period and Trial. Appended to the description.
        if (rawType == "subscription" && !string.IsNullOrEmpty(WooJson.Str(json, "Abo-Länge")))
        {
            // An empty period falls back to "months". Both values are HTML-encoded before being
            // appended.
            var period = string.IsNullOrWhiteSpace(WooJson.Str(json, "Abo-Zeitraum")) ? "months" : WooJson.Str(json, "Abo-Zeitraum");
            fullDescription += $"<p><strong>{System.Net.WebUtility.HtmlEncode(WooJson.Str(json, "Abo-Länge"))} {System.Net.WebUtility.HtmlEncode(period)}</strong></p>";
        }
        product.FullDescription = fullDescription;
        var shortText = await CleanHtmlAsync(context, WooJson.Str(json, "short_description"), name);
        // A generated short description is the plain text of the full description, truncated to
        // 400 characters and re-encoded.
        if (string.IsNullOrWhiteSpace(shortText) && settings.GenerateShortDescription)
            shortText = HtmlHelper.Encode(HtmlHelper.Truncate(HtmlHelper.TextFromHtml(fullDescription), 400));
        product.ShortDescription = shortText;
        product.MetaTitle = CommonHelper.EnsureMaximumLength(
            WooJson.Str(json, "seo_title") ?? name, 400);
        // Without an SEO description, the meta description is taken from the short description
        // (which may be the generated one) as a single line of at most 400 characters.
        product.MetaDescription = WooJson.Str(json, "seo_description")
            ?? HtmlHelper.Truncate(HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(shortText)), 400);
        product.MetaKeywords = null;
        // Greyed-out analytics / reporting properties -> audit comment.
        var shippingClasses = settings.ImportShippingClassesAsSpecification
            ? await GetShippingClassesAsync(context)
            : new Dictionary<long, string>();
        // When shipping classes are not imported the dictionary is empty, so the raw
        // "shipping_class" string is used.
        var shippingClassId = WooJson.Long(json, "shipping_class_id") ?? 0;
        var shippingClassName = shippingClassId > 0 && shippingClasses.TryGetValue(shippingClassId, out var shippingClassNameValue)
            ? shippingClassNameValue
            : WooJson.Str(json, "shipping_class");
        product.AdminComment = BuildAdminComment(json, shippingClassName);
        var externalHandling = WooJson.Str(json, "acf_external_handling");
        if (!string.IsNullOrEmpty(externalHandling) && externalHandling != "none")
            await WarnOnceAsync(context, "external_handling", "Products with an external handling setting have been imported without it");
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // Admin-editable / owner-managed display flags: only written when overwriting.
            product.Published = IsPublished(context, json);
            product.DisplayOrder = WooJson.Int(json, "menu_order") ?? 0;
            product.ShowOnHomepage = WooJson.Bool(json, "featured") && settings.FeaturedProductsOnHomepage;
        }
        // Pricing and variable type come from the source.
        if (rawType == "variable")
        {
            // Without a parent price the cheapest variation is used, and a variation without a
            // price counts as 0. Prices 12.50 and 9.99 give 9.99; no variations gives 0.
            product.Price = MoneyHelper.Round(WooJson.Dec(json, "price") ?? variations.Select(variation => WooJson.Dec(variation.Json, "price") ?? 0m).DefaultIfEmpty(0m).Min());
            product.OldPrice = 0m;
        }
        else
        {
            // The sale part is discarded here because SaveScheduledSaleAsync handles it.
            var (amount, compare, _) = GetPrices(context, json);
            product.Price = amount;
            product.OldPrice = compare;
        }
        // Variable products stay simple products; their variants come from SaveCombinationsAsync.
        product.ProductType = rawType == "grouped" ? ProductType.GroupedProduct : ProductType.SimpleProduct;
        // && binds tighter than ||, so subscriptions always lose the buy button, while external
        // products lose it only in the non-purchasable mode.
        product.DisableBuyButton = rawType == "subscription" || rawType == "external" && settings.ExternalProductsMode == ExternalProductsMode.NonPurchasable;
        product.DisableWishlistButton = rawType == "subscription";
        // SKU / GTIN.
        product.Sku = rawType == "variable" && !string.IsNullOrWhiteSpace(settings.ProductSkuForVariable)
            ? CommonHelper.EnsureMaximumLength(
                settings.ProductSkuForVariable.Replace("{0}", WooJson.Str(json, "name") ?? string.Empty, StringComparison.OrdinalIgnoreCase), 400)
            : CommonHelper.EnsureMaximumLength(HtmlHelper.Code(WooJson.Str(json, "sku")), 400);
        // The SKU above uses the variable-product template when one is set, replacing each "{0}"
        // (in any case) with the raw name: "VAR-{0}" with "Shirt" gives "VAR-Shirt". The GTIN,
        // like a plain SKU, is the source code value cut to 400 characters.
        product.Gtin = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(WooJson.Str(json, "external_id")), 400);
        // Tax.
        var taxStatus = WooJson.Str(json, "tax_status") ?? "taxable";
        // A missing status counts as taxable. "shipping" is treated as taxable with a warning, and
        // only "none" clears the tax category.
        product.IsTaxExempt = taxStatus == "none";
        if (taxStatus == "shipping")
            await WarnOnceAsync(context, "taxes", "Migration with Tax Status = 'Shipping only' has been mapped to 'Standard Rate'");
        product.TaxCategoryId = product.IsTaxExempt ? 0
            : await GetTaxCategoryIdAsync(context, WooJson.Str(json, "tax_class"));
        // Shipping.
        var isNotShipped = WooJson.Bool(json, "virtual");
        // Virtual products are never shipped. Otherwise "fee_and_shipping-enabled" decides, and it
        // defaults to enabled.
        product.IsShipEnabled = WooJson.Bool(json, "fee_and_shipping-enabled", !isNotShipped) && !isNotShipped;
        product.IsFreeShipping = false;   // free-shipping tier is set up explicitly, never assumed from source
        product.Weight = await GetWeightAsync(context, WooJson.Dec(json, "weight"));
        product.Length = await GetDimensionAsync(context, WooJson.Dec(json, "dimensions.length"));
        product.Width = await GetDimensionAsync(context, WooJson.Dec(json, "dimensions.width"));
        product.Height = await GetDimensionAsync(context, WooJson.Dec(json, "dimensions.height"));
        // Reviews and inventory.
        product.AllowCustomerReviews = WooJson.Bool(json, "reviews_allowed", true);
        product.OrderMinimumQuantity = 1;
        // Age-gated products are limited to 1 per order; all others to 10000.
        product.OrderMaximumQuantity = WooJson.Bool(json, "agegate", false) ? 1 : 10000;
        product.WarehouseId = settings.DefaultWarehouseId;
        product.UseMultipleWarehouses = false;
        product.LimitedToStores = settings.LimitToTargetStore;
        product.UpdatedOnUtc = WooJson.Date(json, "date_modified") ?? DateTime.UtcNow;
        // Product template selection.
        var templates = await context.GetOrAddAsync("template", async () =>
        {
            // The template list is built once and cached in the context under "template".
            return (IList<ProductTemplate>)await context.ProductTemplateRepository.QueryCached(new Services.Repositories.Query.TemplateQuery()).ToListAsync();
        });
        var typeId = ((int)product.ProductType).ToString(CultureInfo.InvariantCulture);
        // The BigImage template wins only when its name contains the product type's number.
        // Otherwise the first template whose name contains it is used, then the first template,
        // and finally id 0.
        var template = templates.FirstOrDefault(template => template.ViewPath == "ProductTemplate.BigImage");
        if (template == null || !template.Name.Contains(typeId))
            template = templates.FirstOrDefault(template => template.Name.Contains(typeId)) ?? templates.FirstOrDefault();
        product.ProductTemplateId = template?.Id ?? 0;
        // These defaults are set only on creation, so later runs keep any changes made in Nop.
        if (isNew)
        {
            product.VisibleIndividually = true;
            product.LowStockActivity = LowStockActivity.Nothing;
            product.NotifyAdminForQuantityBelow = 1;
            product.MinStockQuantity = 0;
            product.DisplayStockAvailability = true;
            product.DisplayStockQuantity = false;
            product.MarkAsNew = false;
            product.SubjectToAcl = false;
            product.Deleted = false;
            product.CreatedOnUtc = WooJson.Date(json, "date_created") ?? DateTime.UtcNow;
        }
    }

}
