/*
 * Wraps an access-list entry for display: the vendor, model, unique ID and driver come from an
 * inner TbtEndPoint built with no route string, and the attached flag is kept alongside a
 * localized yes/no text.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;

namespace ThunderboltControlApp.ViewModels
{
    public sealed class ACLDeviceInfo : Observable
    {
        bool _isAttached = false;
        public bool IsAttached
        {
            get => _isAttached;
            set
            {
                // The text is rebuilt before the flag is stored, so IsAttachedMsg always matches
                // the latest value, including the one set by the constructor.
                IsAttachedMsg = value ? ResourceExtensions.GetLocalized("YES_STRING") : ResourceExtensions.GetLocalized("NO_STRING");
                _isAttached = value;
            }
        }

        readonly TbtEndPoint _ep = null;

        public string VendorName
        {
            get => _ep.VendorName;
        }

        public string ModelName
        {
            get => _ep.ModelName;
        }

        public byte[] UniqueID
        {
            get => _ep.UniqueID;
        }

        public string DeviceName
        {
            get => _ep.DeviceName;
        }

        public IDriverCommunicator DrvCom
        {
            get => _ep.DrvCom;
        }

        string _isAttachedMsg = null;
        public string IsAttachedMsg
        {
            get => _isAttachedMsg;
            set => Set(ref _isAttachedMsg, value);
        }

        public ACLDeviceInfo(IDriverCommunicator drv, string vendorName, string modelName, byte[] uid, bool isAttached)
        {
            // The route string is null because access-list entries are matched by unique ID.
            _ep = new TbtEndPoint(drv, vendorName, modelName, uid, null);
            IsAttached = isAttached;
        }
    }
}
