// Stand-in for nopCommerce's product attribute service: attributes, their product mappings, values, combinations and combination pictures.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductAttributeService
{
    Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertProductAttributeAsync(ProductAttribute productAttribute);
    Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);
    Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task UpdateProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);
    Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId);
    Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture);
}

public partial class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly IRepository<ProductAttributeCombinationPicture> _productAttributeCombinationPictureRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeService(IRepository<Product> productRepository,
        IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        IRepository<ProductAttributeCombinationPicture> productAttributeCombinationPictureRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productRepository = productRepository;
        _productAttributeRepository = productAttributeRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _productAttributeCombinationPictureRepository = productAttributeCombinationPictureRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    #region Attributes and mappings

    /// <summary>
    /// nopCommerce's method takes only paging arguments, while this stub also accepts a name to
    /// filter by substring.
    /// </summary>
    public virtual Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _productAttributeRepository.Table;
        if (!string.IsNullOrEmpty(name))
            query = query.Where(pa => pa.Name.Contains(name));

        return query.OrderBy(pa => pa.Name).ThenBy(pa => pa.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertProductAttributeAsync(ProductAttribute productAttribute) => _productAttributeRepository.InsertAsync(productAttribute);

    public virtual async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
        await _productAttributeMappingRepository.Table.Where(pam => pam.ProductId == productId)
            .OrderBy(pam => pam.DisplayOrder).ThenBy(pam => pam.Id).ToListAsync();

    public virtual Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) =>
        _productAttributeMappingRepository.InsertAsync(productAttributeMapping);

    public virtual Task UpdateProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) =>
        _productAttributeMappingRepository.UpdateAsync(productAttributeMapping);

    #endregion

    #region Values

    public virtual async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
        await _productAttributeValueRepository.Table.Where(pav => pav.ProductAttributeMappingId == productAttributeMappingId)
            .OrderBy(pav => pav.DisplayOrder).ThenBy(pav => pav.Id).ToListAsync();

    public virtual Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
        _productAttributeValueRepository.InsertAsync(productAttributeValue);

    public virtual Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue) =>
        _productAttributeValueRepository.UpdateAsync(productAttributeValue);

    #endregion

    #region Combinations

    /// <summary>
    /// Read from the repository on every call, without the per-product cache nopCommerce keeps for
    /// this list.
    /// </summary>
    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        await _productAttributeCombinationRepository.Table.Where(c => c.ProductId == productId).OrderBy(c => c.Id).ToListAsync();

    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        _productAttributeCombinationRepository.GetByIdAsync(productAttributeCombinationId);

    public virtual Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return Task.FromResult<ProductAttributeCombination>(null);

        sku = sku.Trim();
        return (from c in _productAttributeCombinationRepository.Table
                join p in _productRepository.Table on c.ProductId equals p.Id
                where c.Sku == sku && !p.Deleted
                orderby c.Id
                select c).FirstOrDefaultAsync();
    }

    public virtual Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
        _productAttributeCombinationRepository.InsertAsync(combination);

    public virtual Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) =>
        _productAttributeCombinationRepository.UpdateAsync(combination);

    public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId) =>
        await _productAttributeCombinationPictureRepository.Table
            .Where(p => p.ProductAttributeCombinationId == productAttributeCombinationId).OrderBy(p => p.Id).ToListAsync();

    public virtual Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture) =>
        _productAttributeCombinationPictureRepository.InsertAsync(productAttributeCombinationPicture);

    #endregion
}
