/*
 * Plain holder for a device's manufacturer details; DeviceType stays Unknown until it is set.
 */
namespace _123Connection
{
	public class ManufacturerData
	{
		public int CompanyIdentifier { get; set; }
		public DeviceChipType ChipType { get; set; }
		public DeviceType DeviceType { get; set; } = DeviceType.Unknown;
		public string DeviceName { get; set; }
		public string SerialNumber { get; set; }
	}
}
