// Stand-in of Windows.ApplicationModel.Resources.ResourceLoader: the app's strings come from
// Strings/en-US/Resources.resw beside the app (the stand-in's one language). As on Windows, a
// missing string is an empty string, and the resource "Name.Property" is asked for as "Name/Property".
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        private static readonly Lazy<Dictionary<string, string>> _strings = new Lazy<Dictionary<string, string>>(_Load);

        public ResourceLoader()
        {
        }

        internal static string ResourcesPath => Path.Combine(AppContext.BaseDirectory, "Strings", "en-US", "Resources.resw");

        public string GetString(string resource)
        {
            return _strings.Value.TryGetValue(resource.Replace('/', '.'), out var value) ? value : "";
        }

        private static Dictionary<string, string> _Load()
        {
            var strings = new Dictionary<string, string>();
            if (!File.Exists(ResourcesPath))
            {
                return strings;
            }
            foreach (var data in XDocument.Load(ResourcesPath).Root.Elements("data"))
            {
                strings[(string)data.Attribute("name")] = (string)data.Element("value") ?? "";
            }
            return strings;
        }
    }
}
