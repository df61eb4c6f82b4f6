// Stand-in of Windows.Foundation.Metadata.ApiInformation: the stand-in plays a current Windows 10
// (Universal API contract up to version 14), and a type is present when the stand-in defines it.
namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        private const ushort UniversalApiContractVersion = 14;

        public static bool IsApiContractPresent(string contractName, ushort majorVersion)
        {
            return contractName == "Windows.Foundation.UniversalApiContract" && majorVersion <= UniversalApiContractVersion;
        }

        public static bool IsTypePresent(string typeName)
        {
            return typeof(ApiInformation).Assembly.GetType(typeName) != null;
        }
    }
}
