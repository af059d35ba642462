// Stand-in for the Android host (Mono.Android): Android.App activity, application and context.
using System;
using System.Threading;
using Android.Content;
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

		public static Context Context => Current;

		public static SynchronizationContext SynchronizationContext => MainLoop.Main;

		Application() : base(new Context())
		{
		}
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

		public bool IsFinishing { get; private set; }

		public void RunOnUiThread(Action action)
		{
			if (MainLoop.Main.IsMainThread)
				action();
			else
				MainLoop.Main.Post(action);
		}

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
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Denied = -1,
		Granted = 0
	}
}
