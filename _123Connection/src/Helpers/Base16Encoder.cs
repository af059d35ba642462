/*
 * Converts between byte arrays and hexadecimal text with the runtime's Convert helpers.
 */
using System;

namespace _123Helpers
{
	public static class Base16Encoder
	{
		public static string Encode(byte[] data) => Convert.ToHexString(data);

		public static byte[] Decode(string text) => Convert.FromHexString(text);
	}
}
