using System; using System.Threading.Tasks; using Microsoft.Extensions.DependencyInjection; using Xunit;
namespace Tests;
public class ZzScratchE1
{
    [Fact]
    public async Task Resolve()
    {
        await using var host = await TestHost.StartAsync();
        await using var scope = host.CreateScope();
        var msgs = "";
        foreach (var t in new[] { typeof(MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.Jobs.MigrationServices), typeof(MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers.WooCommerceMigrationSettingsController) })
            try { ActivatorUtilities.CreateInstance(scope.ServiceProvider, t); } catch (Exception e) { msgs += t.Name + ": " + e.Message + "\n"; }
        Assert.Equal("", msgs);
    }
}
