/*
 * A device that connects and disconnects by setting IsConnected alone, with no I/O. It is marked
 * preferred when created.
 */
namespace _123Connection
{
	public class SimulatedDevice : Device
	{

		public SimulatedDevice(DeviceConnection connection, ManufacturerData manufacturerData) : base(connection, manufacturerData)
		{
			IsPreferred = true;
		}

		public virtual void Connect()
		{
			IsConnected = true;
		}

		public virtual void Disconnect()
		{
			IsConnected = false;
		}
	}
}
