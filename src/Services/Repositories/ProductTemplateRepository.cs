using System.Collections.Generic;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Repositories.Query;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Repositories;

/// <summary>
/// The product templates of a run: read from the store once, then queried from memory.
/// </summary>
public class ProductTemplateRepository(IProductTemplateService productTemplateService)
{
    protected readonly IProductTemplateService _productTemplateService = productTemplateService;

    protected IList<ProductTemplate> _templates;

    public async IAsyncEnumerable<ProductTemplate> QueryCached(TemplateQuery query)
    {
        _templates ??= await _productTemplateService.GetAllProductTemplatesAsync();

        foreach (var template in query.Apply(_templates))
            yield return template;
    }
}
