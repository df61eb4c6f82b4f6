// Stand-in of Windows.System.Profile.HardwareIdentification: the package-specific hardware token
// is a stable value of this machine and package (a hash of the machine's name and the package's).
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Windows.ApplicationModel;
using Windows.Storage.Streams;

namespace Windows.System.Profile
{
    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id)
        {
            Id = id;
        }

        public IBuffer Id { get; }
    }

    public static class HardwareIdentification
    {
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            var package = File.Exists(Package.ManifestPath) ? Package.Current.Id.Name : "";
            var id = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + package));
            return new HardwareToken(id.AsBuffer());
        }
    }
}
