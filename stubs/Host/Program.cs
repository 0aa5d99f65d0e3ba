// Stand-in for the nopCommerce web application: loads the plug-in.
using Microsoft.AspNetCore.Builder;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.Run();
