using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using _123Connection;
using _lanbeTor;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Xunit;

namespace lorvaVia.Tests
{
	/// <summary>
	/// DeviceConnectionBLEAndroid on the stand-in BluetoothManager, as MainActivity builds it; the
	/// test plays the peripherals.
	/// </summary>
	public class BluetoothTests
	{
		/// <summary>
		/// Company ids that ScanRecord writes into the manufacturer data; the tests pass them to
		/// choose which adapter path the connection takes.
		/// </summary>
		public const int RaytacCompany = 1674;
		public const int BlueRadiosCompany = 133;

		readonly DeviceConnectionBLEAndroid _connection;
		readonly List<BluetoothDevice> _peripherals = new List<BluetoothDevice>();
		/// <summary>
		/// Every chunk the connection reports through DataReceivedEvent, in arrival order, so a
		/// test can wait for a reply.
		/// </summary>
		readonly ConcurrentQueue<byte[]> _received = new ConcurrentQueue<byte[]>();

		public BluetoothTests()
		{
			FormsHost.Start();
			var manager = (BluetoothManager)Application.Context.GetSystemService(Context.BluetoothService);
			// Each test instance gets its own connection, but the manager and default adapter are
			// shared between tests.
			_connection = new DeviceConnectionBLEAndroid(manager);
			_connection.DataReceivedEvent += _received.Enqueue;
		}

		/// <summary>
		/// An advertisement with manufacturer data (company, type byte, serial bytes) and a name.
		/// </summary>
		public static byte[] ScanRecord(int company, DeviceType type, int serial, string name = null)
		{
			// One advertising structure: a length of 7 counts the 0xFF type byte and six data
			// bytes, namely the company id low byte first, a 0, the type byte and the serial high
			// byte first. Only the low 16 bits of serial are kept, so 0x0101 gives bytes 1, 1,
			// which the connection lists as "00257".
			var record = new List<byte> { 7, 0xFF, (byte)company, (byte)(company >> 8), 0, (byte)type, (byte)(serial >> 8), (byte)serial };
			if (name != null)
			{
				// The length byte counts the 0x09 type byte plus the name, so "My BMS" gives 7.
				record.Add((byte)(name.Length + 1));
				record.Add(0x09);
				record.AddRange(Encoding.ASCII.GetBytes(name));
			}
			return record.ToArray();
		}

		BluetoothDevice AddPeripheral(string address, byte[] scanRecord)
		{
			// Every peripheral is recorded so that Cleanup can take it off the shared adapter
			// again.
			var peripheral = BluetoothAdapter.DefaultAdapter.AddPeripheral(address, scanRecord);
			_peripherals.Add(peripheral);
			return peripheral;
		}

		Device Discover(string serial)
		{
			_connection.StartDiscovering();
			// Discovery is asynchronous, so this polls until the serial shows up as a key of
			// Devices and then returns that entry.
			Assert.True(Wait.Until(() => _connection.Devices.ContainsKey(serial)));
			return _connection.Devices[serial];
		}

		void Cleanup()
		{
			foreach (var peripheral in _peripherals)
				BluetoothAdapter.DefaultAdapter.RemovePeripheral(peripheral);
			if (_connection.ConnectedDevice != null)
				_connection.Disconnect(_connection.ConnectedDevice, false, null);
			_connection.StopDiscovering();
		}

		[Fact]
		public void ScanListsUsableAdvertisersOnce()
		{
			AddPeripheral("00:00:00:00:01:01", ScanRecord(RaytacCompany, DeviceType._lorvaViaGen3Raytac, 0x0101, "My BMS"));
			AddPeripheral("00:00:00:00:01:02", ScanRecord(0x004C, DeviceType._lorvaViaGen3Raytac, 0x0102));
			var discovered = new ConcurrentQueue<Device>();
			_connection.DeviceDiscoveredEvent += discovered.Enqueue;

			var device = Discover("00257");
			// Waiting for a later LastSeenTime shows that the device was seen again in the scan.
			// The single DiscoveredEvent asserted next then shows that a repeat advertisement does
			// not announce the device twice.
			Assert.True(Wait.Until(() => _connection.Devices["00257"].LastSeenTime > device.DiscoverTime));

			Assert.Single(discovered, d => d.SerialNumber == "00257");
			Assert.Equal(DeviceType._lorvaViaGen3Raytac, device.DeviceType);
			Assert.Equal(DeviceChipType.Raytac, device.ChipType);
			Assert.Equal("My BMS", device.Description);
			// 0x0102 is 258, but its advertisement carries company 0x004C, so the test expects it
			// not to be listed.
			Assert.DoesNotContain("00258", _connection.Devices.Keys);
			Cleanup();
		}

