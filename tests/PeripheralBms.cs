using System;
using System.Text;
using _123Connection;
using _lanbeTor;
using _lorvaVia.Model;
using Android.Bluetooth;

namespace lorvaVia.Tests
{
	/// <summary>
	/// A BMS on a stand-in Bluetooth peripheral, played by the test: the app's BMSSimulator answers
	/// what the app writes, unless the test's Answer answers a command first.
	/// </summary>
	sealed class PeripheralBms : IDisposable
	{
		readonly DeviceConnectionEmulatorAndroid _link = new DeviceConnectionEmulatorAndroid();
		readonly BMSSimulator _simulator;
		readonly Guid _tx;

		public PeripheralBms(int company, int serial)
		{
			var blueRadios = company == BluetoothTests.BlueRadiosCompany;
			var rx = blueRadios ? BlueRadios.RxCharacteristicId : RaytacUuids.RxCharacteristicId;
			_tx = blueRadios ? BlueRadios.TxCharacteristicId : RaytacUuids.TxCharacteristicId;
			var type = blueRadios ? DeviceType._lorvaViaGen3Blueradios : DeviceType._lorvaViaGen3Raytac;
			Serial = serial.ToString("00000");
			Peripheral = BluetoothAdapter.DefaultAdapter.AddPeripheral("00:00:00:00:" + (serial >> 8).ToString("X2") + ":" + (serial & 0xff).ToString("X2"), BluetoothTests.ScanRecord(company, type, serial));
			_simulator = new BMSSimulator(_link);
			_simulator.Connect();
			_link.DataReceivedEvent += data => Notify(Encoding.ASCII.GetString(data));
			Peripheral.CharacteristicWritten += (characteristic, value) =>
			{
				if (!characteristic.Equals(rx.ToUuid()))
					return;
				var bytes = AnswerBytes?.Invoke(value);
				if (bytes != null)
				{
					Peripheral.Notify(_tx.ToUuid(), bytes);
					return;
				}
				var reply = Answer?.Invoke(Encoding.ASCII.GetString(value));
				if (reply != null)
					Notify(reply);
				else
					_link.Write(value);
			};
		}

		public BluetoothDevice Peripheral { get; }

		/// <summary>
		/// The serial number the app lists, as the advert's serial bytes read as hex digits.
		/// </summary>
		public string Serial { get; }

		public Func<string, string> Answer { get; set; }

		/// <summary>
		/// Answers the raw bytes the app writes, before Answer; null passes them on.
		/// </summary>
		public Func<byte[], byte[]> AnswerBytes { get; set; }

		public void Notify(string text) => Peripheral.Notify(_tx.ToUuid(), Encoding.ASCII.GetBytes(text));

		public void Dispose()
		{
			BluetoothAdapter.DefaultAdapter.RemovePeripheral(Peripheral);
			_simulator.Disconnect();
		}
	}
}
