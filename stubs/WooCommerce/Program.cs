// Stand-in for a WooCommerce/WordPress shop: dotnet run --project stubs/WooCommerce -- --urls https://localhost:5443 [datafile]
using System.Collections.Generic;
using WooCommerce.Stub;

//a bare argument names the data file, the rest (--urls …) goes to the host
var hostArgs = new List<string>();
string dataFile = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith('-'))
    {
        hostArgs.Add(args[i]);
        if (!args[i].Contains('=') && i + 1 < args.Length)
            hostArgs.Add(args[++i]);
    }
    else
        dataFile = args[i];
}

WooShopServer.Build(hostArgs.ToArray(), dataFile).Run();
