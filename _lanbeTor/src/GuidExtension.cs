/*
 * Converts between a .NET Guid and a Java UUID through their text forms. It also formats bytes as
 * hyphen-separated hex pairs, and a null array gives an empty string.
 */
namespace _lanbeTor
{
    using System;
    using Java.Util;

    public static class GuidExtension
    {
        public static UUID ToUuid(this Guid guid)
        {
            return UUID.FromString(guid.ToString());
        }

        public static Guid FromUuid(this UUID uuid)
        {
            return Guid.Parse(uuid.ToString() ?? string.Empty);
        }

        public static string ToHexString(this byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            return BitConverter.ToString(bytes);
        }
    }
}
