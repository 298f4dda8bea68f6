using System.Net;

namespace Com.HP.HPXML.DD
{
    /// <summary>
    /// A device's answer to a raw HTTP request.
    /// </summary>
    public class DeviceResponse
    {
        /// <summary>
        /// The body, or null when the device answered an error.
        /// </summary>
        public byte[] ResponseBuffer { get; set; }

        /// <summary>
        /// Where a POST sends the browser.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The status code; 904 means the device is gone.
        /// </summary>
        public HttpStatusCode ResponseCode { get; set; }
    }
}
