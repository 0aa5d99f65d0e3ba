/*
 * Checks the run service's step bit helpers: each step type gets a distinct bit, and a run's mask
 * reports only the steps OR-ed into it.
 */
using System;
using System.Linq;
using System.Numerics;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Xunit;

namespace Tests;

public class MigrationRunServiceTests
{
    [Fact]
    public void EveryStepTypeHasItsOwnBit()
    {
        var mask = Enum.GetValues<MigrationStepType>().Aggregate(0L, (bits, step) => bits | MigrationRunService.StepBit(step));

        // If any two steps shared a bit, the count of set bits would fall below the number of enum
        // values.
        Assert.Equal(Enum.GetValues<MigrationStepType>().Length, BitOperations.PopCount((ulong)mask));
    }

    [Fact]
    public void HasStepReadsTheRunsStepsMask()
    {
        var run = new MigrationRun { StepsMask = MigrationRunService.StepBit(MigrationStepType.Products) | MigrationRunService.StepBit(MigrationStepType.Orders) };

        Assert.True(MigrationRunService.HasStep(run, MigrationStepType.Orders));
        Assert.True(MigrationRunService.HasStep(run, MigrationStepType.Products));
        Assert.False(MigrationRunService.HasStep(run, MigrationStepType.Customers));
    }
}
