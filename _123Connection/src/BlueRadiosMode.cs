/*
 * Module readiness states and operating modes, each with an explicit numeric value.
 */
namespace _123Connection
{
	public enum BlueRadiosState
	{
		NotReady = 0x00,
		Ready = 0x01
	}

	public enum BlueRadiosMode
	{
		Idle,
		Data = 1,
		Command = 2,
		/// <summary>
		/// Idle takes the implicit value 0; the modes continue as 1, 2 and 4.
		/// </summary>
		FirmwareUpdate = 4
	}
}
