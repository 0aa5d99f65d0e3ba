// Stand-in for nopCommerce's NoTrim: marks a model property whose posted value is kept as typed (never trimmed).
using System;

namespace Nop.Web.Framework.Mvc;

[AttributeUsage(AttributeTargets.Property)]
public class NoTrimAttribute : Attribute
{
}
