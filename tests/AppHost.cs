using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using _123Helpers;
using _lorvaVia;
using _lorvaViaAndroid;
using Android.App;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// Starts the app as the host does (the launcher activity on the main loop) and drives it as a
	/// user would: dialogs are answered through the stand-in.
	/// </summary>
	static class AppHost
	{
		/// <summary>
		/// The app's data (preferences, log files, saved PINs) goes to a folder of this run, which
		/// the host names as the app's documents folder before any test saves a PIN.
		/// </summary>
		[ModuleInitializer]
		internal static void UseFreshAppData()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lorvaVia").FullName);
			RuntimeHelpers.RunClassConstructor(typeof(Application).TypeHandle);
		}

		public static MainActivity Activity => (MainActivity)MainLoop.Main.TopActivity;

		public static MainTabbedPage Main => App.Main;

		/// <summary>
		/// Stops the app started before, if any, as if it was closed, then starts it anew.
		/// </summary>
		public static MainActivity Start(bool simulatorWasOn = false, RotationPreferenceEnum rotation = RotationPreferenceEnum.ScreenOrientationSensorAware)
		{
			MainLoop.Main.Start();
			var previous = Xamarin.Forms.Application.Current;
			var closed = App.AppViewModel;
			if (closed != null)
			{
				// Its start, which waits for an open dialog and then picks its connection on a task of
				// its own, runs through before the app is closed, so no later dialog or adapter event
				// wakes it.
				MainLoop.Main.Invoke(closed.CancelModalAlert);
				Wait.Until(() => closed.Connection.IsDiscovering || closed.Connection.IsConnecting || closed.Connection.IsConnected, 5000);
				MainLoop.Main.Invoke(() =>
				{
					closed.Stop();
					// Nothing of the closed app hears the Bluetooth adapter any more.
					closed.Connection = new _lanbeTor.DeviceConnectionEmulatorAndroid();
				});
			}
			var settings = new _lorvaVia.Service.BMSSettings(new _velreRiaAndroid.SettingsAndroid(Application.Context));
			settings.PreferredDeviceSerial = string.Empty;
			settings.ShowSimulator = simulatorWasOn;
			settings.Rotation = rotation;
			Android.Widget.Toast.Shown.Clear();
			MainLoop.Main.Start(new SplashActivity());
			Assert.True(Wait.Until(() => Xamarin.Forms.Application.Current != previous && Xamarin.Forms.Application.Current?.MainPage != null, 10000));
			return Activity;
		}

		static readonly System.Collections.Generic.HashSet<string> Authorized = new System.Collections.Generic.HashSet<string>();

		/// <summary>
		/// Saves the PIN of the device, as an earlier connection would have.
		/// </summary>
		public static void Authorize(string serial, string pin = "1234")
		{
			Authorized.Add(serial);
			_velreRia.Helpers.AuthorizedDevices.AddOrUpdateAuthorizedDevice(serial, pin);
		}

		/// <summary>
		/// Forgets every saved PIN, as on a phone where the app has never connected.
		/// </summary>
		public static void ForgetAuthorizations()
		{
			foreach (var serial in Authorized)
				_velreRia.Helpers.AuthorizedDevices.RemoveDevice(serial);
		}

		public static AlertDialog WaitForDialog(string title, int timeoutMs = 10000)
		{
			Assert.True(Wait.Until(() => AlertDialog.Current?.Title?.StartsWith(title) == true, timeoutMs), "no dialog " + title);
			return AlertDialog.Current;
		}

		/// <summary>
		/// Presses the dialog's button, as the user taps it.
		/// </summary>
		public static void Press(this AlertDialog dialog, DialogButtonType button) =>
			MainLoop.Main.Invoke(() => dialog.GetButton((int)button).PerformClick());

		/// <summary>
		/// Types the texts into the dialog's text fields, in order.
		/// </summary>
		public static AlertDialog Type(this AlertDialog dialog, params string[] texts)
		{
			MainLoop.Main.Invoke(() =>
			{
				var fields = ((Android.Widget.LinearLayout)dialog.View).Children.OfType<Android.Widget.EditText>().ToArray();
				for (int i = 0; i < texts.Length; i++)
					fields[i].Text = texts[i];
			});
			return dialog;
		}

		/// <summary>
		/// Picks the item of the dialog's list, as the user taps it.
		/// </summary>
		public static void Pick(this AlertDialog dialog, string item) =>
			MainLoop.Main.Invoke(() => dialog.ListView.PerformItemClick(null, Array.IndexOf(dialog.ListView.Items, item), 0));

		public static bool Toasted(string text, int timeoutMs = 10000) => Wait.Until(() => Android.Widget.Toast.Shown.Contains(text), timeoutMs);

		/// <summary>
		/// Starts the app, shows Settings and taps the peripheral in the device list; with its PIN
		/// saved, waits until its settings are read.
		/// </summary>
		public static void StartAndConnect(PeripheralBms bms, bool authorized = true)
		{
			if (authorized)
				Authorize(bms.Serial);
			else
				_velreRia.Helpers.AuthorizedDevices.RemoveDevice(bms.Serial);
			Start();
			MainLoop.Main.Invoke(() => Main.CurrentPage = Main.Children.OfType<SettingsPage>().Single());
			Tap(bms.Serial);
			if (authorized)
				Assert.True(Wait.Until(() => App.AppViewModel.BMS.SettingsRead && App.AppViewModel.BMS.Cells.Count > 0, 20000), "the settings were not read");
		}

		/// <summary>
		/// Taps the device in the Settings page's device list.
		/// </summary>
		public static void Tap(string serial)
		{
			var devices = App.AppViewModel.SettingsViewModel.DeviceListViewModel.Devices;
			Assert.True(Wait.Until(() => MainLoop.Main.Invoke(() => devices.Any(d => d.Device?.SerialNumber == serial))), "device " + serial + " is not listed");
			MainLoop.Main.Invoke(() => devices.First(d => d.Device?.SerialNumber == serial).OnTapped());
		}

		public static string[] Tabs => MainLoop.Main.Invoke(() => Main.Children.Select(page => page.GetType().Name).ToArray());
	}
}
