using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.HPXML.DD;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// Sends a device's raw HTTP requests through the HP LaserJet service; a device that can't be
    /// reached answers 904 with no buffer.
    /// </summary>
    public class LedmXmlObjectManager
    {
        #region Private Fields

        private readonly string m_devGuid;
        private readonly IHPLaserJetService m_hsc;

        #endregion

        #region Constructors

        public LedmXmlObjectManager(ClientDevice device, string devGuid, IHPLaserJetService hsc, bool isConnected)
        {
            m_devGuid = devGuid;
            m_hsc = hsc;
            Password = string.Empty;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The device's password, sent with each request.
        /// </summary>
        public string Password { get; set; }

        #endregion

        #region Public Methods

        public DeviceResponse RawHttpGetRequest(string uri)
        {
            return m_hsc.RawHttpRequest(m_devGuid, "GET", uri, null, Password);
        }

        public DeviceResponse RawHttpPostRequest(string uri, string data)
        {
            return m_hsc.RawHttpRequest(m_devGuid, "POST", uri, data, Password);
        }

        #endregion
    }
}
