namespace _123Helpers
{
	/// <summary>
	/// CRC-16/CCITT: polynomial 0x1021, most significant bit first.
	/// </summary>
	public static class Crc16Ccitt
	{
		public static ushort Update(ushort crc, byte b)
		{
			crc ^= (ushort)(b << 8);
			for (var i = 0; i < 8; i++)
				crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
			return crc;
		}
	}
}
