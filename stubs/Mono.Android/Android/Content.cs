// Stand-in for the Android host (Mono.Android): system services, broadcasts and build facts.
using System;
using System.Collections.Generic;
using Android.App;

namespace Android.Content
{
	public partial class Context
	{
		public const string BluetoothService = "bluetooth";

		static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();

		public Java.Lang.Object GetSystemService(string name) => name == BluetoothService ? Android.Bluetooth.BluetoothManager.Instance : null;

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (Receivers)
				Receivers.Add((receiver, filter));
			return null;
		}

		/// <summary>
		/// Delivers the intent to the receivers registered for its action, on the main loop.
		/// </summary>
		public static void SendBroadcast(Intent intent)
		{
			lock (Receivers)
				foreach (var (receiver, filter) in Receivers)
					if (filter.Action == intent.Action)
						MainLoop.Main.Post(() => receiver.OnReceive(Application.Context, intent));
		}
	}

	public class Intent : Java.Lang.Object
	{
		public Intent(string action)
		{
			Action = action;
		}

		public string Action { get; }
	}

	public class IntentFilter : Java.Lang.Object
	{
		public IntentFilter(string action)
		{
			Action = action;
		}

		public string Action { get; }
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes
	{
		M = 23,
		Tiramisu = 33
	}

	public static class Build
	{
		public static class VERSION
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}
}
