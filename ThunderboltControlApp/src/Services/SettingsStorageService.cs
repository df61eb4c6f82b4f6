/*
 * Stores string values under string keys in the app's local settings and reads them back as
 * strings.
 */
using Windows.Storage;

namespace ThunderboltControlApp.Services
{
    sealed class SettingsStorageService
    {
        ApplicationDataContainer _localSettings = ApplicationData.Current.LocalSettings;

        internal void Save(string key, string value)
        {
            _localSettings.Values[key] = value;
        }

        internal string Retrieve(string key)
        {
            object val = null;
            _localSettings.Values.TryGetValue(key, out val);
            // A missing key or a null stored value yields an empty string, never null.
            if (val != null)
            {
                return val.ToString();
            }
            return string.Empty;
        }
    }
}
