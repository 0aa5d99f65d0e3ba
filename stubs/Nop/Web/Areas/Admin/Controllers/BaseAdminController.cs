// Stand-in for nopCommerce's admin controller base: every admin controller lives in the "Admin" area.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Areas.Admin.Controllers;

[Area("Admin")]
public abstract partial class BaseAdminController : Controller
{
}
