using HPServiceCommunicator;

namespace Com.HP.App.HPToolkit.HPDevice
{
    /// <summary>
    /// Raised when a device connects or goes away.
    /// </summary>
    public delegate void DeviceConnectionStateEventHandler(string deviceGuid, ServiceCommunicator.ConnectionState state);

    /// <summary>
    /// The list of client devices that a service enumerates.
    /// </summary>
    public interface IEnumerateClientDeviceList
    {
        /// <summary>
        /// Raised when a device connects or goes away.
        /// </summary>
        event DeviceConnectionStateEventHandler DeviceConnectionStateEvent;
    }

    /// <summary>
    /// A printer as the toolbox sees it.
    /// </summary>
    public class ClientDevice
    {
        public string DefaultIpAddress { get; set; }
        public string DefaultNetworkAddress { get; set; }
        public string DevGuid { get; set; }
        public string DeviceIdentifier { get; set; }
        public string DriverName { get; set; }
        public string FirmwareVersion { get; set; }
        public string FriendlyName { get; set; }
        public bool IsConnected { get; set; }
        public bool IsNetworked { get; set; }
        public string MacAddress { get; set; }
        public string ModelName { get; set; }
        public string PortName { get; set; }
        public string PortNumber { get; set; }
        public string ProductSerialNumber { get; set; }

        /// <summary>
        /// The device list that this device came from.
        /// </summary>
        public IEnumerateClientDeviceList DeviceList { get; set; }
    }
}
