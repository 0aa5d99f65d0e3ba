// Stand-in for nopCommerce's catalog template services: the stored product, category and brand templates.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductTemplateService
{
    Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
}

public partial interface ICategoryTemplateService
{
    Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
}

public partial interface IManufacturerTemplateService
{
    Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync();
}

public partial class CatalogTemplateService : IProductTemplateService, ICategoryTemplateService, IManufacturerTemplateService
{
    protected readonly IRepository<CategoryTemplate> _categoryTemplateRepository;
    protected readonly IRepository<ManufacturerTemplate> _manufacturerTemplateRepository;
    protected readonly IRepository<ProductTemplate> _productTemplateRepository;

    public CatalogTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository,
        IRepository<ManufacturerTemplate> manufacturerTemplateRepository,
        IRepository<ProductTemplate> productTemplateRepository)
    {
        _categoryTemplateRepository = categoryTemplateRepository;
        _manufacturerTemplateRepository = manufacturerTemplateRepository;
        _productTemplateRepository = productTemplateRepository;
    }

    /// <summary>
    /// This stub orders templates by Id only, where nopCommerce orders them by DisplayOrder and
    /// then by Id.
    /// </summary>
    public virtual async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
        await _productTemplateRepository.Table.OrderBy(t => t.Id).ToListAsync();

    public virtual async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync() =>
        await _categoryTemplateRepository.Table.OrderBy(t => t.Id).ToListAsync();

    public virtual async Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync() =>
        await _manufacturerTemplateRepository.Table.OrderBy(t => t.Id).ToListAsync();
}
