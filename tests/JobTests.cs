/*
 * Drives the whole app as a user would. Each test starts it through SimulatorSession, or through
 * AppHost with a PeripheralBms whose Answer handler scripts the BMS replies. It then taps and
 * edits the settings, tab and dialog view models on the main loop. Results are checked in the
 * model, in the toasts and dialogs AppHost waits for, and in the log lines the app writes for each
 * command it sends. Views and view models are reached through MainLoop.Main.Invoke, and values
 * that change on other threads are polled with Wait.Until.
 */
using System;
using System.Linq;
using _123Connection;
using _lanbeTor;
using _lorvaVia.Model;
using _lorvaVia;
using _lorvaVia.Views;
using _lorvaVia.ViewModels;
using Android.App;
using Android.Bluetooth;
using Plugin.Badge.Abstractions;
using Xamarin.Forms;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// The app's jobs, each from the start as the README starts it, driven as a user drives them.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void SimulatorSwitchConnectsTheSimulatorAndBackToBluetooth()
		{
			// The session starts with the simulator switched on.
			var session = SimulatorSession.Start();

			Assert.IsType<DeviceConnectionEmulatorAndroid>(session.App.Connection);
			Assert.IsType<BMSSimulator>(session.App.Connection.ConnectedDevice);
			// A state of charge above zero shows that data lines are arriving.
			Assert.True(Wait.Until(() => session.App.DashboardViewModel.BMS.BatteryStateOfCharge > 0));

			// Tapping the switch again turns the simulator off, which brings back the Bluetooth
			// connection with no BMS connected.
			MainLoop.Main.Invoke(() => session.Settings.ShowSimulator.OnTapped());

			Assert.True(Wait.Until(() => session.App.Connection is DeviceConnectionBLEAndroid && !session.Bms.Connected));
		}

		[Fact]
		public void AfterConnectingTheSettingsShowTheDevicesValuesAndTheTimeIsSet()
		{
			var session = SimulatorSession.Start();

			// The device's 1200 is shown divided by 1000, with two decimals.
			Assert.Equal("1.20", session.Settings.SolarPeakPower.Text);
			Assert.Equal(SensorTypeEnum.DualRange500A_20A, session.Settings.SensorType.TranslateFromOption(session.Settings.SensorType.SelectedOption));
			Assert.Equal("LFP", session.Settings.BatteryChemistry.SelectedOption);
			Assert.Equal("-20", session.Settings.CellTemperatureDischargeLimit.Text);
			// The time write shows in the log as a command starting with T that holds a colon.
			Assert.Contains(session.Log, line => line.StartsWith("Writing command: 'T") && line.Contains(":"));
		}

		/// <summary>
		/// Finds the single child page of type T in the app's main tabbed page, looked up on the
		/// main loop.
		/// </summary>
		static T Page<T>() where T : Page => MainLoop.Main.Invoke(() => AppHost.Main.Children.OfType<T>().Single());

		static void ShowTab<T>() where T : Page => MainLoop.Main.Invoke(() => AppHost.Main.CurrentPage = Page<T>());

		/// <summary>
		/// The views of the given type on the page, found through its layout tree.
		/// </summary>
		static T[] Views<T>(Element root) => MainLoop.Main.Invoke(() => Descendants(root).OfType<T>().ToArray());

		/// <summary>
		/// Walks depth-first: the element itself, then each logical child's subtree in order.
		/// </summary>
		static System.Collections.Generic.IEnumerable<Element> Descendants(Element element) =>
			new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

		[Fact]
		public void DashboardAndDetailsFollowTheDataLines()
		{
			var session = SimulatorSession.Start();
			var battery = Views<BatteryPanelImageView>(Page<DashboardPage>()).Single();

			// The battery panel's percentage is read on the main loop and must match the model's
			// state of charge.
			Assert.True(Wait.Until(() => MainLoop.Main.Invoke(() => battery.Percentage) == session.Bms.BatteryStateOfCharge && battery.Percentage > 0));
			ShowTab<DetailsPage>();
			var details = session.App.DetailsViewModel;
			// The details page must show cells with a minimum above 3 and a maximum no lower than
			// it.
			Assert.True(Wait.Until(() => details.Cells.Count > 0 && details.MinVoltage > 3 && details.MaxVoltage >= details.MinVoltage));
			Assert.False(details.ExceedVmax || details.ExceedVmin || details.CommunicationError);
		}

		[Fact]
		public void LogTabRefreshesClearsAndBadgesTheLog()
		{
			var session = SimulatorSession.Start();
			var logPage = Page<CellLogPage>();
			var log = session.App.CellLogViewModel;

			// Before the log tab is shown, its badge holds the number of log items. Showing the
			// tab clears the badge to an empty string.
			Assert.True(Wait.Until(() => MainLoop.Main.Invoke(() => (string)logPage.GetValue(TabBadge.BadgeTextProperty)) == session.Bms.CellLogItems.Count.ToString()));
			ShowTab<CellLogPage>();
			Assert.True(Wait.Until(() => MainLoop.Main.Invoke(() => (string)logPage.GetValue(TabBadge.BadgeTextProperty)) == string.Empty));

			MainLoop.Main.Invoke(() => log.RefreshLogCommand.Execute(null));
			// Refreshing reads the log again; the simulator's log includes a Thigh entry.
			Assert.True(Wait.Until(() => log.CellLogItems.Any(item => item.Title == "Thigh")));

			MainLoop.Main.Invoke(() => log.ClearLogCommand.Execute(null));
			AppHost.WaitForDialog("Clear cell log").Press(DialogButtonType.Positive);
			// Clearing after confirmation leaves no items and the empty-log message.
			Assert.True(Wait.Until(() => log.CellLogItems.Count == 0 && log.Message == "No log entries found"));
		}

		[Fact]
		public void StateOfChargeHistoryFillsTheChart()
		{
			var session = SimulatorSession.Start();
			ShowTab<CellLogPage>();
			var log = session.App.CellLogViewModel;

			// Segment 0 loads the state-of-charge history into the chart.
			MainLoop.Main.Invoke(() => log.SegmentSelectedCommand.Execute(0));

			// Each of the 168 history entries becomes a point between 0 and 100.
			Assert.True(Wait.Until(() => log.SoCHistoryChart.Series.Points.Count == 168));
			Assert.All(log.SoCHistoryChart.Series.Points, point => Assert.InRange(point.Y, 0, 100));
		}

		/// <summary>
		/// Runs on the main loop, like a user's tap.
		/// </summary>
		static void Tap(_velreRia.ViewModels.BaseEntryViewModel field) => MainLoop.Main.Invoke(field.OnTapped);

		static void Enter(_velreRia.ViewModels.EntryViewModel field, string text) => MainLoop.Main.Invoke(() => field.UpdateValue(text));

		/// <summary>
		/// Polls until a log line for a sent command contains the given text.
		/// </summary>
		static bool Wrote(SimulatorSession session, string command) => Wait.Until(() => session.Log.Any(line => line.StartsWith("Writing command: '") && line.Contains(command)));

		[Fact]
		public void SettingsPageWritesValuesAndRefusesInvalidInput()
		{
			var session = SimulatorSession.Start();
			var settings = session.Settings;

			// 1.3 is saved as 1300 in the model, the same factor of 1000 as the 1.20 shown for
			// 1200.
			Enter(settings.SolarPeakPower, "1.3");
			Assert.True(AppHost.Toasted("Saved solar peak power 1.30"));
			Assert.Equal(1300, session.Bms.SolarPeakPower);
			Assert.True(Wrote(session, "82-011!"));

			Enter(settings.ChargeRestart, "90");
			Assert.True(AppHost.Toasted("Saved charge restart percentage 90"));
			Assert.True(Wrote(session, "5A-080!"));

			Enter(settings.CellVoltageUpperLimitHysteresis, "0.1");
			Assert.True(Wrote(session, "-052!"));

			Tap(settings.SensorType);
			// Pickers open a dialog with an empty title.
			AppHost.WaitForDialog("").Pick("Dual range 250A - 10A");
			Assert.True(AppHost.Toasted("Switched sensor type 'Dual range 250A - 10A'"));
			Assert.True(Wrote(session, "-016!"));

			Tap(settings.BatteryChemistry);
			AppHost.WaitForDialog("").Pick("LTO");
			AppHost.WaitForDialog("Switch chemistry").Press(DialogButtonType.Positive);
			Assert.True(Wrote(session, "30-051!"));
			// Confirming the chemistry switch brings a second dialog before the success toast.
			AppHost.WaitForDialog("V balance").Press(DialogButtonType.Positive);
			Assert.True(AppHost.Toasted("Switched to LTO with standard settings"));

			// Counts the writes and keeps the power, so the invalid entries below can be shown to
			// write nothing.
			var written = session.Log.Count(line => line.StartsWith("Writing command"));
			var power = session.Bms.SolarPeakPower;
			Enter(settings.SolarPeakPower, "abc");
			Assert.True(AppHost.Toasted("'abc' is not a valid number"));
			Enter(settings.InverterPeakPower, "x");
			Assert.True(AppHost.Toasted("'x' is not a valid number"));
			// 101 is a number but out of range, so the field shows an error instead of a toast.
			Enter(settings.SolarPeakPower, "101");
			Assert.True(Wait.Until(() => settings.SolarPeakPower.Error.Contains("is above maximum")));
			// Gives any stray write time to reach the log before counting again.
			System.Threading.Thread.Sleep(500);
			Assert.Equal(written, session.Log.Count(line => line.StartsWith("Writing command")));
			Assert.Equal(power, session.Bms.SolarPeakPower);
		}

		[Fact]
		public void ARefusedChemistryWriteKeepsTheChemistry()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1401))
			{
				// Refuses only the command containing -040!; every other command gets no scripted
				// reply.
				bms.Answer = command => command.Contains("-040!") ? command + "NA\r" : null;
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;

				Tap(settings.BatteryChemistry);
				AppHost.WaitForDialog("").Pick("LTO");
				AppHost.WaitForDialog("Switch chemistry").Press(DialogButtonType.Positive);
				AppHost.WaitForDialog("Error").Press(DialogButtonType.Positive);

				// After the error dialog the settings page is enabled again, the chemistry stays
				// LFP and no success toast appears.
				Assert.True(Wait.Until(() => settings.IsEnabled));
				Assert.Equal(BatteryChemistryEnum.LFP, App.AppViewModel.BMS.BatteryChemistry);
				Assert.DoesNotContain("Switched to LTO with standard settings", Android.Widget.Toast.Shown);
			}
		}

		[Fact]
		public void RelaysInExpertModeTakeForcePositionFunctionAndInvert()
		{
			var session = SimulatorSession.Start();
			Tap(session.Settings.ExpertMode);
			// Expert mode shows both relays, each with its force-position field.
			Assert.True(Wait.Until(() => session.Settings.Relays.Count == 2 && session.Settings.Relays.All(relay => relay.IsInExpertMode && relay.ForcePosition.IsVisible)));
			var relay = session.Settings.Relays.Single(r => r.Relay.Nr == 1);

			Tap(relay.ForcePosition);
			AppHost.WaitForDialog("").Pick("Force relay on (manual supervision may be needed!)");
			AppHost.WaitForDialog("Force position on").Press(DialogButtonType.Positive);
			Assert.True(AppHost.Toasted("Forced relay position succesfully"));
			Assert.True(Wrote(session, "02-342!"));
			// Forcing the relay on stores KeepOn in the model.
			Assert.Equal(RelayForcePositionEnum.KeepOn, relay.Relay.ForcePosition);

			Tap(relay.Function);
			AppHost.WaitForDialog("").Pick("Main relay (combined charge & discharge)");
			Assert.True(AppHost.Toasted("Changed relay function"));
			Assert.True(Wrote(session, "02-340!"));

			Tap(relay.Invert);
			Assert.True(AppHost.Toasted("Switched charge relay invert on"));
			Assert.True(Wrote(session, "01-341!"));
		}

		[Fact]
		public void RelayForceOffOnFirmware32()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1101))
			{
				bms.Answer = command =>
				{
					// Answers only the version query, with a 3200 version line and a valid
					// checksum.
					if (!command.Contains("V@"))
						return null;
					var version = "3200_03_05_03_2BC";
					return command + "\r" + version + "_" + _lorvaVia.Service.DataService.GetChecksum(version).ToString("X2") + "\r";
				};
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;
				Tap(settings.ExpertMode);
				// With this version both relays offer the force-off field.
				Assert.True(Wait.Until(() => settings.Relays.Count == 2 && settings.Relays.All(relay => relay.Relay.HasForceOff && relay.ForceOff.IsVisible)));

				Tap(settings.Relays.Single(r => r.Relay.Nr == 2).ForceOff);

				Assert.True(AppHost.Toasted("Switched relay force on"));
				// Relay 2 is the discharge relay in the model.
				Assert.True(App.AppViewModel.BMS.DischargeRelay.ForceOff);
			}
		}

		/// <summary>
		/// Counts the writes whose ASCII text contains E!, which these tests take as the number of
		/// times the data was started.
		/// </summary>
		internal static int DataStarts(PeripheralBms bms) => bms.Peripheral.Writes.Count(write => System.Text.Encoding.ASCII.GetString(write.Value).Contains("E!"));

		[Fact]
		public void RenameWritesTheNameAndRefusesAnEmptyOne()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1201))
			{
				string name = null;
				var refuseStop = false;
				bms.Answer = command =>
				{
					// Refuses only the first D! after refuseStop is set, then clears the flag.
					if (refuseStop && command.Contains("D!"))
					{
						refuseStop = false;
						return command + "NA\r";
					}
					if (!command.StartsWith("NAME"))
						return null;
					// The name is the text between NAME and the first '!'.
					name = command.Substring(4, command.IndexOf('!') - 4);
					return command + "OK\r";
				};
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;

				Tap(settings.ChangeName);
				AppHost.WaitForDialog("Change name").Type("Garage").Press(DialogButtonType.Positive);
				Assert.True(AppHost.Toasted("Saved new name"));
				Assert.Equal("Garage", name);
				Assert.Equal("Garage", App.AppViewModel.BMS.Device.Description);
				Assert.True(Wait.Until(() => settings.IsEnabled && App.AppViewModel.BMS.State == BMSStateEnum.Running));

				Tap(settings.ChangeName);
				AppHost.WaitForDialog("Change name").Type("").Press(DialogButtonType.Positive);
				// An empty name brings the length error; afterwards the settings are enabled again
				// and the BMS is running.
				AppHost.WaitForDialog("Incorrect name length").Press(DialogButtonType.Positive);
				Assert.True(Wait.Until(() => settings.IsEnabled && App.AppViewModel.BMS.State == BMSStateEnum.Running));

				// A refused stop of the data asks for no name and starts the data again.
				var starts = DataStarts(bms);
				refuseStop = true;
				Tap(settings.ChangeName);
				Assert.True(Wait.Until(() => DataStarts(bms) > starts && settings.IsEnabled));
				Assert.Null(AlertDialog.Current);
			}
		}

		[Fact]
		public void ChangePinWritesReadsBackAndSavesThePin()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1301))
			{
				var stored = "1234";
				var refuseStop = false;
				var dropWrite = true;
				bms.Answer = command =>
				{
					if (refuseStop && command.Contains("D!"))
					{
						refuseStop = false;
						return command + "NA\r";
					}
					var digit = System.Text.RegularExpressions.Regex.Match(command, "^3([0-9])-02([6-9])!");
					if (digit.Success)
					{
						// The first digit written is acknowledged but lost, so the PIN read back differs.
						var index = digit.Groups[2].Value[0] - '6';
						if (!dropWrite)
							stored = stored.Remove(index, 1).Insert(index, digit.Groups[1].Value);
						// Only the very first digit write is lost; later ones are stored.
						dropWrite = false;
						return command + "OK\r";
					}
					if (!command.StartsWith("S1@"))
						return null;
					// The reply carries the stored PIN as the hex ASCII code of each character, so
					// 1234 becomes 31323334, followed by the line's checksum.
					var line = "0078_0168_0018_" + string.Concat(stored.Select(c => ((int)c).ToString("X2")));
					return command + "\r" + line + "_" + _lorvaVia.Service.DataService.GetChecksum(line).ToString("X2") + "\r";
				};
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;

				// A refused stop of the data asks for no PIN and starts the data again.
				var starts = DataStarts(bms);
				refuseStop = true;
				Tap(settings.ChangePin);
				Assert.True(Wait.Until(() => DataStarts(bms) > starts && settings.IsEnabled));
				Assert.Null(AlertDialog.Current);

				Tap(settings.ChangePin);
				AppHost.WaitForDialog("Alter PIN").Type("4321", "4322").Press(DialogButtonType.Positive);
				// Two different entries bring the PIN unequal dialog.
				AppHost.WaitForDialog("PIN unequal").Press(DialogButtonType.Positive);
				Assert.True(Wait.Until(() => settings.IsEnabled && App.AppViewModel.BMS.State == BMSStateEnum.Running));

				Tap(settings.ChangePin);
				AppHost.WaitForDialog("Alter PIN").Type("4321", "4321").Press(DialogButtonType.Positive);
				Assert.True(AppHost.Toasted("Saved new PIN"));
				// The PIN ends as 4321 even though one digit write was lost, and the app saves it
				// for this serial.
				Assert.Equal("4321", stored);
				Assert.Equal("4321", _velreRia.Helpers.AuthorizedDevices.GetSavedPin(bms.Serial));
			}
		}

		[Fact]
		public void ClearEnergyCountersResetsTheTotals()
		{
			var session = SimulatorSession.Start();
			// Waits for a nonzero total, so that zero afterwards shows the reset.
			Assert.True(Wait.Until(() => session.Bms.EnergyConsumedTotal > 0));

			Tap(session.Settings.ClearEnergyCounters);
			AppHost.WaitForDialog("Clear energy counters").Press(DialogButtonType.Positive);

			Assert.True(Wrote(session, "C!"));
			Assert.True(Wait.Until(() => session.Bms.EnergyConsumedTotal == 0 && session.Bms.SolarEnergyCollectedTotal == 0));
			Assert.True(Wait.Until(() => session.Settings.IsEnabled));
		}

		[Fact]
		public void ExpertAndDeveloperModesAndTheTerminal()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1601))
			{
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;
				// Hidden until expert mode is on.
				Assert.False(settings.ChargePauseDelay.IsVisible);
				Tap(settings.ExpertMode);
				Assert.True(Wait.Until(() => settings.ChargePauseDelay.IsVisible));

				var logo = MainLoop.Main.Invoke(() => (global::Views.LogoTitleView)NavigationPage.GetTitleView(AppHost.Main));
				Assert.Single(Views<ConnectionStatusView>(logo));
				// The tap goes through the title view's first gesture recognizer; five taps show
				// the terminal tab and five more hide it again.
				void TapLogo(int times)
				{
					for (int i = 0; i < times; i++)
						MainLoop.Main.Invoke(() => ((TapGestureRecognizer)logo.GestureRecognizers[0]).SendTapped(logo));
				}
				TapLogo(5);
				Assert.Contains("TerminalPage", AppHost.Tabs);

				var terminal = App.AppViewModel.TerminalViewModel;
				MainLoop.Main.Invoke(() => terminal.SendCommand.Execute("V@"));
				// The default peripheral's version answer holds 3303_.
				Assert.True(Wait.Until(() => terminal.Text?.Contains("3303_") == true));

				TapLogo(5);
				Assert.DoesNotContain("TerminalPage", AppHost.Tabs);
			}
		}

		static string Status => App.AppViewModel.SettingsViewModel.DeviceListViewModel.Status;

		[Fact]
		public void ConnectsDisconnectsSwitchesAndReconnectsThePreferredDeviceOverBluetooth()
		{
			using (var raytac = new PeripheralBms(BluetoothTests.RaytacCompany, 0x0301))
			using (var blueRadios = new PeripheralBms(BluetoothTests.BlueRadiosCompany, 0x0302))
			{
				// The serials 0x0301 and 0x0302 are shown as 00769 and 00770.
				AppHost.Authorize(blueRadios.Serial);
				AppHost.StartAndConnect(raytac);
				Assert.Equal("Connected to 00769", Status);

				AppHost.Tap(blueRadios.Serial);
				// Tapping the other device switches the connection to it and reads its settings.
				Assert.True(Wait.Until(() => Status == "Connected to 00770" && App.AppViewModel.BMS.SettingsRead, 20000));

				// Tapping the connected device again disconnects it and clears the preferred
				// serial.
				AppHost.Tap(blueRadios.Serial);
				Assert.True(Wait.Until(() => !App.AppViewModel.BMS.Connected && Status == "Searching..."));
				Assert.Equal(string.Empty, App.AppViewModel.Settings.PreferredDeviceSerial);

				AppHost.Tap(raytac.Serial);
				Assert.True(Wait.Until(() => Status == "Connected to 00769", 10000));
				// Disabling the adapter makes the app ask to turn Bluetooth on; accepting
				// reconnects the same device.
				BluetoothAdapter.DefaultAdapter.Disable();
				Assert.True(Wait.Until(() => Status == "Bluetooth disabled"));
				Assert.True(Wait.Until(() => AlertDialog.Current?.Message == "An app wants to turn on Bluetooth"));
				AlertDialog.Current.Press(DialogButtonType.Positive);
				Assert.True(Wait.Until(() => Status == "Connected to 00769", 20000));
			}
		}

		[Fact]
		public void PinIsAskedCheckedSavedAndCancelDisconnects()
		{
			var session = SimulatorSession.Start(authorized: false);

			// A wrong PIN gets an Incorrect PIN refusal, then the PIN dialog again.
			AppHost.WaitForDialog("PIN required").Type("0000").Press(DialogButtonType.Positive);
			var refusal = AppHost.WaitForDialog("Not authorized");
			Assert.Equal("Incorrect PIN", refusal.Message);
			refusal.Press(DialogButtonType.Positive);
			AppHost.WaitForDialog("PIN required").Type("1234").Press(DialogButtonType.Positive);
			Assert.True(Wait.Until(() => session.Bms.Authorized && session.Bms.SettingsRead, 20000));
			// The accepted PIN is saved for the simulator's serial.
			Assert.Equal("1234", _velreRia.Helpers.AuthorizedDevices.GetSavedPin(SimulatorSession.Serial));

			// With the saved PIN, a new session asks for nothing.
			session = SimulatorSession.Start();
			Assert.Null(AlertDialog.Current);

			session = SimulatorSession.Start(authorized: false);
			// Cancelling the PIN dialog disconnects.
			AppHost.WaitForDialog("PIN required").Press(DialogButtonType.Negative);
			Assert.True(AppHost.Toasted("Disconnected"));
		}

		[Fact]
		public void PreventLockAndTheIdleDisconnectWithReconnectOnResume()
		{
			using (var bms = new PeripheralBms(BluetoothTests.RaytacCompany, 0x1701))
			{
				AppHost.StartAndConnect(bms);
				var settings = App.AppViewModel.SettingsViewModel;
				// The screen is kept on at the start, and each tap of the setting toggles it.
				Assert.True(Xamarin.Essentials.DeviceDisplay.KeepScreenOn);
				Tap(settings.PreventLock);
				Assert.True(Wait.Until(() => !Xamarin.Essentials.DeviceDisplay.KeepScreenOn));
				Tap(settings.PreventLock);
				Assert.True(Wait.Until(() => Xamarin.Essentials.DeviceDisplay.KeepScreenOn));
				Assert.True(settings.DisconnectInBackground.Toggled);
				Tap(settings.DisconnectInBackground);
				// Each tap flips both the stored setting and the switch shown.
				Assert.False(App.AppViewModel.Settings.DisconnectInBackground || settings.DisconnectInBackground.Toggled);
				Tap(settings.DisconnectInBackground);
				Assert.True(App.AppViewModel.Settings.DisconnectInBackground && settings.DisconnectInBackground.Toggled);

				MainLoop.Main.Invoke(AppHost.Activity.PerformPause);
				// After the pause the app stays connected for 50 seconds, then disconnects within
				// 20 more.
				Assert.False(Wait.Until(() => !App.AppViewModel.BMS.Connected, 50000));
				Assert.True(Wait.Until(() => !App.AppViewModel.BMS.Connected, 20000));
				MainLoop.Main.Invoke(AppHost.Activity.PerformResume);

				// Resuming reconnects to the same device.
				Assert.True(Wait.Until(() => App.AppViewModel.BMS.Connected && App.AppViewModel.BMS.Device.SerialNumber == bms.Serial, 20000));
			}
		}

		[Fact]
		public void FeedbackMailCarriesTheLatestLogFiles()
		{
			var session = SimulatorSession.Start();
			// The latest log files are taken before the mail is sent.
			var files = session.App.FileLogger.Latest().ToArray();
			Assert.NotEmpty(files);

			Tap(session.Settings.Feedback);

			Assert.True(Wait.Until(() => Android.Content.Context.StartedIntents.Any(i => i.Action == Android.Content.Intent.ActionSendMultiple)));
			var mail = Android.Content.Context.StartedIntents.Last(i => i.Action == Android.Content.Intent.ActionSendMultiple);
			var attachments = ((System.Collections.Generic.IList<Android.OS.IParcelable>)mail.Extras[Android.Content.Intent.ExtraStream]).Select(uri => uri.ToString()).ToArray();
			// The mail's attachments are those files, in the same order, matched by file name.
			Assert.Equal(files.Select(f => System.IO.Path.GetFileName(f)), attachments.Select(a => a.Substring(a.LastIndexOf('/') + 1)));
			Assert.Contains("OnStart", System.IO.File.ReadAllText(files.First()));
		}

		[Fact]
		public void RotationPreferenceAndOrientationChangesRelayThePages()
		{
			AppHost.Start(rotation: _123Helpers.RotationPreferenceEnum.Landscape);
			var app = (App)Xamarin.Forms.Application.Current;
			var dashboard = Page<DashboardPage>();

			// The landscape preference sets the activity's requested orientation.
			Assert.Equal(Android.Content.PM.ScreenOrientation.Landscape, AppHost.Activity.RequestedOrientation);
			Assert.True(Wait.Until(() => app.Orientation == _123Helpers.OrientationEnum.Landscape));
			var landscape = MainLoop.Main.Invoke(() => dashboard.Content);

			MainLoop.Main.Invoke(() => AppHost.Activity.OnConfigurationChanged(new Android.Content.Res.Configuration { Orientation = Android.Content.Res.Orientation.Portrait }));

			Assert.Equal(_123Helpers.OrientationEnum.Portrait, app.Orientation);
			var portrait = MainLoop.Main.Invoke(() => dashboard.Content);
			// Portrait gets new dashboard content with children, and the landscape layout is left
			// empty.
			Assert.NotSame(landscape, portrait);
			Assert.NotEmpty(MainLoop.Main.Invoke(() => ((AbsoluteLayout)portrait).Children.ToArray()));
			Assert.Empty(MainLoop.Main.Invoke(() => ((AbsoluteLayout)landscape).Children.ToArray()));
		}

		[Fact]
		public void StoreReviewAfterTenConnectionsAndPinsSavedEncrypted()
		{
			var settings = new _lorvaVia.Service.BMSSettings(new _velreRiaAndroid.SettingsAndroid(Android.App.Application.Context));
			// Nine earlier connections, so this session's connection is the tenth.
			settings.ConnectedCount = 9;
			settings.RequestCountReviews = 0;

			var session = SimulatorSession.Start();

			// The tenth connection starts the store review intent and counts one request.
			Assert.True(Wait.Until(() => Android.Content.Context.StartedIntents.Any(i => i.Data?.ToString() == "market://details?id=lorvavia.lorvavia")));
			Assert.Equal(1, settings.RequestCountReviews);
			var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "authorizeddevices.bin");
			var stored = System.IO.File.ReadAllText(path);
			// The PIN file holds the serial only encrypted; decrypted, it has the serial, a dash,
			// 1234 and a semicolon.
			Assert.DoesNotContain(SimulatorSession.Serial, stored);
			Assert.Contains(SimulatorSession.Serial + "-1234;", _velreRia.Helpers.Crypto.DecryptStringAES(stored, "ENCRYPTION_PASSWORD_PLACEHOLDER"));
		}
	}
}
