// Stand-in for the nopCommerce application (the start): loads and runs the plugin.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.Run();
