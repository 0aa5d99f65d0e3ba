using System.Collections.Generic;
using System.Linq;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Repositories.Query;

/// <summary>
/// Selects the product templates, in the order the admin lists them.
/// </summary>
public class TemplateQuery
{
    public IEnumerable<ProductTemplate> Apply(IEnumerable<ProductTemplate> templates)
        => templates.OrderBy(template => template.DisplayOrder).ThenBy(template => template.Id);
}
