/*
 * Lets a resource key string be localized as key.GetLocalized(), with one ResourceLoader shared by
 * all calls.
 */
using Windows.ApplicationModel.Resources;

namespace ThunderboltControlApp.Helpers
{
    internal static class ResourceExtensions
    {
        private static ResourceLoader _resLoader = new ResourceLoader();

        public static string GetLocalized(this string resourceKey) => _resLoader.GetString(resourceKey);
    }
}
