/*
 * Encrypts and decrypts strings with Rijndael, using a key derived from a shared secret and a
 * fixed salt. EncryptStringAES writes a 4-byte IV length, the IV, then the ciphertext, and passes
 * the bytes to Base16Encoder. DecryptStringAES decodes that layout with Base16Encoder.Decode and
 * ReadByteArray, so the two methods must stay in step on format, salt and secret. Decryption does
 * not throw on bad input inside its try block; it returns a fixed GUID string instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using _123Helpers;

namespace _velreRia.Helpers
{
    public class Crypto
    {
        public const string SharedKey = "SHARED_KEY_PLACEHOLDER";

        /// <summary>
        /// Both methods derive their key from this one salt, so changing it makes existing
        /// ciphertext fall through to the decrypt fallback.
        /// </summary>
        private static byte[] _salt = Encoding.UTF8.GetBytes("SALT_PLACEHOLDER");

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            string encrypted = null;
            RijndaelManaged rijndaelManaged = null;
            try
            {
                // Rfc2898DeriveBytes gives the same bytes for the same secret and salt, which is
                // what lets decryption rebuild the key.
                var entropy = new Rfc2898DeriveBytes(sharedSecret, _salt);

                rijndaelManaged = new RijndaelManaged();
                // KeySize defaults to 256 bits, so 32 key bytes are taken.
                rijndaelManaged.Key = entropy.GetBytes(rijndaelManaged.KeySize / 8);

                // The IV is never set here, so RijndaelManaged makes a random one and the same
                // input encrypts differently on each call.
                var encryptor = rijndaelManaged.CreateEncryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                using (var memoryStream = new MemoryStream())
                {
                    // The layout is a 4-byte length, then the IV, then the ciphertext. With the
                    // default 16-byte IV, a 5-character ASCII input gives 4 + 16 + 16 padded
                    // bytes, 36 in all, before encoding.
                    memoryStream.Write(BitConverter.GetBytes(rijndaelManaged.IV.Length), 0, 4);
                    memoryStream.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);

                    using (var cs = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (var streamWriter = new StreamWriter(cs))
                        {
                            streamWriter.Write(plainText);
                        }
                    }
                    // This runs after the CryptoStream is disposed, because disposing it writes
                    // the final padded block; reading the bytes earlier would lose that block.
                    encrypted = Base16Encoder.Encode(memoryStream.ToArray());
                }
            }
            finally
            {
                if (rijndaelManaged != null)
                {
                    // Clear releases the key material whether or not encryption succeeded.
                    rijndaelManaged.Clear();
                }
            }

            return encrypted;
        }

        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentNullException("cipherText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            RijndaelManaged rijndaelManaged = null;
            string plaintext = "";

            try
            {
                var entropy = new Rfc2898DeriveBytes(sharedSecret, _salt);
                // Empty input is rejected above, outside the try, so it throws; any later failure,
                // such as undecodable text or a wrong secret, falls to the catch.
                using (var memoryStream = new MemoryStream(Base16Encoder.Decode(cipherText)))
                {
                    rijndaelManaged = new RijndaelManaged();
                    rijndaelManaged.Key = entropy.GetBytes(rijndaelManaged.KeySize / 8);
                    // ReadByteArray leaves the stream at the first ciphertext byte, so the
                    // CryptoStream below reads only ciphertext.
                    rijndaelManaged.IV = ReadByteArray(memoryStream);

                    var decryptor = rijndaelManaged.CreateDecryptor(rijndaelManaged.Key, rijndaelManaged.IV);

                    using (var cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (var streamReader = new StreamReader(cs))
                        {
                            plaintext = streamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
                // On any decryption failure, a fixed GUID string is returned in place of
                // plaintext, so callers must compare the result against it.
                plaintext = Guid.Parse("eeeeeeee-eeee-eeee-eeee-a1100075d844").ToString();
            }
            if (rijndaelManaged != null)
            {
                rijndaelManaged.Clear();
            }

            return plaintext;
        }

        /// <summary>
        /// Reads a 4-byte length prefix in machine byte order, then exactly that many bytes. A
        /// short read of either part throws, and so does a negative length, when the array is
        /// created.
        /// </summary>
        static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new Exception("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new Exception("Did not read byte array properly");
            }

            return buffer;
        }
    }
}
