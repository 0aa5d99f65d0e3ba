// Stand-in for nopCommerce's service registration: the stand-in services, contexts and settings the plug-in injects.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Services.Blogs;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Menus;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Topics;
using Nop.Services.Vendors;

namespace Nop.Web.Framework.Infrastructure;

public static class ServiceCollectionExtensions
{
    /// <summary>Settings are read through the setting service on first use in each scope</summary>
    private static void AddSettings<TSettings>(IServiceCollection services) where TSettings : class, ISettings, new() =>
        services.AddScoped(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>().GetAwaiter().GetResult());

    public static IServiceCollection AddNopStandInServices(this IServiceCollection services)
    {
        services.AddHttpContextAccessor();

        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWorkContext, WebWorkContext>();

        services.AddScoped<IBlogService, BlogService>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductAttributeService, ProductAttributeService>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
        services.AddScoped<IProductTagService, ProductTagService>();
        services.AddScoped<IProductReviewService, ProductReviewService>();
        services.AddScoped<ISpecificationAttributeService, SpecificationAttributeService>();
        // One class serves all three template interfaces, and each registration makes its own
        // instance per scope. nopCommerce has a separate service class for each of them.
        services.AddScoped<IProductTemplateService, CatalogTemplateService>();
        services.AddScoped<ICategoryTemplateService, CatalogTemplateService>();
        services.AddScoped<IManufacturerTemplateService, CatalogTemplateService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, StateProvinceService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IMeasureService, MeasureService>();
        services.AddScoped<IDiscountService, DiscountService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IMenuService, MenuService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IUrlRecordService, UrlRecordService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IWarehouseService, WarehouseService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IStoreMappingService, StoreMappingService>();
        services.AddScoped<ITaxCategoryService, TaxCategoryService>();
        services.AddScoped<ITopicService, TopicService>();
        services.AddScoped<ITopicTemplateService, TopicTemplateService>();
        services.AddScoped<IVendorService, VendorService>();

        // Only these eleven settings classes are registered, and each is loaded without a store
        // id. nopCommerce registers every ISettings class it finds and loads each one for the
        // current store.
        AddSettings<CatalogSettings>(services);
        AddSettings<CurrencySettings>(services);
        AddSettings<CustomerSettings>(services);
        AddSettings<EmailAccountSettings>(services);
        AddSettings<LocalizationSettings>(services);
        AddSettings<MeasureSettings>(services);
        AddSettings<MediaSettings>(services);
        AddSettings<SecuritySettings>(services);
        AddSettings<SeoSettings>(services);
        AddSettings<TaxSettings>(services);
        AddSettings<VendorSettings>(services);

        return services;
    }
}
