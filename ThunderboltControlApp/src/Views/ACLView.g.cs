#pragma warning disable CS1591, CS0169, CS0649

using System.Runtime.InteropServices.WindowsRuntime;

namespace ThunderboltControlApp.Views
{
    public sealed class ACLDeviceInfo
    {
        public global::System.Byte[] _UniqueID;

        public string VendorName
        {
            get;
            set;
        }

        public string ModelName
        {
            get;
            set;
        }

        public string DeviceName
        {
            get;
            set;
        }

        public bool _IsAttached
        {
            get;
            set;
        }

        public string IsAttached
        {
            get
            {
                if (_IsAttached)
                {
                    return ThunderboltControlApp.Helpers.ResourceExtensions.GetLocalized("YES_STRING");
                }
                return ThunderboltControlApp.Helpers.ResourceExtensions.GetLocalized("NO_STRING");
            }
        }

        public global::System.Byte[] UniqueID
        {
            get
            {
                return this._UniqueID;
            }
            set
            {
                this._UniqueID = value.AsBuffer().ToArray();
            }
        }
    }
}
