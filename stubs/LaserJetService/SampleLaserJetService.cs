// Stand-in for the HP LaserJet service and the device behind it: it answers a device's raw HTTP
// requests from the device's pages in a folder. A missing folder is a device that can't be reached.
using System;
using System.IO;
using System.Net;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.HPXML.DD;
using HPServiceCommunicator;

namespace Com.HP.App.HPToolkit
{
    /// <summary>
    /// The service stand-in: one device, whose pages are the files of a folder.
    /// </summary>
    public class SampleLaserJetService : IHPLaserJetService, IEnumerateClientDeviceList
    {
        #region Private Fields

        private const string HPDEVICE = "/hp/device/";

        private readonly string m_pagesFolder;
        private bool m_reachable;
        private bool m_announced;

        #endregion

        #region Constructors

        /// <param name="pagesFolder">The folder that holds the device's pages.</param>
        /// <param name="password">The device's password; empty for none.</param>
        public SampleLaserJetService(string pagesFolder, string password)
        {
            m_pagesFolder = pagesFolder;
            m_reachable = Directory.Exists(pagesFolder);
            m_announced = m_reachable;
            Password = password;
        }

        #endregion

        #region Events

        public event ServiceCloseDelegate SonServiceCloseEvent;

        public event DeviceConnectionStateEventHandler DeviceConnectionStateEvent;

        #endregion

        #region Properties

        /// <summary>
        /// The device's password; a request with another gets 401.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The data of the last POST.
        /// </summary>
        public string PostedData { get; private set; }

        #endregion

        #region Public Methods

        public DeviceResponse RawHttpRequest(string devGuid, string method, string uri, string data, string password)
        {
            DebugOutput.WriteLine("SampleLaserJetService :: {0} {1} for {2}", VerbosityLevel.Verbose, method, uri, devGuid);
            DeviceResponse response = new DeviceResponse();

            // A change that the last request found is announced before the next one, as the service
            // announces it on its own after the device's answer.
            if (m_announced != m_reachable)
            {
                m_announced = m_reachable;
                if (DeviceConnectionStateEvent != null)
                {
                    DeviceConnectionStateEvent(devGuid, m_reachable ? ServiceCommunicator.ConnectionState.CONNECTED : ServiceCommunicator.ConnectionState.DISCONNECTED);
                }
            }
            m_reachable = Directory.Exists(m_pagesFolder);
            if (!m_reachable)
            {
                response.ResponseCode = (HttpStatusCode)904;
                return response;
            }
            if (!String.IsNullOrEmpty(Password) && password != Password)
            {
                response.ResponseCode = HttpStatusCode.Unauthorized;
                return response;
            }

            string page = uri.Split('?')[0];
            if (page.StartsWith(HPDEVICE))
            {
                page = page.Substring(HPDEVICE.Length);
            }
            string file = Path.Combine(m_pagesFolder, page.TrimStart('/'));
            if (!File.Exists(file))
            {
                response.ResponseCode = HttpStatusCode.NotFound;
                return response;
            }

            if (method == "POST")
            {
                PostedData = data;
                response.Location = uri;
            }
            response.ResponseBuffer = File.ReadAllBytes(file);
            response.ResponseCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Stops the service, as the service does when it stops.
        /// </summary>
        public void Stop()
        {
            if (SonServiceCloseEvent != null)
            {
                SonServiceCloseEvent();
            }
        }

        #endregion
    }
}
