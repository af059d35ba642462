/*
 * Keeps a map of device serial numbers to PINs and stores it as one encrypted text file in the
 * user's documents folder. The Authorizations property loads the map from that file on first use
 * and caches it in a static field for the rest of the process. Each change to the map rewrites the
 * whole file from the cache. Entries are written as "serial-pin;" pairs, so reading and writing
 * must agree on the '-' and ';' separators.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using _123Helpers;

namespace _velreRia.Helpers
{
	public static class AuthorizedDevices
	{
		static readonly SystemLog _log = new SystemLog(typeof(AuthorizedDevices));
		
		private const string FileName = "authorizeddevices.bin";
		
		/// <summary>
		/// Null until Authorizations is first read. After that it is the only copy that lookups
		/// use, so later changes made to the file by anything else are not seen.
		/// </summary>
		private static Dictionary<string, string> _authorizedDevices;

		public static bool HasAuthorizedDevices
		{
			get { return Authorizations.Count > 0; }
		}

		public static bool IsDeviceShallowAuthorized(string serialNumber)
		{
			return Authorizations.ContainsKey(serialNumber);
		}

		/// <summary>
		/// An unknown serial yields an empty string, not null.
		/// </summary>
		public static string GetSavedPin(string serialNumber)
		{
			Dictionary<string, string> authorizations = Authorizations;
			if (authorizations.ContainsKey(serialNumber))
			{
				return authorizations[serialNumber];
			}
			return string.Empty;
		}

		/// <summary>
		/// The file is rewritten even when the serial was not present. The result is always an
		/// empty string.
		/// </summary>
		public static string RemoveDevice(string serialNumber)
		{
			Dictionary<string, string> authorizations = Authorizations;
			if (authorizations.ContainsKey(serialNumber))
			{
				authorizations.Remove(serialNumber);
			}
			SaveAuthorizations();
			return string.Empty;
		}

		/// <summary>
		/// The serial must be stored and its saved PIN must equal the given PIN exactly, using
		/// ordinal string equality.
		/// </summary>
		public static bool IsDeviceAuthorized(string serialNumber, string pin)
		{
			Dictionary<string, string> authorizations = Authorizations;
			return authorizations.ContainsKey(serialNumber) && authorizations[serialNumber] == pin;
		}

		/// <summary>
		/// Inserts or overwrites the PIN, then saves. The result only reports whether the file
		/// write succeeded; the in-memory change stays either way.
		/// </summary>
		public static bool AddOrUpdateAuthorizedDevice(string serialNumber, string pin)
		{
			if (!Authorizations.ContainsKey(serialNumber))
			{
				Authorizations.Add(serialNumber, pin);
			}
			else if (Authorizations.ContainsKey(serialNumber))
			{
				Authorizations[serialNumber] = pin;
			}
			return SaveAuthorizations();
		}
		
		/// <summary>
		/// Example: {"A1": "1234", "B2": "0000"} becomes "A1-1234;B2-0000;" in dictionary
		/// enumeration order.
		/// </summary>
		private static bool SaveAuthorizations()
		{
			StringBuilder result = new StringBuilder();
			foreach (KeyValuePair<string, string> keyValuePair in Authorizations)
			{
				result.Append(keyValuePair.Key + "-" + keyValuePair.Value + ";");
			}

			return SaveData(result.ToString());
		}

		private static Dictionary<string, string> Authorizations
		{
			get
			{
				if (_authorizedDevices != null)
				{
					return _authorizedDevices;
				}
				string data = GetData();
				_authorizedDevices = new Dictionary<string, string>();
				if (string.IsNullOrEmpty(data))
				{
					return _authorizedDevices;
				}
				// Each ';'-separated piece is one entry. Empty pieces, such as the one after the
				// trailing ';', and pieces starting with '#' are skipped.
				string[] entries = data.Split(';');
				foreach (string text in entries)
				{
					if (!string.IsNullOrEmpty(text) && !text.StartsWith("#"))
					{
						// Only pieces that split into exactly two parts are loaded, so "A1-1234"
						// is kept. If a serial appears twice, the later PIN overwrites the earlier
						// one.
						string[] parts = text.Split('-');
						if (parts.Length == 2)
						{
							if (!_authorizedDevices.ContainsKey(parts[0]))
							{
								_authorizedDevices.Add(parts[0], parts[1]);
							}
							else if (_authorizedDevices.ContainsKey(parts[0]))
							{
								_authorizedDevices[parts[0]] = parts[1];
							}
						}
					}
				}
				return _authorizedDevices;
			}
		}

		private static string GetData()
		{
			string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), FileName);
			// With no file there are no authorizations, and the getter caches an empty map.
			if (!File.Exists(path))
			{
				return string.Empty;
			}		
			string encryptedText = File.ReadAllText(path);
			// The file text is decrypted with a fixed password. SaveData encrypts with the same
			// one, so the two calls must change together.
			return Crypto.DecryptStringAES(encryptedText, "ENCRYPTION_PASSWORD_PLACEHOLDER");
		}

		private static bool SaveData(string data)
		{
			try
			{
				string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), FileName);
				// The old file is deleted first, so an empty map leaves no file at all. GetData
				// reads that back as empty.
				if (File.Exists(path))
				{
					File.Delete(path);
				}
				if (!string.IsNullOrEmpty(data))
				{
					string content = Crypto.EncryptStringAES(data, "ENCRYPTION_PASSWORD_PLACEHOLDER");
					File.WriteAllText(path, content);
				}

				return true;
			}
			catch (System.Exception e)
			{
				_log.Error("SaveData error: " + e);
				return false;
			}
		}
	}
}
