// Stand-in for nopCommerce's Nop.Services.Common.IMiscPlugin: marks a plug-in of the "Misc" group.
using Nop.Services.Plugins;

namespace Nop.Services.Common;

public partial interface IMiscPlugin : IPlugin
{
}
