using Android.App;

namespace lorvaVia.Tests
{
	/// <summary>
	/// Starts the host's main loop and Forms on it, once for all tests.
	/// </summary>
	static class FormsHost
	{
		static readonly object Lock = new object();
		static bool _started;

		public static void Start()
		{
			lock (Lock)
			{
				if (_started)
					return;
				// The platform services are loaded, as in the app's package, before Forms first
				// scans the loaded assemblies for its dependencies.
				System.Reflection.Assembly.Load("_velreRiaAndroid");
				MainLoop.Main.Start();
				MainLoop.Main.Invoke(() => Xamarin.Forms.Forms.Init(Application.Context, null));
				_started = true;
			}
		}
	}
}