		void ConnectWriteAndReceive(int company, System.Guid rx, System.Guid tx, string serial)
		{
			// The serial drives both the address and the advertised number. For "00513",
			// Substring(3) gives address suffix "13", and int.Parse gives 513 = 0x0201, which is
			// listed back as "00513".
			var peripheral = AddPeripheral("00:00:00:00:02:" + serial.Substring(3), ScanRecord(company, DeviceType._lorvaViaGen3Blueradios, int.Parse(serial)));
			var connected = new ConcurrentQueue<Device>();
			_connection.DeviceConnectedEvent += connected.Enqueue;
			var device = Discover(serial);

			_connection.Connect(device);
			Assert.True(Wait.Until(() => connected.Contains(device), 10000));

			Assert.True(_connection.Write("V@\r"));
			// The command must reach the peripheral on the rx characteristic of the chosen
			// adapter, unchanged as ASCII.
			Assert.True(Wait.Until(() => peripheral.Writes.Any(w => w.Characteristic.Equals(rx.ToUuid()) && Encoding.ASCII.GetString(w.Value) == "V@\r")));
			// The peripheral's reply comes as a notification on the tx characteristic and must
			// surface through DataReceivedEvent.
			peripheral.Notify(tx.ToUuid(), Encoding.ASCII.GetBytes("OK\r"));
			Assert.True(Wait.Until(() => _received.Any(data => Encoding.ASCII.GetString(data) == "OK\r")));
			Cleanup();
		}

		[Fact]
		public void ConnectsWritesAndReceivesThroughTheRaytacAdapter()
		{
			ConnectWriteAndReceive(RaytacCompany, RaytacUuids.RxCharacteristicId, RaytacUuids.TxCharacteristicId, "00513");
		}

		[Fact]
		public void ConnectsWritesAndReceivesThroughTheBlueRadiosAdapter()
		{
			ConnectWriteAndReceive(BlueRadiosCompany, BlueRadios.RxCharacteristicId, BlueRadios.TxCharacteristicId, "00514");
		}

		[Fact]
		public void AdapterOffDisconnectsAndAFailedAttemptReportsTheDevice()
		{
			var peripheral = AddPeripheral("00:00:00:00:03:01", ScanRecord(RaytacCompany, DeviceType._lorvaViaGen3Raytac, 0x0301));
			var device = Discover("00769");
			var timedOut = new ConcurrentQueue<Device>();
			var disconnected = new ConcurrentQueue<Device>();
			_connection.DeviceAttemptConnectTimeoutEvent += timedOut.Enqueue;
			_connection.DeviceDisconnectedEvent += disconnected.Enqueue;

			// With the peripheral gone, the first Connect cannot succeed and must end in
			// DeviceAttemptConnectTimeoutEvent for the same device.
			BluetoothAdapter.DefaultAdapter.RemovePeripheral(peripheral);
			_connection.Connect(device);
			Assert.True(Wait.Until(() => timedOut.Contains(device), 10000));

			// The peripheral comes back at the same address, and it is added to _peripherals so
			// that Cleanup removes this new instance.
			_peripherals.Add(BluetoothAdapter.DefaultAdapter.AddPeripheral(peripheral.Address, ScanRecord(RaytacCompany, DeviceType._lorvaViaGen3Raytac, 0x0301)));
			_connection.Connect(device);
			Assert.True(Wait.Until(() => _connection.ConnectedDevice == device, 10000));
			BluetoothAdapter.DefaultAdapter.Disable();
			try
			{
				Assert.True(Wait.Until(() => _connection.State == ConnectionStateEnum.PoweredOff && disconnected.Contains(device)));
				Assert.Null(_connection.ConnectedDevice);
			}
			finally
			{
				// Re-enabling happens in finally so that the adapter is on for later tests even if
				// the power-off checks fail.
				BluetoothAdapter.DefaultAdapter.Enable();
			}
			Assert.True(Wait.Until(() => _connection.State == ConnectionStateEnum.PoweredOn));
			Cleanup();
		}
	}
}
