using System;
using System.Text;

namespace Com.HP.App.Device.Discovery
{
    /// <summary>
    /// The error returned from RBacabod methods.
    /// </summary>
    public enum SDIERR : int
    {
        /// <summary>
        /// Values are numbered from zero in this order and cross the native boundary as int, so new
        /// members must go at the end.
        /// </summary>
        SDI_SUCCESS = 0,
        /// <summary>
        /// SDI_FALSE is a non-error result distinct from success; callers testing only for
        /// SDI_SUCCESS treat it as failure.
        /// </summary>
        SDI_FALSE,
        SDI_SYNTAX_ERROR,
        SDI_GENERAL_ERROR,
        SDI_NETWORK_ERROR,
        SDI_INVALID_INDEX,
        SDI_INVALID_FILE_PATH,
        SDI_INVALID_LANGUAGE,
        SDI_INVALID_FILTER,
        SDI_INVALID_PRINT_PATH,
        SDI_INVALID_JETDIRECT_COMMUNITY_NAME,
        SDI_INVALID_JETDIRECT_PASSWORD,
        SDI_NOT_CONFIGURED_IP,
        SDI_NOT_CONFIGURED_IPX,
        SDI_NOT_CONFIGURED_BINDERY,
        SDI_NOT_CONFIGURED_NDS,
        SDI_NOT_LOGGED_IN,
        SDI_NOT_ENOUGH_CHAR_SPACE,
        /// <summary>
        /// Returned by DiscoverMAC when a discovery is already running; only one discovery can run
        /// at a time.
        /// </summary>
        SDI_DISCOVERY_IN_PROGRESS,
        SDI_NO_DISCOVERY_IN_PROGRESS,
        SDI_NO_PRINT_PATH_FOUND,
        SDI_BINDERY_NOT_SUPPORTED,
        SDI_NDS_NOT_SUPPORTED,
        SDI_IPX_NOT_SUPPORTED,
        SDI_IP_NOT_SUPPORTED,
        SDI_NDS_ILLEGAL_CONTEXT,
        SDI_NDS_DUPLICATE_OBJECT,
        SDI_NDS_INSUFFICIENT_RIGHTS,
        SDI_PORT_MONITOR_ERROR,
        SDI_DUPLICATE_PORT_NAME,
        SDI_FUNCTION_NOT_SUPPORTED,
        SDI_INVALID_IP,
        SDI_INVALID_TICKET,
		/// <summary>
		/// Last member; a new code added after it keeps the existing numbers stable.
		/// </summary>
		SDI_NO_V6_ADDRESSES
    }

    #region Interface

    /// <summary>
    /// Interface to the adapter backchannel - deals with managing and discovering EIO and embedded devices.
    /// </summary>
    public interface IRBacabod
    {
        /// <summary>
        /// Initialize the control.
        /// </summary>
        /// <returns> SDI_SUCCESS - if successful
        ///                            SDI_NETWORK_ERROR - otherwise</returns>
        SDIERR Startup(Boolean openFWApplicationException);

        /// <summary>
        /// Cleanup the control.
        /// </summary>
        /// <returns> SDI_SUCCESS - if successful
        ///           SDI_NETWORK_ERROR - otherwise</returns>
        SDIERR Shutdown(Boolean closeFwApplicationException);

        /// <summary>
        /// Discovers all devices from a given IP address, using the specified filter.
        /// This causes an asynchronous discovery to reinitialize and start.
        /// </summary>
        /// <param name="addr"> Contains the address to discover. Can be one of:
        ///                                   IP Address (in the forms "DD.DD.DD.DD" or "DD:DD:DD:DD:DD:DD:DD:DD"), or
        ///                                   Broadcast address
        ///                                   Null (uses the default broadcast)</param>
        /// <param name="modelFilter"> The filter (no filter if null)</param>
        /// <param name="pDiscoveryCallback"> The callback to use during the discovery</param>
        /// <param name="pPrivateData"> Private data associated with the discovery. The discovery callback 
        ///                                              will send this information back.</param>
        /// <returns> SDI_SUCCESS - if successful
        ///           SDI_DISCOVERY_IN_PROGRESS - if a discovery is already in progress
        ///           SDI_INVALID_IP - if a discovery is attempted with an unrecognized IP address
        ///           SDI_NETWORK_ERROR - otherwise</returns>
        SDIERR DiscoverMAC(String addr, String modelFilter, IntPtr pDiscoveryCallback, IntPtr pPrivateData);

        /// <summary>
        /// Gets the number of devices that were discovered in the last discovery.
        /// </summary>
        /// <param name='numDevices'> Returns the number of devices</param>
        /// <returns> SDI_SUCCESS - if successful
        ///           SDI_NETWORK_ERROR - otherwise</returns>
        SDIERR GetNumDiscoveredDevices(out Int32 numDevices);


        /// <summary>
        /// Gets the IP address for the specified index.
        /// </summary>
        /// <param name="iDeviceIndex">Index of the discovered device.</param>
        /// <param name="addr">The allocated space to get the device's address in zero delimited string.</param>
        /// <param name="bufSize">The total space allocated.</param>
        /// <param name="sizeCopied">Actual additional space need to be allocated.</param>
        /// <returns>SDI_SUCCESS - if successful;
        ///           SDI_NOT_ENOUGH_CHAR_SPACE - if bufSize is too small;
        ///           SDI_INVALID_INDEX - if iDeviceIndex is too big;
        ///           SDI_NETWORK_ERROR - otherwise.
        /// </returns>
        SDIERR GetIPAddress(Int32 iDeviceIndex, System.Text.StringBuilder addr, UInt32 bufSize, out UInt32 sizeCopied);


        /// <summary>
        /// Gets the IPv6 address list for the specified index.
        /// </summary>
        /// <param name="iDeviceIndex">Index of the discovered device.</param>
        /// <param name="addrList">The allocated space to get the device's address list in zero delimited string.</param>
        /// <param name="bufSize">The total space of addrList param.</param>
        /// <param name="numAddresses">Number of addresses on the adapter.</param>
        /// <param name="numCopied">Number of addresses fitting in allocated space.</param>
        /// <returns>SDI_SUCCESS - if successful;
        ///           SDI_NOT_ENOUGH_CHAR_SPACE - if bufSize is too small; 
        ///           SDI_INVALID_INDEX - if iDeviceIndex is too big;
        ///           SDI_NETWORK_ERROR - otherwise.
        /// </returns>
        SDIERR GetIPv6Addresses(Int32 iDeviceIndex, System.Text.StringBuilder addrList, UInt32 bufSize, out UInt32 numAddresses, out UInt32 numCopied);


    }
    #endregion

}
