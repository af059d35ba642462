// Stand-in for Xamarin.Forms' Android platform: Forms.Init puts Forms on the host's main loop
// with a phone's screen and idiom; nothing is rendered.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static void SetFlags(params string[] flags) => Device.SetFlags(flags);

		public static void Init(Context activity, Bundle bundle)
		{
			Device.PlatformServices = new PlatformServices();
			Device.Info = new PhoneInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
		}

		class PhoneInfo : DeviceInfo
		{
			public override Size PixelScreenSize => new Size(1080, 2340);
			public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 2340 / ScalingFactor);
			public override double ScalingFactor => 2.75;
		}

		class SystemResourcesProvider : ISystemResourcesProvider
		{
			public IResourceDictionary GetSystemResources() => new ResourceDictionary();
		}

		class MainLoopTicker : Ticker
		{
			Timer _timer;

			protected override void EnableTimer() =>
				_timer = new Timer(_ => MainLoop.Main.Post(() => SendSignals()), null, 0, 16);

			protected override void DisableTimer() => _timer?.Dispose();
		}

		class PlatformServices : IPlatformServices
		{
			public bool IsInvokeRequired => !MainLoop.Main.IsMainThread;

			public string RuntimePlatform => Device.Android;

			/// <summary>
			/// Always Light here; the Android platform follows the system's dark mode setting.
			/// </summary>
			public OSAppTheme RequestedTheme => OSAppTheme.Light;

			public void BeginInvokeOnMainThread(Action action) => MainLoop.Main.Post(action);

			public Ticker CreateTicker() => new MainLoopTicker();

			public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

			public void StartTimer(TimeSpan interval, Func<bool> callback)
			{
				Timer timer = null;
				timer = new Timer(_ => MainLoop.Main.Post(() =>
				{
					if (!callback())
						timer.Dispose();
				}), null, interval, interval);
			}

			public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
			{
				switch (size)
				{
					case NamedSize.Micro: return 10;
					case NamedSize.Caption: return 12;
					case NamedSize.Medium: return 17;
					case NamedSize.Large: return 22;
					case NamedSize.Title: return 24;
					case NamedSize.Header: return 96;
					case NamedSize.Body:
					case NamedSize.Subtitle: return 16;
					default: return 14;
				}
			}

			/// <summary>
			/// These throw NotSupportedException, whereas the Android platform computes the hash,
			/// resolves the named colour, fetches the stream, opens the URI or quits.
			/// </summary>
			public string GetHash(string input) => throw new NotSupportedException();
			public string GetMD5Hash(string input) => throw new NotSupportedException();
			public Color GetNamedColor(string name) => throw new NotSupportedException();
			public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
			public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
			public void OpenUriAction(Uri uri) => throw new NotSupportedException();
			public void QuitApplication() => throw new NotSupportedException();
			public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
		}
	}
}
