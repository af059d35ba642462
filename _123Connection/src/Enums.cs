/*
 * Enums describing where a device is found, which model it is and which chip it uses.
 */
namespace _123Connection
{
	public enum DeviceSource
	{
		Usb,
		Bluetooth
	}

	public enum DeviceType
	{
		/// <summary>
		/// ManufacturerDataParser casts the advertised byte straight to this enum, so unlisted byte
		/// values yield unnamed members rather than Unknown.
		/// </summary>
		Unknown = -1,
		_123Tune = 0,
		_123TunePlusBlueradios = 1,
		_lorvaVia = 2,
		_123OffGrid = 3,
		_lorvaViaGen3Blueradios = 4,

        _123TunePlusRaytac = 5,
        _lorvaViaGen3Raytac = 6
    }

	public enum DeviceChipType
	{
		Unknown,
		Ftdi,
		BlueRadios, 
		Raytac
	}
}
