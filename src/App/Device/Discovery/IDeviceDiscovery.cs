namespace Com.HP.App.Device.Discovery
{
    /// <summary>
    /// The device discovery interface.
    /// </summary>
    public interface IDeviceDiscovery
    {
       /// <summary>
       /// Gets the IP address for the specified MAC address.
       /// </summary>
       /// <param name="macAddress">MAC address of device.</param>
       /// <returns>IP address of device.</returns>
       string GetIPAddress(string macAddress);

       /// <summary>
       /// Returns a string rather than a bool; what it holds for a valid or invalid MAC is defined
       /// by the implementation.
       /// </summary>
       string IsValidMAC(string macAddress);
    }
}
