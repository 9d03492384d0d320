// Stand-in for the plugin's licence server: it refuses every request.
LicenceServer.LicenceServerApp.Build(args).Run();
