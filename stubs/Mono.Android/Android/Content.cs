// Stand-in for the Android host (Mono.Android): system services, broadcasts and build facts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;

namespace Android.Content
{
	public partial class Context
	{
		public const string BluetoothService = "bluetooth";

		static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();

		public Java.Lang.Object GetSystemService(string name) =>
			name == BluetoothService ? Android.Bluetooth.BluetoothManager.Instance : name == LocationService ? new Android.Locations.LocationManager() : null;

		public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

		public const string LocationService = "location";

		public string PackageName => "lorvavia.lorvavia";

		public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();

		public ContentResolver ContentResolver { get; } = new ContentResolver();

		/// <summary>
		/// Every permission counts as granted here, whatever the manifest or the user would have
		/// decided on a phone.
		/// </summary>
		public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;

		/// <summary>
		/// Every intent an activity was started with, oldest first.
		/// </summary>
		public static System.Collections.Concurrent.ConcurrentQueue<Intent> StartedIntents { get; } = new System.Collections.Concurrent.ConcurrentQueue<Intent>();

		/// <summary>
		/// The activity of another app (store, mail) takes the intent: it is printed and kept.
		/// </summary>
		public void StartActivity(Intent intent)
		{
			Console.WriteLine("[Intent] " + intent);
			StartedIntents.Enqueue(intent);
		}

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

	public enum FileCreationMode
	{
		Private = 0
	}

	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		void Apply();
	}

	/// <summary>
	/// Preferences kept as "key=value" lines in a file of the app's data folder, as a phone keeps
	/// them between starts.
	/// </summary>
	class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
	{
		static readonly Dictionary<string, SharedPreferences> Opened = new Dictionary<string, SharedPreferences>();
		readonly Dictionary<string, string> _values = new Dictionary<string, string>();
		readonly string _path;

		SharedPreferences(string path)
		{
			_path = path;
			if (File.Exists(path))
				foreach (var line in File.ReadAllLines(path).Where(l => l.Contains('=')))
					_values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
		}

		internal static SharedPreferences Open(string name)
		{
			var folder = Path.Combine(Application.DataDir, "shared_prefs");
			lock (Opened)
			{
				if (!Opened.TryGetValue(name, out var preferences))
					Opened[name] = preferences = new SharedPreferences(Path.Combine(folder, name + ".prefs"));
				return preferences;
			}
		}

		string Get(string key)
		{
			lock (_values)
				return _values.TryGetValue(key, out var value) ? value : null;
		}

		public string GetString(string key, string defValue) => Get(key) ?? defValue;

		/// <summary>
		/// Values are stored as text, so a key written with PutString("k", "True") reads back as
		/// true here. Android throws when the stored type does not match the getter.
		/// </summary>
		public bool GetBoolean(string key, bool defValue) => bool.TryParse(Get(key), out var value) ? value : defValue;

		public int GetInt(string key, int defValue) => int.TryParse(Get(key), out var value) ? value : defValue;

		/// <summary>
		/// Edit hands back this same object, so each Put changes the values readers see at once,
		/// before Apply. On Android, edits take effect only when they are applied or committed.
		/// </summary>
		public ISharedPreferencesEditor Edit() => this;

		ISharedPreferencesEditor Put(string key, string value)
		{
			lock (_values)
				_values[key] = value?.Replace("\n", " ");
			return this;
		}

		public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

		public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value.ToString());

		public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value.ToString());

		public void Apply()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			lock (_values)
				File.WriteAllLines(_path, _values.Select(v => v.Key + "=" + v.Value));
		}
	}

	public class ContentResolver : Java.Lang.Object
	{
	}

	public class ComponentName : Java.Lang.Object
	{
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraStream = "android.intent.extra.STREAM";

		public Intent(string action, Android.Net.Uri uri = null)
		{
			Action = action;
			Data = uri;
		}

		public string Action { get; }
		public Android.Net.Uri Data { get; }
		public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

		public Intent PutExtra(string name, string value) => Put(name, value);

		public Intent PutExtra(string name, string[] value) => Put(name, value);

		public Intent PutParcelableArrayListExtra(string name, IList<Android.OS.IParcelable> value) => Put(name, value);

		Intent Put(string name, object value)
		{
			Extras[name] = value;
			return this;
		}

		/// <summary>
		/// The stand-in phone has a mail app and a store app for every intent.
		/// </summary>
		public ComponentName ResolveActivity(Android.Content.PM.PackageManager packageManager) => new ComponentName();

		public override string ToString() => Action + " " + Data + string.Concat(Extras.Select(e =>
			" " + e.Key + "=" + (e.Value is System.Collections.IEnumerable list && !(e.Value is string) ? string.Join(",", list.Cast<object>()) : e.Value)));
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

namespace Android.Content.PM
{
	public class PackageInfo : Java.Lang.Object
	{
		public string VersionName { get; set; }
		public long LongVersionCode { get; set; }
	}

	public class PackageManager : Java.Lang.Object
	{
		/// <summary>
		/// Any package name gives version name "1.0" and version code 1.
		/// </summary>
		public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = "1.0", LongVersionCode = 1 };
	}
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string _text;

		Uri(string text)
		{
			_text = text;
		}

		public static Uri Parse(string text) => new Uri(text);

		public override string ToString() => _text;
	}
}

namespace Android.Locations
{
	public class LocationManager : Java.Lang.Object
	{
		public bool IsLocationEnabled => true;
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public static class Secure
		{
			/// <summary>
			/// The setting is never looked up, so the caller's default always comes back.
			/// </summary>
			public static int GetInt(Android.Content.ContentResolver resolver, string name, int def) => def;
		}
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
			public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
			public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
		}
	}
}

namespace Android.OS
{
	public interface IParcelable
	{
	}

	public enum BuildVersionCodes
	{
		M = 23,
		Tiramisu = 33
	}

	public static class Build
	{
		public static string Model => "Phone";
		public static string Fingerprint => "phone/phone/phone:13/TP1A/1:user/release-keys";
		public static string Hardware => "phone";

		public static class VERSION
		{
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
		}
	}
}
