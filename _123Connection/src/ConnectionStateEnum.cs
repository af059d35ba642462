/*
 * Connection states: unsupported, powered on or powered off.
 */
namespace _123Connection
{
	public enum ConnectionStateEnum
	{
		Unsupported,
		PoweredOn,
		PoweredOff
	}
}
