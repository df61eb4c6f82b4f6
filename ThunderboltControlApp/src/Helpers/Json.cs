using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Converts objects to and from JSON text off the calling thread.
    /// </summary>
    internal static class Json
    {
        public static async Task<T> ToObjectAsync<T>(string value)
        {
            return await Task.Run(() => JsonConvert.DeserializeObject<T>(value));
        }

        public static async Task<string> StringifyAsync(object value)
        {
            return await Task.Run(() => JsonConvert.SerializeObject(value));
        }
    }
}
