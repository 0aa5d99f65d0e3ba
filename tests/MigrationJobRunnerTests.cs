/*
 * Tests that drive migration runs through the run controller's form actions over HTTP (Start,
 * Pause, Resume, Undo, UndoAll) and call the watchdog task directly. Each test starts its own stub
 * shop and host under await using, so no run, setting or row is shared between tests. PostAsync
 * checks only the HTTP status; callers check the JSON success flag themselves, since a refused
 * action still answers 2xx with success false. WaitAsync blocks through the host until the run
 * reaches one of the given statuses, and Final lists the end states most tests wait for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

/// <summary>
/// Runs started, paused, resumed and undone from the dashboard's actions, and the watchdog, on the sample shop
/// </summary>
public class MigrationJobRunnerTests
{
    /// <summary>
    /// route prefix the action name is appended to
    /// </summary>
    private const string Run = "/Admin/WooCommerceMigrationRun/";

    /// <summary>
    /// the statuses a wait treats as a finished run, whatever the outcome
    /// </summary>
    private static readonly MigrationRunStatus[] Final =
        [MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors, MigrationRunStatus.Failed, MigrationRunStatus.Cancelled];

    private static async Task<JsonElement> PostAsync(TestHost host, string action, params (string Name, string Value)[] fields)
    {
        var response = await host.Client.PostAsync(Run + action,
            new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));
        var text = await response.Content.ReadAsStringAsync();
        // the response text goes into the failure message, so a server error shows its body
        Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private static async Task<int> StartAsync(TestHost host, bool dryRun, params MigrationStepType[] steps)
    {
        // one "Steps" field per step as its int value, plus DryRun sent as the string "true" or
        // "false"
        var result = await PostAsync(host, "Start", steps.Select(step => ("Steps", ((int)step).ToString()))
            .Append(("DryRun", dryRun ? "true" : "false")).ToArray());
        Assert.True(result.GetProperty("success").GetBoolean(), result.GetProperty("message").GetString());
        return result.GetProperty("runId").GetInt32();
    }

    private static Task<MigrationRun> WaitAsync(TestHost host, int runId, params MigrationRunStatus[] statuses) =>
        host.WaitForRunAsync(runId, run => statuses.Contains(run.Status));

    private static async Task<IList<MigrationStep>> GetStepsAsync(TestHost host, int runId)
    {
        await using var scope = host.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<MigrationRunService>().GetStepsAsync(runId);
    }

    [Fact]
    public async Task ImportRunsEveryStepToItsEnd()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await host.ConnectAsync(shop);

        // every step the dashboard offers
        var steps = MigrationSteps.GetSelectableSteps().ToArray();
        var run = await WaitAsync(host, await StartAsync(host, false, steps), Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.NotNull(run.FinishedOnUtc);

        //each step's outcome is recorded, the Store step first
        var recorded = await GetStepsAsync(host, run.Id);
        // the recorded steps are the selected ones in the same order, with Store added in front
        Assert.Equal(steps.Prepend(MigrationStepType.Store), recorded.Select(step => step.StepType));
        Assert.All(recorded, step => Assert.NotNull(step.FinishedOnUtc));
        Assert.Equal(MigrationStepStatus.Completed, recorded[0].Status);
        // the Store step's message begins with the shop's name, WooCommerce version and currency
        // as the stub reports them
        Assert.StartsWith("Fernwood Outfitters, WooCommerce 9.4.2, EUR", recorded[0].Message);
        Assert.NotEmpty(await host.GetAllAsync<Category>());

        using var summary = JsonDocument.Parse(run.SummaryJson);
        // the summary JSON has one "Steps" entry per recorded step
        Assert.Equal(recorded.Count, summary.RootElement.GetProperty("Steps").GetArrayLength());
    }

    [Fact]
    public async Task DryRunWritesNothingIntoTheStore()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await host.ConnectAsync(shop);
        // the store may already hold categories of its own, so the count before the run is the
        // baseline
        var categories = (await host.GetAllAsync<Category>()).Length;

        var run = await WaitAsync(host, await StartAsync(host, true, MigrationStepType.Categories, MigrationStepType.Products), Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.Equal(categories, (await host.GetAllAsync<Category>()).Length);
        Assert.Empty(await host.GetAllAsync<Product>());
        Assert.Empty(await host.GetAllAsync<MigrationMap>());

        //what an import would bring shows in the summary
        using var summary = JsonDocument.Parse(run.SummaryJson);
        // summary entries name their step by the enum's string, and a dry run still lists sample
        // records
        var read = summary.RootElement.GetProperty("Steps").EnumerateArray().Single(step => step.GetProperty("StepType").GetString() == "Categories");
        Assert.NotEqual(0, read.GetProperty("Samples").GetArrayLength());
    }

    [Fact]
    public async Task UndoRemovesWhatTheRunCreated()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await host.ConnectAsync(shop);
        // ids from before the import, used to tell the run's new categories from existing ones
        var before = (await host.GetAllAsync<Category>()).Select(category => category.Id).ToHashSet();
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer { Email = "anna.berg@example.com", Active = true });

        var import = await WaitAsync(host, await StartAsync(host, false, MigrationStepType.Categories, MigrationStepType.Customers), Final);
        Assert.NotNull((await host.GetAllAsync<Customer>()).Single(customer => customer.Email == "anna.berg@example.com").BillingAddressId);
        var created = (await host.GetAllAsync<Category>()).Where(category => !before.Contains(category.Id)).Select(category => category.Id).ToArray();
        Assert.NotEmpty(created);

        // undo is itself a run; its id comes back in the JSON and is waited on like any other
        var undo = await PostAsync(host, "Undo", ("id", import.Id.ToString()));
        Assert.True(undo.GetProperty("success").GetBoolean(), undo.GetProperty("message").GetString());
        Assert.Equal(MigrationRunStatus.Completed, (await WaitAsync(host, undo.GetProperty("runId").GetInt32(), Final)).Status);

        //soft deleted, and the run's map rows forgotten
        Assert.All((await host.GetAllAsync<Category>()).Where(category => created.Contains(category.Id)), category => Assert.True(category.Deleted));
        // the import's map rows for what it created are gone
        Assert.DoesNotContain(await host.GetAllAsync<MigrationMap>(), map => map.CreatedByRunId == import.Id && map.CreatedByPlugin);

        //the customer who was there before stays, without the addresses the run gave her
        var anna = (await host.GetAllAsync<Customer>()).Single(customer => customer.Email == "anna.berg@example.com");
        // she is not deleted, and both address links are cleared
        Assert.Equal((false, null, null), (anna.Deleted, anna.BillingAddressId, anna.ShippingAddressId));
        // no Address rows are left at all
        Assert.Empty(await host.GetAllAsync<Address>());

        //a new import creates them again, and undo all with hard delete removes the rows
        await WaitAsync(host, await StartAsync(host, false, MigrationStepType.Categories), Final);
        var undoAll = await PostAsync(host, "UndoAll", ("hardDelete", "true"));
        await WaitAsync(host, undoAll.GetProperty("runId").GetInt32(), Final);
        // the first import's categories, only soft-deleted above, still count; the equality holds
        // only if hard delete removed every row the second import left
        Assert.Equal(before.Count + created.Length, (await host.GetAllAsync<Category>()).Length);
    }

    [Fact]
    public async Task PausedRunResumesToItsEnd()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        // a 300 ms delay per request keeps the run going long enough for Pause to catch it mid-way
        await host.ConnectAsync(shop, settings => settings.RequestDelayMs = 300);

        var runId = await StartAsync(host, false, MigrationStepType.Categories, MigrationStepType.Products);

        var again = await PostAsync(host, "Start", ("Steps", ((int)MigrationStepType.Categories).ToString()));
        // a second Start is refused while a run is active, answered with success false rather than
        // an HTTP error
        Assert.False(again.GetProperty("success").GetBoolean());

        Assert.True((await PostAsync(host, "Pause", ("id", runId.ToString()))).GetProperty("success").GetBoolean());
        await WaitAsync(host, runId, MigrationRunStatus.Paused);
        // at least one step was left unfinished when the run paused
        Assert.Contains(await GetStepsAsync(host, runId), step => step.Status != MigrationStepStatus.Completed);

        Assert.True((await PostAsync(host, "Resume", ("id", runId.ToString()))).GetProperty("success").GetBoolean());
        var run = await WaitAsync(host, runId, Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.All(await GetStepsAsync(host, runId), step => Assert.NotNull(step.FinishedOnUtc));

        //the resumed run made each category once
        var maps = (await host.GetAllAsync<MigrationMap>()).Where(map => map.EntityType == WooEntityType.Category).ToArray();
        Assert.NotEmpty(maps);
        // as many distinct NopEntityId values as map rows, so resuming did not create any category
        // twice
        Assert.Equal(maps.Length, maps.Select(map => map.NopEntityId).Distinct().Count());
    }

    [Fact]
    public async Task WatchdogMarksAStaleRunInterruptedAndResumesIt()
    {
        await using var host = await TestHost.StartAsync();
        int runId;
        await using (var scope = host.CreateScope())
        {
            var runService = scope.ServiceProvider.GetRequiredService<MigrationRunService>();
            // a Clear run built directly, Running with heartbeat and start time two hours back, so
            // the watchdog sees it as stale
            var run = await runService.CreateRunAsync(1, "https://shop.example", MigrationRunMode.Clear, [MigrationStepType.Clear], null, 1);
            run.Status = MigrationRunStatus.Running;
            run.HeartbeatUtc = run.StartedOnUtc = DateTime.UtcNow.AddHours(-2);
            await runService.UpdateRunAsync(run);
            runId = run.Id;
        }

        // a fresh scope and a new task instance per pass, built by ActivatorUtilities from that
        // scope
        async Task RunWatchdogAsync()
        {
            await using var scope = host.CreateScope();
            await ActivatorUtilities.CreateInstance<MigrationWatchdogTask>(scope.ServiceProvider).ExecuteAsync();
        }

        //without auto resume the run stays interrupted
        await host.SetAsync<WooCommerceMigrationSettings>(settings => (settings.Enabled, settings.AutoResumeAfterRestart) = (true, false));
        await RunWatchdogAsync();
        await WaitAsync(host, runId, MigrationRunStatus.Interrupted);

        await host.SetAsync<WooCommerceMigrationSettings>(settings => (settings.Enabled, settings.AutoResumeAfterRestart) = (true, true));
        await RunWatchdogAsync();
        // with auto resume on, the next pass restarts the interrupted run and it completes
        Assert.Equal(MigrationRunStatus.Completed, (await WaitAsync(host, runId, Final)).Status);
    }
}
