// Stand-in for a WooCommerce/WordPress shop's REST API.
using Microsoft.AspNetCore.Builder;

var app = WebApplication.CreateBuilder(args).Build();
app.Run();
