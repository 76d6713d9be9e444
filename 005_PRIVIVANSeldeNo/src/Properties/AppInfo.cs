using PRIVIVAN.AlbeRix.Application;

[assembly: PrimaryApp("PRIVIVAN.SeldeNo.SeldelioApp, PRIVIVAN.SeldeNo", "PRIVIVAN.SeldeNo.SeldelioConfig, PRIVIVAN.SeldeNo")]
