using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using _123Connection;
using Java.Util;

namespace _lanbeTor
{
    public class AdvertisementPacket
    {
        public AdvertisementPacket()
        {
            UUIDS = new List<UUID>();
        }

        public AdvertisementFlag Flag { get; set; }
        public List<UUID> UUIDS { get; set; }
        public string ShortName { get; set; }
        public string Name { get; set; }
        public int CompanyIdentifierCode { get; set; }
        public byte[] ManufacturerData { get; set; }

        // Slave Connection Interval Range
        public float MinSlaveConnectionInterval { get; set; }
        public float MaxSlaveConnectionInterval { get; set; }


        // Transmit power level
        public int TransmitPower { get; set; }

        public static AdvertisementPacket Parse(byte[] advertisedData)
        {
            var advertisementPacket = new AdvertisementPacket();
            try
            {
                byte[] data;
                // Each record is [Length][Type][Data], where Length counts the type byte plus the
                // data, so the next record starts 2 + data.Length bytes later. The loop stops
                // before the last two bytes, which cannot hold a record with data.
                for (int i = 0; i < advertisedData.Length - 2; i += 2 + data.Length) {
                    // [Length] [Type] [Data...]
                    int length = advertisedData[i];
                    // A zero length marks the padding at the end of the payload, so nothing after
                    // it is parsed.
                    if (length == 0)
                        break;

                    int type = advertisedData[i + 1];

                    // Data is length - 1 bytes long because the type byte is part of the length; a
                    // record of length 3 gives 2 data bytes.
                    data = ManufacturerDataParser.Slice(advertisedData, i + 2, length - 1);

                    if (!BitConverter.IsLittleEndian)
                        data = data.Reverse().ToArray();

                    switch (type)
                    {
                        case 0x01:
                            advertisementPacket.Flag = (AdvertisementFlag)data[0];
                            break;

                        // Partial list 16-bit UUIDs
                        case 0x02:
                        // Complete list of 16-bit UUIDs
                        case 0x03:
                            var offset = 0;
                            // Each 16-bit id takes two little-endian bytes, low byte first. Bytes
                            // 0x0F 0x18 give 0x180F, which is placed into the Bluetooth base UUID
                            // as 0000180f-0000-1000-8000-00805f9b34fb.
                            while (length > 1) {
                                int uuid16 = data[offset++];
                                uuid16 += (data[offset++] << 8);
                                length -= 2;
                                advertisementPacket.UUIDS.Add(UUID.FromString(string.Format("{0:x8}-0000-1000-8000-00805f9b34fb", uuid16)));
                            }
                            break;

                        // Partial list of 128-bit UUIDs
                        case 0x06:
                        // Complete list of 128-bit UUIDs
                        case 0x07:
                            // A 128-bit list whose size is not a whole number of ids is skipped
                            // entirely rather than parsed in part.
                            if (data.Length % 16 != 0) {
                                break;
                            }
                            var arraySize = data.Length / 16;
                            for (var j = 0; j < arraySize; j++)
                            {
                                var slicedUuid = ManufacturerDataParser.Slice(data, j * 16, 16);
                                // The 16 bytes are little-endian, so the first 8 make the low half
                                // of the UUID and the last 8 make the high half.
                                var lsbits = BitConverter.ToInt64(slicedUuid, 0);
                                var msbits = BitConverter.ToInt64(slicedUuid, 8);
                                UUID uuid = new UUID(msbits, lsbits);
                                advertisementPacket.UUIDS.Add(uuid);
                            }
                            break;

                        // Short local device name
                        case 0x08:
                            advertisementPacket.ShortName = Encoding.ASCII.GetString(data);
                            break;

                        // Complete local device name
                        case 0x09:
                            advertisementPacket.Name = Encoding.ASCII.GetString(data);
                            break;

                        case 0xFF:
                            // The first two data bytes are the company code, read little-endian.
                            advertisementPacket.CompanyIdentifierCode = BitConverter.ToInt16(ManufacturerDataParser.Slice(data, 0, 2), 0);
                            if (data.Length > 2) {
                                // The stored manufacturer data starts at offset 0, so it still
                                // holds the two company code bytes.
                                advertisementPacket.ManufacturerData = ManufacturerDataParser.Slice(data, 0, data.Length);
                            }
                            break;

                        case 0x12: // Slave connection interval range
                            // The unit is 1.25 ms, so a raw value of 6 gives 7.5 ms.
                            advertisementPacket.MinSlaveConnectionInterval = (BitConverter.ToUInt16(data, 0) * 1.25f);
                            // Maximum of the form [0x0006, 0x0C80], Not used == 0xFFFF 
                            advertisementPacket.MaxSlaveConnectionInterval = (BitConverter.ToUInt16(data, 2) * 1.25f);
                            break;

                        case 0x0A: // Power Level
                            // The Tx Power Level data type defines the transmitted power level of the advertising physical channel packet in dBm.The size of Tx Power_Level shall be one octet 
                            // and it can take values in the range -127 to 127 dBm representing (-127 dBm for value 0x81, 0 dBm for value 0x00, and +127 dBm for value 0x7F) 
                            advertisementPacket.TransmitPower = (sbyte)data[0];
                            break;
                        default:
                            // An unknown type continues the for loop, so its iterator still moves
                            // past this record.
                            continue;
                    }
                }
            }
            catch
            {
                // Any malformed or truncated record, such as an index past the end, makes the
                // whole packet parse return null instead of a partly filled packet.
                return null;
            }
            return advertisementPacket;
        }
    }
}
