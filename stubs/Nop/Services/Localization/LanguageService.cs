// Stand-in for nopCommerce's language service: the stored languages (not limited to stores here).
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial interface ILanguageService
{
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public partial class LanguageService : ILanguageService
{
    protected readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    /// <summary>
    /// storeId is ignored here, so every store gets every language; nopCommerce keeps only the
    /// languages mapped to that store when the store id is above 0.
    /// </summary>
    public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        await _languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync();
}
