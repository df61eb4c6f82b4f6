// Stand-in of Windows.ApplicationModel.Package: the app's package is the app's folder
// (AppContext.BaseDirectory), and its identity (name, publisher, version) comes from the
// Package.appxmanifest beside the app.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        internal PackageId(string name, string publisher, PackageVersion version)
        {
            Name = name;
            Publisher = publisher;
            Version = version;
        }

        public string Name { get; }

        public string Publisher { get; }

        public PackageVersion Version { get; }
    }

    public sealed class Package
    {
        private static readonly Lazy<Package> _current = new Lazy<Package>(() => new Package());
        private readonly Lazy<PackageId> _id = new Lazy<PackageId>(_ReadManifest);

        private Package()
        {
        }

        public static Package Current => _current.Value;

        public PackageId Id => _id.Value;

        /// <summary>The app's folder.</summary>
        public StorageFolder InstalledLocation => new StorageFolder(AppContext.BaseDirectory);

        internal static string ManifestPath => Path.Combine(AppContext.BaseDirectory, "Package.appxmanifest");

        private static PackageId _ReadManifest()
        {
            // In this stub a missing manifest throws FileNotFoundException on the first read of
            // Id, whereas Windows throws on Package.Current for a process that has no package
            // identity.
            if (!File.Exists(ManifestPath))
            {
                throw new FileNotFoundException("The app's package manifest is missing.", ManifestPath);
            }
            var identity = XDocument.Load(ManifestPath).Root.Elements().First(e => e.Name.LocalName == "Identity");
            var parts = ((string)identity.Attribute("Version") ?? "0.0.0.0").Split('.').Select(ushort.Parse).ToArray();
            var version = new PackageVersion
            {
                Major = parts.ElementAtOrDefault(0),
                Minor = parts.ElementAtOrDefault(1),
                Build = parts.ElementAtOrDefault(2),
                Revision = parts.ElementAtOrDefault(3),
            };
            return new PackageId((string)identity.Attribute("Name"), (string)identity.Attribute("Publisher"), version);
        }
    }
}
