// Stand-in for the Android host (Mono.Android): Android.App activity, application and context.
using System;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
	public partial class Context : Java.Lang.Object
	{
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper(Context baseContext = null)
		{
			BaseContext = baseContext;
		}

		public Context BaseContext { get; }
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
	}
}

namespace Android.App
{
	public class Application : ContextWrapper
	{
		public static Application Current { get; } = new Application();

		/// <summary>
		/// The app's private data folder; the app finds its files folder as its documents folder.
		/// </summary>
		internal static readonly string DataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Current.PackageName);

		static Application()
		{
			var files = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(DataDir, "files")).FullName;
			Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
		}

		public static Context Context => Current;

		public static SynchronizationContext SynchronizationContext => MainLoop.Main;

		Application() : base(new Context())
		{
		}
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public string Icon { get; set; }
		public string RoundIcon { get; set; }
		public string Theme { get; set; }
	}

	/// <summary>
	/// The host calls the Perform methods on the main loop, as Android calls the lifecycle.
	/// </summary>
	public class Activity : ContextWrapper
	{
		public Activity() : base(Application.Current)
		{
		}

		public Application Application => Application.Current;

		/// <summary>
		/// Nothing in this stub sets IsFinishing, so it stays false. In Android it turns true once
		/// the activity is finishing.
		/// </summary>
		public bool IsFinishing { get; }

		ScreenOrientation _requestedOrientation = ScreenOrientation.Unspecified;

		/// <summary>
		/// A fixed orientation turns the screen, and the activity hears of the new configuration.
		/// </summary>
		public ScreenOrientation RequestedOrientation
		{
			get => _requestedOrientation;
			set
			{
				_requestedOrientation = value;
				// Android calls OnConfigurationChanged only when the activity declares that it
				// handles the change, and otherwise recreates the activity. This stub always posts
				// the call and never recreates.
				if (value != ScreenOrientation.Unspecified)
					MainLoop.Main.Post(() => OnConfigurationChanged(new Configuration { Orientation = value == ScreenOrientation.Landscape ? Orientation.Landscape : Orientation.Portrait }));
			}
		}

		public void RunOnUiThread(Action action)
		{
			if (MainLoop.Main.IsMainThread)
				action();
			else
				MainLoop.Main.Post(action);
		}

		public void StartActivity(Type type) => MainLoop.Main.Start((Activity)Activator.CreateInstance(type));

		/// <summary>
		/// The system activity asked for (Bluetooth enable) asks the user and reports the answer.
		/// </summary>
		public void StartActivityForResult(Intent intent, int requestCode) => RunOnUiThread(() => new AlertDialog.Builder(this)
			.SetMessage("An app wants to turn on Bluetooth")
			.SetPositiveButton("Allow", (sender, e) => OnActivityResult(requestCode, Result.Ok, null))
			.SetNegativeButton("Deny", (sender, e) => OnActivityResult(requestCode, Result.Canceled, null))
			.Show());

		/// <summary>
		/// Android asks the user and answers later on the main thread. This stub calls
		/// OnRequestPermissionsResult before RequestPermissions returns, and CheckSelfPermission
		/// grants every permission.
		/// </summary>
		public void RequestPermissions(string[] permissions, int requestCode) =>
			OnRequestPermissionsResult(requestCode, permissions, Array.ConvertAll(permissions, CheckSelfPermission));

		public void PerformCreate(Bundle bundle) => OnCreate(bundle);

		public void PerformResume() => OnResume();

		public void PerformPause() => OnPause();

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
		}

		protected virtual void OnResume()
		{
		}

		protected virtual void OnPause()
		{
		}

		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
		{
		}

		public virtual void OnConfigurationChanged(Configuration newConfig)
		{
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}

	public enum ScreenOrientation
	{
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 128,
		ScreenSize = 1024
	}
}

namespace Android.Content.Res
{
	public enum Orientation
	{
		Undefined = 0,
		Portrait = 1,
		Landscape = 2
	}

	public class Configuration : Java.Lang.Object
	{
		public Orientation Orientation { get; set; }
	}
}

namespace Android.Runtime
{
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}
