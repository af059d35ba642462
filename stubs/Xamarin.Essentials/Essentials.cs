// Stand-in for the Xamarin.Essentials package: the served netstandard build throws for every call
// the app makes and has no Android Platform.Init. It reports a physical Android phone.
using System;
using Android.App;

namespace Xamarin.Essentials
{
	public static class Platform
	{
		public static Activity CurrentActivity { get; private set; }

		public static void Init(Activity activity, global::Android.OS.Bundle bundle)
		{
			CurrentActivity = activity;
		}

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults)
		{
		}
	}

	public struct DisplayInfo
	{
		public DisplayInfo(double width, double height, double density)
		{
			Width = width;
			Height = height;
			Density = density;
		}

		public double Width { get; }
		public double Height { get; }
		public double Density { get; }
	}

	public static class DeviceDisplay
	{
		public static DisplayInfo MainDisplayInfo { get; } = new DisplayInfo(1080, 2340, 2.75);

		public static bool KeepScreenOn { get; set; }
	}

	public enum DeviceType
	{
		Unknown,
		Physical,
		Virtual
	}

	public static class DeviceInfo
	{
		public static string Idiom => "Phone";
		public static string Manufacturer => "Generic";
		public static string Model => "Phone";
		public static string Name => "Phone";
		public static string VersionString => "13";
		public static Version Version => new Version(13, 0);
		public static string Platform => "Android";
		public static DeviceType DeviceType => DeviceType.Physical;
	}

	public static class MainThread
	{
		/// <summary>
		/// Always queues the action, even on the main loop. Essentials runs it at once when called
		/// on the main thread.
		/// </summary>
		public static void BeginInvokeOnMainThread(Action action) => MainLoop.Main.Post(action);
	}

	public enum NetworkAccess
	{
		Unknown,
		None,
		Local,
		ConstrainedInternet,
		Internet
	}

	public static class Connectivity
	{
		/// <summary>
		/// Fixed here; Essentials reports the current network state.
		/// </summary>
		public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
	}
}
