/*
 * xUnit tests that start the app through AppHost and check what a user first meets: the tab order,
 * both buttons of the Welcome dialog, the search on Bluetooth and connecting to a listed device.
 * Three tests forget saved authorizations first, so the Welcome dialog is certain to appear.
 */
using _123Connection;
using _lanbeTor;
using _lorvaVia;
using Android.App;
using Android.Bluetooth;
using Xunit;

namespace lorvaVia.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartsWithTheTabsAndTheWelcomeThatShowsSettings()
		{
			AppHost.ForgetAuthorizations();
			AppHost.Start();

			Assert.Equal(new[] { "DashboardPage", "DetailsPage", "CellLogPage", "SettingsPage" }, AppHost.Tabs);
			AppHost.WaitForDialog("Welcome").Press(DialogButtonType.Positive);
			Assert.True(Wait.Until(() => AppHost.Main.CurrentPage is SettingsPage));
			Assert.IsType<DeviceConnectionBLEAndroid>(App.AppViewModel.Connection);
			Assert.True(Wait.Until(() => App.AppViewModel.Connection.IsDiscovering));
		}

		[Fact]
		public void ClosingTheWelcomeStaysOnTheDashboard()
		{
			AppHost.ForgetAuthorizations();
			AppHost.Start();

			AppHost.WaitForDialog("Welcome").Press(DialogButtonType.Negative);

			// Wait.Until returns false only if the page stays the Dashboard for the whole 1000 ms,
			// so this asserts that no navigation happens within that second.
			Assert.False(Wait.Until(() => !(AppHost.Main.CurrentPage is DashboardPage), 1000));
		}

		[Fact]
		public void TappingAListedDeviceStartsConnecting()
		{
			AppHost.ForgetAuthorizations();
			AppHost.Start();
			AppHost.WaitForDialog("Welcome").Press(DialogButtonType.Positive);
			// The advert carries serial 0x0801, which is 2049 in decimal, so the list shows it as
			// five digits, "02049".
			var peripheral = BluetoothAdapter.DefaultAdapter.AddPeripheral("00:00:00:00:08:01", BluetoothTests.ScanRecord(BluetoothTests.RaytacCompany, DeviceType._lorvaViaGen3Raytac, 0x0801));
			var devices = App.AppViewModel.SettingsViewModel.DeviceListViewModel;
			try
			{
				AppHost.Tap("02049");

				// Either status passes, since the connection may finish before the poll first
				// looks.
				Assert.True(Wait.Until(() => devices.Status == "Connecting to 02049..." || devices.Status == "Connected to 02049"));
			}
			finally
			{
				// Removing the peripheral in finally keeps it out of the search in later tests,
				// even when the assert fails.
				BluetoothAdapter.DefaultAdapter.RemovePeripheral(peripheral);
			}
		}

		[Fact]
		public void AStartAfterASimulatorSessionSearchesOnBluetooth()
		{
			AppHost.Start(simulatorWasOn: true);
			// The Welcome dialog may not appear here, so the result of the wait is ignored and
			// Press is skipped when no dialog is current.
			Wait.Until(() => AlertDialog.Current?.Title?.StartsWith("Welcome") == true, 2000);
			AlertDialog.Current?.Press(DialogButtonType.Negative);

			Assert.True(Wait.Until(() => App.AppViewModel.Connection is DeviceConnectionBLEAndroid && App.AppViewModel.Connection.IsDiscovering));
		}
	}
}
