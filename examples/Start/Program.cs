// The host's part of a start, as Android does it: the launcher activity is started on the main
// loop, which then runs until the process is stopped (Ctrl+C).
using Android.App;

MainLoop.Main.Start(new _lorvaViaAndroid.SplashActivity());
MainLoop.Main.Run();
