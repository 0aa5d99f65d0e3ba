// Stand-in for nopCommerce's tax category service: tax categories stored through a repository.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

public partial interface ITaxCategoryService
{
    Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
    Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
    Task InsertTaxCategoryAsync(TaxCategory taxCategory);
}

public partial class TaxCategoryService : ITaxCategoryService
{
    protected readonly IRepository<TaxCategory> _taxCategoryRepository;

    public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
    {
        _taxCategoryRepository = taxCategoryRepository;
    }

    /// <summary>
    /// Unlike nopCommerce, which reads this list through its static cache, this stub queries the
    /// table on every call.
    /// </summary>
    public virtual async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
        await _taxCategoryRepository.Table.OrderBy(tc => tc.DisplayOrder).ThenBy(tc => tc.Id).ToListAsync();

    public virtual Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId) => _taxCategoryRepository.GetByIdAsync(taxCategoryId);

    public virtual Task InsertTaxCategoryAsync(TaxCategory taxCategory) => _taxCategoryRepository.InsertAsync(taxCategory);
}
