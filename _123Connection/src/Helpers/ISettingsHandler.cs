namespace _123Helpers
{
	/// <summary>
	/// Stored user preferences, kept by the platform.
	/// </summary>
	public interface ISettingsHandler
	{
		string GetString(string key);
		void SetString(string key, string value);
		bool GetBool(string key, bool defaultValue);
		void SetBool(string key, bool value);
		int GetInt(string key, int defaultValue);
		void SetInt(string key, int value);
	}
}
