using System;
using System.Collections.Generic;
using Com.HP.App.HPTools.Registry;
using Com.HP.App.Device.Discovery;
using HPTools = Com.HP.App.HPTools;

namespace Com.HP.EVRARIA.ToolboxProxy
{
    /// <summary>
    /// Interface class to call DeviceList
    /// </summary>
    public class ToolboxProxy
    {
        //Default Network Address Registry Path
        private readonly string DefaultNetwAddRegPath = @"SOFTWARE\MellaDor\HP Device Toolbox";

        // The HP LaserJet Service to be used in DeviceList and ClientDevice.
        private Com.HP.App.HPToolkit.IHPLaserJetService _hsc;

        /// <summary>
        /// Constructor for this class
        /// </summary>
        public ToolboxProxy()
        {
        }


        /// <summary>
        /// Calls the DeviceList class with the specified HPLJServiceInstance.
        /// This method can be used to enumerate devices that may not
        /// be locally installed (ie, co-worker's device).
        /// </summary>
        /// <param name="driverName">Name of the driver such as the one found in the Control Panel</param>
        /// <param name="portName">Port name</param>
        /// <param name="ecd">Interface necessary for retrieving serialized data files for device statuses.</param>
        /// <returns>Device details and status</returns>
        public Com.HP.EVRARIA.InstanceFinderLib.DeviceList GetDevice(string driverName, string portName, Com.HP.App.HPToolkit.HPDevice.IEnumerateClientDeviceList ecd)
        {
            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::GetDevice: called with driverName name {0} and portname {1}", HPTools.HPDebug.DebugOutput.detailed, driverName, portName);
            // Null arguments are not checked, so a null driver or port name throws here instead of
            // returning null.
            if (driverName.Length <= 0 || portName.Length <= 0)
            {

                HPTools.HPDebug.DebugOutput.WriteLine("Missing arguments, need /prod <drivername> /port <portname>");
                return null;
            }

            // The device list does its own enumeration; this method only checks the arguments and
            // records the service instance.
            Com.HP.EVRARIA.InstanceFinderLib.DeviceList deviceList = new Com.HP.EVRARIA.InstanceFinderLib.DeviceList(driverName, portName, ecd);

            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::GetDevice: ecd is {0}", HPTools.HPDebug.DebugOutput.detailed, deviceList.GetDeviceList());

            // Only the first service instance is kept, so later lookups reuse the one from the
            // first device list unless the property setter replaces it.
            if (_hsc == null)
            {
                _hsc = deviceList.HPLJServiceInstance;
            }

            return deviceList;
        }


        /// <summary>
        /// Calls the DeviceList class with the specified HPLJServiceInstance.
        /// This method can be used to enumerate devices that may not
        /// be locally installed (ie, co-worker's device).
        /// </summary>
        /// <param name="friendlyName">Printer Friendly Name as stated in the Printers and Faxes window</param>
        /// <param name="useFallback">Use prfn only, or prfn first then drivername?</param>
        /// <param name="drivername">Name of the driver such as the one found in the Control Panel</param>
        /// <param name="ecd">Interface necessary for retrieving serialized data files for device statuses.</param>
        /// <returns>Device details and status</returns>
        public Com.HP.EVRARIA.InstanceFinderLib.DeviceList GetDevice(string friendlyName, bool useFallback, string drivername, Com.HP.App.HPToolkit.HPDevice.IEnumerateClientDeviceList ecd)
        {
            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::GetDevice: called with friendly name {0}", HPTools.HPDebug.DebugOutput.verbose, friendlyName);
            // Only the friendly name is required; the driver name is passed on unchecked and is
            // used only when the device list falls back to it.
            if (friendlyName.Length <= 0)
            {

                HPTools.HPDebug.DebugOutput.WriteLine("Missing arguments, need /prfn <printerFriendlyname>");
                return null;
            }

            Com.HP.EVRARIA.InstanceFinderLib.DeviceList deviceList = new Com.HP.EVRARIA.InstanceFinderLib.DeviceList(friendlyName, useFallback, drivername, ecd);

            // Same rule as the driver and port overload: the first service instance seen wins.
            if (_hsc == null)
            {
                _hsc = deviceList.HPLJServiceInstance;
            }


            return deviceList;

        }

        /// <summary>
        /// Getter/setter for the HPLaserJetServiceInstance.
        /// </summary>
        public Com.HP.App.HPToolkit.IHPLaserJetService HPLaserJetServiceInstance
        {
            get { return _hsc; }
            set { _hsc = value; }
        }


