/*
 * Lazily creates and caches one instance of T per type argument. Concurrent first calls get the
 * same stored instance, although the factory may run more than once.
 */
using System;
using System.Collections.Concurrent;

namespace ThunderboltControlApp.Helpers
{
    internal static class Singleton<T> where T : new()
    {
        private static ConcurrentDictionary<Type, T> _instances = new ConcurrentDictionary<Type, T>();

        public static T Instance => _instances.GetOrAdd(typeof(T), t => new T());
    }
}
