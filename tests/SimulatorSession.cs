using System.Collections.Concurrent;
using _123Helpers;
using _lorvaVia;
using _lorvaVia.Model;
using _lorvaVia.ViewModels;
using _velreRia.Helpers;
using Android.App;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// The started app with the Simulator switched on in Settings, as a user does it.
	/// </summary>
	class SimulatorSession : ILogger
	{
		public const string Serial = "123456";

		public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();

		public AppViewModel App => _lorvaVia.App.AppViewModel;
		public BMS Bms => App.BMS;
		public SettingsViewModel Settings => App.SettingsViewModel;

		public void Write(LogLevelEnum level, string tag, string message) => Log.Enqueue(message);

		/// <summary>
		/// Starts the app (with the simulator's PIN saved unless asked not to), waits for the
		/// search on Bluetooth, taps the Simulator switch and, when authorized, waits for the
		/// settings to be read and the data to run.
		/// </summary>
		public static SimulatorSession Start(bool authorized = true)
		{
			if (authorized)
				AppHost.Authorize(Serial);
			else
				AuthorizedDevices.RemoveDevice(Serial);
			AppHost.Start();
			var session = new SimulatorSession();
			SystemLog.AddLogger(session);
			Assert.True(Wait.Until(() => session.App.Connection.IsDiscovering || AlertDialog.Current?.Title?.StartsWith("Welcome") == true, 10000));
			if (!session.App.Connection.IsDiscovering)
				AppHost.WaitForDialog("Welcome").Press(DialogButtonType.Negative);
			Assert.True(Wait.Until(() => session.App.Connection.IsDiscovering));
			MainLoop.Main.Invoke(() => session.Settings.ShowSimulator.OnTapped());
			if (authorized)
				Assert.True(Wait.Until(() => session.Bms.SettingsRead && session.Bms.Cells.Count > 0, 20000), "the simulator's settings were not read");
			return session;
		}
	}
}
