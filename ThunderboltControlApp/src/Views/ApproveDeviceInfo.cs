/*
 * Holds the data and approval choice for one device whose connection the user approves or rejects,
 * and exposes them to XAML bindings through INotifyPropertyChanged. Byte identifiers are copied on
 * assignment, and the endpoint state is stored from a raw number by SetState and read back as
 * localized text through State. The button handlers and the combo box handler record an approval
 * type. Only the combo box path also updates SelectedIndex, clears NoChoice and asks
 * MainPage.Current to refresh its choices. StringToApproveType maps fixed English labels to the
 * same three approval types.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.ComponentModel;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.Storage;
using Windows.Foundation;
using Windows.ApplicationModel.Resources;
using Windows.UI.Xaml;
using System.Xml.Serialization;
using drivers_api;
using ThunderboltControlApp.Helpers;

namespace ThunderboltControlApp.Views
{
    public sealed class ApproveDeviceInfo: INotifyPropertyChanged
    {
        // Fields
        private Byte[] _UniqueID;
        /// <summary>
        /// Like _UniqueID, this is only filled through its property setter, which stores a private
        /// copy.
        /// </summary>
        private Byte[] _RouteString;
        private Boolean _ChoiceEnabled = false;
        private const String _IconPath = @"Assets/Square44x44Logo.altform-unplated_targetsize-16.png";
        /// <summary>
        /// Index 2 matches the rejected branch of ApproveChoiceSelectionChanged, but ApproveType is
        /// not set from this default until that handler runs.
        /// </summary>
        private int _SelectedIndex = 2;

        // Properties
        public String DeviceName
        {
            get;
            set;
        } = null;

        public Byte[] UniqueID
        {
            get { return _UniqueID; }
            // AsBuffer wraps the array and ToArray copies it, so later changes to the caller's
            // array do not reach the stored value; a null value throws.
            set { _UniqueID = value.AsBuffer().ToArray(); }
        }

        public Byte[] RouteString
        {
            get { return _RouteString; }
            set { _RouteString = value.AsBuffer().ToArray(); }
        }

        public String DeviceInACL
        {
            get { 
                // Returns the localized marker only when IsInACL is true, and an empty string
                // otherwise, so a bound text field shows nothing for devices outside the list.
                if (IsInACL == true) {
                    return ("DEVICE_IN_ACL".GetLocalized());
                }
                else 
                {
                    return ("");
                }
            }
        }

        public Boolean ChoiceEnabled
        {
            get { return _ChoiceEnabled; }
            set 
            {
                // Notification is raised only on a real change, so setting the same value twice
                // fires no event.
                if (value != _ChoiceEnabled)
                {
                    _ChoiceEnabled = value;
                    // notify any bound elements that the text has changed
                    NotifyPropertyChanged("ChoiceEnabled");
                }
            }
        }

        public Byte ConnectionId
        {
            get;
            set;
        } = 0;

        private EndPointInfo.State _state;

        /// <summary>
        /// Read-only for bindings; the only writer is SetState.
        /// </summary>
        public EndPointInfo.State StateVal
        {
            get { return _state; }
        }

        public String State
        {
            get { return EPStateToString(_state); }
        }

        public String IconPath = _IconPath;

        public ApprovePciDeviceConnectionData.ApprovalTypes ApproveType
        {
            get;
            set;
        } = default;

        public Boolean OnceChoiceEnabled = true;

        public Boolean AlwaysChoiceEnabled = true;

        public Boolean DontChoiceEnabled = true;

        public Boolean NoChoiceEnabled = true;

        public Boolean IsInACL = false;

        public Boolean NoChoice = false;

        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            set
            {
                if (value != _SelectedIndex)
                {
                    _SelectedIndex = value;
                }
                // notify any bound elements that the value has changed
                NotifyPropertyChanged("SelectedIndex");
            }
        }

#region Helper Methods
        /// <summary>
        /// Any value without a case, including a number cast by SetState that matches no named
        /// member, falls to NOT_APPLICABLE.
        /// </summary>
        private static string EPStateToString(EndPointInfo.State state)
        {
            switch (state)
            {
                case EndPointInfo.State.Connected:
                    return "EP_STATE_CONNECTED".GetLocalized();
                case EndPointInfo.State.Error:
                    return "EP_STATE_ERROR".GetLocalized();
                case EndPointInfo.State.Rejected:
                    return "EP_STATE_REJECTED".GetLocalized();
                case EndPointInfo.State.Tunneled:
                    return "EP_STATE_TUNNELED".GetLocalized();
                case EndPointInfo.State.Tunneling:
                    return "EP_STATE_TUNNELING".GetLocalized();
                case EndPointInfo.State.UpdatingFirmware:
                    return "EP_STATE_UPDATING_FIRMWARE".GetLocalized();
                case EndPointInfo.State.UpstreamNotTunneled:
                    return "EP_STATE_UPSTREAM_NOT_TUNNELED".GetLocalized();
                case EndPointInfo.State.WaitingForUserApproval:
                    return "EP_STATE_WAITING_FOR_USER_APPROVAL".GetLocalized();
                default:
                    return "NOT_APPLICABLE".GetLocalized();
            }
        }

        public void SetState(uint stateNum)
        {
            // The cast does not check the range, so an undefined number is stored as is. No change
            // event is raised here, so bindings to State or StateVal are not refreshed by this
            // call.
            _state = (EndPointInfo.State)stateNum;
        }
#endregion

#region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// These three handlers set ApproveType only; they leave SelectedIndex and NoChoice alone
        /// and do not call UpdateChoices.
        /// </summary>
        public void OnceButtonClick(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;
        }

        public void AlwaysButtonClick(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot; 
        }

        public void DontButtonClick(object sender, Windows.UI.Xaml.RoutedEventArgs e)
        {
            ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
        }

        public void ApproveChoiceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast throws if the handler is attached to anything other than a ComboBox.
            ComboBox comboBox = (ComboBox)sender;
            // A cleared selection (-1), e.g. while the items are refreshed, keeps the current choice.
            if (comboBox.SelectedIndex < 0)
            {
                return;
            }
            SelectedIndex = comboBox.SelectedIndex;
            // Indexes 0, 1 and 2 must follow the order of the combo box items: once, always, don't
            // connect. Any other index throws, after SelectedIndex has already been updated.
            switch (comboBox.SelectedIndex)
            {
                case 0:
                    ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;
                    // Each valid branch clears NoChoice, since picking any entry counts as a made
                    // choice.
                    NoChoice = false;
                    break;
                case 1:
                    ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot;
                    NoChoice = false;
                    break;
                case 2:
                    ApproveType = ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                    NoChoice = false;
                    break;
                default:
                    throw new Exception("Unknown approve type");
            }
            // This runs only after a valid index has been stored in SelectedIndex, ApproveType and
            // NoChoice; the throwing default branch skips it.
            MainPage.Current.UpdateChoices();
        }

        public ApprovePciDeviceConnectionData.ApprovalTypes StringToApproveType(String str)
        {
            // String switch matching is exact and case-sensitive, so "once" or a null string
            // reaches the default branch and throws.
            switch (str)
            {
                case "Once":
                    return ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedOnce;
                case "Always":
                    return ApprovePciDeviceConnectionData.ApprovalTypes.ApprovedAlwaysAddToPreBoot;
                case "Don't Connect":
                    return ApprovePciDeviceConnectionData.ApprovalTypes.Rejected;
                default:
                    throw new Exception("Unknown approve type");
            }
        }
#endregion

    }
}
