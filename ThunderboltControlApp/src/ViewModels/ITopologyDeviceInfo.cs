namespace ThunderboltControlApp.ViewModels
{
    /// <summary>
    /// A device shown on the attached devices page: an end point or a host-to-host link.
    /// </summary>
    public interface ITopologyDeviceInfo : ITbtDeviceBase
    {
        string VendorName { get; }
        string ModelName { get; }
        string DeviceName { get; }
        string TbtLogo { get; }
        string ConnectionStatus { get; }
        string PowerMode { get; }
        bool IsInterdomain { get; }
    }
}
