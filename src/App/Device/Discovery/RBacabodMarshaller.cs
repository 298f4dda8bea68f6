/*
 * Implements IRBacabod by forwarding each call unchanged to an export of hpzjcd01.dll through
 * P/Invoke and returning that export's SDIERR status. The class holds no state. The address
 * getters take a device index and fill a StringBuilder supplied by the caller, whose capacity is
 * passed as bufSize.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

namespace Com.HP.App.Device.Discovery
{
    /// <summary>
    /// interopmarshaller.cs
    /// 
    /// Marshalling calls to native functions in hpzjcd01.DLL
    /// </summary>
    public class RBacabodMarshaller : IRBacabod
    {
        #region static imports to native dll
        /// <summary>
        /// Bool parameters are marshalled as one-byte values (UnmanagedType.U1) instead of the
        /// default four-byte Win32 BOOL.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Ansi)]
        private static extern SDIERR SDI_startup([MarshalAs(UnmanagedType.U1)]bool openFwApplicationException);

        [DllImport("hpzjcd01.dll", CharSet = CharSet.Ansi)]
        private static extern SDIERR SDI_shutdown([MarshalAs(UnmanagedType.U1)]bool closeFwApplicationException);

        /// <summary>
        /// No CharSet is given, so the addr and modelFilter strings are marshalled with the default
        /// ANSI encoding.
        /// </summary>
        [DllImport("hpzjcd01.dll")]
        private static extern SDIERR SDI_discoverMAC(string addr, string modelFilter, IntPtr pDiscoveryCallback, IntPtr pPrivateData);

        [DllImport("hpzjcd01.dll")]
        private static extern SDIERR SDI_getNumDiscoveredDevices(out int numDevices);

        /// <summary>
        /// The buffer is explicitly marshalled as LPStr, so it stays a single-byte string even
        /// though CharSet is Auto.
        /// </summary>
        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPAddress(int iDeviceIndex, [MarshalAs(UnmanagedType.LPStr)]StringBuilder addr, UInt32 bufSize, out UInt32 sizeCopied);

        [DllImport("hpzjcd01.dll", CharSet = CharSet.Auto)]
        private static extern SDIERR SDI_getIPv6Addresses(int iDeviceIndex, [MarshalAs(UnmanagedType.LPStr)]StringBuilder addrList, UInt32 bufSize, out UInt32 numAddresses, out UInt32 numCopied);

        #endregion static imports to native dll

        #region IRBacabod
        public SDIERR Startup(bool openFwApplicationException)
        {
            return SDI_startup(openFwApplicationException);
        }

        public SDIERR Shutdown(bool closeFwApplicationException)
        {
            return SDI_shutdown(closeFwApplicationException);
        }

        /*
         * In:  addr         - broadcast, e.g. "255.255.255.255"
         * In:  modelFilter  - model filter string to filter devices by model number, e.g. "P4014 P2055"
         * In:  pDiscoveryCallback - function pointer to the discovery callback
         * In:  pPrivateData - private data passed to the callback
         */
        public SDIERR DiscoverMAC(string addr, string modelFilter, IntPtr pDiscoveryCallback, IntPtr pPrivateData)
        {
            return SDI_discoverMAC(addr, modelFilter, pDiscoveryCallback, pPrivateData);
        }

        public SDIERR GetNumDiscoveredDevices(out int numDevices)
        {
            return SDI_getNumDiscoveredDevices(out numDevices);
        }

        /// <summary>
        /// The native call writes into addr and sets sizeCopied. bufSize tells it how much room
        /// addr has.
        /// </summary>
        public SDIERR GetIPAddress(int iDeviceIndex, StringBuilder addr, UInt32 bufSize, out UInt32 sizeCopied)
        {
            return SDI_getIPAddress(iDeviceIndex, addr, bufSize, out sizeCopied);
        }

        /// <summary>
        /// addrList receives the device's IPv6 addresses, and the native call sets both
        /// numAddresses and numCopied.
        /// </summary>
        public SDIERR GetIPv6Addresses(int iDeviceIndex, StringBuilder addrList, UInt32 bufSize, out UInt32 numAddresses, out UInt32 numCopied)
        {
            return SDI_getIPv6Addresses(iDeviceIndex, addrList, bufSize, out numAddresses, out numCopied);
        }
        #endregion IRBacabod
    }
}
