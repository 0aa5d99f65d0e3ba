/*
 * Attaches templates, pictures and variation data to a nop product during product loading. The
 * template helpers filter templates by product type and then keep or assign one. SaveImagesAsync
 * reuses or downloads pictures by source URL, orders them and removes product pictures that were
 * not reached. MigrateVariationAttributesAsync creates the attributes, mappings and values that
 * MigrateVariationsAndCombinationsAsync later looks up by name to build combinations for each
 * variation; that second method skips attributes that have no mapping, so the first must run
 * before it. Migration maps key both pictures and combinations, so repeated runs reuse what
 * earlier runs created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Constants;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Attachments;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Diagnostics;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    #region Methods

    /// <summary>
    /// A template is compatible unless typeId appears in its comma-separated IgnoredProductTypes,
    /// with entries trimmed and blanks dropped; a null list excludes nothing. Example: "5, 10"
    /// excludes typeId "10" but not "1".
    /// </summary>
    protected virtual async Task<IList<ProductTemplate>> GetCompatibleProductTemplatesAsync(string typeId)
    {
        return (await _productTemplateService.GetAllProductTemplatesAsync())
            .Where(template => !(template.IgnoredProductTypes ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(typeId))
            .ToList();
    }

    /// <summary>
    /// When the product's current template is among the compatible ones, the list narrows to that
    /// single template so ApplyProductTemplate keeps it. Otherwise every compatible template is
    /// returned.
    /// </summary>
    protected virtual IList<ProductTemplate> GetCompatibleProductTemplatesForExistingProduct(IList<ProductTemplate> compatibleTemplates, Product product)
    {
        var assignedTemplate = compatibleTemplates.FirstOrDefault(template => template.Id == product.ProductTemplateId);

        return assignedTemplate is null
            ? compatibleTemplates
            : [assignedTemplate];
    }

    protected virtual void ApplyProductTemplate(Product product, IList<ProductTemplate> compatibleTemplates)
    {
        // With no compatible template, the product keeps whatever template it already has.
        if (compatibleTemplates.Count == 0)
            return;

        // An unset or incompatible template is replaced with the first compatible one.
        if (product.ProductTemplateId == 0 || !compatibleTemplates.Any(template => template.Id == product.ProductTemplateId))
            product.ProductTemplateId = compatibleTemplates[0].Id;
    }

    protected virtual decimal GetLowestVariationPrice(IList<(string Key, JsonElement Data)> variations)
    {
        // A variation without a price (null from WooJson.Dec) counts as 0, so one such variation
        // makes the minimum 0, and an empty list also gives 0. Example: prices 12.50, none and 9
        // give 0.
        return variations.Count == 0
            ? 0
            : variations.Min(variation => WooJson.Dec(variation.Data, Attr.Price).GetValueOrDefault());
    }

    protected virtual async Task<IDictionary<string, int>> SaveImagesAsync(MigrationContext context, Product product, JsonElement source, IList<(string Key, JsonElement Data)> variations)
    {
        var pictures = new Dictionary<string, int>(StringComparer.Ordinal);
        // The result maps each source URL to a nop picture id. A product not yet saved gets an
        // empty map, because product pictures need its id.
        if (product.Id == 0)
            return pictures;

        // Gallery images come first in their source order; only entries with a non-empty URL are
        // kept.
        var images = WooJson.Arr(source, Attr.Images)
            .Select(image => (Url: WooJson.Str(image, Attr.Src), Alt: WooJson.Str(image, Attr.Alt), Name: WooJson.Str(image, Attr.Name)))
            .Where(image => !string.IsNullOrEmpty(image.Url))
            .ToList();

        // Variation images are appended only when their URL is not in the gallery, each distinct
        // URL once. ToList builds this list before AddRange runs, so the check only sees gallery
        // images.
        images.AddRange(variations
            .Select(variation => (Url: WooJson.Str(variation.Data, Attr.ImageSrc), Alt: WooJson.Str(variation.Data, Attr.ImageAlt), Name: WooJson.Str(variation.Data, Attr.ImageName)))
            .Where(image => !string.IsNullOrEmpty(image.Url) && !images.Any(existing => existing.Url == image.Url))
            .GroupBy(image => image.Url)
            .Select(group => group.First())
            .ToList());

        // Attachment maps for every URL are loaded in one batch, so GetMigrationMap below can find
        // pictures that were already imported.
        await LoadMigrationMapsAsync(context, images.Select(image => WooKey.For(MigrationEntity.Attachment, image.Url)));
        var productPictures = await _productService.GetProductPicturesByProductIdAsync(product.Id);
        var current = new HashSet<int>();
        var displayOrder = 0;

        foreach (var image in images)
        {
            var pictureKey = WooKey.For(MigrationEntity.Attachment, image.Url);
            var pictureId = GetMigrationMap(pictureKey)?.NopEntityId ?? 0;

            // Only URLs without a mapped picture are downloaded. A failed download records a
            // diagnostic and skips the image.
            if (pictureId == 0)
            {
                var contentResult = await ProductImageFetcher.FetchAsync(_downloader, image.Url);

                if (!contentResult.Ok || contentResult.Content is null)
                {
                    CollectDiagnostic(Diag.W024Error("picture", (WooJson.Int(source, Attr.Id) ?? 0).ToString(), image.Url, new WebException(contentResult.Error ?? "Failed to download product picture.")));
                    continue;
                }

                // A missing MIME type falls back to PNG. The SEO name comes from the URL, and the
                // alt text and title come from the Woo image.
                var picture = await _pictureService.InsertPictureAsync(
                    contentResult.Content,
                    contentResult.MimeType ?? MimeTypes.ImagePng,
                    ExtractSeName(image.Url),
                    image.Alt,
                    image.Name);

                pictureId = picture.Id;
                // The new picture is mapped by URL, so a later product that uses the same image
                // reuses it instead of downloading it again.
                SetMigrationMap(pictureKey, nameof(Picture), picture.Id, ExtractFileName(image.Url));
            }

            current.Add(pictureId);
            pictures[image.Url] = pictureId;

            // Display order counts only images that got a picture. Example: A (mapped), B
            // (download fails) and C give A order 0 and C order 1.
            if (!await TryUpdateProductPictureAsync(productPictures, pictureId, displayOrder, WooJson.Int(source, Attr.Id)))
                await _productService.InsertProductPictureAsync(new ProductPicture { PictureId = pictureId, ProductId = product.Id, DisplayOrder = displayOrder });

            displayOrder++;
        }

        // Any existing product picture whose picture id was not collected in the loop is deleted,
        // including pictures added outside the migration; ToList takes a snapshot before the
        // deletes.
        foreach (var item in productPictures.Where(item => !current.Contains(item.PictureId)).ToList())
            await _productService.DeleteProductPictureAsync(item);

        // Maps set during the loop are saved once, at the end.
        await SaveMigrationMapsAsync(context);
        return pictures;
    }

    protected virtual async Task<bool> TryUpdateProductPictureAsync(IList<ProductPicture> current, int pictureId, int displayOrder, int? sourceProductId)
    {
        // Matching is by picture id only. When a match is found, its display order is rewritten
        // and a diagnostic recorded even if the order did not change, and true tells the caller to
        // skip the insert.
        var existing = current.FirstOrDefault(item => item.PictureId == pictureId);
        if (existing is null)
            return false;

        existing.DisplayOrder = displayOrder;
        await _productService.UpdateProductPictureAsync(existing);
        CollectDiagnostic(Diag.I007Updated("picture", (sourceProductId ?? 0).ToString(), existing.ProductId.ToString(), displayOrder.ToString(), nameof(ProductPicture.DisplayOrder), "automatic"));

        return true;
    }

    protected virtual async Task MigrateVariationAttributesAsync(Product product, JsonElement source, DateTime? now)
    {
        // Only attributes flagged for variations are used, ordered by position, with a missing
        // position read as 0.
        var attributes = WooJson.Arr(source, Attr.Attributes)
            .Where(attribute => WooJson.Bool(attribute, Attr.Variation, false))
            .OrderBy(attribute => WooJson.Int(attribute, Attr.Position).GetValueOrDefault())
            .ToList();

        if (attributes.Count == 0)
            return;

        var attributeMappings = await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id);
        // Global attributes are indexed by name without regard to case; when names collide, only
        // the first is used.
        var productAttributes = (await _productAttributeService.GetAllProductAttributesAsync())
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var attribute in attributes)
        {
            var attributeKey = GetAttributeKey(attribute);
            var name = WooJson.Str(attribute, Attr.Name);

            // An unknown name creates a global attribute and adds it to the index, so a later
            // attribute of this product with the same name reuses it.
            if (!productAttributes.TryGetValue(name, out var productAttribute))
            {
                productAttribute = new ProductAttribute { Name = name };
                await _productAttributeService.InsertProductAttributeAsync(productAttribute);
                productAttributes[name] = productAttribute;
            }

            var mapping = attributeMappings.FirstOrDefault(item => item.ProductAttributeId == productAttribute.Id);

            if (mapping is null)
            {
                // A new mapping is a required radio list ordered by the Woo position; an existing
                // mapping for the attribute is left as it is.
                mapping = new ProductAttributeMapping
                {
                    AttributeControlType = AttributeControlType.RadioList,
                    DisplayOrder = WooJson.Int(attribute, Attr.Position) ?? 0,
                    IsRequired = true,
                    ProductAttributeId = productAttribute.Id,
                    ProductId = product.Id,
                };

                await _productAttributeService.InsertProductAttributeMappingAsync(mapping);
                attributeMappings.Add(mapping);
            }

            // Options come from every source attribute with the same key, or whose attribute key
            // equals this name ignoring case. They are then HTML-decoded, collapsed to one line
            // and stripped of empty entries.
            var options = WooJson.Arr(source, Attr.Attributes)
                .Where(item => GetAttributeKey(item) == attributeKey || string.Equals(WooJson.Str(item, Attr.AttributeKey), name, StringComparison.OrdinalIgnoreCase))
                .SelectMany(item => WooJson.Arr(item, Attr.Options))
                .Select(option => option.GetString() ?? string.Empty)
                .Select(option => HtmlHelper.SingleLine(WebUtility.HtmlDecode(option)))
                .Where(option => !string.IsNullOrEmpty(option))
                .ToList();

            var values = await _productAttributeService.GetProductAttributeValuesAsync(mapping.Id);
            var displayOrder = 0;

            foreach (var option in options)
            {
                // Values match by name ignoring case. Only missing values are inserted, and each
                // is added to the list so a repeated option is not inserted twice.
                if (!values.Any(item => string.Equals(item.Name, option, StringComparison.OrdinalIgnoreCase)))
                {
                    // DisplayOrder is the option's index in the source list, and that index also
                    // counts options that already exist; their own order is not changed.
                    var attributeValue = new ProductAttributeValue
                    {
                        AttributeValueType = AttributeValueType.Simple,
                        DisplayOrder = displayOrder,
                        Name = option,
                        ProductAttributeMappingId = mapping.Id,
                        Quantity = 1,
                    };

                    await _productAttributeService.InsertProductAttributeValueAsync(attributeValue);
                    values.Add(attributeValue);
                }

                displayOrder++;
            }
        }
    }

    protected virtual async Task MigrateVariationsAndCombinationsAsync(Product product, JsonElement source, IList<(string Key, JsonElement Data)> variations, DateTime? now)
    {
        // Nothing runs for an unsaved product or for one without variations.
        if (product.Id == 0 || variations.Count == 0)
            return;

        var attributes = WooJson.Arr(source, Attr.Attributes)
            .Where(attribute => WooJson.Bool(attribute, Attr.Variation, false))
            .OrderBy(attribute => WooJson.Int(attribute, Attr.Position).GetValueOrDefault())
            .ToList();

        var productAttributes = (await _productAttributeService.GetAllProductAttributesAsync())
            .GroupBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Mappings are keyed by global attribute id, keeping the first when the product has
        // several for one attribute. Values for each mapping are loaded once and shared by all
        // variations.
        var mappings = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id))
            .GroupBy(mapping => mapping.ProductAttributeId)
            .ToDictionary(group => group.Key, group => group.First());

        var valuesByMapping = new Dictionary<int, IList<ProductAttributeValue>>();

        foreach (var mapping in mappings.Values)
            valuesByMapping[mapping.Id] = await _productAttributeService.GetProductAttributeValuesAsync(mapping.Id);

        // Attachment maps are fetched for each variation's image id, with a missing id read as 0.
        var targets = _migrationMaps.Get(MigrationEntity.Attachment, variations.Select(variation => (long)(WooJson.Int(variation.Data, Attr.ImageId) ?? 0)).ToList());

        int GetMappedPictureId(long id)
        {
            // A map counts only if it points at a Picture. Anything else yields 0, which
            // IsMissingMappedPicture treats as having no image.
            return targets.TryGetValue(WooKey.For(MigrationEntity.Attachment, id), out var map) && map.NopEntityName == nameof(Picture)
                ? map.NopEntityId
                : 0;
        }

        bool IsMissingMappedPicture(long id)
        {
            return GetMappedPictureId(id) == 0;
        }

        foreach (var variation in variations)
        {
            var selections = new List<List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>>();

            foreach (var attribute in attributes)
            {
                // Attributes without a global attribute or without a mapping on this product are
                // skipped.
                if (!productAttributes.TryGetValue(WooJson.Str(attribute, Attr.Name), out var productAttribute) || !mappings.TryGetValue(productAttribute.Id, out var mapping))
                    continue;

                // The variation's own entry is found by key or by name. When none is found, the
                // default element is not an object, so the option is empty.
                var variationAttribute = WooJson.Arr(variation.Data, Attr.Attributes)
                    .FirstOrDefault(item => GetAttributeKey(item) == GetAttributeKey(attribute) || string.Equals(WooJson.Str(item, Attr.Name), WooJson.Str(attribute, Attr.Name), StringComparison.OrdinalIgnoreCase));

                var option = variationAttribute.ValueKind == JsonValueKind.Object
                    ? HtmlHelper.SingleLine(WebUtility.HtmlDecode(WooJson.Str(variationAttribute, Attr.Option)))
                    : string.Empty;

                var values = valuesByMapping[mapping.Id];

                // An empty option expands to every value of the mapping. A named option matches
                // values by name ignoring case, and no match leaves an empty list.
                selections.Add(string.IsNullOrEmpty(option)
                    ? values.Select(value => (mapping, value)).ToList()
                    : values.Where(item => string.Equals(item.Name, option, StringComparison.OrdinalIgnoreCase)).Select(value => (mapping, value)).ToList());
            }

            // A variation with no usable attribute, or with any attribute whose option matched no
            // value, produces no combination.
            if (selections.Count == 0 || selections.Any(list => list.Count == 0))
                continue;

            // Starting from one empty prefix, each selection multiplies the list, which gives the
            // cartesian product. Example: colour empty with values Red and Blue, plus size M,
            // gives [Red,M] and [Blue,M].
            var combinations = new List<List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>> { new() };

            foreach (var selection in selections)
                combinations = combinations.SelectMany(prefix => selection.Select(item => new List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>(prefix) { item })).ToList();

            var variationId = WooJson.Int(variation.Data, Attr.Id) ?? 0;
            var imageId = WooJson.Int(variation.Data, Attr.ImageId) ?? 0;
            var combinationMap = GetMigrationMap(WooKey.For(MigrationEntity.Variation, variationId));
            var pictureId = GetMappedPictureId(imageId);
            // Existing combinations are read once per variation and are used only by the map
            // fallback below.
            var existingCombinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

            foreach (var combinationValues in combinations)
            {
                var attributesXml = string.Empty;

                foreach (var (mapping, value) in combinationValues)
                    attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, mapping, value.Id.ToString());

                // A combination is first looked up by its exact attributes XML. Failing that, the
                // id recorded in the variation's map is reused, and only then is a new combination
                // created.
                var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);

                if (combination is null && combinationMap is not null)
                    combination = existingCombinations.FirstOrDefault(item => item.Id == combinationMap.NopEntityId);

                combination ??= new ProductAttributeCombination();
                combination.ProductId = product.Id;
                combination.AttributesXml = attributesXml;
                // SKU, stock (0 when missing) and price override are overwritten from the
                // variation on every run.
                combination.Sku = WooJson.Str(variation.Data, Attr.Sku);
                combination.StockQuantity = WooJson.Int(variation.Data, Attr.StockQuantity) ?? 0;
                combination.OverriddenPrice = WooJson.Dec(variation.Data, Attr.Price);

                if (combination.Id == 0)
                    await _productAttributeService.InsertProductAttributeCombinationAsync(combination);
                else
                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);

                // Every combination of one variation writes the same map key, so the map keeps the
                // last combination built.
                SetMigrationMap(WooKey.For(MigrationEntity.Variation, variationId), nameof(ProductAttributeCombination), combination.Id, attributesXml);

                // A combination gets a picture only when the variation image maps to a Picture,
                // and an existing link is not added again.
                if (IsMissingMappedPicture(imageId))
                    continue;

                var combinationPictures = await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id);

                if (!combinationPictures.Any(item => item.PictureId == pictureId))
                    await _productAttributeService.InsertProductAttributeCombinationPictureAsync(new ProductAttributeCombinationPicture { PictureId = pictureId, ProductAttributeCombinationId = combination.Id });
            }
        }
    }

    #endregion
}
