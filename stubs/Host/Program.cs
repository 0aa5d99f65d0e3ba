// Stand-in for the nopCommerce web application: loads the plug-in, installs it on first start and serves its admin pages.
using Nop.Web;

var app = NopHost.Build(args);
await NopHost.InitializeAsync(app);
await app.RunAsync();
