/*
 * Admin actions for the plugin's log file: one empties it, the other downloads it as plain text.
 * Both rely on _zendatraLogger, which reports problems through an error string rather than by
 * throwing. When there is no file to send or a clear has been attempted, the action stores a
 * notification and redirects back to the Configure page.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Areas.Admin.Controllers;

public partial class WooCommerceMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// POST-only, so a plain link or GET request cannot empty the log.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // A null or empty error string is read as success, and any other text is treated as the
        // failure message.
        var error = await _zendatraLogger.ClearLogFileAsync();

        // On failure, the error text is substituted into the localized Error resource through
        // string.Format.
        if (string.IsNullOrEmpty(error))
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.WooCommerceMigrationToolkit.Logs.GetLogFile.Success"), true, 0);
        else
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.WooCommerceMigrationToolkit.Logs.GetLogFile.Error"), error), true, 0);

        // Redirects back to Configure whatever the outcome, so the notification appears on the
        // settings page.
        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Export log file
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        // A non-null byte array means the file was read. A null array with no error means there
        // was nothing to read, and a null array with an error means the read failed.
        var (result, error) = await _zendatraLogger.ReadAllBytesAsync();

        // The download file name comes from the logger, so it follows whatever file the logger
        // actually wrote.
        if (result is not null)
            return File(result, MimeTypes.TextPlain, _zendatraLogger.GetFileName());

        // A missing file is reported as a warning, not an error, because the error string is empty
        // in that case.
        if (string.IsNullOrEmpty(error))
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Admin.Plugins.WooCommerceMigrationToolkit.Logs.GetLogFile.NoFile"), true, 0);
        else
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.WooCommerceMigrationToolkit.Logs.GetLogFile.Error"), error), true, 0);

        // Reached only when no file was returned, so the administrator lands back on Configure
        // with the notification.
        return RedirectToAction("Configure");
    }
}
