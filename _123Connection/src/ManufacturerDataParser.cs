/*
 * Decodes manufacturer data from a scan record into a ManufacturerData result, filled in step by
 * step. Short input or an unrecognised company identifier returns the result with only the fields
 * set so far. A recognised identifier also fills in the chip type, device type, device name and
 * serial number.
 */
using System;
using System.Globalization;

namespace _123Connection
{
	/// <summary>
	/// Parses the OEM Data from a device's Scan Record
	/// </summary>
	public static class ManufacturerDataParser
	{
		const int BlueRadiosCompanyId = 133;  
		const int RaytacCompanyId = 1674;
		const int CalladexCompanyId = 2330;

		public static bool IsUsableCompanyIdentifier(int identifier)
		{
			return identifier == BlueRadiosCompanyId || identifier == RaytacCompanyId || identifier == CalladexCompanyId;
		}

		private static DeviceChipType GetChipType(int companyIdentifier)
		{
			switch (companyIdentifier)
			{
				case BlueRadiosCompanyId:
					return DeviceChipType.BlueRadios;

                // Calladex chips map to the Raytac chip type, just as Raytac does.
                case CalladexCompanyId:
                    return DeviceChipType.Raytac;

                case RaytacCompanyId:
					return DeviceChipType.Raytac;

				default:
					return DeviceChipType.Unknown;
			}
		}

		public static ManufacturerData Parse(byte[] data)
		{
			ManufacturerData result = new ManufacturerData();

			if (data == null || data.Length < 6)
			{
				return result;
			}

			// Bytes 0 and 1 are read as a signed 16-bit value in the platform's byte order.
			result.CompanyIdentifier = BitConverter.ToInt16(Slice(data, 0, 2), 0);

			if (!IsUsableCompanyIdentifier(result.CompanyIdentifier))
			{
				return result;
			}

			result.ChipType = GetChipType(result.CompanyIdentifier);
			result.DeviceType = (DeviceType)data[3];
			result.DeviceName = Device.GetDeviceName(result.DeviceType);

			// Byte 2 is not read; bytes 4 and 5 hold the serial number.
			byte[] serialNumberBytes = Slice(data, 4, 2);

			int intSerialNumber;
			// The two bytes are read as hexadecimal, first byte high, for example 0x01 0x2C gives
			// "012C", then 300, then "00300".
			if (int.TryParse(BitConverter.ToString(new byte[] { serialNumberBytes[0], serialNumberBytes[1] }).Replace("-", ""), NumberStyles.HexNumber, null, out intSerialNumber))
			{
				result.SerialNumber = intSerialNumber.ToString().PadLeft(5, '0');
			}
			return result;
		}

		/// <summary>
		/// Returns null for a zero length and cuts the length short when it would run past the end
		/// of the source.
		/// </summary>
		public static byte[] Slice(byte[] source, int start, int length)
		{
			if (length == 0)
			{
				return null;
			}

			if (start + length > source.Length)
			{
				length = source.Length - start;
			}

			var sliced = new byte[length];

			for (int i = 0; i < length; i++)
			{
				sliced[i] = source[start + i];
			}

			return sliced;

		}


	}
}
