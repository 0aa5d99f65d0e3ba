// Stand-in for nopCommerce's product attribute parser and formatter: the attributes XML of a chosen combination
// (<Attributes><ProductAttribute ID="mapping id"><ProductAttributeValue><Value>value id</Value>…) and its text.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductAttributeParser
{
    string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value);
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
}

public partial interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml);
}

public partial class ProductAttributeParser : IProductAttributeParser
{
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeParser(IProductAttributeService productAttributeService,
        IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productAttributeService = productAttributeService;
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    /// <summary>
    /// Malformed XML throws here, while nopCommerce's parser catches such errors, writes them to
    /// debug output and carries on.
    /// </summary>
    protected static XElement Parse(string attributesXml) =>
        string.IsNullOrWhiteSpace(attributesXml) ? new XElement("Attributes") : XElement.Parse(attributesXml);

    /// <summary>(mapping id, value) pairs of the attributes XML</summary>
    protected static IEnumerable<(int MappingId, string Value)> ParseValues(string attributesXml) =>
        Parse(attributesXml).Elements("ProductAttribute")
            .SelectMany(attribute => attribute.Elements("ProductAttributeValue")
                .Select(value => ((int)attribute.Attribute("ID"), ((string)value.Element("Value"))?.Trim())));

    protected static string Normalize(string attributesXml) =>
        string.Join(";", ParseValues(attributesXml).Select(pair => $"{pair.MappingId}:{pair.Value}").Order());

    public virtual string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value)
    {
        var root = Parse(attributesXml);
        var attribute = root.Elements("ProductAttribute").FirstOrDefault(element => (int)element.Attribute("ID") == productAttributeMapping.Id);
        if (attribute == null)
            root.Add(attribute = new XElement("ProductAttribute", new XAttribute("ID", productAttributeMapping.Id)));

        attribute.Add(new XElement("ProductAttributeValue", new XElement("Value", value)));

        return root.ToString(SaveOptions.DisableFormatting);
    }

    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
    {
        // Two selections match when they hold the same mapping-value pairs in any order: mapping 5
        // with value 9 and mapping 2 with value 7 give "2:7;5:9" either way. All attributes count
        // here, whereas nopCommerce by default ignores non-combinable attributes, so an extra
        // non-combinable choice stops a match in this stub.
        var wanted = Normalize(attributesXml);
        if (wanted.Length == 0)
            return null;

        return (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
            .FirstOrDefault(combination => Normalize(combination.AttributesXml) == wanted);
    }

    public virtual async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
    {
        var values = new List<ProductAttributeValue>();
        foreach (var (mappingId, value) in ParseValues(attributesXml))
        {
            if (!int.TryParse(value, out var valueId))
                continue;

            var attributeValue = await _productAttributeValueRepository.GetByIdAsync(valueId);
            if (attributeValue?.ProductAttributeMappingId == mappingId)
                values.Add(attributeValue);
        }

        return values;
    }
}

public partial class ProductAttributeFormatter : IProductAttributeFormatter
{
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;

    public ProductAttributeFormatter(IProductAttributeParser productAttributeParser,
        IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository)
    {
        _productAttributeParser = productAttributeParser;
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
    }

    /// <summary>One "Attribute: value" line per chosen value, HTML-encoded, joined by line breaks</summary>
    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml)
    {
        // Only the values the parser can resolve by numeric id are listed, with no prices.
        // nopCommerce's formatter also prints text typed into text-box attributes, uploaded files
        // and gift card details, can add price adjustments, and takes separator and encoding
        // options.
        var lines = new List<string>();
        foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await _productAttributeMappingRepository.GetByIdAsync(value.ProductAttributeMappingId);
            if (mapping == null || mapping.ProductId != product.Id)
                continue;

            var attribute = await _productAttributeRepository.GetByIdAsync(mapping.ProductAttributeId);
            lines.Add(WebUtility.HtmlEncode($"{attribute?.Name}: {value.Name}"));
        }

        return string.Join("<br />", lines);
    }
}
