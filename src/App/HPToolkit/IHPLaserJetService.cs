using Com.HP.HPXML.DD;

namespace Com.HP.App.HPToolkit
{
    /// <summary>
    /// Raised when the service stops.
    /// </summary>
    public delegate void ServiceCloseDelegate();

    /// <summary>
    /// The HP LaserJet service, which carries requests to the devices it serves.
    /// </summary>
    public interface IHPLaserJetService
    {
        /// <summary>
        /// Raised when the service stops.
        /// </summary>
        event ServiceCloseDelegate SonServiceCloseEvent;

        /// <summary>
        /// Carries a raw HTTP request to the device with the given devGuid.
        /// </summary>
        /// <param name="devGuid">The device's guid.</param>
        /// <param name="method">GET or POST.</param>
        /// <param name="uri">The uri on the device.</param>
        /// <param name="data">The posted data, or null.</param>
        /// <param name="password">The device's password, or empty.</param>
        /// <returns>The device's response.</returns>
        DeviceResponse RawHttpRequest(string devGuid, string method, string uri, string data, string password);
    }
}
