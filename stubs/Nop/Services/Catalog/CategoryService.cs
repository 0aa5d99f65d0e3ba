// Stand-in for nopCommerce's category service: categories, their products and their discounts, stored through repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false);
    Task InsertCategoryAsync(Category category);
    Task UpdateCategoryAsync(Category category);
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductCategoryAsync(ProductCategory productCategory);
    Task UpdateProductCategoryAsync(ProductCategory productCategory);
    Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId);
    Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping);
}

public partial class CategoryService : ICategoryService
{
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<DiscountCategoryMapping> _discountCategoryMappingRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;

    public CategoryService(IRepository<Category> categoryRepository,
        IRepository<DiscountCategoryMapping> discountCategoryMappingRepository,
        IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryRepository = categoryRepository;
        _discountCategoryMappingRepository = discountCategoryMappingRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    public virtual Task<Category> GetCategoryByIdAsync(int categoryId) => _categoryRepository.GetByIdAsync(categoryId);

    /// <summary>
    /// With showHidden false this drops only deleted and unpublished categories; nopCommerce also
    /// filters by ACL and store mapping and sorts the result as a tree, which this flat sort by
    /// parent, display order and id does not.
    /// </summary>
    public virtual async Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false)
    {
        return await _categoryRepository.Table
            .Where(c => !c.Deleted && (showHidden || c.Published))
            .OrderBy(c => c.ParentCategoryId).ThenBy(c => c.DisplayOrder).ThenBy(c => c.Id)
            .ToListAsync();
    }

    public virtual Task InsertCategoryAsync(Category category) => _categoryRepository.InsertAsync(category);

    public virtual Task UpdateCategoryAsync(Category category) => _categoryRepository.UpdateAsync(category);

    /// <summary>
    /// Likewise, no ACL or store mapping filter is applied when showHidden is false, unlike
    /// nopCommerce.
    /// </summary>
    public virtual async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
    {
        return await (from pc in _productCategoryRepository.Table
                      join c in _categoryRepository.Table on pc.CategoryId equals c.Id
                      where pc.ProductId == productId && !c.Deleted && (showHidden || c.Published)
                      orderby pc.DisplayOrder, pc.Id
                      select pc).ToListAsync();
    }

    public virtual Task InsertProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.InsertAsync(productCategory);

    public virtual Task UpdateProductCategoryAsync(ProductCategory productCategory) => _productCategoryRepository.UpdateAsync(productCategory);

    public virtual Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId)
    {
        return _discountCategoryMappingRepository.Table.FirstOrDefaultAsync(m => m.EntityId == categoryId && m.DiscountId == discountId);
    }

    public virtual Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping) =>
        _discountCategoryMappingRepository.InsertAsync(discountCategoryMapping);
}