        /// <summary>
        /// Launches the full web toolbox, if device is networked.
        /// </summary>
        /// <param name="device">The current device</param>
        /// <returns>Exit code: 0=successful, else -1</returns>
        public int LaunchNetworkedToolbox(Com.HP.App.HPToolkit.HPDevice.ClientDevice device)
        {
            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: called", HPTools.HPDebug.DebugOutput.verbose);
            int nExitCode = 0;

            // A null device, a disconnected device and a missing address all return -1; only a
            // browser launch returns 0.
            if (device == null)
            {
                nExitCode = -1;
                return nExitCode;
            }

            if (device.IsConnected)
            {
                HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: device is connected", HPTools.HPDebug.DebugOutput.verbose);
                bool okToLaunch = false;
                String finalURL = "http://";
                String deviceNetworkAddress = GetDefaultNetworkAddress(device);
                if (deviceNetworkAddress != null && !deviceNetworkAddress.Equals(string.Empty))
                {
                    HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: device.DefaultIpAddress is {0}", HPTools.HPDebug.DebugOutput.detailed, device.DefaultIpAddress);
                    HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: device.DefaultNetworkAddress is {0}", HPTools.HPDebug.DebugOutput.detailed, deviceNetworkAddress);
                    // A colon is taken to mean an IPv6 literal, so a host name with a port suffix
                    // would also be bracketed here.
                    if (deviceNetworkAddress.Contains(":")) //indicates it is ipv6
                    {
                        HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: contains : so ipv6", HPTools.HPDebug.DebugOutput.verbose);
                        //Scrub %25 for ipv6
                        String scrubbedPercent = deviceNetworkAddress;
                        // An address already holding the escaped "%25" zone marker is left as it
                        // is; a raw "%" zone suffix is cut off, so "fe80::1%4" becomes "fe80::1".
                        if (!scrubbedPercent.Contains("%25"))
                        {
                            if (scrubbedPercent.Contains("%"))
                            {
                                int pos = scrubbedPercent.IndexOf("%");
                                scrubbedPercent = scrubbedPercent.Remove(pos);
                            }
                        }
                        
                       //Append with brackets so we can launch in the browser by checking for brackets first.
                        if (!scrubbedPercent.StartsWith("["))
                        {
                            scrubbedPercent = @"[" + scrubbedPercent + @"]";
                        }
                        else if (!scrubbedPercent.EndsWith("]"))
                        {
                            scrubbedPercent = scrubbedPercent + "]";
                        }

                        finalURL = finalURL + scrubbedPercent;

                    }
                    else
                    {
                        finalURL = finalURL + deviceNetworkAddress;
                    }
                    HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: final url to use is {0}", HPTools.HPDebug.DebugOutput.detailed, finalURL);
                    okToLaunch = true;
                }
                else
                {
                    HPTools.HPDebug.DebugOutput.WriteLine("ERROR: ToolboxProxy::LaunchNetworkedToolbox:portname and ipaddress is empty");
                    nExitCode = -1;
                }

                if (okToLaunch)
                {
                    HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::LaunchNetworkedToolbox: okToLaunch DefaultBrowser with url {0}", HPTools.HPDebug.DebugOutput.minimal, finalURL);
                    // The launch result is not checked, so a browser failure still returns 0.
                    HPTools.OSUtils.LaunchDefaultBrowser(finalURL);

                }
            }
            else
            {
                HPTools.HPDebug.DebugOutput.WriteLine("ERROR: ToolboxProxy::LaunchNetworkedToolbox: device is not connected");
                nExitCode = -1;
            }

            return nExitCode;
        }


