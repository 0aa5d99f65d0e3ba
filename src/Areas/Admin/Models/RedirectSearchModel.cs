/*
 * Holds the filter values for the admin Redirects list as a record built on the platform's search
 * model. StoreId and KindId bind to drop-downs filled from AvailableStores and AvailableKinds.
 * RunId is nullable so that filter can be left unset. TestPath and RedirectsEnabled are carried on
 * the same search model alongside the filters.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents the search criteria for the admin Redirects list.
    /// </summary>
    public record RedirectSearchModel : BaseSearchModel
    {
        #region Ctor

        /// <summary>
        /// The option lists start empty, not null, so the page can render before they are filled.
        /// </summary>
        public RedirectSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableKinds = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Search.Store")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Search.Kind")]
        public int KindId { get; set; }

        public IList<SelectListItem> AvailableKinds { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Search.RunId")]
        public int? RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Search.SearchText")]
        public string SearchText { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Test.Path")]
        public string TestPath { get; set; }

        public bool RedirectsEnabled { get; set; }

        #endregion
    }
}
