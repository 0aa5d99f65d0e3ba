/*
 * Exercises the migration map, staging, log and address services against a started test host and
 * its database. The map test saves in one scope and reads back in fresh scopes, so the asserts see
 * what was stored across separate service instances. The staging test pages pending rows with an
 * id cursor, and the log test changes the log mode between writes. The address test seeds a
 * country and a state first, because the helper resolves WooCommerce codes against those tables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Xunit;
using MigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

public class MigrationServicesTests
{
    [Fact]
    public async Task MapKeepsWhoCreatedAnEntityAcrossRuns()
    {
        await using var host = await TestHost.StartAsync();
        // Each phase opens its own scope and so resolves its own MigrationMapService.
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MigrationMapService>()
                .SaveAsync(1, WooEntityType.Product, "product:72", "Product", 5, 3, createdByPlugin: true, slug: "shirt", contentHash: "h1");

        await using (var scope = host.CreateScope())
        {
            var mapService = scope.ServiceProvider.GetRequiredService<MigrationMapService>();
            var map = await mapService.GetAsync(1, "product:72");
            Assert.True(map.CreatedByPlugin);
            // Run 3 created the map, so the creator and the current run are both 3,
            // ModifiedByRunId is still 0, and SourceId 72 matches the number in the key.
            Assert.Equal((3, 3, 0, 72L, 5), (map.CreatedByRunId, map.RunId, map.ModifiedByRunId, map.SourceId, map.NopEntityId));

            //a later run updates the entity: the creator stays, values it leaves out are kept
            await mapService.SaveAsync(1, WooEntityType.Product, "product:72", "Product", 5, 4, createdByPlugin: true, contentHash: "h2");
        }

        await using (var scope = host.CreateScope())
        {
            var mapService = scope.ServiceProvider.GetRequiredService<MigrationMapService>();
            var map = await mapService.GetBySlugAsync(1, WooEntityType.Product, "shirt");
            // Run 4 saved without a slug, yet the slug lookup still finds the map, so the omitted
            // slug was kept; CreatedByRunId stays 3 while RunId and ModifiedByRunId move to 4.
            Assert.Equal((3, 4, 4, "h2"), (map.CreatedByRunId, map.RunId, map.ModifiedByRunId, map.ContentHash));
            // Undo still finds the entity under run 3, its creator, while the by-run lookup for
            // run 3 returns nothing now that the map's current run is 4.
            Assert.Single(await mapService.GetForUndoAsync(3, 1, [WooEntityType.Product], 0, 10));
            Assert.Empty(await mapService.GetByRunAsync(3, 1, [WooEntityType.Product], 0, 10));
            // Lookups are scoped by the first argument: the map saved under 1 is not found under
            // 2.
            Assert.Null(await mapService.GetAsync(2, "product:72"));
        }
    }

    [Fact]
    public async Task PendingBatchesPageThroughOneStepsRootRows()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        var stagingService = scope.ServiceProvider.GetRequiredService<MigrationStagingService>();

        // Every row belongs to run 1 and defaults to a pending Product of the Products step, so
        // each row below names only what differs.
        MigrationStaging Row(string key, MigrationStepType step = MigrationStepType.Products, WooEntityType type = WooEntityType.Product,
            StagingStatus status = StagingStatus.Pending) =>
            new() { RunId = 1, StepType = step, EntityType = type, SourceKey = key, Status = status, Json = "{}" };

        // Only product:1 and product:6 match all filters: product:2 is Loaded, variation:3 has
        // another entity type, product:4 belongs to Inventory and product:5 Failed.
        await stagingService.InsertBatchAsync([Row("product:1"), Row("product:2", status: StagingStatus.Loaded), Row("variation:3", type: WooEntityType.ProductVariation),
            Row("product:4", MigrationStepType.Inventory), Row("product:5", status: StagingStatus.Failed), Row("product:6")]);

        // Paging is by id: start after 0, take one row, then pass the last returned id as the next
        // cursor.
        var first = await stagingService.GetPendingBatchAsync(1, MigrationStepType.Products, [WooEntityType.Product], 0, 1);
        var second = await stagingService.GetPendingBatchAsync(1, MigrationStepType.Products, [WooEntityType.Product], first[0].Id, 1);
        Assert.Equal(new[] { "product:1", "product:6" }, first.Concat(second).Select(row => row.SourceKey));
        // After the last matching row the batch comes back empty, which is what ends a paging
        // loop.
        Assert.Empty(await stagingService.GetPendingBatchAsync(1, MigrationStepType.Products, [WooEntityType.Product], second[0].Id, 1));

        //a resumed step loads its failed rows again
        Assert.Equal(1, await stagingService.ResetFailedAsync(1, MigrationStepType.Products));
        // Only product:5 was Failed, so one row is reset; product:2 stays Loaded, and the pending
        // set becomes product:1, product:5 and product:6, three rows.
        Assert.Equal(3, (await stagingService.GetPendingBatchAsync(1, MigrationStepType.Products, [WooEntityType.Product], 0, 10)).Count);
    }

    [Fact]
    public async Task LogModeDecidesWhichLinesAreKept()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        var logService = scope.ServiceProvider.GetRequiredService<MigrationLogService>();

        // Mode All keeps even a Debug line.
        var settings = new MigrationSettings { LogMode = MigrationLogMode.All };
        await logService.LogAsync(settings, 1, MigrationStepType.Products, MigrationLogLevel.Debug, "debug");

        // The mode is set from a log level's number; with Warning as the threshold the Info line
        // below is dropped and the Error lines are kept.
        settings.LogMode = (MigrationLogMode)(int)MigrationLogLevel.Warning;
        await logService.LogAsync(settings, 1, MigrationStepType.Products, MigrationLogLevel.Info, "info");
        // A null step is accepted for lines that belong to the run as a whole.
        await logService.LogAsync(settings, 1, null, MigrationLogLevel.Error, "error");
        await logService.LogAsync(settings, 1, null, MigrationLogLevel.Error, "error");

        // Newest first: both errors come before the earlier debug line, and the dropped info line
        // is absent.
        Assert.Equal(new[] { "error", "error", "debug" }, (await logService.GetLastAsync(1, 10)).Select(log => log.Message));
        // Top errors group by message, so the two identical lines give one entry with count 2.
        Assert.Equal(new[] { ("error", 2) }, await logService.GetTopErrorsAsync(1, 5));
    }

    [Fact]
    public async Task AWooCommerceAddressBecomesANopAddress()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        // The helper resolves the "US" code and "CA" abbreviation against these rows, so they must
        // exist before BuildAsync.
        var country = new Country { Name = "United States", TwoLetterIsoCode = "US" };
        await scope.ServiceProvider.GetRequiredService<IRepository<Country>>().InsertAsync(country);
        var state = new StateProvince { CountryId = country.Id, Name = "California", Abbreviation = "CA" };
        await scope.ServiceProvider.GetRequiredService<IRepository<StateProvince>>().InsertAsync(state);
        var addressHelper = scope.ServiceProvider.GetRequiredService<AddressHelper>();
        var warnings = new List<string>();

        var billing = JsonDocument.Parse("""
            {"first_name":"","last_name":"","company":"Acme","address_1":"1 Main St","address_2":"","city":"Fresno",
             "state":"CA","postcode":"93650","country":"US","email":"jo@example.com","phone":"555"}
            """).RootElement;
        // The block's first and last names are empty, so the name passed as the third argument is
        // split at its space; the block's own email is used over the fallback email argument.
        var address = await addressHelper.BuildAsync(billing, "other@example.com", "Jo Smith", (key, message) => Task.Run(() => warnings.Add(key)));

        // An empty address_2 becomes null rather than an empty string.
        Assert.Equal(("Jo", "Smith", "jo@example.com", "Acme", "1 Main St", null), (address.FirstName, address.LastName, address.Email, address.Company, address.Address1, address.Address2));
        Assert.Equal((country.Id, state.Id, "Fresno", "93650", "555"), (address.CountryId.Value, address.StateProvinceId.Value, address.City, address.ZipPostalCode, address.PhoneNumber));
        Assert.Empty(warnings);

        //a country the store does not know is left out and reported
        var shipping = JsonDocument.Parse("""{"first_name":"Jo","last_name":"Smith","address_1":"1 MAIN ST","city":"Oslo","country":"NO"}""").RootElement;
        // Null fallbacks are fine when the block carries its own names.
        var unknown = await addressHelper.BuildAsync(shipping, null, null, (key, message) => Task.Run(() => warnings.Add(key)));
        Assert.Null(unknown.CountryId);
        Assert.Single(warnings);
        Assert.False(AddressHelper.AddressesEqual(address, unknown));

        // A block whose fields are all empty counts as empty; a block with names and a street does
        // not.
        Assert.True(AddressHelper.IsEmpty(JsonDocument.Parse("""{"first_name":"","country":""}""").RootElement));
        Assert.False(AddressHelper.IsEmpty(shipping));
    }
}
