/*
 * Bluetooth identifiers for services, characteristics and a descriptor, each parsed once into a
 * static field.
 */
using System;
namespace _123Connection
{
	/// <summary>
	/// Global Unique IDentifiers that are Raytac specific
	/// </summary>
	public class RaytacUuids
	{
		public RaytacUuids()
		{
		}

		public static Guid RaytacServiceId = Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
		/// <summary>
		/// The standard Bluetooth Device Information Service identifier.
		/// </summary>
		public static Guid DisId= Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");

		public static Guid RxServiceId = Guid.Parse("A87988B9-694C-479C-900E-95DFA6C00A24");
		public static Guid RxCharacteristicId = Guid.Parse("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
		public static Guid TxCharacteristicId = Guid.Parse("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
		/// <summary>
		/// Standard Client Characteristic Configuration descriptor, used to turn on notifications
		/// or indications for a characteristic.
		/// </summary>
		public static Guid ClientCharacteristicConfigurationDescriptorId = Guid.Parse("00002902-0000-1000-8000-00805f9b34fb");
	}
}
