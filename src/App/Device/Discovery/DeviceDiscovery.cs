using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using Com.HP.App.HPTools.HPDebug;

namespace Com.HP.App.Device.Discovery
{
    public class DeviceDiscovery : IDeviceDiscovery
    {
        #region Private Fields

        private readonly IRBacabod m_rBacabod;

        #endregion

        #region Constructors

        public DeviceDiscovery(IRBacabod rBacabod)
        {
            m_rBacabod = rBacabod;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the IPv4 address when the device reports a nonzero one, otherwise the first IPv6
        /// entry, or null when the MAC is malformed, no device matches or a call fails. Exceptions
        /// inside the try are logged and swallowed, and the method then returns whatever address
        /// was set before the throw.
        /// </summary>
        public string GetIPAddress(string macAddress)
        {
            SDIERR err = SDIERR.SDI_SUCCESS;
            string ipAddress = null;
            DebugOutput.WriteLine("Discovering IP address for MAC address {0}", VerbosityLevel.Info, macAddress);

            // validate MAC address
            macAddress = IsValidMAC(macAddress);
            // IsValidMAC returns the empty string, not null, for input it cannot match; for
            // example "00-1B-2C" gives "" and returns here before Startup, so no Shutdown is
            // needed.
            if (String.IsNullOrEmpty(macAddress))
            {
                DebugOutput.WriteLine("MAC address provided is invalid.", VerbosityLevel.Info);
                return null;
            }

            // Inside the try, each early return after Startup calls Shutdown(true) itself; the
            // normal path and the exception path reach the Shutdown after the catch.
            try
            {
                // Startup NetSDI
                err = m_rBacabod.Startup(true);

                // A failed Startup returns without Shutdown.
                if (err != SDIERR.SDI_SUCCESS)
                {
                    DebugOutput.WriteLine("Startup failure. {0}", VerbosityLevel.Error, err);
                    return null;
                }

                // Discover MAC, search for device by MAC address
                err = m_rBacabod.DiscoverMAC(macAddress, null, IntPtr.Zero, IntPtr.Zero);
                if (err != SDIERR.SDI_SUCCESS)
                {
                    DebugOutput.WriteLine("DiscoverMAC failure. {0}", VerbosityLevel.Error, err);
                    m_rBacabod.Shutdown(true);
                    return null;
                }

                // Get device count
                int numDevices = 0;
                err = m_rBacabod.GetNumDiscoveredDevices(out numDevices);
                if (err != SDIERR.SDI_SUCCESS)
                {
                    DebugOutput.WriteLine("GetNumDiscoveredDevices failure. {0}", VerbosityLevel.Error, err);
                    m_rBacabod.Shutdown(true);
                    return null;
                }
                DebugOutput.WriteLine("{0} devices discovered with MAC address {1}", VerbosityLevel.Info, numDevices, macAddress);

                if (numDevices == 0)
                {
                    DebugOutput.WriteLine("No device with MAC address {0} found.", VerbosityLevel.Info, macAddress);
                    m_rBacabod.Shutdown(true);
                    return null;
                }
                else
                {
                    // Get first device IP address
                    uint numCopied = 0;
                    // This is a size query: a null buffer of length 0 only reports the needed
                    // length in numCopied, so SDI_NOT_ENOUGH_CHAR_SPACE is expected here rather
                    // than an error.
                    err = m_rBacabod.GetIPAddress(0, null, 0, out numCopied);
                    if ((err != SDIERR.SDI_SUCCESS) && (err != SDIERR.SDI_NOT_ENOUGH_CHAR_SPACE))
                    {
                        DebugOutput.WriteLine("GetIPAddress failure. {0}", VerbosityLevel.Error, err);
                        m_rBacabod.Shutdown(true);
                        return null;
                    }

                    DebugOutput.WriteLine("GetIPAddress numCopied {0}", VerbosityLevel.Info, numCopied);
                    // A reported length of 0 leaves ipAddress null, which leads to the IPv6
                    // attempt below.
                    if (numCopied > 0)
                    {
                        uint bufLength = numCopied;
                        // The fill call uses the length from the size query as capacity, and here
                        // only SDI_SUCCESS is accepted.
                        StringBuilder ipAddressSb = new StringBuilder((int)numCopied);
                        err = m_rBacabod.GetIPAddress(0, ipAddressSb, bufLength, out numCopied);
                        if (err != SDIERR.SDI_SUCCESS)
                        {
                            DebugOutput.WriteLine("GetIPAddress failure. {0}", VerbosityLevel.Error, err);
                            m_rBacabod.Shutdown(true);
                            return null;
                        }

                        ipAddress = ipAddressSb.ToString();
                        DebugOutput.WriteLine("GetIPAddress returned {0}", VerbosityLevel.Info, ipAddress);
                    }

                    if (string.IsNullOrEmpty(ipAddress) || ipAddress == "0.0.0.0")
                    {
                        DebugOutput.WriteLine("Attempting to aquire an IPV6 address", VerbosityLevel.Info);
                        // The unspecified address is no device address: null unless an IPv6 one is found.
                        if (ipAddress == "0.0.0.0")
                        {
                            ipAddress = null;
                        }
                        uint numAvailable = 0;
                        // This uses the same two-step pattern as IPv4: the null, zero-length call
                        // reports the address count in numAvailable.
                        err = m_rBacabod.GetIPv6Addresses(0, null, 0, out numAvailable, out numCopied);
                        if ((err != SDIERR.SDI_SUCCESS) && (err != SDIERR.SDI_NOT_ENOUGH_CHAR_SPACE))
                        {
                            DebugOutput.WriteLine("GetIPv6Addresses failure. {0}", VerbosityLevel.Error, err);
                            m_rBacabod.Shutdown(true);
                            return null;
                        }

                        DebugOutput.WriteLine("GetIPv6Address numCopied {0}", VerbosityLevel.Info, numCopied);
                        if (numAvailable > 0)
                        {
                            // The size query gives only the number of addresses (numCopied counts those
                            // copied); each takes at most 45 characters and a separator.
                            uint bufLength = numAvailable * 46;
                            // For example, 3 available addresses give a capacity of 3 * 46 = 138
                            // characters.
                            StringBuilder ipAddressSb = new StringBuilder((int)bufLength);
                            err = m_rBacabod.GetIPv6Addresses(0, ipAddressSb, bufLength, out numAvailable, out numCopied);
                            if (err != SDIERR.SDI_SUCCESS)
                            {
                                DebugOutput.WriteLine("GetIPv6Addresses failure. {0}", VerbosityLevel.Error, err);
                                m_rBacabod.Shutdown(true);
                                return null;
                            }

                            // With nothing copied, ipAddress keeps its earlier value, which at
                            // this point is null or empty.
                            if (numCopied > 0)
                            {
                                string ipAddressesString = ipAddressSb.ToString();
                                // The list is split on spaces and only the first entry is kept;
                                // for example "fe80::1 fe80::2" gives "fe80::1".
                                List<string> ipAddresses = new List<string>(ipAddressesString.Split(' '));
                                if (ipAddresses.Count > 0)
                                {
                                    ipAddress = ipAddresses[0];
                                }
                                else
                                {
                                    ipAddress = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Control continues to the Shutdown below, and the method returns the address as
                // it stood when the exception was thrown.
                DebugOutput.WriteLine("Failure getting IP address from MAC address {0}, {1}", VerbosityLevel.Info, macAddress, e.Message);
            }

            DebugOutput.WriteLine("Returned IPAddress {0}", VerbosityLevel.Info, ipAddress);

            m_rBacabod.Shutdown(true);

            return ipAddress;
        }

        /// <summary>
        /// Returns formatted MAC address without separators
        /// Acceptable formats :
        /// 001B2C3D4E5F
        /// 00-1B-2C-3D-4E-5F
        /// 00:1B:2C:3D:4E:5F
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns></returns>
        public string IsValidMAC(String macAddress)
        {
            // This stays empty for null or empty input, and it is the result when no format
            // matches.
            String MAC = "";

            if (!string.IsNullOrEmpty(macAddress))
            {
                // Each pattern is anchored only at the end, so the last well-formed address in a
                // longer string is taken: "x00-1B-2C-3D-4E-5F" yields "001B2C3D4E5F".
                Regex regexMAC = new Regex(@"([0-9a-fA-F][0-9a-fA-F]-){5}([0-9a-fA-F][0-9a-fA-F]$)", RegexOptions.IgnoreCase);
                Match matchMAC = regexMAC.Match(macAddress);
                // A failed match has an empty group 0, so the length check fails and the next
                // format is tried.
                MAC = matchMAC.Groups[0].Value;
                if (MAC.Length == 17) // 00-FF-00-FF-00-FF
                {
                    return MAC.Replace("-", "");
                }

                regexMAC = new Regex(@"([0-9a-fA-F][0-9a-fA-F]:){5}([0-9a-fA-F][0-9a-fA-F]$)", RegexOptions.IgnoreCase);
                matchMAC = regexMAC.Match(macAddress);
                MAC = matchMAC.Groups[0].Value;
                if (MAC.Length == 17) // 00:FF:00:FF:00:FF
                {
                    return MAC.Replace(":", "");
                }

                // The plain form is twelve hex digits at the end of the string, and letter case is
                // kept as given; "ff001b2c3d4e5f" returns "001b2c3d4e5f".
                regexMAC = new Regex(@"([0-9a-fA-F][0-9a-fA-F]){5}([0-9a-fA-F][0-9a-fA-F]$)", RegexOptions.IgnoreCase);
                Match matchMAC1 = regexMAC.Match(macAddress);
                MAC = matchMAC1.Groups[0].Value;
                if (MAC.Length == 12) // 00FF00FF00FF
                {
                    return MAC;
                }
            }

            // MAC here holds the empty group of the last failed match, or the empty initial value.
            return MAC;
        }
        #endregion
    }
}
