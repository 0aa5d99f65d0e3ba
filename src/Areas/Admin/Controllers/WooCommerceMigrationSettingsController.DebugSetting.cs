/*
 * Saves the debug-info switch on its own, always to the all-stores settings record and whatever
 * store scope is active, then clears the settings cache.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services;
using Microsoft.AspNetCore.Hosting;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers
{
    public partial class WooCommerceMigrationSettingsController: BaseAdminController
    {
        /// <summary>
        /// NonAction keeps MVC from routing requests to this public method. It can only be called
        /// from code.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.NonAction]
        public async Task ConfigureAsync(ConfigurationModel model)
        {
            // Store 0 is loaded and written explicitly, matching the Configure page, which reads
            // showDebugInfo from the all-stores settings.
            var migrationSettings = await _migrationSettingsService.LoadAsync(0);
            migrationSettings.showDebugInfo = model.showDebugInfo;
            // Only this one property is written, and cache clearing is skipped here because the
            // single clear call below does it.
            await _settingService.SaveSettingAsync(migrationSettings, x => x.showDebugInfo, 0, false);

            //now clear settings cache
            await ClearSettingsCacheAsync();
        }
    }
}
