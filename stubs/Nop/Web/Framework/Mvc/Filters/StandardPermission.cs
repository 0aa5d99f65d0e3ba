// Stand-in for nopCommerce's StandardPermission: system names of the permissions admin actions check
// (kept beside CheckPermission, the namespace every checking controller imports).
namespace Nop.Web.Framework.Mvc.Filters;

public static partial class StandardPermission
{
    public static partial class Configuration
    {
        public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
    }
}
