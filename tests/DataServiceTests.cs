/*
 * Runs DataService commands against the BMSSimulator behind the emulator connection and checks
 * what they leave in the BMS model. Each command returns a Task of Exception that ends null on
 * success, or with an exception whose Message names the failure, and Run bounds every wait.
 * Connect must come first: it discovers and connects the simulated device, marks the BMS
 * connected, then calls Service.Connected. ConnectAndReadSettings goes on to pass the PIN and read
 * the settings, the state most tests start from.
 */
using System;
using System.Threading.Tasks;
using _123Connection;
using _lanbeTor;
using _lorvaVia.Model;
using _lorvaVia.Service;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// BMS and DataService joined as AppViewModel joins them, on the emulator connection.
	/// </summary>
	public class DataServiceTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own connection and BMS.
		/// </summary>
		readonly DeviceConnectionEmulatorAndroid _connection = new DeviceConnectionEmulatorAndroid();
		readonly BMS _bms = new BMS { Generation = 3 };

		public DataServiceTests()
		{
			_bms.Service = new DataService(_bms) { Connection = _connection };
		}

		void Connect(SimulatedDevice device)
		{
			_connection.SimulatedDevice = device;
			_connection.StartDiscovering();
			// The device must be in the discovered list before Connect is called on it.
			Assert.True(Wait.Until(() => _connection.Devices.Count == 1));
			_connection.Connect(device);
			Assert.True(Wait.Until(() => _connection.IsConnected));
			_bms.Connected = true;
			_bms.Device = device;
			_bms.Service.Connected();
		}

		/// <summary>
		/// WaitAsync fails the awaited task with a TimeoutException after 15 seconds, so a command
		/// that never ends fails the test instead of hanging it.
		/// </summary>
		static Task<Exception> Run(Task<Exception> command) => command.WaitAsync(TimeSpan.FromSeconds(15));

		async Task ConnectAndReadSettings()
		{
			Connect(new BMSSimulator(_connection));
			Assert.Null(await Run(_bms.Service.AuthorizePIN("1234")));
			// The test sets the flag itself before ReadSettings runs.
			_bms.Authorized = true;
			Assert.Null(await Run(_bms.Service.ReadSettings()));
		}

		[Fact]
		public async Task DetectsNormalFirmwareAndChecksThePin()
		{
			Connect(new BMSSimulator(_connection));

			Assert.Null(await Run(_bms.Service.DetectBootLoaderState()));
			Assert.NotEqual(BMSStateEnum.Bootloader, _bms.State);
			// The simulator refuses this PIN and accepts 1234 on the next line.
			Assert.Equal(BaseServiceCommand.CommandNotAuthorized, (await Run(_bms.Service.AuthorizePIN("4321")))?.Message);
			Assert.Null(await Run(_bms.Service.AuthorizePIN("1234")));
		}

		[Fact]
		public async Task ReadSettingsFillsTheBmsWithTheDevicesValues()
		{
			await ConnectAndReadSettings();
			Assert.Null(await Run(_bms.Service.SetTime(DateTime.Now)));

			Assert.Equal(BMS.Firmware3_3_3, _bms.FirmwareVersion);
			Assert.Equal(1200, _bms.SolarPeakPower);
			Assert.Equal(2400, _bms.BatteryFactoryCapacity);
			// Compared to three decimal places.
			Assert.Equal(3.8, _bms.CellVoltageUpperLimit, 3);
			Assert.Equal(-20, _bms.CellTemperatureDischarge);
			Assert.Equal(50, _bms.CellTemperatureUpperLimit);
			Assert.Equal(SensorTypeEnum.DualRange500A_20A, _bms.SensorType);
			Assert.Equal(BatteryChemistryEnum.LFP, _bms.BatteryChemistry);
			Assert.Equal(RelayFunctionEnum.AllowedToDischarge, _bms.DischargeRelay.Function);
		}

		[Fact]
		public async Task DataLinesBecomeBmsValues()
		{
			await ConnectAndReadSettings();
			var currents = new System.Collections.Concurrent.ConcurrentQueue<string>();
			// Data arrives in chunks of '\r'-separated lines; only lines starting with U_ are
			// kept, for the format check below.
			_connection.DataReceivedEvent += data =>
			{
				foreach (var line in System.Text.Encoding.ASCII.GetString(data).Split('\r'))
					if (line.StartsWith("U_"))
						currents.Enqueue(line);
			};

			Assert.Null(await Run(_bms.Service.EnableData(true)));

			// Waits until data lines have filled both the cell list and the state of charge.
			Assert.True(Wait.Until(() => _bms.Cells.Count > 0 && _bms.BatteryStateOfCharge > 0));
			Assert.InRange(_bms.BatteryVoltage, 40, 60);
			Assert.InRange(_bms.Cells[0].Voltage, 3.3, 3.5);
			// The simulator's currents balance: solar minus consumption minus battery stays within
			// 0.2 of zero.
			Assert.InRange(_bms.SolarCurrent - _bms.ConsumptionCurrent - _bms.BatteryCurrent, -0.2, 0.2);
			// Each current is a sign and three hex digits.
			Assert.True(Wait.Until(() => !currents.IsEmpty));
			Assert.All(currents, line => Assert.Matches("^U_[0-9A-F]{6}(_[+-][0-9A-F]{3}){3}(_|$)", line));
		}

		[Fact]
		public async Task LogHistoryAndWritesLeaveTheBmsAsTheDeviceReports()
		{
			await ConnectAndReadSettings();

			Assert.Null(await Run(_bms.Service.ReadCellLog()));
			// The simulator's cell log holds a high-temperature entry at 65.
			Assert.Contains(_bms.CellLogItems, log => log.LogType == CellLogTypeEnum.Thigh && log.Temperature == 65);
			Assert.Null(await Run(_bms.Service.ClearCellLog()));
			Assert.Null(await Run(_bms.Service.ReadStateOfChargeHistory()));
			Assert.Equal(168, _bms.StateOfChargeHistory.Count);
			Assert.Null(await Run(_bms.Service.WriteTwoBytes(130, "010", "011")));
			Assert.Null(await Run(_bms.Service.WriteByte(1, "017")));
			Assert.Null(await Run(_bms.Service.ClearEnergyCounters()));

			Assert.Null(await Run(_bms.Service.EnableData(true)));
			// The totals come from the data lines, so data must run again before the zeroed totals
			// can show.
			Assert.True(Wait.Until(() => _bms.EnergyConsumedTotal == 0 && _bms.SolarEnergyCollectedTotal == 0));
		}

		[Fact]
		public async Task VoltageExtremesHistoryReadsTheSevenDays()
		{
			await ConnectAndReadSettings();
			// The command is built outside DataService, so the test wires its data handler and its
			// completion itself.
			var command = new VoltageExtremesHistoryCommand(_bms, _connection, 3000);
			var done = new TaskCompletionSource<Exception>();
			_connection.DataReceivedEvent += command.OnDataReceived;

			// OnStart reports its end through the callback, with null on success. TrySetResult
			// ignores any later call.
			command.OnStart(e => done.TrySetResult(e));

			Assert.Null(await Run(done.Task));
			Assert.Equal(7, _bms.VoltageExtremesHistory.Count);
			// Each day's lowest voltage lies between 1 and that day's highest.
			Assert.All(_bms.VoltageExtremesHistory, day => Assert.InRange(day.LowestVoltage, 1, day.HighestVoltage));
		}

		[Fact]
		public async Task CommandsFailWithoutAConnectionOrAnAnswer()
		{
			// No device is connected yet, so the command fails at once.
			Assert.Equal(BaseServiceCommand.CommandNoConnection, (await Run(_bms.Service.AuthorizePIN("1234")))?.Message);

			// A plain SimulatedDevice never answers, unlike BMSSimulator.
			Connect(new SimulatedDevice(_connection, new ManufacturerData { DeviceType = DeviceType._lorvaViaGen3Raytac, SerialNumber = "00001" }));

			// A command that a newer one replaces, or that is cancelled, ends as cancelled.
			var replaced = _bms.Service.AuthorizePIN("1234");
			// Starting this command replaces the first; since nothing answers, it runs out its
			// time.
			var timedOut = _bms.Service.AuthorizePIN("1234");
			Assert.Equal(DataService.CommandCancelled, (await Run(replaced))?.Message);
			Assert.Equal(BaseServiceCommand.CommandTimeOut, (await Run(timedOut))?.Message);
			var cancelled = _bms.Service.AuthorizePIN("1234");
			_bms.Service.CancelCommand();
			Assert.Equal(DataService.CommandCancelled, (await Run(cancelled))?.Message);
		}
	}
}