        /// <summary>
        /// Gets the network address of the device. If the registry setting asks for it, the device's
        /// default network address is used; otherwise the address is read from the LJ Service settings
        /// file or found by discovery, falling back to the default network address or the port name.
        /// </summary>
        /// <param name="device">The current device.</param>
        /// <returns>The network address of the device, or empty if none was found.</returns>
        private String GetDefaultNetworkAddress(Com.HP.App.HPToolkit.HPDevice.ClientDevice device)
        {
            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::GetDefaultNetworkAddress: Enter ", HPTools.HPDebug.DebugOutput.minimal);

            HPTools.HPDebug.DebugOutput.WriteLine("      : device.DefaultIpAddress {0}", 5, device.DefaultIpAddress);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.DefaultNetworkAddress {0}", 5, device.DefaultNetworkAddress);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.DevGuid {0}", 5, device.DevGuid);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.DeviceIdentifier {0}", 5, device.DeviceIdentifier);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.DriverName {0}", 5, device.DriverName);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.FirmwareVersion {0}", 5, device.FirmwareVersion);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.FriendlyName {0}", 5, device.FriendlyName);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.IsConnected {0}", 5, device.IsConnected);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.IsNetworked {0}", 5, device.IsNetworked);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.MacAddress {0}", 5, device.MacAddress);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.ModelName {0}", 5, device.ModelName);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.PortName {0}", 5, device.PortName);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.PortNumber {0}", 5, device.PortNumber);
            HPTools.HPDebug.DebugOutput.WriteLine("      : device.ProductSerialNumber {0}", 5, device.ProductSerialNumber);

            // The registry reader gets no logger, so its own messages are dropped.
            RegistryImpl regimpl = new RegistryImpl(null);
            uint cacheSetting = 0;
            try
            {
                // A missing key leaves the setting at 0, which selects the lookup path below. Only
                // the key-not-found exception is caught; any other registry error reaches the
                // caller.
                cacheSetting = regimpl.ReadDwordValue(RegistryHive.HKEY_LOCAL_MACHINE, DefaultNetwAddRegPath, "UseDeviceDefaultNetwAddress");
            }
            catch (RegKeyNotFoundException exc)
            {
                HPTools.HPDebug.DebugOutput.WriteLine("RegKeyNotFoundException caught {0}", HPTools.HPDebug.DebugOutput.minimal, exc.Message);
            }

            String returnAdd = string.Empty;

            // A setting of 1 is ignored when the device has no default network address, and the
            // lookup path is taken instead.
            if (cacheSetting == 1 && device.DefaultNetworkAddress != null && device.DefaultNetworkAddress.Length > 0)
            {
                HPTools.HPDebug.DebugOutput.WriteLine(@"Found value 1 in HLKM\{0}\{1}", HPTools.HPDebug.DebugOutput.detailed, DefaultNetwAddRegPath, "UseDeviceDefaultNetwAddress");
                return device.DefaultNetworkAddress;
            }
            else
            {
                HPTools.HPDebug.DebugOutput.WriteLine(@"Did not find value 1 in HLKM\{0}\{1}, reading LJSettings file", HPTools.HPDebug.DebugOutput.detailed, DefaultNetwAddRegPath, "UseDeviceDefaultNetwAddress");

                // get the IP address for the printer
                //
                AddressFromFriendlyName afn = new AddressFromFriendlyName(regimpl);
                // The MAC address is only used to decide whether to run the lookup and to drive
                // discovery; the saved settings file is read without it.
                String deviceMacAddress = afn.GetMacAddress(device.FriendlyName);

                if (deviceMacAddress != null)
                {
                    returnAdd = afn.GetPersistedIPAddressFromLJServiceSettingsFile();
                    HPTools.HPDebug.DebugOutput.WriteLine(@"GetPersistedIPAddressFromLJServiceSettingsFile: [{0}]", HPTools.HPDebug.DebugOutput.detailed, returnAdd);

                    // Discovery runs only when no saved address exists, because it is the slowest
                    // source.
                    if ((returnAdd == null)||(returnAdd == string.Empty))
                    {
                        //no cached ipaddress found.. discover again to get an ip address for display
                        IRBacabod rBacabod = new RBacabodMarshaller();
                        IDeviceDiscovery deviceDiscovery = new DeviceDiscovery(rBacabod);
                        returnAdd = deviceDiscovery.GetIPAddress(deviceMacAddress);

                        // Only a null discovery result falls back to the friendly-name lookup; an
                        // empty string goes on to the default-address fallback below.
                        if (returnAdd == null)
                        {
                            HPTools.HPDebug.DebugOutput.WriteLine(@"No IP address found for MAC address: {0}", HPTools.HPDebug.DebugOutput.detailed, deviceMacAddress);
                            HPTools.HPDebug.DebugOutput.WriteLine(@"Trying IP address from LJ Service settings file...", HPTools.HPDebug.DebugOutput.detailed);
                            returnAdd = afn.GetIpAddress(device.FriendlyName);
                            HPTools.HPDebug.DebugOutput.WriteLine(@"IP address from LJ Service settings file: {0}", HPTools.HPDebug.DebugOutput.detailed, returnAdd);
                        }
                    }
                }

                // This fallback also covers a null MAC address, where no lookup ran at all.
                if ((returnAdd == null) || (returnAdd == string.Empty))
                {
                    HPTools.HPDebug.DebugOutput.WriteLine(@"No IP address found again.. assuming DefaultNetworkAddress", HPTools.HPDebug.DebugOutput.detailed);

                    if (device.DefaultNetworkAddress != null && device.DefaultNetworkAddress.Length > 0)
                    {
                        returnAdd = device.DefaultNetworkAddress;
                    }
                    else if (device.PortName != null && device.PortName.Length > 0)
                    {
                        // The port name is the last resort and may not be a network address, which
                        // yields a URL built from a port name. If both values are empty, an empty
                        // string is returned and the caller reports an error.
                        returnAdd = device.PortName;
                    }
                }
            }

            HPTools.HPDebug.DebugOutput.WriteLine("ToolboxProxy::GetDefaultNetworkAddress: Exit ", HPTools.HPDebug.DebugOutput.minimal);
            return returnAdd;
        }

    }
}
