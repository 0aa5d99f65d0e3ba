/*
 * Builds a variable product's attribute mappings, attribute values and attribute combinations from
 * WooCommerce variation data, reusing existing nopCommerce rows where they match. A first pass
 * creates or reorders one dropdown mapping per variation attribute and one value per option, and
 * fills two lookups, mappingsByKey and attributeValues, that the second pass depends on. The
 * second pass resolves each variation's options to values, expands an empty option into every
 * value of that attribute, and inserts or updates one combination per result. Each combination is
 * recorded in the map service under the variation key, with an index suffix for every combination
 * after the first.
 */
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.Migrators
{
    public partial class ProductMigrator : EntityMigratorBase
    {
        /// <summary>
        /// The pictures dictionary maps an image source string to a picture id already imported for
        /// the product.
        /// </summary>
        private async Task SaveCombinationsAsync(MigrationContext context, Product product, JsonElement json, string productKey, IList<(string Id, JsonElement Data)> variations, IDictionary<string, int> pictures)
        {
            var settings = context.Settings;

            // Attributes are kept when a boolean field, read with a false default, is true, and
            // are sorted by an integer field with missing values taken as 0; this order sets the
            // mapping display order.
            var variationAttributes = WooJson.Arr(json, Q.X(492)).Where(attribute => WooJson.Bool(attribute, Q.X(661), false)).OrderBy(attribute => WooJson.Int(attribute, Q.X(657)) ?? 0).ToList();
            var mappings = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id)).ToList();
            var mappingsByKey = new Dictionary<string, ProductAttributeMapping>(StringComparer.Ordinal);
            var attributeValues = new Dictionary<int, List<ProductAttributeValue>>();
            var defaultAttributes = WooJson.Arr(json, Q.X(569)).ToList();
            var displayOrder = 0;
            foreach (var attribute in variationAttributes)
            {
                var name = WooJson.Str(attribute, Q.X(332)) ?? Q.X(316);
                var nopAttribute = await GetProductAttributeAsync(context, name);
                // Keep WooCommerce key in product map. Global ProductAttribute is name-scoped and reusable across products.
                var mapping = mappings.FirstOrDefault(item => item.ProductAttributeId == nopAttribute.Id);
                // A product keeps one mapping per global attribute, so a repeat run finds it by
                // ProductAttributeId and only corrects its position.
                if (mapping == null)
                {
                    mapping = new ProductAttributeMapping
                    {
                        ProductId = product.Id,
                        ProductAttributeId = nopAttribute.Id,
                        AttributeControlType = AttributeControlType.DropdownList,
                        IsRequired = true,
                        DisplayOrder = displayOrder
                    };
                    await _productAttributeService.InsertProductAttributeMappingAsync(mapping);
                    mappings.Add(mapping);
                }
                else if (mapping.DisplayOrder != displayOrder)
                {
                    mapping.DisplayOrder = displayOrder;
                    await _productAttributeService.UpdateProductAttributeMappingAsync(mapping);
                }

                // Each mapping is registered under two keys, the attribute key and a prefixed,
                // trimmed, lower-case name, so either way of naming an attribute resolves to it.
                var attributeKey = GetAttributeKey(attribute);
                mappingsByKey[attributeKey] = mapping;
                mappingsByKey[Q.X(369) + name.Trim().ToLowerInvariant()] = mapping;
                // The map key uses the attribute's id when it is positive, else the first 16
                // characters of the name's hash in lower case, so attributes without ids still get
                // stable keys.
                var mappingKey = productKey + Q.X(339) + (WooJson.Long(attribute, Q.X(362)) is > 0 ? WooJson.Long(attribute, Q.X(362)).ToString() : WooRestClient.GetHash(name)[..16].ToLowerInvariant());
                await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductAttribute, mappingKey, Q.X(299), mapping.Id, context.Run.Id, true, name, product.Id);
                // The default option is found by matching GetAttributeKey against the
                // default-attributes array, then HTML-decoded and flattened to one line like the
                // options, so the comparison below is like for like.
                var defaultOption = HtmlHelper.SingleLine(WebUtility.HtmlDecode(WooJson.Str(defaultAttributes.FirstOrDefault(item => GetAttributeKey(item) == attributeKey), Q.X(680))));
                var values = (await _productAttributeService.GetProductAttributeValuesAsync(mapping.Id)).ToList();
                var valueDisplayOrder = 0;
                // Keep exactly one nopCommerce value per exposed WooCommerce option.
                var options = WooJson.Strings(attribute, Q.X(414)).Select(option => HtmlHelper.SingleLine(WebUtility.HtmlDecode(option))).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var option in options)
                {
                    // Existing values are matched by name ignoring case, so a change only in
                    // casing updates the value rather than adding another.
                    var value = values.FirstOrDefault(item => string.Equals(item.Name, option, StringComparison.OrdinalIgnoreCase));
                    var preselected = !string.IsNullOrEmpty(defaultOption) && string.Equals(defaultOption, option, StringComparison.OrdinalIgnoreCase);
                    // The stored name is capped at 400 characters, while matching uses the full
                    // option.
                    var normalizedName = CommonHelper.EnsureMaximumLength(option, 400);
                    if (value == null)
                    {
                        value = new ProductAttributeValue
                        {
                            ProductAttributeMappingId = mapping.Id,
                            AttributeValueType = AttributeValueType.Simple,
                            Name = normalizedName,
                            DisplayOrder = valueDisplayOrder,
                            IsPreSelected = preselected
                        };
                        await _productAttributeService.InsertProductAttributeValueAsync(value);
                        values.Add(value);
                    }
                    else if (value.Name != normalizedName || value.DisplayOrder != valueDisplayOrder || value.IsPreSelected != preselected)
                    {
                        // An existing value is rewritten only when its name, position or
                        // preselected flag differs.
                        value.IsPreSelected = preselected;
                        value.DisplayOrder = valueDisplayOrder;
                        value.Name = normalizedName;
                        await _productAttributeService.UpdateProductAttributeValueAsync(value);
                    }

                    valueDisplayOrder++;
                }

                // The list holds every value of the mapping, including older ones not among the
                // current options; nothing is deleted here.
                attributeValues[mapping.Id] = values;
                displayOrder++;
            }

            // The list is loaded once and extended with each insert, so later variations can find
            // combinations created earlier in this call.
            var existingCombinations = (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).ToList();
            var singleAttribute = variationAttributes.Count == 1;
            // Holds the ids of combinations already written in this call; a later variation that
            // resolves to the same combination is skipped instead of overwriting it.
            var seen = new HashSet<int>();
            foreach (var (variationKey, data) in variations)
            {
                var wooId = WooJson.Str(data, Q.X(481));
                // The debug entry is written only when the field is non-empty and differs from a
                // fixed value.
                if (!string.IsNullOrEmpty(wooId) && wooId != Q.X(189))
                {
                    await LogAsync(context, MigrationLogLevel.Debug, Q.X(170) + variationKey + Q.X(241) + product.Name + Q.X(182) + wooId + Q.X(149), entityType: WooEntityType.ProductVariation, sourceKey: variationKey, nopEntityId: product.Id);
                }

                // Holds one list of candidate pairs per variation attribute, in the order of
                // variationAttributes.
                var resolved = new List<List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>>();
                var complete = true;
                foreach (var attribute in variationAttributes)
                {
                    // Every variation attribute was registered in the first pass, so this lookup
                    // finds its mapping.
                    var mapping = mappingsByKey[GetAttributeKey(attribute)];
                    // The variation's entry matches by attribute key or, failing that, by a name
                    // field compared ignoring case.
                    var variationAttribute = WooJson.Arr(data, Q.X(492)).FirstOrDefault(item => GetAttributeKey(item) == GetAttributeKey(attribute) || string.Equals(WooJson.Str(item, Q.X(130)), WooJson.Str(attribute, Q.X(130)), StringComparison.OrdinalIgnoreCase));
                    var option = variationAttribute.ValueKind == JsonValueKind.Object
                        ? HtmlHelper.SingleLine(WebUtility.HtmlDecode(WooJson.Str(variationAttribute, Q.X(680)) ?? string.Empty))
                        : string.Empty;
                    var values = attributeValues.GetValueOrDefault(mapping.Id) ?? [];
                    // An empty option allows any value, so every value of the mapping becomes a
                    // candidate.
                    if (string.IsNullOrEmpty(option))
                    {
                        resolved.Add(values.Select(value => (mapping, value)).ToList());
                        continue;
                    }

                    var value = values.FirstOrDefault(item => string.Equals(item.Name, option, StringComparison.OrdinalIgnoreCase));
                    // A named option with no matching value marks the whole variation as
                    // incomplete.
                    if (value == null)
                    {
                        complete = false;
                        break;
                    }

                    resolved.Add([(mapping, value)]);
                }

                // Skip a combination instead of reusing arbitrary values. Dropdowns preserved above keep existing legal choices available.
                if (!complete || resolved.Any(list => list.Count == 0))
                {
                    // Incomplete variations, or ones with an attribute that has no values at all,
                    // are skipped with a warning.
                    await WarnAsync(context, Q.X(170) + variationKey + Q.X(241) + product.Name + Q.X(312), entityType: WooEntityType.ProductVariation, sourceKey: variationKey, nopEntityId: product.Id);
                    continue;
                }

                // Builds the Cartesian product starting from one empty list; e.g. "Red", any of 3
                // sizes and any of 2 materials give 1 × 3 × 2 = 6 combinations.
                IEnumerable<List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>> cross = [new()];
                foreach (var selection in resolved)
                {
                    cross = cross.SelectMany(prefix => selection.Select(item => new List<(ProductAttributeMapping Mapping, ProductAttributeValue Value)>(prefix) { item }));
                }

                // Expansion stops at 200 combinations; the query is lazy, so combinations beyond
                // that are never built.
                var combinations = cross.Take(200).ToList();
                if (combinations.Count > 1)
                {
                    // Warns once per product when an empty option expanded into more than one
                    // combination.
                    await WarnOnceAsync(context, Q.X(373) + product.Id, Q.X(555) + product.Name + Q.X(378));
                }

                var (stock, allowBackorder, manageStock) = GetCombinationStock(data, json);
                // The price falls back through two fields, then to the product price, and is
                // rounded with MoneyHelper.
                var price = WooJson.Dec(data, Q.X(494)) ?? WooJson.Dec(data, Q.X(458)) ?? product.Price;
                var variationPrice = MoneyHelper.Round(price);
                // If either date is present, one warning is written for the whole run under a
                // fixed key.
                if (WooJson.Date(data, Q.X(451)) != null || WooJson.Date(data, Q.X(678)) != null)
                {
                    await WarnOnceAsync(context, Q.X(406), Q.X(446));
                }

                var image = WooJson.Str(data, Q.X(440));
                var combinationIndex = 0;
                foreach (var combination in combinations)
                {
                    var attributesXml = string.Empty;
                    foreach (var (mapping, value) in combination)
                    {
                        // The attribute XML is built from the value ids in attribute order, and
                        // FindProductAttributeCombinationAsync compares against it.
                        attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, mapping, value.Id.ToString());
                    }

                    // The first combination uses the variation key itself, so a variation without
                    // empty options keeps one stable map key; the rest add a separator and their
                    // index.
                    var combinationMapKey = combinationIndex != 0 ? variationKey + Q.X(151) + combinationIndex : variationKey;
                    var combinationMap = await _services.MapService.GetAsync(context.StoreId, combinationMapKey);
                    // A map entry is used only if it names a combination that still exists for
                    // this product; otherwise the combination is looked up by its attribute XML.
                    var combinationEntity = combinationMap?.NopEntityName == Q.X(328) ? existingCombinations.FirstOrDefault(item => item.Id == combinationMap.NopEntityId) : null;
                    if (combinationEntity == null)
                    {
                        combinationEntity = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
                    }

                    // combinationIndex still advances on a skip, so map keys stay tied to
                    // positions in the expanded list.
                    if (combinationEntity != null && !seen.Add(combinationEntity.Id))
                    {
                        combinationIndex++;
                        continue;
                    }

                    var inserted = combinationEntity == null;
                    // A new combination starts from a stock of 0, so its whole quantity is logged
                    // as the change.
                    var oldStock = combinationEntity?.StockQuantity ?? 0;
                    combinationEntity ??= new ProductAttributeCombination { ProductId = product.Id, AttributesXml = attributesXml };
                    combinationEntity.AttributesXml = attributesXml;
                    combinationEntity.Sku = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(WooJson.Str(data, Q.X(204))), 400);
                    combinationEntity.Gtin = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(WooJson.Str(data, Q.X(190))), 400);
                    combinationEntity.ManufacturerPartNumber ??= string.Empty;
                    // The overridden price is kept only when the rounded price differs from the
                    // product price.
                    combinationEntity.OverriddenPrice = variationPrice == product.Price ? null : variationPrice;
                    combinationEntity.StockQuantity = stock;
                    combinationEntity.AllowOutOfStockOrders = allowBackorder;
                    combinationEntity.NotifyAdminForQuantityBelow = 1;
                    combinationEntity.MinStockQuantity = 0;
                    if (inserted)
                    {
                        await _productAttributeService.InsertProductAttributeCombinationAsync(combinationEntity);
                        existingCombinations.Add(combinationEntity);
                        // The id is added after the insert, once it has been assigned.
                        seen.Add(combinationEntity.Id);
                    }
                    else
                    {
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(combinationEntity);
                    }

                    // Stock history is written only for managed stock and only for the difference;
                    // e.g. old 5 and new 8 log +3 with a resulting quantity of 8.
                    if (manageStock && combinationEntity.StockQuantity != oldStock)
                    {
                        await _productService.AddStockQuantityHistoryEntryAsync(product, combinationEntity.StockQuantity - oldStock, combinationEntity.StockQuantity, 0, Q.X(435), combinationEntity.Id);
                    }

                    // A picture is linked only when the setting is on, the image was imported and
                    // the combination does not already hold it.
                    if (settings.ImportVariationImagesAsCombinationPictures && !string.IsNullOrEmpty(image) && pictures.TryGetValue(image, out var pictureId) && (await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combinationEntity.Id)).All(_ => _.PictureId != pictureId))
                    {
                        await _productAttributeService.InsertProductAttributeCombinationPictureAsync(new ProductAttributeCombinationPicture { ProductAttributeCombinationId = combinationEntity.Id, PictureId = pictureId });
                    }

                    // Only for single-attribute products does one value stand for one combination,
                    // so the weight is written onto that value; the adjustment is the weight from
                    // GetWeightAsync minus the product weight, e.g. 1.5 against 1.0 gives 0.5.
                    if (singleAttribute && combination.Count == 1)
                    {
                        var variationWeight = WooJson.Dec(data, Q.X(477));
                        if (variationWeight is > 0)
                        {
                            var adjustment = await GetWeightAsync(context, WooJson.Dec(data, Q.X(477))) - product.Weight;
                            var value = combination[0].Value;
                            if (value.WeightAdjustment != adjustment)
                            {
                                value.WeightAdjustment = adjustment;
                                await _productAttributeService.UpdateProductAttributeValueAsync(value);
                            }
                        }
                    }

                    // The map entry's extra data records the product id, the expanded combination
                    // count and several raw variation fields.
                    var extra = new JsonObject
                    {
                        [Q.X(296)] = WooKey.Id(productKey),
                        [Q.X(284)] = combinations.Count,
                        [Q.X(204)] = WooJson.Str(data, Q.X(204)),
                        [Q.X(494)] = WooJson.Str(data, Q.X(494)),
                        [Q.X(458)] = WooJson.Str(data, Q.X(458)),
                        [Q.X(508)] = WooJson.Str(data, Q.X(508))
                    };
                    // The variation's attribute array is stored as raw JSON, with a fixed fallback
                    // text parsed when the array is missing.
                    extra[Q.X(492)] = JsonNode.Parse(WooJson.Get(data, Q.X(492))?.GetRawText() ?? Q.X(433));
                    // Every combination of the variation, expanded ones included, is mapped with
                    // the variation's date.
                    await _services.MapService.SaveAsync(context.StoreId, WooEntityType.ProductVariation, combinationMapKey, Q.X(328), combinationEntity.Id, context.Run.Id, true, null, product.Id, WooJson.Date(data, Q.X(691)), null, extra.ToJsonString(), null, 0L);

                    combinationIndex++;
                }
            }
        }
    }
}
