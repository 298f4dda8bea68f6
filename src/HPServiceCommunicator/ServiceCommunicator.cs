namespace HPServiceCommunicator
{
    /// <summary>
    /// The communication with the HP LaserJet service.
    /// </summary>
    public class ServiceCommunicator
    {
        /// <summary>
        /// Whether a device can be reached.
        /// </summary>
        public enum ConnectionState
        {
            CONNECTED,
            DISCONNECTED
        }
    }
}
