/*
 * Holds one REST call's settings: target API, HTTP method (GET unless set), route, query pairs and
 * an Anonymous flag.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace MelveVo.Plugin.Misc.WooCommerceMigrationToolkit.Services.WooCommerce;

public class WooRequest
{
    public WooApi Api { get; set; }
    public HttpMethod Method { get; set; } = HttpMethod.Get;
    public string Route { get; set; }
    public IList<KeyValuePair<string, string>> Query { get; set; }
    public bool Anonymous { get; set; }
}
