/*
 * Carries every option of the migration add-on's admin settings page between controller and view
 * as one flat bound object. Almost every option is a value property followed by a bool of the same
 * name plus _OverrideForStore, and together with ActiveStoreScopeConfiguration these pairs follow
 * nopCommerce's per-store override pattern. An option picked from a drop-down is held as an int or
 * string beside an Available list of choices; the constructor starts these lists empty. Labels
 * come from locale resource keys through NopResourceDisplayName, and a few trailing job, state and
 * display fields stand alone without override flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;

/// <summary>Represents plugin configuration model</summary>
public record ConfigurationModel : BaseNopModel
{
    #region Ctor

    /// <summary>
    /// Starts every choice list empty, so code and views can add to or enumerate them without null
    /// checks. A browser posts only the chosen value of a select, never its options, so a model
    /// bound from a post keeps these empty lists and shows empty drop-downs unless they are filled
    /// again before rendering. As a record the model compares property by property, but the lists
    /// compare by reference, so two models holding identical choices in separate lists are not
    /// equal. Connection is not set here and stays null until assigned.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableBrandModes = new List<SelectListItem>();
        AvailableProductPublishModes = new List<SelectListItem>();
        AvailableExternalProductsModes = new List<SelectListItem>();
        AvailableMatchExistingProductsBy = new List<SelectListItem>();
        AvailableTaxClassModes = new List<SelectListItem>();
        AvailableTaxCategories = new List<SelectListItem>();
        AvailableScheduledSaleModes = new List<SelectListItem>();
        AvailableDownloadableFilesModes = new List<SelectListItem>();
        AvailableWarehouses = new List<SelectListItem>();
        AvailableContentImagesModes = new List<SelectListItem>();
        AvailablePasswordModes = new List<SelectListItem>();
        AvailableCustomerRoles = new List<SelectListItem>();
        AvailableOrderNumberModes = new List<SelectListItem>();
        AvailablePricesIncludeTaxModes = new List<SelectListItem>();
        AvailableUnknownCurrencyModes = new List<SelectListItem>();
        AvailableTopicTemplates = new List<SelectListItem>();
        AvailableLanguages = new List<SelectListItem>();
        AvailableRedirectStatusCodes = new List<SelectListItem>();
        AvailableLogModes = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Store scope the form was built for. In nopCommerce's convention 0 means the shared value for
    /// all stores and any other number is a store id; the _OverrideForStore flags only carry
    /// meaning in that second case. For example, scope 3 with ApiPageSize_OverrideForStore true
    /// marks ApiPageSize as store 3's own value rather than the shared one.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// The lower-case name is kept as is. Its label key sits under Settings rather than Fields, and
    /// it is saved for all stores, so it holds one value whatever the store scope.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }
    public bool showDebugInfo_OverrideForStore { get; set; }

    /// <summary>
    /// First value/override pair. A check box written by ASP.NET Core's tag helper posts a hidden
    /// false next to it, so an unchecked box binds false, and an absent field also leaves the
    /// default false.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.Enabled")]
    public bool Enabled { get; set; }
    public bool Enabled_OverrideForStore { get; set; }
    
    /// <summary>
    /// No Url or Required attribute guards it, so any text binds. Under ASP.NET Core's defaults an
    /// empty field binds to null, not to an empty string, and nopCommerce's string trimming removes
    /// surrounding spaces.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SiteUrl")]
    public string SiteUrl { get; set; }
    public bool SiteUrl_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ConsumerKey")]
    public string ConsumerKey { get; set; }
    public bool ConsumerKey_OverrideForStore { get; set; }
    
    /// <summary>
    /// DataType.Password makes the editor render a masked input. NoTrim exempts the value from
    /// nopCommerce's trimming of bound strings, so spaces at either end of the secret reach the
    /// setting unchanged; ConsumerKey above has no such attribute.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ConsumerSecret")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ConsumerSecret { get; set; }
    public bool ConsumerSecret_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.UseQueryStringAuth")]
    public bool UseQueryStringAuth { get; set; }
    public bool UseQueryStringAuth_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.WordPressUsername")]
    public string WordPressUsername { get; set; }
    public bool WordPressUsername_OverrideForStore { get; set; }
    
    /// <summary>
    /// Masked and untrimmed in the same way as ConsumerSecret, so a pasted application password
    /// keeps every character, including spaces at its ends.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.WordPressApplicationPassword")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string WordPressApplicationPassword { get; set; }
    public bool WordPressApplicationPassword_OverrideForStore { get; set; }
    
    /// <summary>
    /// No Range or Required attribute guards the numeric options that follow, so 0 or a negative
    /// number binds as typed. Text that is not a whole number fails binding, adds a model-state
    /// error and leaves the property at 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ApiPageSize")]
    public int ApiPageSize { get; set; }
    public bool ApiPageSize_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ReadParallelism")]
    public int ReadParallelism { get; set; }
    public bool ReadParallelism_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RequestDelayMs")]
    public int RequestDelayMs { get; set; }
    public bool RequestDelayMs_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SlowResponseMs")]
    public int SlowResponseMs { get; set; }
    public bool SlowResponseMs_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.LimitToTargetStore")]
    public bool LimitToTargetStore { get; set; }
    public bool LimitToTargetStore_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportCategories")]
    public bool ImportCategories { get; set; }
    public bool ImportCategories_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.MatchExistingCategoriesBySlug")]
    public bool MatchExistingCategoriesBySlug { get; set; }
    public bool MatchExistingCategoriesBySlug_OverrideForStore { get; set; }
    
    /// <summary>
    /// An id held as a plain int with no Available list beside it in this model, unlike the other
    /// id options; it reads 0 when nothing is bound.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.CategoriesParentCategoryId")]
    public int CategoriesParentCategoryId { get; set; }
    public bool CategoriesParentCategoryId_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportBrands")]
    public bool ImportBrands { get; set; }
    public bool ImportBrands_OverrideForStore { get; set; }
    
    /// <summary>
    /// Mode options come in threes: an int ModeId bound from the string Value of the selected item,
    /// its override flag, and an Available list holding the choices. Nothing in the model checks
    /// that the bound id is one of the listed values, so any int in the post is accepted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.BrandMode")]
    public int BrandModeId { get; set; }
    public bool BrandModeId_OverrideForStore { get; set; }
    
    public IList<SelectListItem> AvailableBrandModes { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportProducts")]
    public bool ImportProducts { get; set; }
    public bool ImportProducts_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ProductPublishMode")]
    public int ProductPublishModeId { get; set; }
    public bool ProductPublishModeId_OverrideForStore { get; set; }
    
    public IList<SelectListItem> AvailableProductPublishModes { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportDraftProducts")]
    public bool ImportDraftProducts { get; set; }
    public bool ImportDraftProducts_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ExternalProductsMode")]
    public int ExternalProductsModeId { get; set; }
    public bool ExternalProductsModeId_OverrideForStore { get; set; }
    
    public IList<SelectListItem> AvailableExternalProductsModes { get; set; }
    
    /// <summary>
    /// Ends in Id while its list, AvailableMatchExistingProductsBy, does not follow the Modes
    /// naming of the other lists; they pair only by sitting next to each other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.MatchExistingProductsBy")]
    public int MatchExistingProductsById { get; set; }
    public bool MatchExistingProductsById_OverrideForStore { get; set; }
    
    public IList<SelectListItem> AvailableMatchExistingProductsBy { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportTags")]
    public bool ImportTags { get; set; }
    public bool ImportTags_OverrideForStore { get; set; }
    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.GenerateShortDescription")]
    public bool GenerateShortDescription { get; set; }
    public bool GenerateShortDescription_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ProductSkuForVariable")]
    public string ProductSkuForVariable { get; set; }
    public bool ProductSkuForVariable_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.TaxClassMode")]
    public int TaxClassModeId { get; set; }
    public bool TaxClassModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableTaxClassModes { get; set; }

    /// <summary>
    /// Bound from the Value of the item chosen in AvailableTaxCategories. When no value is posted
    /// it stays 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.DefaultTaxCategoryId")]
    public int DefaultTaxCategoryId { get; set; }
    public bool DefaultTaxCategoryId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableTaxCategories { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.NonVariationAttributesAsSpecifications")]
    public bool NonVariationAttributesAsSpecifications { get; set; }
    public bool NonVariationAttributesAsSpecifications_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportShippingClassesAsSpecification")]
    public bool ImportShippingClassesAsSpecification { get; set; }
    public bool ImportShippingClassesAsSpecification_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.FeaturedProductsOnHomepage")]
    public bool FeaturedProductsOnHomepage { get; set; }
    public bool FeaturedProductsOnHomepage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ScheduledSaleMode")]
    public int ScheduledSaleModeId { get; set; }
    public bool ScheduledSaleModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableScheduledSaleModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.DownloadableFilesMode")]
    public int DownloadableFilesModeId { get; set; }
    public bool DownloadableFilesModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableDownloadableFilesModes { get; set; }

    /// <summary>
    /// Paired with AvailableWarehouses in the same way as the tax category; a missing value leaves
    /// 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.DefaultWarehouseId")]
    public int DefaultWarehouseId { get; set; }
    public bool DefaultWarehouseId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableWarehouses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SanitizeHtml")]
    public bool SanitizeHtml { get; set; }
    public bool SanitizeHtml_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.StripShortcodes")]
    public bool StripShortcodes { get; set; }
    public bool StripShortcodes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ContentImagesMode")]
    public int ContentImagesModeId { get; set; }
    public bool ContentImagesModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableContentImagesModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.DownloadImages")]
    public bool DownloadImages { get; set; }
    public bool DownloadImages_OverrideForStore { get; set; }

    /// <summary>
    /// A whole number of parallel downloads; the model does not bound it, so 0 or a negative value
    /// binds unchanged.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImageDownloadParallelism")]
    public int ImageDownloadParallelism { get; set; }
    public bool ImageDownloadParallelism_OverrideForStore { get; set; }

    /// <summary>
    /// Whole megabytes only, since the property is an int: typing 2.5 fails binding, records a
    /// model-state error and leaves 0 in place.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SkipImagesLargerThanMb")]
    public int SkipImagesLargerThanMb { get; set; }
    public bool SkipImagesLargerThanMb_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportVariationImagesAsCombinationPictures")]
    public bool ImportVariationImagesAsCombinationPictures { get; set; }
    public bool ImportVariationImagesAsCombinationPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RemoveMissingPictures")]
    public bool RemoveMissingPictures { get; set; }
    public bool RemoveMissingPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportInventory")]
    public bool ImportInventory { get; set; }
    public bool ImportInventory_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportReviews")]
    public bool ImportReviews { get; set; }
    public bool ImportReviews_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportUnapprovedReviews")]
    public bool ImportUnapprovedReviews { get; set; }
    public bool ImportUnapprovedReviews_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportProductMeta")]
    public bool ImportProductMeta { get; set; }
    public bool ImportProductMeta_OverrideForStore { get; set; }

    /// <summary>
    /// A single string; nothing in the model splits, orders or checks the keys it holds.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ProductMetaKeys")]
    public string ProductMetaKeys { get; set; }
    public bool ProductMetaKeys_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportSeoMetaFromYoast")]
    public bool ImportSeoMetaFromYoast { get; set; }
    public bool ImportSeoMetaFromYoast_OverrideForStore { get; set; }

    /// <summary>
    /// The model does not tie OverwriteExisting, UpdateOnlyChanged and OverwriteAdminEditableFields
    /// together, so any combination of the three can be posted and bound.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OverwriteExisting")]
    public bool OverwriteExisting { get; set; }
    public bool OverwriteExisting_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.UpdateOnlyChanged")]
    public bool UpdateOnlyChanged { get; set; }
    public bool UpdateOnlyChanged_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OverwriteAdminEditableFields")]
    public bool OverwriteAdminEditableFields { get; set; }
    public bool OverwriteAdminEditableFields_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportCustomers")]
    public bool ImportCustomers { get; set; }
    public bool ImportCustomers_OverrideForStore { get; set; }

    /// <summary>
    /// Free text kept apart from AvailableCustomerRoles; that list sits with
    /// DefaultCustomerRoleSystemName further down.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.CustomerRoles")]
    public string CustomerRoles { get; set; }
    public bool CustomerRoles_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PasswordMode")]
    public int PasswordModeId { get; set; }
    public bool PasswordModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailablePasswordModes { get; set; }

    /// <summary>
    /// Masked and exempt from trimming like the connection secrets, so spaces typed at either end
    /// stay part of the password. The model does not require it when a password mode is chosen.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.FixedPassword")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string FixedPassword { get; set; }
    public bool FixedPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SendPasswordRecoveryOnlyToPayingCustomers")]
    public bool SendPasswordRecoveryOnlyToPayingCustomers { get; set; }
    public bool SendPasswordRecoveryOnlyToPayingCustomers_OverrideForStore { get; set; }

    /// <summary>
    /// Chosen by role system name, a string, so whatever Value strings AvailableCustomerRoles
    /// carries bind here unchanged. ExtraCustomerRoleSystemName below has no list of its own in
    /// this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.DefaultCustomerRoleSystemName")]
    public string DefaultCustomerRoleSystemName { get; set; }
    public bool DefaultCustomerRoleSystemName_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableCustomerRoles { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ExtraCustomerRoleSystemName")]
    public string ExtraCustomerRoleSystemName { get; set; }
    public bool ExtraCustomerRoleSystemName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportCustomersWithoutEmailAsGuests")]
    public bool ImportCustomersWithoutEmailAsGuests { get; set; }
    public bool ImportCustomersWithoutEmailAsGuests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.AllowInvalidEmails")]
    public bool AllowInvalidEmails { get; set; }
    public bool AllowInvalidEmails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportWordPressRolesAsRoles")]
    public bool ImportWordPressRolesAsRoles { get; set; }
    public bool ImportWordPressRolesAsRoles_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }
    public bool ImportOrders_OverrideForStore { get; set; }

    /// <summary>
    /// UIHint picks nopCommerce's DateTimeNullable editor template. The property is nullable, so an
    /// empty field binds to null rather than DateTime.MinValue. Its label key ends in Utc while the
    /// property name does not; the model applies no time-zone conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OrdersFromDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersFromDate { get; set; }
    public bool OrdersFromDate_OverrideForStore { get; set; }

    /// <summary>
    /// Nothing here checks that OrdersToDate falls after OrdersFromDate. Either one can be null and
    /// both can be set independently.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OrdersToDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersToDate { get; set; }
    public bool OrdersToDate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportPendingOrders")]
    public bool ImportPendingOrders { get; set; }
    public bool ImportPendingOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportCancelledOrders")]
    public bool ImportCancelledOrders { get; set; }
    public bool ImportCancelledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportFailedOrders")]
    public bool ImportFailedOrders { get; set; }
    public bool ImportFailedOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OrderNumberMode")]
    public int OrderNumberModeId { get; set; }
    public bool OrderNumberModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableOrderNumberModes { get; set; }

    /// <summary>
    /// A plain string, so nopCommerce's trimming applies: a prefix typed with a trailing space,
    /// such as "WC " plus a space, binds without that space, and an empty field binds to null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.OrderNumberPrefix")]
    public string OrderNumberPrefix { get; set; }
    public bool OrderNumberPrefix_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PricesIncludeTaxMode")]
    public int PricesIncludeTaxModeId { get; set; }
    public bool PricesIncludeTaxModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailablePricesIncludeTaxModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.UnknownCurrencyMode")]
    public int UnknownCurrencyModeId { get; set; }
    public bool UnknownCurrencyModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableUnknownCurrencyModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PaymentMethodFromWooCommerce")]
    public bool PaymentMethodFromWooCommerce { get; set; }
    public bool PaymentMethodFromWooCommerce_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.CreateShipmentsFromTracking")]
    public bool CreateShipmentsFromTracking { get; set; }
    public bool CreateShipmentsFromTracking_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.CreateShipmentsForCompletedOrders")]
    public bool CreateShipmentsForCompletedOrders { get; set; }
    public bool CreateShipmentsForCompletedOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportOrderNotes")]
    public bool ImportOrderNotes { get; set; }
    public bool ImportOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportRefundDetails")]
    public bool ImportRefundDetails { get; set; }
    public bool ImportRefundDetails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PlaceholderProductsForDeletedProducts")]
    public bool PlaceholderProductsForDeletedProducts { get; set; }
    public bool PlaceholderProductsForDeletedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.AdjustStockOnOrderImport")]
    public bool AdjustStockOnOrderImport { get; set; }
    public bool AdjustStockOnOrderImport_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportCoupons")]
    public bool ImportCoupons { get; set; }
    public bool ImportCoupons_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportExpiredCoupons")]
    public bool ImportExpiredCoupons { get; set; }
    public bool ImportExpiredCoupons_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RecordCouponUsage")]
    public bool RecordCouponUsage { get; set; }
    public bool RecordCouponUsage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportPages")]
    public bool ImportPages { get; set; }
    public bool ImportPages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.TopicTemplateId")]
    public int TopicTemplateId { get; set; }
    public bool TopicTemplateId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableTopicTemplates { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.SkipWooCommerceSystemPages")]
    public bool SkipWooCommerceSystemPages { get; set; }
    public bool SkipWooCommerceSystemPages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportPolicies")]
    public bool ImportPolicies { get; set; }
    public bool ImportPolicies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.MapPoliciesToNopTopics")]
    public bool MapPoliciesToNopTopics { get; set; }
    public bool MapPoliciesToNopTopics_OverrideForStore { get; set; }

    /// <summary>
    /// Trimmed like other plain strings, so " terms " binds as "terms" and an empty field becomes
    /// null. PrivacyPageSlug below behaves the same way.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.TermsPageSlug")]
    public string TermsPageSlug { get; set; }
    public bool TermsPageSlug_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PrivacyPageSlug")]
    public string PrivacyPageSlug { get; set; }
    public bool PrivacyPageSlug_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportPosts")]
    public bool ImportPosts { get; set; }
    public bool ImportPosts_OverrideForStore { get; set; }

    /// <summary>
    /// Bound from AvailableLanguages, whose name does not carry the Blog prefix; it reads 0 when no
    /// value is posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.BlogLanguageId")]
    public int BlogLanguageId { get; set; }
    public bool BlogLanguageId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PostCategoriesAsTags")]
    public bool PostCategoriesAsTags { get; set; }
    public bool PostCategoriesAsTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportComments")]
    public bool ImportComments { get; set; }
    public bool ImportComments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.EmbedFeaturedImageInBody")]
    public bool EmbedFeaturedImageInBody { get; set; }
    public bool EmbedFeaturedImageInBody_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportMenus")]
    public bool ImportMenus { get; set; }
    public bool ImportMenus_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportRedirects")]
    public bool ImportRedirects { get; set; }
    public bool ImportRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.ImportRedirectionPluginRedirects")]
    public bool ImportRedirectionPluginRedirects { get; set; }
    public bool ImportRedirectionPluginRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RedirectsEnabled")]
    public bool RedirectsEnabled { get; set; }
    public bool RedirectsEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Named without the Id or Mode suffix, yet it binds from the Value of an item in
    /// AvailableRedirectStatusCodes in the same way as the mode fields, so the int it holds is
    /// whatever that Value parses to.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RedirectStatusCode")]
    public int RedirectStatusCode { get; set; }
    public bool RedirectStatusCode_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableRedirectStatusCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.RedirectPreserveQueryString")]
    public bool RedirectPreserveQueryString { get; set; }
    public bool RedirectPreserveQueryString_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.MaterializeProductRedirects")]
    public bool MaterializeProductRedirects { get; set; }
    public bool MaterializeProductRedirects_OverrideForStore { get; set; }

    /// <summary>
    /// Named as a percentage but held as an int: 12.5 does not bind, and nothing in the model keeps
    /// the value between 0 and 100.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.FailOnErrorThresholdPercent")]
    public int FailOnErrorThresholdPercent { get; set; }
    public bool FailOnErrorThresholdPercent_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }

    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// From here to LogRetentionDays the options have no _OverrideForStore partner, so each holds
    /// one value for every store scope. They are ints and a bool with no range checks.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.StaleAfterMinutes")]
    public int StaleAfterMinutes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.AutoResumeAfterRestart")]
    public bool AutoResumeAfterRestart { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.StagingRetentionDays")]
    public int StagingRetentionDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.PasswordRecoveryBatchSize")]
    public int PasswordRecoveryBatchSize { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Not computed by the model; nothing here sets it, so it reads false until assigned.
    /// </summary>
    public bool IsConfigured { get; set; }

    /// <summary>
    /// A nested model that the constructor does not create, so it stays null unless assigned, and
    /// any code reading its members needs it set first.
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }
    /// <summary>
    /// Plain bools with no display name and no override partner. They bind like any other field, so
    /// a post that carries them sets them and a post that omits them leaves them false.
    /// </summary>
    public bool HideConnectionBlock { get; set; }
    public bool HideCatalogBlock { get; set; }
    public bool HideCustomersBlock { get; set; }
    public bool HideOrdersBlock { get; set; }
    public bool HideContentBlock { get; set; }
    public bool HideJobBlock { get; set; }
    public bool HideDebugBlock { get; set; }

    #endregion
}
