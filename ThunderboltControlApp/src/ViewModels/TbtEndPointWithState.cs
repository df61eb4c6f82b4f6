/*
 * Adds an endpoint state, keeping both the raw enum value and the display text that ToUiString
 * produces once in the constructor.
 */
using ThunderboltControlApp.Helpers;
using ThunderboltControlApp.Models;
using drivers_api;

namespace ThunderboltControlApp.ViewModels
{
    public class TbtEndPointWithState : TbtEndPoint
    {
        public EndPointInfo.State StateVal { get; }
        public string State { get; }

        public TbtEndPointWithState(IDriverCommunicator drv, string vendorName, string modelName, byte[] uid, EndPointInfo.State state, byte[] rs) : base(drv, vendorName, modelName, uid, rs)
        {
            StateVal = state;
            State = state.ToUiString();
        }
    }
}
