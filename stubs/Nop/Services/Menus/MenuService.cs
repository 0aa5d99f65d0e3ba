// Stand-in for nopCommerce's menu service: menus and their items, stored through repositories.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Menus;

public partial interface IMenuService
{
    Task<IList<Menu>> GetAllMenusAsync(MenuType menuType, int storeId, bool showHidden);
    Task<Menu> GetMenuByIdAsync(int menuId);
    Task InsertMenuAsync(Menu menu);
    Task UpdateMenuAsync(Menu menu);
    Task<MenuItem> GetMenuItemByIdAsync(int menuItemId);
    Task InsertMenuItemAsync(MenuItem menuItem);
    Task UpdateMenuItemAsync(MenuItem menuItem);
    Task DeleteMenuItemAsync(MenuItem menuItem);
}

public partial class MenuService : IMenuService
{
    protected readonly IRepository<Menu> _menuRepository;
    protected readonly IRepository<MenuItem> _menuItemRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public MenuService(IRepository<Menu> menuRepository,
        IRepository<MenuItem> menuItemRepository,
        IRepository<StoreMapping> storeMappingRepository)
    {
        _menuRepository = menuRepository;
        _menuItemRepository = menuItemRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>Menus of the type; with a store id, those not limited to stores or mapped to it</summary>
    public virtual async Task<IList<Menu>> GetAllMenusAsync(MenuType menuType, int storeId, bool showHidden)
    {
        var query = _menuRepository.Table.Where(m => m.MenuTypeId == (int)menuType && !m.Deleted && (showHidden || m.Published));
        if (storeId > 0)
            query = query.Where(m => !m.LimitedToStores || _storeMappingRepository.Table
                .Any(sm => sm.EntityName == nameof(Menu) && sm.EntityId == m.Id && sm.StoreId == storeId));

        return await query.OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id).ToListAsync();
    }

    public virtual Task<Menu> GetMenuByIdAsync(int menuId) => _menuRepository.GetByIdAsync(menuId);

    public virtual Task InsertMenuAsync(Menu menu) => _menuRepository.InsertAsync(menu);

    public virtual Task UpdateMenuAsync(Menu menu) => _menuRepository.UpdateAsync(menu);

    public virtual Task<MenuItem> GetMenuItemByIdAsync(int menuItemId) => _menuItemRepository.GetByIdAsync(menuItemId);

    public virtual Task InsertMenuItemAsync(MenuItem menuItem) => _menuItemRepository.InsertAsync(menuItem);

    public virtual Task UpdateMenuItemAsync(MenuItem menuItem) => _menuItemRepository.UpdateAsync(menuItem);

    /// <summary>Deletes the item with the items under it</summary>
    public virtual async Task DeleteMenuItemAsync(MenuItem menuItem)
    {
        foreach (var child in await _menuItemRepository.Table.Where(mi => mi.ParentId == menuItem.Id).ToListAsync())
            await DeleteMenuItemAsync(child);

        await _menuItemRepository.DeleteAsync(menuItem);
    }
}
