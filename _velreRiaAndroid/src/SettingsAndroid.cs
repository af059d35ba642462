/*
 * Implements ISettingsHandler over one Android shared-preferences file named "settings". Each
 * getter reads straight from that file, and each setter opens an editor, stores one value and
 * applies it at once.
 */
using _123Helpers;
using Android.Content;

namespace _velreRiaAndroid
{
    /// <summary>
    /// The app's settings, kept in its shared preferences.
    /// </summary>
    public class SettingsAndroid : ISettingsHandler
    {
        readonly ISharedPreferences _preferences;

        public SettingsAndroid(Context context)
        {
            _preferences = context.GetSharedPreferences("settings", FileCreationMode.Private);
        }

        /// <summary>
        /// A key that was never set gives null here, while the bool and int getters return the
        /// caller's default instead.
        /// </summary>
        public string GetString(string key) => _preferences.GetString(key, null);

        public void SetString(string key, string value) => _preferences.Edit().PutString(key, value).Apply();

        public bool GetBool(string key, bool defaultValue) => _preferences.GetBoolean(key, defaultValue);

        public void SetBool(string key, bool value) => _preferences.Edit().PutBoolean(key, value).Apply();

        public int GetInt(string key, int defaultValue) => _preferences.GetInt(key, defaultValue);

        public void SetInt(string key, int value) => _preferences.Edit().PutInt(key, value).Apply();
    }
}
