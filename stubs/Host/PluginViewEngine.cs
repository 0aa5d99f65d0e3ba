// Stand-in for nopCommerce's plug-in folders: a view path "~/Plugins/{plug-in folder}/…" is the plug-in's compiled view "~/…".
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewEngines;

namespace Nop.Web;

public class PluginViewEngine : IViewEngine
{
    private const string PluginsRoot = "~/Plugins/";
    private readonly IRazorViewEngine _razorViewEngine;

    public PluginViewEngine(IRazorViewEngine razorViewEngine)
    {
        _razorViewEngine = razorViewEngine;
    }

    public ViewEngineResult FindView(ActionContext context, string viewName, bool isMainPage) =>
        ViewEngineResult.NotFound(viewName, []);

    public ViewEngineResult GetView(string executingFilePath, string viewPath, bool isMainPage)
    {
        // For example, "~/Plugins/Misc.Demo/Views/A.cshtml" is cut after "Misc.Demo" and Razor is
        // asked for "~/Views/A.cshtml".
        var folderEnd = viewPath?.StartsWith(PluginsRoot, StringComparison.OrdinalIgnoreCase) == true
            ? viewPath.IndexOf('/', PluginsRoot.Length)
            : -1;

        return folderEnd < 0
            ? ViewEngineResult.NotFound(viewPath, [])
            : _razorViewEngine.GetView(executingFilePath, "~" + viewPath[folderEnd..], isMainPage);
    }
}
