// Stand-in for nopCommerce's specification attribute service: attributes, their options and their values on products.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ISpecificationAttributeService
{
    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
    Task<IList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex, int pageSize);
    Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId);
    Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption);
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0,
        bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0);
    Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
    Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
}

public partial class SpecificationAttributeService : ISpecificationAttributeService
{
    protected readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    protected readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
    protected readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;

    public SpecificationAttributeService(IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<SpecificationAttribute> specificationAttributeRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository)
    {
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _specificationAttributeRepository = specificationAttributeRepository;
        _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
    }

    public virtual Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) =>
        _specificationAttributeRepository.GetByIdAsync(specificationAttributeId);

    public virtual async Task<IList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex, int pageSize)
    {
        var query = _specificationAttributeRepository.Table;
        if (!string.IsNullOrEmpty(name))
            query = query.Where(sa => sa.Name.Contains(name));

        return await query.OrderBy(sa => sa.DisplayOrder).ThenBy(sa => sa.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute) =>
        _specificationAttributeRepository.InsertAsync(specificationAttribute);

    public virtual async Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId) =>
        await _specificationAttributeOptionRepository.Table.Where(o => o.SpecificationAttributeId == specificationAttributeId)
            .OrderBy(o => o.DisplayOrder).ThenBy(o => o.Id).ToListAsync();

    public virtual Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption) =>
        _specificationAttributeOptionRepository.InsertAsync(specificationAttributeOption);

    /// <summary>Filters by the given non-default values; attributes here belong to no group, so a group id above 0 finds none</summary>
    public virtual async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0,
        int specificationAttributeOptionId = 0, bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0)
    {
        if (specificationAttributeGroupId > 0)
            return new List<ProductSpecificationAttribute>();

        var query = _productSpecificationAttributeRepository.Table;
        if (productId > 0)
            query = query.Where(psa => psa.ProductId == productId);
        if (specificationAttributeOptionId > 0)
            query = query.Where(psa => psa.SpecificationAttributeOptionId == specificationAttributeOptionId);
        if (allowFiltering.HasValue)
            query = query.Where(psa => psa.AllowFiltering == allowFiltering.Value);
        if (showOnProductPage.HasValue)
            query = query.Where(psa => psa.ShowOnProductPage == showOnProductPage.Value);

        return await query.OrderBy(psa => psa.DisplayOrder).ThenBy(psa => psa.Id).ToListAsync();
    }

    public virtual Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        _productSpecificationAttributeRepository.InsertAsync(productSpecificationAttribute);

    public virtual Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        _productSpecificationAttributeRepository.UpdateAsync(productSpecificationAttribute);
}
