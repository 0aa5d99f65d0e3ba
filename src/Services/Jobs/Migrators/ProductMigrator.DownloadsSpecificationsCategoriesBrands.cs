/*
 * Attaches a WooCommerce product's first downloadable file, its attributes and shipping class (as
 * specification options), its categories and its brands to a Nop product that already has an Id.
 * WooCommerce ids are turned into Nop ids through the migration map table. Each step adds missing
 * links rather than replacing existing ones, so a rerun does not duplicate rows. The download step
 * changes product fields without saving them, so the caller must update the product afterwards;
 * the vendor branch of the brand step saves the product itself.
 */
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Utilities

    /// <summary>
    /// Links the product to its first downloadable file and reuses the Download stored under the
    /// map key while its map row still records the same URL. A product that is not downloadable, or
    /// whose first entry has no file, only has IsDownload cleared; any earlier Download row and map
    /// entry stay in place.
    /// </summary>
    protected async Task SaveDownloadAsync(MigrationContext context, Product product, JsonElement json, string productKey)
    {
        var firstDownload = WooJson.Arr(json, "downloads").FirstOrDefault();
        if (!WooJson.Bool(json, "downloadable") || firstDownload.ValueKind != JsonValueKind.Object || string.IsNullOrWhiteSpace(WooJson.Str(firstDownload, "file")))
        {
            product.IsDownload = false;
            return;
        }

        var url = WooJson.Str(firstDownload, "file").Trim();
        var key = productKey + ":download:" + (WooJson.Str(firstDownload, "id") ?? "0");
        var map = await _services.MapService.GetAsync(context.StoreId, key);
        var download = map == null ? null : await _downloadService.GetDownloadByIdAsync(map.NopEntityId);
        // download can only be non-null when map is, so ExtraJson is read only when a map row
        // exists. A changed URL builds a new Download instead of editing the old one.
        if (download == null || !string.Equals(map.ExtraJson, url, StringComparison.Ordinal))
        {
            // For a path ending "/uploads/My%20Manual.pdf" this gives "My Manual.pdf", which is
            // stored as Filename "My Manual" and Extension ".pdf".
            var fileName = Path.GetFileName(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : url);
            var newDownload = new Download
            {
                DownloadGuid = Guid.NewGuid(),
                UseDownloadUrl = true,
                DownloadUrl = url,
                ContentType = MimeTypes.ApplicationOctetStream,
                Filename = Path.GetFileNameWithoutExtension(fileName),
                Extension = Path.GetExtension(fileName),
                IsNew = true
            };

            if (context.Settings.DownloadableFilesMode == DownloadableFilesMode.DownloadFiles)
            {
                // Credentials go only to URLs that IsSiteUrl accepts. They are sent as a base64
                // "username:password" pair, with the spaces removed from the application password.
                var authHeader = MigrationSettingsService.HasWordPressCredentials(context.Settings) && IsSiteUrl(context, url)
                    ? Convert.ToBase64String(Encoding.UTF8.GetBytes(context.Settings.WordPressUsername.Trim() + ":" + context.Settings.WordPressApplicationPassword.Replace(" ", string.Empty).Trim()))
                    : null;
                var downloaded = await _services.FileDownloader.DownloadFileAsync(url, 0, authHeader, context.CancellationToken);
                // On success the URL is dropped and the fetched bytes, content type and server
                // file name (when one is given) are used. On failure a warning is logged and the
                // URL-only Download is kept.
                if (downloaded.Bytes != null)
                {
                    newDownload.UseDownloadUrl = false;
                    newDownload.DownloadUrl = string.Empty;
                    newDownload.DownloadBinary = downloaded.Bytes;
                    newDownload.ContentType = downloaded.ContentType;
                    newDownload.Filename = Path.GetFileNameWithoutExtension(downloaded.FileName ?? fileName);
                    newDownload.Extension = Path.GetExtension(downloaded.FileName ?? fileName);
                }
                else
                    await WarnAsync(context, $"Downloadable file could not be downloaded from {url} for product \"{product.Name}\". {downloaded.Error}.", WooEntityType.Download, key, product.Id);
            }

            // The new row is inserted before the old one is removed. The old Download is deleted
            // only if the plugin created it.
            await _downloadService.InsertDownloadAsync(newDownload);
            if (download != null && map.CreatedByPlugin)
                await _downloadService.DeleteDownloadAsync(download);
            download = newDownload;
            // Storing the URL in ExtraJson is what lets the next run recognise an unchanged
            // download.
            await _services.MapService.SaveAsync(context.StoreId, WooEntityType.Download, key, "Download", download.Id, context.Run.Id,
                true, null, product.Id, extraJson: url);
        }

        product.IsDownload = true;
        product.DownloadId = download.Id;
        product.DownloadActivationType = DownloadActivationType.WhenOrderIsPaid;
        // A missing or non-positive limit means unlimited downloads, with MaxNumberOfDownloads
        // still set to 10. A limit of 5 gives UnlimitedDownloads false and a maximum of 5.
        var maxDownloads = WooJson.Int(json, "download_limit") ?? -1;
        product.UnlimitedDownloads = maxDownloads <= 0;
        product.MaxNumberOfDownloads = maxDownloads > 0 ? maxDownloads : 10;
        var expireDays = WooJson.Int(json, "download_expiry") ?? -1;
        product.DownloadExpirationDays = expireDays > 0 ? expireDays : null;
        product.HasUserAgreement = false;
    }

    /// <summary>
    /// Global attributes (id above 0) are keyed by id and local ones by trimmed lower-case name, so
    /// "Color " and "color" give the same key.
    /// </summary>
    protected static string GetAttributeKey(JsonElement attribute)
    {
        var id = WooJson.Long(attribute, "id") ?? 0;
        return id > 0
            ? $"ga:{id}"
            : "attribute:name-" + (WooJson.Str(attribute, "name") ?? string.Empty).Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Gathers the wanted options first. Links already present are never updated or removed, so
    /// changed flags or order in the source do not reach options that are already linked.
    /// </summary>
    protected async Task SaveSpecificationsAsync(MigrationContext context, Product product, JsonElement json, string productKey)
    {
        var settings = context.Settings;
        var wanted = new List<(SpecificationAttributeOption Option, bool AllowFiltering, bool ShowOnPage, int DisplayOrder)>();

        if (settings.NonVariationAttributesAsSpecifications)
        {
            var isVariable = WooJson.Str(json, "type") == "variable";
            // For variable products, variation attributes are left to the combinations. For every
            // other type, all attributes qualify.
            foreach (var attribute in WooJson.Arr(json, "attributes").Where(attribute => !isVariable || !WooJson.Bool(attribute, "variation")))
            {
                var name = WooJson.Str(attribute, "name");
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var id = WooJson.Long(attribute, "id") ?? 0;
                var key = id > 0 ? WooKey.For("global-attribute", id) : WooKey.For("attribute", "name-" + name.Trim().ToLowerInvariant());
                var specification = await GetSpecificationAttributeAsync(context, key, WooEntityType.Attribute, name);
                // Filtering is allowed only for global attributes. Visibility follows "visible"
                // (default true) and order follows "position" (default 0).
                foreach (var option in WooJson.Strings(attribute, "options"))
                    wanted.Add((await GetSpecificationOptionAsync(context, specification, option), id > 0, WooJson.Bool(attribute, "visible", true), WooJson.Int(attribute, "position") ?? 0));
            }
        }

        if (settings.ImportShippingClassesAsSpecification)
        {
            var shippingClasses = await GetShippingClassesAsync(context);
            var shippingClassId = WooJson.Long(json, "shipping_class_id") ?? 0;
            // The mapped name is used when the id is known; otherwise the raw "shipping_class"
            // string is used.
            var shippingClass = shippingClassId > 0 && shippingClasses.TryGetValue(shippingClassId, out var mappedName) ? mappedName : WooJson.Str(json, "shipping_class");
            if (!string.IsNullOrWhiteSpace(shippingClass))
            {
                var specification = await GetSpecificationAttributeAsync(context, WooKey.For("shipping-class", "global-attribute"), WooEntityType.ShippingClass, WooCommerceMigrationDefaults.ShippingClassSpecificationAttributeName);
                wanted.Add((await GetSpecificationOptionAsync(context, specification, shippingClass), false, false, 100));
            }
        }

        if (!wanted.Any())
            return;

        // Matching is by option id alone, so an option that is already linked is skipped whatever
        // its flags.
        var existing = await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id, 0);
        foreach (var (option, allowFiltering, showOnPage, displayOrder) in wanted)
            if (!existing.Any(item => item.SpecificationAttributeOptionId == option.Id))
                await _specificationAttributeService.InsertProductSpecificationAttributeAsync(new ProductSpecificationAttribute
                {
                    ProductId = product.Id,
                    AttributeType = SpecificationAttributeType.Option,
                    SpecificationAttributeOptionId = option.Id,
                    AllowFiltering = allowFiltering,
                    ShowOnProductPage = showOnPage,
                    DisplayOrder = displayOrder
                });
    }

    protected async Task SaveCategoriesAsync(MigrationContext context, Product product, JsonElement json)
    {
        var settings = context.Settings;
        var wanted = new Dictionary<int, int>();
        var index = 0;
        // The index counts every entry, unmapped ones included, so [unmapped, mapped to 7] gives
        // {7: 1}. A category listed twice keeps its first position.
        foreach (var category in WooJson.Arr(json, "categories"))
        {
            var categoryId = await _services.MapService.GetNopIdAsync(context.StoreId,
                WooKey.For(WooKey.Category, WooJson.Long(category, "id") ?? 0));
            if (categoryId > 0 && !wanted.ContainsKey(categoryId))
                wanted[categoryId] = index;
            else if (categoryId == 0)
                await WarnOnceAsync(context, "category",
                    "Some product categories were not found in the mapping table and were skipped.");

            index++;
        }

        if (!wanted.Any())
            return;

        // Missing links are inserted. Existing ones change display order only when admin-editable
        // fields may be overwritten, and links absent from the source are kept.
        var existing = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, true);
        foreach (var (categoryId, displayOrder) in wanted)
        {
            var productCategory = existing.FirstOrDefault(item => item.CategoryId == categoryId);
            if (productCategory == null)
                await _categoryService.InsertProductCategoryAsync(new ProductCategory
                    { ProductId = product.Id, CategoryId = categoryId, DisplayOrder = displayOrder, IsFeaturedProduct = false });
            else if (settings.OverwriteAdminEditableFields && productCategory.DisplayOrder != displayOrder)
            {
                productCategory.DisplayOrder = displayOrder;
                await _categoryService.UpdateProductCategoryAsync(productCategory);
            }
        }
    }

    /// <summary>
    /// Brands without a map row or with Nop id 0 are ignored.
    /// </summary>
    protected async Task SaveBrandAsync(MigrationContext context, Product product, JsonElement json)
    {
        var settings = context.Settings;
        if (!settings.ImportBrands || settings.BrandMode == BrandMode.None)
            return;
        var maps = new List<MigrationMap>();
        foreach (var brand in WooJson.Arr(json, "brands"))
        {
            var map = await _services.MapService.GetAsync(context.StoreId,
                WooKey.For("brand", WooJson.Long(brand, "id") ?? 0));
            if (map != null && map.NopEntityId > 0) maps.Add(map);
        }

        if (!maps.Any())
            return;

        if (settings.BrandMode == BrandMode.Vendor)
        {
            // Only the first brand mapped to a Vendor is used. The product is saved here because
            // the caller has already updated it before this step.
            var map = maps.FirstOrDefault(map => map.NopEntityName == nameof(Vendor));
            if (map != null && product.VendorId != map.NopEntityId)
            {
                product.VendorId = map.NopEntityId;
                await _productService.UpdateProductAsync(product);
            }

            return;
        }

        var existing = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true);
        var order = 0;
        // Any mode other than None and Vendor adds manufacturer links. The order advances only on
        // inserts, so with one brand already linked and one new, the new link gets display order
        // 0.
        foreach (var map in maps.Where(map => map.NopEntityName == nameof(Manufacturer)))
            if (!existing.Any(item => item.ManufacturerId == map.NopEntityId))
                await _manufacturerService.InsertProductManufacturerAsync(new ProductManufacturer
                 { ProductId = product.Id, ManufacturerId = map.NopEntityId, IsFeaturedProduct = false, DisplayOrder = order++ });
    }

    #endregion
}
