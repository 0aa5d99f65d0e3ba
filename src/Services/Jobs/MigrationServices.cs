using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Nop.Core.Domain.Media;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;

/// <summary>
/// The services every migrator works with, taken as one constructor argument.
/// </summary>
public record MigrationServices(
    MigrationMapService MapService,
    MigrationStagingService StagingService,
    MigrationRunService RunService,
    MigrationLogService LogService,
    MigrationSettingsService SettingsService,
    WooRestClient Client,
    WooFileDownloader FileDownloader,
    ContentImageService ContentImageService,
    SlugHelper SlugHelper,
    DimensionHelper DimensionHelper,
    DimensionHelper WeightHelper,
    AddressHelper AddressHelper,
    ICustomerService CustomerService,
    ICurrencyService CurrencyService,
    IGenericAttributeService GenericAttributeService,
    IPictureService PictureService,
    IStoreMappingService StoreMappingService,
    ITaxCategoryService TaxCategoryService,
    IUrlRecordService UrlRecordService,
    MediaSettings MediaSettings);
