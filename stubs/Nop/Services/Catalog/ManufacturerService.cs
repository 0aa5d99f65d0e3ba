// Stand-in for nopCommerce's manufacturer service: brands and their products, stored through repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", bool showHidden = false);
    Task InsertManufacturerAsync(Manufacturer manufacturer);
    Task UpdateManufacturerAsync(Manufacturer manufacturer);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer);
}

public partial class ManufacturerService : IManufacturerService
{
    protected readonly IRepository<Manufacturer> _manufacturerRepository;
    protected readonly IRepository<ProductManufacturer> _productManufacturerRepository;

    public ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
        IRepository<ProductManufacturer> productManufacturerRepository)
    {
        _manufacturerRepository = manufacturerRepository;
        _productManufacturerRepository = productManufacturerRepository;
    }

    public virtual Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);

    /// <summary>
    /// Sorted by Id alone and returned as one page with no store or ACL filter, whereas nopCommerce
    /// sorts manufacturers by DisplayOrder, then Id, and filters by store and customer roles unless
    /// hidden ones are asked for.
    /// </summary>
    public virtual Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", bool showHidden = false)
    {
        return _manufacturerRepository.Table
            .Where(m => !m.Deleted && (showHidden || m.Published))
            .Where(m => string.IsNullOrEmpty(manufacturerName) || m.Name.Contains(manufacturerName))
            .OrderBy(m => m.Id)
            .ToPagedListAsync(0, int.MaxValue);
    }

    public virtual Task InsertManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.InsertAsync(manufacturer);

    public virtual Task UpdateManufacturerAsync(Manufacturer manufacturer) => _manufacturerRepository.UpdateAsync(manufacturer);

    public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
    {
        return await (from pm in _productManufacturerRepository.Table
                      join m in _manufacturerRepository.Table on pm.ManufacturerId equals m.Id
                      where pm.ProductId == productId && !m.Deleted && (showHidden || m.Published)
                      orderby pm.DisplayOrder, pm.Id
                      select pm).ToListAsync();
    }

    public virtual Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer) =>
        _productManufacturerRepository.InsertAsync(productManufacturer);
}
