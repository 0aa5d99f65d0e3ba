// Stand-in for nopCommerce's vendor service: vendors stored through a repository.
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Services.Vendors;

public partial interface IVendorService
{
    Task<Vendor> GetVendorByIdAsync(int vendorId);
    Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    Task InsertVendorAsync(Vendor vendor);
    Task UpdateVendorAsync(Vendor vendor);
}

public partial class VendorService : IVendorService
{
    protected readonly IRepository<Vendor> _vendorRepository;

    public VendorService(IRepository<Vendor> vendorRepository)
    {
        _vendorRepository = vendorRepository;
    }

    public virtual Task<Vendor> GetVendorByIdAsync(int vendorId) => _vendorRepository.GetByIdAsync(vendorId);

    public virtual Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
    {
        var query = _vendorRepository.Table.Where(v => !v.Deleted && (showHidden || v.Active));
        if (!string.IsNullOrWhiteSpace(name))
            query = query.Where(v => v.Name.Contains(name));

        // Sorts by name, then id. nopCommerce's service sorts by display order first.
        return query.OrderBy(v => v.Name).ThenBy(v => v.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual Task InsertVendorAsync(Vendor vendor) => _vendorRepository.InsertAsync(vendor);

    public virtual Task UpdateVendorAsync(Vendor vendor) => _vendorRepository.UpdateAsync(vendor);
}
