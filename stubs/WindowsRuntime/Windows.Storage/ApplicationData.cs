// Stand-in of Windows.Storage.ApplicationData: the app's local folder and local settings.
// The local folder is the folder named by the environment variable THUNDERBOLT_APPDATA, else
// <LocalApplicationData>/Packages/<package name>/LocalState (~/.local/share/... on Linux). The
// local settings' Values are kept in LocalSettings.json in that folder, written on every change,
// so they survive a restart. As on Windows, a value is a number, bool, char, string, Guid,
// DateTimeOffset or TimeSpan of at most 8 KB, and setting null removes the key.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    /// <summary>
    /// Only LocalFolder and LocalSettings are offered; the Windows class also has roaming and
    /// temporary folders, data versions and more.
    /// </summary>
    public sealed class ApplicationData
    {
        public const string LocalFolderVariable = "THUNDERBOLT_APPDATA";

        private static readonly Lazy<ApplicationData> _current = new Lazy<ApplicationData>(() => new ApplicationData());
        private readonly Lazy<ApplicationDataContainer> _localSettings;

        private ApplicationData()
        {
            var path = Environment.GetEnvironmentVariable(LocalFolderVariable);
            if (string.IsNullOrEmpty(path))
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Path.GetTempPath();
                }
                var packageName = File.Exists(Package.ManifestPath) ? Package.Current.Id.Name : "App";
                path = Path.Combine(appData, "Packages", packageName, "LocalState");
            }
            Directory.CreateDirectory(path);
            LocalFolder = new StorageFolder(Path.GetFullPath(path));
            _localSettings = new Lazy<ApplicationDataContainer>(
                () => new ApplicationDataContainer("LocalSettings", Path.Combine(LocalFolder.Path, "LocalSettings.json")));
        }

        public static ApplicationData Current => _current.Value;

        public StorageFolder LocalFolder { get; }

        public ApplicationDataContainer LocalSettings => _localSettings.Value;
    }

    /// <summary>
    /// Unlike the Windows container, this one has no child containers, Locality or CreateContainer,
    /// so its Values are its only content.
    /// </summary>
    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string name, string file)
        {
            Name = name;
            Values = new ApplicationDataContainerSettings(file);
        }

        public string Name { get; }

        public IPropertySet Values { get; }
    }

    /// <summary>The settings of a container, saved to its file on every change.</summary>
    public sealed class ApplicationDataContainerSettings : IPropertySet
    {
        private const int MaxValueBytes = 8 * 1024;
        private static readonly Dictionary<string, Func<JsonElement, object>> _readers = new Dictionary<string, Func<JsonElement, object>>
        {
            [nameof(String)] = e => e.GetString(),
            [nameof(Boolean)] = e => e.GetBoolean(),
            [nameof(Byte)] = e => e.GetByte(),
            [nameof(Int16)] = e => e.GetInt16(),
            [nameof(UInt16)] = e => e.GetUInt16(),
            [nameof(Int32)] = e => e.GetInt32(),
            [nameof(UInt32)] = e => e.GetUInt32(),
            [nameof(Int64)] = e => e.GetInt64(),
            [nameof(UInt64)] = e => e.GetUInt64(),
            [nameof(Single)] = e => e.GetSingle(),
            [nameof(Double)] = e => e.GetDouble(),
            [nameof(Char)] = e => e.GetString()[0],
            [nameof(Guid)] = e => e.GetGuid(),
            [nameof(DateTimeOffset)] = e => e.GetDateTimeOffset(),
            [nameof(TimeSpan)] = e => TimeSpan.Parse(e.GetString(), global::System.Globalization.CultureInfo.InvariantCulture),
        };

        private readonly object _lock = new object();
        private readonly string _file;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        internal ApplicationDataContainerSettings(string file)
        {
            _file = file;
            if (File.Exists(file))
            {
                using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (var setting in doc.RootElement.EnumerateObject())
                    {
                        var type = setting.Value.GetProperty("Type").GetString();
                        _values[setting.Name] = _readers[type](setting.Value.GetProperty("Value"));
                    }
                }
            }
        }

        public object this[string key]
        {
            get
            {
                lock (_lock)
                {
                    return _values.TryGetValue(key, out var value) ? value : null;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (value == null)
                    {
                        _values.Remove(key);
                    }
                    else
                    {
                        // Keys are not checked here, whereas Windows rejects a setting name longer
                        // than 255 characters.
                        _CheckValue(value);
                        _values[key] = value;
                    }
                    _Save();
                }
            }
        }

        public ICollection<string> Keys
        {
            get { lock (_lock) { return _values.Keys.ToList(); } }
        }

        public ICollection<object> Values
        {
            get { lock (_lock) { return _values.Values.ToList(); } }
        }

        public int Count
        {
            get { lock (_lock) { return _values.Count; } }
        }

        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            lock (_lock)
            {
                if (_values.ContainsKey(key))
                {
                    throw new ArgumentException("The key is already present.", nameof(key));
                }
                this[key] = value;
            }
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public bool ContainsKey(string key)
        {
            lock (_lock) { return _values.ContainsKey(key); }
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            lock (_lock) { return _values.TryGetValue(item.Key, out var value) && Equals(value, item.Value); }
        }

        public bool TryGetValue(string key, out object value)
        {
            lock (_lock) { return _values.TryGetValue(key, out value); }
        }

        public bool Remove(string key)
        {
            lock (_lock)
            {
                var removed = _values.Remove(key);
                if (removed)
                {
                    _Save();
                }
                return removed;
            }
        }

        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            lock (_lock)
            {
                _values.Clear();
                _Save();
            }
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            lock (_lock) { ((ICollection<KeyValuePair<string, object>>)_values).CopyTo(array, arrayIndex); }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (_lock) { return _values.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static void _CheckValue(object value)
        {
            var type = value.GetType();
            var size = value is string text ? text.Length * 2 : 16;
            // Values are matched by simple type name within the System namespace, so Point, Size,
            // Rect and ApplicationDataCompositeValue are rejected here, though Windows settings
            // accept them.
            if (!_readers.ContainsKey(type.Name) || type.Namespace != "System" || size > MaxValueBytes)
            {
                throw new COMException(
                    $"Data of this type is not supported (a value of type {type.FullName} cannot be written to the application data store).",
                    unchecked((int)0x8007065E));
            }
        }

        private void _Save()
        {
            var settings = _values.ToDictionary(
                s => s.Key,
                s => new Dictionary<string, object>
                {
                    ["Type"] = s.Value.GetType().Name,
                    ["Value"] = s.Value is TimeSpan span ? span.ToString("c") : s.Value is char c ? c.ToString() : s.Value,
                });
            var temp = _file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(temp, _file, true);
        }
    }
}
