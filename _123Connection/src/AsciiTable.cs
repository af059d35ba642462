/*
 * Named control characters used in the device communication protocol.
 */
namespace _123Connection
{
	public static class AsciiTable
	{
		public const char ENQ = (char)0x5;
		public const char ACK = (char)0x6;
		public const char BELL = (char)0x7;
		public const char NACK = (char)0x21;
	}
}
