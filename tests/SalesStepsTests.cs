/*
 * Runs the customers, coupons and orders steps end to end: a stub WooCommerce shop serves the
 * sample data, a test host holds the store, and each test creates a run, lets the job runner
 * execute it and reads back the stored entities. Rows for the Products and Orders steps are read
 * through the plug-in's source in the test, and RunAsync inserts them and marks their step
 * Extracted before starting the runner. Asserts find nop ids through the MigrationMap rows the
 * steps write, by source keys such as "product:40", so they check the links between steps as well
 * as the entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

/// <summary>
/// The customer and sales steps run by the runner on the sample shop. The products and orders requests ask for status lists,
/// which the hidden strings stop, so those steps load rows staged as their extract would have stored them.
/// </summary>
public class SalesStepsTests
{
    /// <summary>
    /// Builds a pending staging row without a run id; RunAsync sets RunId when it inserts the rows.
    /// ParentKey ties a variation, refund or note to its product or order, and SortOrder keeps the
    /// position from the read.
    /// </summary>
    private static MigrationStaging Row(MigrationStepType step, WooEntityType type, string key, string parentKey, int position, string json) => new()
    {
        StepType = step, EntityType = type, SourceKey = key, ParentKey = parentKey, SortOrder = position, Json = json,
        Status = StagingStatus.Pending, CreatedOnUtc = DateTime.UtcNow
    };

    /// <summary>
    /// Reads a whole family in a scope of its own; a null filter becomes SourceFilter.None.
    /// </summary>
    private static async Task<IList<JsonElement>> ReadAsync(TestHost host, WooCommerceMigrationSettings settings, WooFamily family, SourceFilter filter = null)
    {
        await using var scope = host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IWooCommerceSource>().ReadAllAsync(settings, family, filter ?? SourceFilter.None, CancellationToken.None);
    }

    /// <summary>
    /// Rows as the products and orders extracts stage them, read through the plug-in's source without their status lists
    /// </summary>
    private static async Task<List<MigrationStaging>> ReadStagedAsync(TestHost host, WooCommerceMigrationSettings settings)
    {
        await using var scope = host.CreateScope();
        var source = scope.ServiceProvider.GetRequiredService<IWooCommerceSource>();
        var rows = new List<MigrationStaging>();
        // Recursive local function: each read item is staged, then its children are read and
        // staged under the same step with the item's key as their parent.
        async Task StageAsync(MigrationStepType step, WooEntityType type, Task<IList<JsonElement>> read, string parentKey = null)
        {
            // Position is the index within this read, so children number from 0 again under each
            // parent.
            foreach (var (item, position) in (await read).Select((item, index) => (item, index)))
            {
                // An item without an id gets key number 0.
                var key = WooKey.For(type, WooJson.Long(item, "id") ?? 0);
                rows.Add(Row(step, type, key, parentKey, position, item.GetRawText()));
                // Variations are read only for variable products.
                if (type == WooEntityType.Product && WooJson.Str(item, "type") == "variable")
                    await StageAsync(step, WooEntityType.ProductVariation, source.ReadChildrenAsync(settings, WooFamily.Product, WooKey.Id(key), WooFamily.Variation, CancellationToken.None), key);
                // Refunds are read only when the order lists some, while notes are read for every
                // order.
                if (type == WooEntityType.Order && WooJson.Arr(item, "refunds").Any())
                    await StageAsync(step, WooEntityType.OrderRefund, source.ReadChildrenAsync(settings, WooFamily.Order, WooKey.Id(key), WooFamily.Refund, CancellationToken.None), key);
                if (type == WooEntityType.Order)
                    await StageAsync(step, WooEntityType.OrderNote, source.ReadChildrenAsync(settings, WooFamily.Order, WooKey.Id(key), WooFamily.OrderNote, CancellationToken.None), key);
            }
        }

        // Products are staged before orders, all into one list that RunAsync later splits by step.
        await StageAsync(MigrationStepType.Products, WooEntityType.Product, source.ReadAllAsync(settings, WooFamily.Product, SourceFilter.None, CancellationToken.None));
        await StageAsync(MigrationStepType.Orders, WooEntityType.Order, source.ReadAllAsync(settings, WooFamily.Order, SourceFilter.None, CancellationToken.None));
        return rows;
    }

    /// <summary>
    /// Creates an import run as the dashboard does, gives the steps of the staged rows their extract's outcome, runs it and waits
    /// </summary>
    private static async Task<MigrationRun> RunAsync(TestHost host, MigrationStepType[] steps, IList<MigrationStaging> staged = null)
    {
        // Only the id leaves this scope; the finished run is read again by WaitForRunAsync.
        int runId;
        await using (var scope = host.CreateScope())
        {
            var services = scope.ServiceProvider;
            var runService = services.GetRequiredService<MigrationRunService>();
            var storeId = (await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync()).Id;
            // The settings loaded for the current store go into the run as its options JSON, so
            // the run carries the settings in force when it is created.
            var settings = await services.GetRequiredService<MigrationSettingsService>().LoadAsync(storeId);
            var run = await runService.CreateRunAsync(storeId, settings.SiteUrl, MigrationRunMode.Import, steps, MigrationSettingsService.ToOptionsJson(settings), 1);
            runId = run.Id;

            // Only rows of the chosen steps are inserted; staged rows for other steps are ignored.
            // Grouping gives each step one batch insert and one step record.
            foreach (var group in (staged ?? []).Where(row => steps.Contains(row.StepType)).GroupBy(row => row.StepType))
            {
                // The rows were built before the run existed, so they get its id here.
                foreach (var row in group)
                    row.RunId = run.Id;
                await services.GetRequiredService<MigrationStagingService>().InsertBatchAsync(group.ToList());

                // Marking the step Extracted before the start is what makes the runner load these
                // rows as they stand.
                var step = await runService.GetOrCreateStepAsync(run.Id, group.Key);
                step.Status = MigrationStepStatus.Extracted;
                // Only root rows count, not children with a parent key: a variable product with
                // two variations counts as 1.
                step.Extracted = group.Count(row => row.ParentKey == null);
                await runService.UpdateStepAsync(step);
            }

            // TryStartAsync has to accept the run; the test then waits for it to end outside the
            // scope.
            Assert.True(await services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
        }

        return await host.WaitForRunAsync(runId);
    }

    /// <summary>
    /// Single throws when the key is missing or mapped twice, so each lookup also checks the map
    /// holds exactly one entry for it.
    /// </summary>
    private static async Task<int> GetNopIdAsync(TestHost host, string sourceKey) =>
        (await host.GetAllAsync<MigrationMap>()).Single(map => map.SourceKey == sourceKey).NopEntityId;

    [Fact]
    public async Task CustomersStepImportsCustomersWithRolesAndAddresses()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await host.ConnectAsync(shop, settings =>
        {
            // The role list is comma separated with spaces; the asserts below show each WordPress
            // role becomes a role whose system name has the extra role's name and an underscore as
            // prefix.
            settings.CustomerRoles = "customer, subscriber";
            settings.ImportWordPressRolesAsRoles = true;
            settings.ExtraCustomerRoleSystemName = "WooCommerce";
        });

        var run = await RunAsync(host, [MigrationStepType.Customers]);

        // SummaryJson is the failure message, so a wrong status shows the run's summary.
        Assert.True(run.Status == MigrationRunStatus.Completed, run.SummaryJson);
        // Filtering on the sample domain leaves out customers the store had before the run;
        // ToDictionary would throw if two imported customers shared an e-mail.
        var customers = (await host.GetAllAsync<Customer>()).Where(customer => customer.Email?.EndsWith("@example.com") == true).ToDictionary(customer => customer.Email);
        Assert.Equal(["anna.berg@example.com", "jonas.weber@example.com", "lea.schmidt@example.com", "tom.keller@example.com"], customers.Keys.Order());
        Assert.Equal(("Jonas", "Weber", "Weber Outdoor GmbH"), (customers["jonas.weber@example.com"].FirstName, customers["jonas.weber@example.com"].LastName, customers["jonas.weber@example.com"].Company));
        // Every imported customer is active and flagged to change the password.
        Assert.All(customers.Values, customer => Assert.True(customer.Active && customer.MustChangePassword));
        // Comparing the sorted id lists checks one password row per imported customer and none for
        // any other customer.
        Assert.Equal(customers.Values.Select(customer => customer.Id).Order(), (await host.GetAllAsync<CustomerPassword>()).Select(password => password.CustomerId).Order());

        //the default role, the extra role and the WordPress roles as roles
        var roles = (await host.GetAllAsync<CustomerRole>()).ToDictionary(role => role.Id, role => role.SystemName);
        var mappings = await host.GetAllAsync<CustomerCustomerRoleMapping>();
        // Sorted system names of one customer's roles, resolved through the role dictionary.
        string[] RolesOf(string email) => mappings.Where(mapping => mapping.CustomerId == customers[email].Id).Select(mapping => roles[mapping.CustomerRoleId]).Order().ToArray();
        // Registered is the default role, WooCommerce is the extra role, and the third is the
        // customer's WordPress role with the prefix.
        Assert.Equal(["Registered", "WooCommerce", "WooCommerce_customer"], RolesOf("anna.berg@example.com"));
        Assert.Equal(["Registered", "WooCommerce", "WooCommerce_subscriber"], RolesOf("tom.keller@example.com"));

        //billing and shipping addresses, one address when the shipping block is empty
        var addresses = (await host.GetAllAsync<Address>()).ToDictionary(address => address.Id);
        var countries = (await host.GetAllAsync<Country>()).ToDictionary(country => country.TwoLetterIsoCode, country => country.Id);
        var jonas = customers["jonas.weber@example.com"];
        // A customer with both blocks gets a separate billing and shipping address, and both are
        // mapped to the customer, which the count of 2 below confirms.
        Assert.Equal(("Marktplatz 1", "2. OG", "1010", countries["AT"]), (addresses[jonas.BillingAddressId!.Value].Address1, addresses[jonas.BillingAddressId.Value].Address2,
            addresses[jonas.BillingAddressId.Value].ZipPostalCode, addresses[jonas.BillingAddressId.Value].CountryId));
        Assert.Equal(("Lagerweg 7", "+43 1 5550124"), (addresses[jonas.ShippingAddressId!.Value].Address1, addresses[jonas.ShippingAddressId.Value].PhoneNumber));
        var lea = customers["lea.schmidt@example.com"];
        // An empty shipping block makes the shipping address the same row as the billing address.
        Assert.Equal(lea.BillingAddressId, lea.ShippingAddressId);
        // A city with a non-ASCII letter is kept as is, and the country code resolves to the
        // store's country id.
        Assert.Equal(("Genève", countries["CH"]), (addresses[lea.BillingAddressId!.Value].City, addresses[lea.BillingAddressId.Value].CountryId));
        Assert.Equal(2, (await host.GetAllAsync<CustomerAddressMapping>()).Count(mapping => mapping.CustomerId == jonas.Id));

        //the recovery e-mail is only queued by its password mode
        Assert.DoesNotContain(await host.GetAllAsync<GenericAttribute>(), attribute => attribute.Key == WooCommerceMigrationDefaults.PasswordRecoveryPendingAttribute);
    }

    [Fact]
    public async Task WatchdogQueuesThePasswordRecoveryEmailsOnce()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        // In this mode the run only marks customers as pending recovery; the e-mails are queued
        // later by the watchdog.
        await host.ConnectAsync(shop, settings => settings.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery);
        var run = await RunAsync(host, [MigrationStepType.Customers]);
        Assert.True(run.Status == MigrationRunStatus.Completed, run.SummaryJson);

        //only the paying customers are pending
        var customers = (await host.GetAllAsync<Customer>()).ToDictionary(customer => customer.Id, customer => customer.Email);
        // EntityId of each pending attribute is the customer id, mapped back to the e-mail for the
        // compare.
        Assert.Equal(["anna.berg@example.com", "jonas.weber@example.com"], (await host.GetAllAsync<GenericAttribute>())
            .Where(attribute => attribute.Key == WooCommerceMigrationDefaults.PasswordRecoveryPendingAttribute).Select(attribute => customers[attribute.EntityId]).Order());

        // Two ticks: the first queues the e-mails and turns pending markers into sent ones, the
        // second finds nothing pending and must queue nothing more.
        for (var tick = 0; tick < 2; tick++)
        {
            await using var scope = host.CreateScope();
            // ActivatorUtilities builds the task with its constructor dependencies taken from the
            // scope.
            await ActivatorUtilities.CreateInstance<MigrationWatchdogTask>(scope.ServiceProvider).ExecuteAsync();
        }

        var emails = await host.GetAllAsync<QueuedEmail>();
        Assert.Equal(["anna.berg@example.com", "jonas.weber@example.com"], emails.Select(email => email.To).Order());
        // Each e-mail carries a password recovery confirm link with a token.
        Assert.All(emails, email => Assert.Contains("passwordrecovery/confirm?token=", email.Body));
        var attributes = await host.GetAllAsync<GenericAttribute>();
        Assert.DoesNotContain(attributes, attribute => attribute.Key == WooCommerceMigrationDefaults.PasswordRecoveryPendingAttribute);
        // One sent marker per customer has replaced the pending marker.
        Assert.Equal(2, attributes.Count(attribute => attribute.Key == WooCommerceMigrationDefaults.PasswordRecoverySentAttribute));
    }

    [Fact]
    public async Task CouponsStepImportsDiscountsWithTheirRestrictions()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        var settings = await host.ConnectAsync(shop);

        // Categories and Products run in the same run so the coupon restrictions can resolve to
        // imported ids; the staged Orders rows are dropped because Orders is not among the steps.
        var run = await RunAsync(host, [MigrationStepType.Categories, MigrationStepType.Products, MigrationStepType.Coupons], await ReadStagedAsync(host, settings));

        // Any status but Failed is accepted here, unlike the Completed check of the customer
        // tests.
        Assert.True(run.Status != MigrationRunStatus.Failed, run.SummaryJson);
        var discounts = (await host.GetAllAsync<Discount>()).ToDictionary(discount => discount.Name);
        // A discount name joins the coupon code and its description with a dash, or adds the free
        // shipping label in parentheses when there is no description.
        Assert.Equal(["clothing20 — 20% off clothing", "fiveoff — 5 euro off any order", "freeship (Free shipping)", "spring10 — Spring sale, 10% off", "winter15 — Last winter's promotion"],
            discounts.Keys.Order());

        //percent, limits and dates
        var spring = discounts["spring10 — Spring sale, 10% off"];
        // A percent coupon becomes an order subtotal discount; its usage limit becomes NTimesOnly
        // with 100 times, and it is not cumulative.
        Assert.Equal(("spring10", true, 10m, DiscountType.AssignedToOrderSubTotal, DiscountLimitationType.NTimesOnly, 100, false),
            (spring.CouponCode, spring.UsePercentage, spring.DiscountPercentage, spring.DiscountType, spring.DiscountLimitation, spring.LimitationTimes, spring.IsCumulative));
        // The end date is the last second of the expiry day.
        Assert.Equal(new DateTime(2025, 6, 30, 23, 59, 59), spring.EndDateUtc);

        //a fixed amount, free shipping as its own discount
        var fiveOff = discounts["fiveoff — 5 euro off any order"];
        // A fixed amount coupon has no percentage, and without a usage limit it is Unlimited.
        Assert.Equal((false, 5m, DiscountLimitationType.Unlimited), (fiveOff.UsePercentage, fiveOff.DiscountAmount, fiveOff.DiscountLimitation));
        var freeShipping = discounts["freeship (Free shipping)"];
        // Free shipping becomes its own 100 percent shipping discount under the same code.
        Assert.Equal(("freeship", DiscountType.AssignedToShipping, 100m), (freeShipping.CouponCode, freeShipping.DiscountType, freeShipping.DiscountPercentage));

        //product and category restrictions; an expired coupon is imported inactive by default
        var winter = discounts["winter15 — Last winter's promotion"];
        // A product-restricted coupon becomes a SKU discount, its item limit becomes
        // MaximumDiscountedQuantity 2, and being expired it is imported inactive.
        Assert.Equal((DiscountType.AssignedToSkus, 2, false), (winter.DiscountType, winter.MaximumDiscountedQuantity, winter.IsActive));
        // The restriction points at the nop id the Products step recorded for product:41.
        Assert.Equal([await GetNopIdAsync(host, "product:41")], (await host.GetAllAsync<DiscountProductMapping>()).Where(mapping => mapping.DiscountId == winter.Id).Select(mapping => mapping.EntityId));
        var clothing = discounts["clothing20 — 20% off clothing"];
        // A per-customer usage limit maps to NTimesPerCustomer with its count.
        Assert.Equal((DiscountType.AssignedToCategories, DiscountLimitationType.NTimesPerCustomer, 2), (clothing.DiscountType, clothing.DiscountLimitation, clothing.LimitationTimes));
        Assert.Equal([await GetNopIdAsync(host, "category:11")], (await host.GetAllAsync<DiscountCategoryMapping>()).Where(mapping => mapping.DiscountId == clothing.Id).Select(mapping => mapping.EntityId));
    }

    [Fact]
    public async Task OrdersStepLoadsTheStagedOrders()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        var settings = await host.ConnectAsync(shop);

        //the processing order sent with free shipping, two more lines of the guest order on products gone from the shop, their SKU a soft hyphen alone
        var staged = await ReadStagedAsync(host, settings);
        // Edits one staged row's JSON in place; that row object is what RunAsync inserts later.
        void Change(string key, Action<JsonNode> change)
        {
            var row = staged.Single(row => row.SourceKey == key);
            var json = JsonNode.Parse(row.Json)!;
            change(json);
            row.Json = json.ToJsonString();
        }
        Change("order:81", order => order["shipping_lines"] = JsonNode.Parse("""[{"id": 113, "method_title": "Free shipping", "method_id": "free_shipping", "total": "0.00"}]"""));
        Change("order:84", order =>
        {
            // Product ids 90 and 91 are not among the staged products, so these lines have no
            // imported product to link to.
            order["line_items"]!.AsArray().Add(JsonNode.Parse("""{"id": 120, "name": "Old Compass", "product_id": 90, "quantity": 1, "total": "9.00", "sku": "\u00AD"}"""));
            order["line_items"]!.AsArray().Add(JsonNode.Parse("""{"id": 121, "name": "Old Lantern", "product_id": 91, "quantity": 1, "total": "19.00", "sku": "\u00AD"}"""));
        });

        // The run includes every step the orders draw on, so customers, products and coupons exist
        // for the orders to link to.
        var run = await RunAsync(host, [MigrationStepType.Categories, MigrationStepType.Products, MigrationStepType.Customers, MigrationStepType.Coupons, MigrationStepType.Orders],
            staged);

        Assert.True(run.Status != MigrationRunStatus.Failed, run.SummaryJson);
        var orders = (await host.GetAllAsync<Order>()).ToDictionary(order => order.CustomOrderNumber);
        // CustomOrderNumber holds the shop's order number, here 1001 to 1005.
        Assert.Equal(["1001", "1002", "1003", "1004", "1005"], orders.Keys.Order());

        //amounts, statuses, payment, the customer and addresses of a completed order
        var completed = orders["1001"];
        // A completed shop order maps to Complete, Paid and Shipped, with the charge id as
        // CaptureTransactionId and the paid time as PaidDateUtc.
        Assert.Equal((67.06m, 8.29m, OrderStatus.Complete, PaymentStatus.Paid, ShippingStatus.Shipped, "ch_3Q1x2y", new DateTime(2025, 3, 10, 14, 2, 0)),
            (completed.OrderTotal, completed.OrderTax, completed.OrderStatus, completed.PaymentStatus, completed.ShippingStatus, completed.CaptureTransactionId, completed.PaidDateUtc));
        Assert.Equal(await GetNopIdAsync(host, "customer:3"), completed.CustomerId);
        // The order's currency is kept among the custom values.
        Assert.Contains("Order_Currency", completed.CustomValuesXml);
        var addresses = (await host.GetAllAsync<Address>()).ToDictionary(address => address.Id);
        Assert.Equal(("Kaiserstraße 5", "anna.berg@example.com"), (addresses[completed.BillingAddressId].Address1, addresses[completed.BillingAddressId].Email));
        Assert.Equal("Karlsruhe", addresses[completed.ShippingAddressId!.Value].City);

        //items on the imported products, a placeholder for the product that is not in the catalog
        var items = await host.GetAllAsync<OrderItem>();
        // Order 1001's items point at the nop products mapped from product:40 and product:41.
        Assert.Equal([await GetNopIdAsync(host, "product:40"), await GetNopIdAsync(host, "product:41")], items.Where(item => item.OrderId == completed.Id).Select(item => item.ProductId).Order());
        var guestItems = items.Where(item => item.OrderId == orders["1004"].Id).Select(item => item.ProductId).ToArray();
        // The guest order's items come back in insert order: the first is on an imported product,
        // the second on an unpublished product with SKU "general:FW-MUG", the last two on products
        // named after their lines.
        Assert.Equal(await GetNopIdAsync(host, "product:44"), guestItems[0]);
        Assert.Equal(("general:FW-MUG", false), (await host.GetAllAsync<Product>()).Where(product => product.Id == guestItems[1]).Select(product => (product.Sku, product.Published)).Single());
        Assert.Equal(["Old Compass", "Old Lantern"], (await host.GetAllAsync<Product>()).Where(product => guestItems[2..].Contains(product.Id)).Select(product => product.Name).Order());
        // An item that could not be linked is also reported in an order note with its original
        // item number.
        Assert.Contains(await host.GetAllAsync<OrderNote>(), note => note.OrderId == orders["1004"].Id && note.Note.Contains("Enamel Mug: (missing product, original item #39 not linked)"));

        //the import note, the shop's notes, the shipment from tracking and the coupon usage
        var notes = (await host.GetAllAsync<OrderNote>()).Where(note => note.OrderId == completed.Id).ToList();
        // One note is written by the import with the shop's order id; shop notes are copied, and a
        // note meant for the customer stays visible to the customer.
        Assert.Contains(notes, note => note.Note.StartsWith("Original WooCommerce order ID: 80"));
        Assert.Contains(notes, note => note.Note == "Your parcel is on its way with DHL." && note.DisplayToCustomer);
        // Tracking data yields exactly one shipment for the order; its items add up to 3 units.
        var shipment = Assert.Single(await host.GetAllAsync<Shipment>(), item => item.OrderId == completed.Id);
        Assert.Equal("00340434161234567890", shipment.TrackingNumber);
        Assert.Equal(3, (await host.GetAllAsync<ShipmentItem>()).Where(item => item.ShipmentId == shipment.Id).Sum(item => item.Quantity));
        // The usage history links the order to the discount mapped from coupon key code:70.
        Assert.Equal([await GetNopIdAsync(host, "code:70")], (await host.GetAllAsync<DiscountUsageHistory>()).Where(usage => usage.OrderId == completed.Id).Select(usage => usage.DiscountId));

        //a refund, a guest, a pickup order with a status of the shop's own, free shipping sent to the shipping address
        var refunded = orders["1003"];
        // A refund sets Refunded status and the refunded amount, and its reason and items are
        // written into a note.
        Assert.Equal((PaymentStatus.Refunded, 34.85m), (refunded.PaymentStatus, refunded.RefundedAmount));
        Assert.Contains(await host.GetAllAsync<OrderNote>(), note => note.OrderId == refunded.Id && note.Note.Contains("Damaged on arrival, Items: Canvas Tote x 1"));
        var guest = (await host.GetAllAsync<Customer>()).Single(customer => customer.Id == orders["1004"].CustomerId);
        // The guest customer record has no e-mail; the shop's address is kept in the admin comment
        // instead.
        Assert.Equal(("Mia", "Gast", null), (guest.FirstName, guest.LastName, guest.Email));
        Assert.Contains("mia.gast@example.com", guest.AdminComment);
        // Order 1005 is a pickup order; order 1002 is not, has no pickup address and keeps its
        // shipping address.
        Assert.True(orders["1005"].PickupInStore);
        Assert.Equal((false, null, "Wien"), (orders["1002"].PickupInStore, orders["1002"].PickupAddressId, addresses.GetValueOrDefault(orders["1002"].ShippingAddressId ?? 0)?.City));

        //an order cut off before its load finished keeps its one import note when the run goes on
        await using (var scope = host.CreateScope())
        {
            var maps = scope.ServiceProvider.GetRequiredService<IRepository<MigrationMap>>();
            var map = maps.Table.Single(map => map.SourceKey == "order:80");
            // The stored hash is cleared and saved so the next run has to load order:80 again.
            map.ContentHash = null;
            await maps.UpdateAsync(map);
        }
        // A new Orders-only run stages just order:80 with its earlier JSON.
        await RunAsync(host, [MigrationStepType.Orders], [Row(MigrationStepType.Orders, WooEntityType.Order, "order:80", null, 0, staged.Single(row => row.SourceKey == "order:80").Json)]);
        // Reloading must not add a second import note, so exactly one remains.
        Assert.Single(await host.GetAllAsync<OrderNote>(), note => note.Note.StartsWith("Original WooCommerce order ID: 80"));
    }

    [Fact]
    public async Task SkipRulesLeaveOutCustomersWithoutEmailExpiredCouponsAndCheckoutDrafts()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        var settings = await host.ConnectAsync(shop, settings =>
        {
            // With both switches off, the customer without e-mail and the expired coupon must be
            // skipped rather than imported.
            settings.ImportCustomersWithoutEmailAsGuests = false;
            settings.ImportExpiredCoupons = false;
        });

        //staged as the extracts store them: a customer without e-mail, last winter's coupon, a checkout draft
        var customer = JsonNode.Parse((await ReadAsync(host, settings, WooFamily.Customer, SourceFilter.Of(("role", "subscriber")))).Single().GetRawText())!;
        customer["email"] = string.Empty;
        var expired = (await ReadAsync(host, settings, WooFamily.Coupon)).Single(coupon => WooJson.Str(coupon, "code") == "winter15");
        var draft = JsonNode.Parse((await ReadAsync(host, settings, WooFamily.Order)).Single(order => WooJson.Long(order, "id") == 84).GetRawText())!;
        // The status change turns an ordinary order into a checkout draft.
        draft["status"] = "checkout-draft";
        MigrationStaging[] staged =
        [
            Row(MigrationStepType.Customers, WooEntityType.Customer, "customer:6", null, 0, customer.ToJsonString()),
            Row(MigrationStepType.Coupons, WooEntityType.Coupon, "code:73", null, 0, expired.GetRawText()),
            Row(MigrationStepType.Orders, WooEntityType.Order, "order:84", null, 0, draft.ToJsonString())
        ];

        var run = await RunAsync(host, [MigrationStepType.Customers, MigrationStepType.Coupons, MigrationStepType.Orders], staged);

        Assert.True(run.Status == MigrationRunStatus.Completed, run.SummaryJson);
        // Every staged row ends as Skipped.
        Assert.All(await host.GetAllAsync<MigrationStaging>(), row => Assert.Equal(StagingStatus.Skipped, row.Status));
        // Only one customer exists after the run, so the skipped row added none.
        Assert.Single(await host.GetAllAsync<Customer>());
        Assert.Empty(await host.GetAllAsync<Discount>());
        Assert.Empty(await host.GetAllAsync<Order>());

        //cancelled orders are asked for only while the setting is on, and then once
        var store = new WooStoreInfo { OrderStatuses = ["cancelled", "pickup"] };
        // The store info lists the shop's statuses, including cancelled and the shop's own
        // "pickup".
        settings.ImportCancelledOrders = false;
        // With the switch off the query lists the standard statuses and appends "pickup", leaving
        // out cancelled.
        Assert.Equal("pending,on-hold,processing,completed,refunded,pickup", MigrationSettingsService.BuildOrdersFilter(settings, store).Query.Single(pair => pair.Key == "status").Value);
        settings.ImportCancelledOrders = true;
        // With the switch on, cancelled appears exactly once even though the store info lists it
        // too.
        Assert.Single(MigrationSettingsService.BuildOrdersFilter(settings, store).Query.Single(pair => pair.Key == "status").Value.Split(','), status => status == "cancelled");

        //with guests allowed the customer comes in under a placeholder address
        await host.ConnectAsync(shop, settings => settings.ImportCustomersWithoutEmailAsGuests = true);
        // Only the customer row is staged for this second run.
        await RunAsync(host, [MigrationStepType.Customers], [Row(MigrationStepType.Customers, WooEntityType.Customer, "customer:6", null, 0, customer.ToJsonString())]);
        // The placeholder e-mail is built from the source id 6 and the reserved .invalid domain,
        // and the name is still imported.
        Assert.Contains(await host.GetAllAsync<Customer>(), guest => guest.Email == "6@no-email.invalid" && guest.LastName == "Keller");
    }
}
