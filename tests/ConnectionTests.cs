/*
 * Exercises the connection layer without a radio. The manufacturer-data and advertisement parsers
 * get raw bytes, and DeviceConnectionEmulatorAndroid gets a SimulatedDevice that it discovers,
 * filters, connects and disconnects. The event tests collect the connection's events into
 * concurrent queues and poll them with Wait.Until, because discovery and connecting finish on
 * other threads. The emulator tests set the filter and SimulatedDevice before StartDiscovering, so
 * discovery already sees them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using _123Connection;
using _lanbeTor;
using Xunit;

namespace lorvaVia.Tests
{
	public class ConnectionTests
	{
		[Theory]
		[InlineData(133, DeviceChipType.BlueRadios)]
		[InlineData(1674, DeviceChipType.Raytac)]
		[InlineData(2330, DeviceChipType.Raytac)]
		public void ParsesManufacturerDataOfKnownCompanies(int companyId, DeviceChipType chipType)
		{
			// The company id goes in little-endian: 1674 = 0x068A gives 0x8A, then 0x06. Byte 3
			// carries the device type. The last two bytes, 0x01 and 0x2C, read big-endian as 300,
			// which the parser pads to the serial "00300".
			var data = new byte[] { (byte)companyId, (byte)(companyId >> 8), 0, (byte)DeviceType._lorvaViaGen3Raytac, 0x01, 0x2C };

			var result = ManufacturerDataParser.Parse(data);

			Assert.Equal(chipType, result.ChipType);
			Assert.Equal(DeviceType._lorvaViaGen3Raytac, result.DeviceType);
			Assert.Equal("00300", result.SerialNumber);
			Assert.Equal(Device.GetDeviceName(DeviceType._lorvaViaGen3Raytac), result.DeviceName);
		}

		/// <summary>
		/// The first array has a known company (0x068A) but is one byte short of the six-byte
		/// layout. The second is full length but comes from company 0x004C, which is not among the
		/// known ones. Both must leave the type Unknown and the serial null.
		/// </summary>
		[Theory]
		[InlineData(new byte[] { 0x8A, 0x06, 0, 6, 0x01 })]
		[InlineData(new byte[] { 0x4C, 0x00, 0, 6, 0x01, 0x2C })]
		public void ShortOrUnknownManufacturerDataGivesAnEmptyResult(byte[] data)
		{
			var result = ManufacturerDataParser.Parse(data);

			Assert.Equal(DeviceType.Unknown, result.DeviceType);
			Assert.Null(result.SerialNumber);
		}

		static SimulatedDevice CreateDevice(DeviceConnection connection, DeviceType type, string serial) =>
			new SimulatedDevice(connection, new ManufacturerData { DeviceType = type, SerialNumber = serial, DeviceName = Device.GetDeviceName(type) });

		[Fact]
		public void EmulatorDiscoversConnectsAndDisconnectsTheSimulatedDevice()
		{
			// This is the simulated device's own serial, so discovery marks that device as
			// preferred.
			DeviceConnection connection = new DeviceConnectionEmulatorAndroid { PreferredSerialNumber = "00300" };
			connection.SetFilterDevices(DeviceType._lorvaViaGen3Raytac);
			var device = CreateDevice(connection, DeviceType._lorvaViaGen3Raytac, "00300");
			connection.SimulatedDevice = device;
			var discovered = new ConcurrentQueue<Device>();
			var connected = new ConcurrentQueue<Device>();
			var disconnected = new ConcurrentQueue<Device>();
			connection.DeviceDiscoveredEvent += discovered.Enqueue;
			connection.DeviceConnectedEvent += connected.Enqueue;
			connection.DeviceDisconnectedEvent += disconnected.Enqueue;

			Assert.Equal(ConnectionStateEnum.PoweredOn, connection.State);
			connection.StartDiscovering();
			Assert.True(Wait.Until(() => discovered.Count == 1));
			// Waiting past the first discovery checks that later adverts from the same device
			// raise no second event.
			Thread.Sleep(1200);
			Assert.Single(discovered);
			Assert.True(device.IsPreferred);
			Assert.Same(device, connection.Devices["00300"]);

			connection.Connect(device);
			Assert.True(Wait.Until(() => connected.Count == 1));
			Assert.Same(device, connection.ConnectedDevice);
			Assert.True(device.IsConnected);

			connection.Disconnect(device);
			// Checked without waiting, because Disconnect has raised its event before it returns.
			Assert.Single(disconnected);
			Assert.Null(connection.ConnectedDevice);
			Assert.False(device.IsConnected);

			// Connecting again needs no new search.
			connection.Connect(device);
			Assert.True(Wait.Until(() => connected.Count == 2));
			Assert.True(device.IsConnected);
		}

		[Fact]
		public void AdvertFlagsAreMasksAndTransmitPowerIsSigned()
		{
			// The bytes are length-type-value structures. Type 0x01 holds the flags 0x06 (bits
			// 0x02 and 0x04). Type 0x0A holds the transmit power 0x81, read as a signed byte,
			// -127. A final zero length ends the list.
			var packet = AdvertisementPacket.Parse(new byte[] { 2, 0x01, 0x06, 2, 0x0A, 0x81, 0 });

			Assert.Equal(AdvertisementFlag.GeneralDiscoverableMode | AdvertisementFlag.BREDRNotSupported, packet.Flag);
			Assert.Equal(-127, packet.TransmitPower);
		}

		[Fact]
		public void EmulatorLeavesOutTypesOutsideTheFilter()
		{
			var connection = new DeviceConnectionEmulatorAndroid();
			connection.SetFilterDevices(DeviceType._lorvaViaGen3Raytac);
			// A _123Tune device, while the filter allows only the Gen3 Raytac type.
			connection.SimulatedDevice = CreateDevice(connection, DeviceType._123Tune, "00001");

			connection.StartDiscovering();
			Thread.Sleep(1200);

			Assert.Empty(connection.Devices);
			connection.StopDiscovering();
		}

		[Fact]
		public void RemoveTimedOutDevicesKeepsTheConnectedDevice()
		{
			var connection = new DeviceConnectionEmulatorAndroid();
			var stale = CreateDevice(connection, DeviceType._lorvaViaGen3Raytac, "00001");
			var active = CreateDevice(connection, DeviceType._lorvaViaGen3Raytac, "00002");
			var recent = CreateDevice(connection, DeviceType._lorvaViaGen3Raytac, "00003");
			// Only this device is marked as seen now; the other two keep their earlier time.
			recent.LastSeenTime = DateTime.Now;
			connection.AddDevice(stale);
			connection.AddDevice(active);
			connection.AddDevice(recent);
			// The active device is as old as the stale one, so only its being connected keeps it
			// in the list.
			connection.ConnectedDevice = active;

			connection.RemoveTimedOutDevices(DateTime.Now);

			// Filtering the three serials in order shows which remain: 00001 is dropped and the
			// other two are kept.
			Assert.Equal(new[] { "00002", "00003" }, new[] { "00001", "00002", "00003" }.Where(connection.Devices.ContainsKey));
		}
	}
}
