using PRIVIVAN.AlbeRix.Application;

[assembly: PrimaryApp("DemoServer.DemoServerApp, DemoServer", "DemoServer.DemoServerConfig, DemoServer")]
