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
using Nop.Services.Configuration;
using WooCommerce.Stub;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

/// <summary>
/// Runs started, paused, resumed and undone from the dashboard's actions, and the watchdog, on the sample shop
/// </summary>
public class MigrationJobRunnerTests
{
    private const string Run = "/Admin/WooCommerceMigrationRun/";

    private static readonly MigrationRunStatus[] Final =
        [MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors, MigrationRunStatus.Failed, MigrationRunStatus.Cancelled];

    private static async Task SetAsync(TestHost host, Action<WooCommerceMigrationSettings> change)
    {
        await using var scope = host.CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<WooCommerceMigrationSettings>();
        settings.Enabled = true;
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    private static Task ConfigureAsync(TestHost host, WooShopServer shop, Action<WooCommerceMigrationSettings> change = null) =>
        SetAsync(host, settings =>
        {
            settings.SiteUrl = shop.BaseUrl;
            settings.ConsumerKey = "ck_fernwood0a1b2c3d4e5f60718293a4b5c6d7e8f9";
            settings.ConsumerSecret = "cs_fernwood9f8e7d6c5b4a39281706f5e4d3c2b1a0";
            settings.WordPressUsername = "shopadmin";
            settings.WordPressApplicationPassword = "Fern 2025 Wood Shop Test Pass";
            change?.Invoke(settings);
        });

    private static async Task<JsonElement> PostAsync(TestHost host, string action, params (string Name, string Value)[] fields)
    {
        var response = await host.Client.PostAsync(Run + action,
            new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private static async Task<int> StartAsync(TestHost host, bool dryRun, params MigrationStepType[] steps)
    {
        var result = await PostAsync(host, "Start", steps.Select(step => ("Steps", ((int)step).ToString()))
            .Append(("DryRun", dryRun ? "true" : "false")).ToArray());
        Assert.True(result.GetProperty("success").GetBoolean(), result.GetProperty("message").GetString());
        return result.GetProperty("runId").GetInt32();
    }

    /// <summary>
    /// Waits until the run has one of the statuses and the runner let go of it
    /// </summary>
    private static async Task<MigrationRun> WaitAsync(TestHost host, int runId, params MigrationRunStatus[] statuses)
    {
        for (var attempt = 0; attempt < 1200; attempt++)
        {
            await using var scope = host.CreateScope();
            var run = await scope.ServiceProvider.GetRequiredService<MigrationRunService>().GetRunByIdAsync(runId);
            if (statuses.Contains(run.Status) && !await scope.ServiceProvider.GetRequiredService<MigrationJobRunner>().IsRunningAsync())
                return run;
            await Task.Delay(100);
        }

        throw new TimeoutException($"Run {runId} did not reach {string.Join("/", statuses)}.");
    }

    private static async Task<T[]> GetAllAsync<T>(TestHost host) where T : Nop.Core.BaseEntity
    {
        await using var scope = host.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IRepository<T>>().Table.ToArray();
    }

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
        await ConfigureAsync(host, shop);

        var steps = MigrationSteps.GetSelectableSteps().ToArray();
        var run = await WaitAsync(host, await StartAsync(host, false, steps), Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.NotNull(run.FinishedOnUtc);

        //each step's outcome is recorded, the Store step first
        var recorded = await GetStepsAsync(host, run.Id);
        Assert.Equal(steps.Prepend(MigrationStepType.Store), recorded.Select(step => step.StepType));
        Assert.All(recorded, step => Assert.NotNull(step.FinishedOnUtc));
        Assert.Equal(MigrationStepStatus.Completed, recorded[0].Status);
        Assert.NotEmpty(await GetAllAsync<Category>(host));

        using var summary = JsonDocument.Parse(run.SummaryJson);
        Assert.Equal(recorded.Count, summary.RootElement.GetProperty("Steps").GetArrayLength());
    }

    [Fact]
    public async Task DryRunWritesNothingIntoTheStore()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await ConfigureAsync(host, shop);
        var categories = (await GetAllAsync<Category>(host)).Length;

        var run = await WaitAsync(host, await StartAsync(host, true, MigrationStepType.Categories, MigrationStepType.Products), Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.Equal(categories, (await GetAllAsync<Category>(host)).Length);
        Assert.Empty(await GetAllAsync<Product>(host));
        Assert.Empty(await GetAllAsync<MigrationMap>(host));

        //what an import would bring shows in the summary
        using var summary = JsonDocument.Parse(run.SummaryJson);
        var read = summary.RootElement.GetProperty("Steps").EnumerateArray().Single(step => step.GetProperty("StepType").GetString() == "Categories");
        Assert.NotEqual(0, read.GetProperty("Samples").GetArrayLength());
    }

    [Fact]
    public async Task UndoRemovesWhatTheRunCreated()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await ConfigureAsync(host, shop);
        var before = (await GetAllAsync<Category>(host)).Select(category => category.Id).ToHashSet();
        await using (var scope = host.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer { Email = "anna.berg@example.com", Active = true });

        var import = await WaitAsync(host, await StartAsync(host, false, MigrationStepType.Categories, MigrationStepType.Customers), Final);
        Assert.NotNull((await GetAllAsync<Customer>(host)).Single(customer => customer.Email == "anna.berg@example.com").BillingAddressId);
        var created = (await GetAllAsync<Category>(host)).Where(category => !before.Contains(category.Id)).Select(category => category.Id).ToArray();
        Assert.NotEmpty(created);

        var undo = await PostAsync(host, "Undo", ("id", import.Id.ToString()));
        Assert.True(undo.GetProperty("success").GetBoolean(), undo.GetProperty("message").GetString());
        Assert.Equal(MigrationRunStatus.Completed, (await WaitAsync(host, undo.GetProperty("runId").GetInt32(), Final)).Status);

        //soft deleted, and the run's map rows forgotten
        Assert.All((await GetAllAsync<Category>(host)).Where(category => created.Contains(category.Id)), category => Assert.True(category.Deleted));
        Assert.DoesNotContain(await GetAllAsync<MigrationMap>(host), map => map.CreatedByRunId == import.Id && map.CreatedByPlugin);

        //the customer who was there before stays, without the addresses the run gave her
        var anna = (await GetAllAsync<Customer>(host)).Single(customer => customer.Email == "anna.berg@example.com");
        Assert.Equal((false, null, null), (anna.Deleted, anna.BillingAddressId, anna.ShippingAddressId));
        Assert.Empty(await GetAllAsync<Address>(host));

        //a new import creates them again, and undo all with hard delete removes the rows
        await WaitAsync(host, await StartAsync(host, false, MigrationStepType.Categories), Final);
        var undoAll = await PostAsync(host, "UndoAll", ("hardDelete", "true"));
        await WaitAsync(host, undoAll.GetProperty("runId").GetInt32(), Final);
        Assert.Equal(before.Count + created.Length, (await GetAllAsync<Category>(host)).Length);
    }

    [Fact]
    public async Task PausedRunResumesToItsEnd()
    {
        await using var shop = await WooShopServer.StartAsync();
        await using var host = await TestHost.StartAsync();
        await ConfigureAsync(host, shop, settings => settings.RequestDelayMs = 300);

        var runId = await StartAsync(host, false, MigrationStepType.Categories, MigrationStepType.Products);

        var again = await PostAsync(host, "Start", ("Steps", ((int)MigrationStepType.Categories).ToString()));
        Assert.False(again.GetProperty("success").GetBoolean());

        Assert.True((await PostAsync(host, "Pause", ("id", runId.ToString()))).GetProperty("success").GetBoolean());
        await WaitAsync(host, runId, MigrationRunStatus.Paused);
        Assert.Contains(await GetStepsAsync(host, runId), step => step.Status != MigrationStepStatus.Completed);

        Assert.True((await PostAsync(host, "Resume", ("id", runId.ToString()))).GetProperty("success").GetBoolean());
        var run = await WaitAsync(host, runId, Final);

        Assert.Contains(run.Status, new[] { MigrationRunStatus.Completed, MigrationRunStatus.CompletedWithErrors });
        Assert.All(await GetStepsAsync(host, runId), step => Assert.NotNull(step.FinishedOnUtc));

        //the resumed run made each category once
        var maps = (await GetAllAsync<MigrationMap>(host)).Where(map => map.EntityType == WooEntityType.Category).ToArray();
        Assert.NotEmpty(maps);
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
            var run = await runService.CreateRunAsync(1, "https://shop.example", MigrationRunMode.Clear, [MigrationStepType.Clear], null, 1);
            run.Status = MigrationRunStatus.Running;
            run.HeartbeatUtc = run.StartedOnUtc = DateTime.UtcNow.AddHours(-2);
            await runService.UpdateRunAsync(run);
            runId = run.Id;
        }

        async Task RunWatchdogAsync()
        {
            await using var scope = host.CreateScope();
            await ActivatorUtilities.CreateInstance<MigrationWatchdogTask>(scope.ServiceProvider).ExecuteAsync();
        }

        //without auto resume the run stays interrupted
        await SetAsync(host, settings => settings.AutoResumeAfterRestart = false);
        await RunWatchdogAsync();
        await WaitAsync(host, runId, MigrationRunStatus.Interrupted);

        await SetAsync(host, settings => settings.AutoResumeAfterRestart = true);
        await RunWatchdogAsync();
        Assert.Equal(MigrationRunStatus.Completed, (await WaitAsync(host, runId, Final)).Status);
    }
}
