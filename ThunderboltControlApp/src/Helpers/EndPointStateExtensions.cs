using drivers_api;

namespace ThunderboltControlApp.Helpers
{
    internal static class EndPointStateExtensions
    {
        /// <summary>
        /// The text shown for an end point's state.
        /// </summary>
        public static string ToUiString(this EndPointInfo.State state) => Views.TopologyPage.EPStateToString(state);
    }
}
