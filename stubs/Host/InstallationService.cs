// Stand-in for nopCommerce's installation data: what a fresh store holds and the plug-in's jobs read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Nop.Web;

public class InstallationService
{
    private readonly IServiceProvider _services;

    public InstallationService(IServiceProvider services)
    {
        _services = services;
    }

    private async Task<TEntity> InsertAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        await _services.GetRequiredService<IRepository<TEntity>>().InsertAsync(entity);
        return entity;
    }

    /// <summary>
    /// Seeds an empty database; a database that has a store is left as it is
    /// </summary>
    public async Task SeedAsync()
    {
        if (_services.GetRequiredService<IRepository<Store>>().Table.Any())
            return;

        var now = DateTime.UtcNow;
        var settingService = _services.GetRequiredService<ISettingService>();

        await InsertAsync(new Store { Name = "Your store name", Url = "http://localhost/", DisplayOrder = 1 });
        await InsertAsync(new Language { Name = "English", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });

        var currency = await InsertAsync(new Currency
        {
            Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true, DisplayOrder = 1,
            CreatedOnUtc = now, UpdatedOnUtc = now
        });
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });

        //a few of the countries a fresh store lists, addresses are looked up by their code
        foreach (var (name, code) in new[] { ("Germany", "DE"), ("Austria", "AT"), ("Switzerland", "CH") })
            await InsertAsync(new Country { Name = name, TwoLetterIsoCode = code });

        var inches = await InsertAsync(new MeasureDimension { SystemKeyword = "inches", Ratio = 1M });
        await InsertAsync(new MeasureDimension { SystemKeyword = "feet", Ratio = 0.08333333M });
        await InsertAsync(new MeasureDimension { SystemKeyword = "meters", Ratio = 0.0254M });
        await InsertAsync(new MeasureDimension { SystemKeyword = "millimetres", Ratio = 25.4M });
        // Seeds pounds alone and gives it no Ratio, while a nopCommerce install also adds ounce,
        // kg and grams, each with a ratio to the pound.
        var pounds = await InsertAsync(new MeasureWeight { SystemKeyword = "lb" });
        await settingService.SaveSettingAsync(new MeasureSettings { BaseDimensionId = inches.Id, BaseWeightId = pounds.Id });

        //system roles and the administrator, the current customer of every admin request
        var roles = new List<CustomerRole>();
        // Three system roles are made where nopCommerce also seeds forum moderators and vendors;
        // Take(2) then maps the administrator to Administrators and Registered only.
        foreach (var (name, systemName) in new[]
        {
            ("Administrators", NopCustomerDefaults.AdministratorsRoleName),
            ("Registered", NopCustomerDefaults.RegisteredRoleName),
            ("Guests", NopCustomerDefaults.GuestsRoleName)
        })
            roles.Add(await InsertAsync(new CustomerRole { Name = name, SystemName = systemName, Active = true, IsSystemRole = true }));

        // No password record is stored for this administrator, unlike a nopCommerce install, which
        // saves one for the account it creates.
        var administrator = await InsertAsync(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = "admin@yourstore.com", Username = "admin@yourstore.com", FirstName = "John", LastName = "Smith",
            Active = true, RegisteredInStoreId = 1, CreatedOnUtc = now, LastActivityDateUtc = now
        });
        foreach (var role in roles.Take(2))
            await InsertAsync(new CustomerCustomerRoleMapping { CustomerId = administrator.Id, CustomerRoleId = role.Id });

        var emailAccount = await InsertAsync(new EmailAccount { Email = "test@mail.com", DisplayName = "Store name" });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });
        await InsertAsync(new MessageTemplate
        {
            Name = MessageTemplateSystemNames.CustomerPasswordRecoveryMessage,
            Subject = "%Store.Name%. Password recovery",
            Body = "<p>%Store.Name%</p><p>To change your password <a href=\"%Customer.PasswordRecoveryURL%\">click here</a>.</p>",
            IsActive = true,
            EmailAccountId = emailAccount.Id
        });

        //templates and the built-in topics
        await InsertAsync(new ProductTemplate { Name = "Simple product", ViewPath = "ProductTemplate.Simple", DisplayOrder = 10,
            IgnoredProductTypes = ((int)ProductType.GroupedProduct).ToString() });
        await InsertAsync(new ProductTemplate { Name = "Grouped product (with variants)", ViewPath = "ProductTemplate.Grouped", DisplayOrder = 100,
            IgnoredProductTypes = ((int)ProductType.SimpleProduct).ToString() });
        await InsertAsync(new CategoryTemplate { Name = "Products in Grid or Lines" });
        await InsertAsync(new ManufacturerTemplate { Name = "Products in Grid or Lines" });
        var topicTemplate = await InsertAsync(new TopicTemplate { Name = "Default template" });
        //the policy topics have their storefront address, which old policy pages redirect to
        foreach (var (systemName, title, slug) in new[]
        {
            ("AboutUs", "About us", null),
            ("ConditionsOfUse", "Conditions of Use", "conditions-of-use"),
            ("PrivacyInfo", "Privacy notice", "privacy-notice"),
            ("ShippingInfo", "Shipping & returns", null)
        })
        {
            var topic = await InsertAsync(new Topic { SystemName = systemName, Title = title, Body = $"<p>Put your {title.ToLowerInvariant()} information here.</p>",
                IncludeInSitemap = true, Published = true, TopicTemplateId = topicTemplate.Id });
            if (slug != null)
                await InsertAsync(new UrlRecord { EntityId = topic.Id, EntityName = nameof(Topic), Slug = slug, IsActive = true });
        }

        //texts of the store the plug-in reads
        await _services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All",
            ["Admin.Common.No"] = "No",
            ["Admin.Common.Yes"] = "Yes"
        });
    }
}
