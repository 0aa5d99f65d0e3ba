// Stand-in for nopCommerce's product tag service: tags by name and their links to products.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductTagService
{
    Task UpdateProductTagsAsync(Product product, string[] productTags);
    Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId);
}

public partial class ProductTagService : IProductTagService
{
    protected readonly IRepository<ProductProductTagMapping> _productProductTagMappingRepository;
    protected readonly IRepository<ProductTag> _productTagRepository;

    public ProductTagService(IRepository<ProductProductTagMapping> productProductTagMappingRepository,
        IRepository<ProductTag> productTagRepository)
    {
        _productProductTagMappingRepository = productProductTagMappingRepository;
        _productTagRepository = productTagRepository;
    }

    /// <summary>Links the product to exactly the named tags, creating missing tags</summary>
    public virtual async Task UpdateProductTagsAsync(Product product, string[] productTags)
    {
        var names = productTags.Select(name => name.Trim()).Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var existing = await GetAllProductTagsByProductIdAsync(product.Id);

        foreach (var tag in existing.Where(tag => !names.Contains(tag.Name, StringComparer.OrdinalIgnoreCase)))
            await _productProductTagMappingRepository.DeleteAsync(m => m.ProductId == product.Id && m.ProductTagId == tag.Id);

        var allTags = await _productTagRepository.Table.ToListAsync();
        foreach (var name in names.Where(name => !existing.Any(tag => string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase))))
        {
            var tag = allTags.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (tag == null)
            {
                tag = new ProductTag { Name = name };
                // A new tag gets no search-engine slug here, unlike nopCommerce, which saves one
                // for each tag it creates.
                await _productTagRepository.InsertAsync(tag);
                allTags.Add(tag);
            }

            await _productProductTagMappingRepository.InsertAsync(new ProductProductTagMapping { ProductId = product.Id, ProductTagId = tag.Id });
        }
    }

    public virtual async Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId)
    {
        return await (from m in _productProductTagMappingRepository.Table
                      join t in _productTagRepository.Table on m.ProductTagId equals t.Id
                      where m.ProductId == productId
                      orderby t.Id
                      select t).ToListAsync();
    }
}
