/*
 * Holds display data for one device in the topology view. It keeps descriptive strings, a unique
 * id, an icon image and an endpoint state stored as the driver's enum. State text comes from
 * TopologyPage.EPStateToString, while ConnectionStatus reduces the state to tunneled or rejected.
 * SetTbtLogo and SetP2Plogo switch the icon between two packaged images.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using ThunderboltControlApp.Helpers;

namespace ThunderboltControlApp.Views
{
    public sealed class TopologyDeviceInfo
    {
        private byte[] _UniqueID;
        private drivers_api.EndPointInfo.State _state;
        public string VendorName { get; set; }
        public string ModelName { get; set; }
        public string NVMVersion { get; set; }
        public string PowerMode { get; set; }
        public byte[] UniqueID
        {
            get => _UniqueID;
            // The incoming array is passed through a buffer and stored as the array that comes
            // back.
            set => _UniqueID = value.AsBuffer().ToArray();
        }
        public void SetTbtLogo() => TbtLogo.Source = new BitmapImage(new System.Uri(IconPath));
        public void SetP2Plogo() => TbtLogo.Source = new BitmapImage(new System.Uri(P2pIconPath));
        private string IconPath = "ms-appx:///Assets/Square44x44Logo.altform-unplated_targetsize-32.png";
        private string P2pIconPath = "ms-appx:///Assets/P2P44x44Logo.altform-unplated_targetsize-32.png";
        /// <summary>
        /// The image object is created with the instance. The two Set methods only replace its
        /// Source, so the same control shows whichever logo was set last.
        /// </summary>
        public Windows.UI.Xaml.Controls.Image TbtLogo = new Windows.UI.Xaml.Controls.Image();
        public string State
        {
            get
            {
                return TopologyPage.EPStateToString(_state);
            }
        }

        public string ConnectionStatus
        {
            get
            {
                // Any state other than Tunneled reads as rejected, including numbers with no named
                // member.
                if (this._state == drivers_api.EndPointInfo.State.Tunneled)
                {
                    return "EP_STATE_TUNNELED".GetLocalized();
                }
                return "EP_STATE_REJECTED".GetLocalized();
            }
        }
        public bool InterDomainConnection;
        public void SetState(uint stateNum)
        {
            // The number is cast as is, so any uint is kept. A value of 3 is stored as state 3
            // whether or not the enum names it.
            _state = (drivers_api.EndPointInfo.State)stateNum;
        }
    }
}
