/*
 * Carries one redirect between the admin Redirects list and its form as a record built on the
 * platform's entity model, from which it inherits the entity Id. Several values come in pairs: a
 * numeric field that binds to a form control sits beside a display string or an option list, as
 * with StoreId and StoreName with AvailableStores, KindId with Kind, and StatusCode with
 * AvailableStatusCodes. Each labelled property gets its caption from the locale resource key named
 * in its display attribute.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents a single redirect row for the admin Redirects list.
    /// </summary>
    public record RedirectModel : BaseNopEntityModel
    {
        #region Ctor

        /// <summary>
        /// Both option lists start empty rather than null, so code that fills them, or a view that
        /// renders them, can use them before anything else is assigned.
        /// </summary>
        public RedirectModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableStatusCodes = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.StoreId")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// StoreName has no display attribute, so only StoreId gets a localized field label.
        /// </summary>
        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.SourcePath")]
        public string SourcePath { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.TargetUrl")]
        public string TargetUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.CurrentTarget")]
        public string CurrentTarget { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.Kind")]
        public int KindId { get; set; }

        /// <summary>
        /// Kind also has no display attribute, so only KindId gets a localized label.
        /// </summary>
        public string Kind { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.NopEntity")]
        public string NopEntityName { get; set; }

        public int NopEntityId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.FollowEntity")]
        public bool FollowEntity { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.StatusCode")]
        public int StatusCode { get; set; }

        public IList<SelectListItem> AvailableStatusCodes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.IsActive")]
        public bool IsActive { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.HitCount")]
        public int HitCount { get; set; }

        /// <summary>
        /// Nullable, unlike CreatedOn, so a redirect can carry no last-hit time at all.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.LastHit")]
        public DateTime? LastHit { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.RunId")]
        public int RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Redirects.Fields.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
