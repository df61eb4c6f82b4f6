using System.Threading.Tasks;
using Windows.Storage;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Stores objects in a settings container as JSON text under a key.
    /// </summary>
    internal static class SettingsStorageExtensions
    {
        public static async Task SaveAsync<T>(this ApplicationDataContainer settings, string key, T value)
        {
            settings.Values[key] = await Json.StringifyAsync(value);
        }

        /// <summary>
        /// A missing key gives the type's default value.
        /// </summary>
        public static async Task<T> ReadAsync<T>(this ApplicationDataContainer settings, string key)
        {
            if (settings.Values.TryGetValue(key, out object obj) && obj is string text)
            {
                return await Json.ToObjectAsync<T>(text);
            }

            return default(T);
        }

        public static void DeleteKey(this ApplicationDataContainer settings, string key)
        {
            settings.Values.Remove(key);
        }
    }
}
