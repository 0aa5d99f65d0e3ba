/*
 * Checks the static step catalog: which step types a user may pick, in what order, and how
 * settings flags select a step. Store, Undo and Clear are internal and are neither offered nor
 * selected. Brands also needs a brand mode other than None, and Inventory is selected as its own
 * step only while product import is off.
 */
using System.Linq;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs;
using Xunit;
using WooCommerceMigrationSettings = MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.WooCommerceMigrationSettings;

namespace Tests;

public class MigrationStepsTests
{
    [Fact]
    public void SelectableStepsLeaveOutTheInternalStepsAndKeepPipelineOrder()
    {
        var steps = MigrationSteps.GetSelectableSteps();

        Assert.DoesNotContain(MigrationStepType.Store, steps);
        Assert.DoesNotContain(MigrationStepType.Undo, steps);
        Assert.DoesNotContain(MigrationStepType.Clear, steps);
        Assert.Equal(MigrationStepType.Categories, steps.First());
        // Only the relative order is asserted, so steps may be added between Products and Orders.
        Assert.True(steps.IndexOf(MigrationStepType.Products) < steps.IndexOf(MigrationStepType.Orders));
    }

    [Fact]
    public void BrandsNeedABrandMode()
    {
        var settings = new WooCommerceMigrationSettings { ImportBrands = true, BrandMode = BrandMode.Vendor };
        Assert.True(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Brands));

        settings.BrandMode = BrandMode.None;
        Assert.False(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Brands));
    }

    [Fact]
    public void InventoryIsOnlySelectedWithoutTheProductStep()
    {
        var settings = new WooCommerceMigrationSettings { ImportInventory = true, ImportProducts = true };
        // Both flags on still leave Inventory unselected.
        Assert.False(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Inventory));

        settings.ImportProducts = false;
        Assert.True(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Inventory));
    }

    [Fact]
    public void InternalStepsAreNeverSelectedBySettings()
    {
        var settings = new WooCommerceMigrationSettings { ImportProducts = true, ImportOrders = true };

        Assert.False(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Store));
        Assert.False(MigrationSteps.IsSelectedBySettings(settings, MigrationStepType.Undo));
    }
}
