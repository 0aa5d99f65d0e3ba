// Stand-in for nopCommerce's order custom values (Nop.Core.Domain.Orders): named values kept on an order as XML.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Nop.Core.Domain.Orders;

public partial class CustomValues : List<CustomValue>
{
    public string SerializeToXml()
    {
        return new XElement(nameof(CustomValues), this.Select(value => new XElement(nameof(CustomValue),
            new XAttribute(nameof(CustomValue.Name), value.Name ?? string.Empty),
            new XAttribute(nameof(CustomValue.DisplayLocation), value.DisplayLocation),
            new XAttribute(nameof(CustomValue.DisplayToCustomer), value.DisplayToCustomer),
            value.Value ?? string.Empty))).ToString(SaveOptions.DisableFormatting);
    }
}

public partial class CustomValue
{
    public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation, bool displayToCustomer)
    {
        Name = name;
        Value = value;
        DisplayLocation = displayLocation;
        DisplayToCustomer = displayToCustomer;
    }

    public string Name { get; }
    public string Value { get; }
    public CustomValueDisplayLocation DisplayLocation { get; }
    public bool DisplayToCustomer { get; }
}

public enum CustomValueDisplayLocation
{
    Orders = 0
}
