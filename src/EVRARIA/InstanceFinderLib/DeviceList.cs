/*
 * Builds a list holding at most one ClientDevice for an installed printer, by reading the print
 * spooler's keys under HKEY_LOCAL_MACHINE. The driver-and-port constructor always adds exactly one
 * device; when no installed printer matches, it uses the driver name as the friendly name. The
 * friendly-name constructor adds the named printer, or, with fallback, the first printer that uses
 * the driver, and it may add none. CreateDevice looks up the port's address under the HP port
 * monitor first, then under the standard TCP/IP monitor, and a found address marks the device as
 * networked. Every device takes its port name as its guid and the list that was handed in as its
 * DeviceList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPTools.Registry;

namespace Com.HP.EVRARIA.InstanceFinderLib
{
    /// <summary>
    /// Finds a printer among the installed printers, by driver and port or by friendly name.
    /// </summary>
    public class DeviceList
    {
        #region Private Fields

        /// <summary>
        /// Each subkey here is one installed printer, named by its friendly name, and holds values
        /// such as "Port" and "Printer Driver".
        /// </summary>
        private readonly string PrintersRegPath = @"System\CurrentControlSet\Control\Print\Printers";
        private readonly string HPPortMonitorRegPath = @"System\CurrentControlSet\Control\Print\Monitors\HP Standard TCP/IP Port\Ports";
        private readonly string MSPortMonitorRegPath = @"System\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

        /// <summary>
        /// RegistryImpl reads LocalMachine whatever hive is passed, and it is given no logger here.
        /// </summary>
        private readonly IRegistry m_registry = new RegistryImpl(null);
        private readonly IEnumerateClientDeviceList m_ecd;
        private readonly List<ClientDevice> m_devices = new List<ClientDevice>();

        #endregion

        #region Constructors

        /// <summary>
        /// The device on that port with that driver, installed here or not.
        /// </summary>
        public DeviceList(string driverName, string portName, IEnumerateClientDeviceList ecd)
        {
            m_ecd = ecd;
            // With no matching printer, the driver name becomes the friendly name, so a device is
            // still added.
            string friendlyName = driverName;
            foreach (string printer in GetInstalledPrinters())
            {
                // Both values must match exactly, since string == is ordinal and case-sensitive;
                // the first match in subkey order wins.
                if (ReadPrinterValue(printer, "Port") == portName && ReadPrinterValue(printer, "Printer Driver") == driverName)
                {
                    friendlyName = printer;
                    break;
                }
            }
            m_devices.Add(CreateDevice(friendlyName, driverName, portName));
        }

        /// <summary>
        /// The installed printer of that name; with none and useFallback, the first installed
        /// printer with that driver.
        /// </summary>
        public DeviceList(string friendlyName, bool useFallback, string driverName, IEnumerateClientDeviceList ecd)
        {
            m_ecd = ecd;
            // A null port means the printer key or its Port value is missing; an empty string
            // still counts as found.
            string portName = ReadPrinterValue(friendlyName, "Port");
            if (portName != null)
            {
                // The driver is null if the printer has no Printer Driver value.
                m_devices.Add(CreateDevice(friendlyName, ReadPrinterValue(friendlyName, "Printer Driver"), portName));
                return;
            }

            DebugOutput.WriteLine("DeviceList :: no printer named {0}, fallback {1}", VerbosityLevel.Info, friendlyName, useFallback);
            // Without fallback, or when no printer uses driverName, the list stays empty, and
            // Program then returns 2.
            if (useFallback)
            {
                foreach (string printer in GetInstalledPrinters())
                {
                    if (ReadPrinterValue(printer, "Printer Driver") == driverName)
                    {
                        m_devices.Add(CreateDevice(printer, driverName, ReadPrinterValue(printer, "Port")));
                        break;
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The service of the device list that was handed in.
        /// </summary>
        public IHPLaserJetService HPLJServiceInstance
        {
            // This is null when m_ecd is null or does not implement IHPLaserJetService.
            get { return m_ecd as IHPLaserJetService; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The devices found, empty when none.
        /// </summary>
        public List<ClientDevice> GetDeviceList()
        {
            // Returns the live list rather than a copy, so a caller's changes alter this object's
            // list.
            return m_devices;
        }

        #endregion

        #region Private Methods

        private ClientDevice CreateDevice(string friendlyName, string driverName, string portName)
        {
            // Example: for port "P1", with no HP monitor entry and a standard entry whose HostName
            // is "printer1", the address is "printer1". When neither monitor has an address, it is
            // an empty string.
            string address = ReadPortAddress(HPPortMonitorRegPath, portName) ?? ReadPortAddress(MSPortMonitorRegPath, portName) ?? string.Empty;

            ClientDevice device = new ClientDevice();
            device.FriendlyName = friendlyName;
            device.DriverName = driverName;
            device.PortName = portName;
            // The port name serves as the device guid, so service requests for this device are
            // keyed by port.
            device.DevGuid = portName;
            device.DefaultNetworkAddress = address;
            // A device counts as networked only when an address was found; Program then launches
            // the networked toolbox instead of the window.
            device.IsNetworked = address.Length > 0;
            // IsConnected is set without any contact with the device.
            device.IsConnected = true;
            device.DeviceList = m_ecd;
            DebugOutput.WriteLine("DeviceList :: found {0} ({1}) on {2}, address {3}", VerbosityLevel.Info, friendlyName, driverName, portName, address);
            return device;
        }

        private string ReadPortAddress(string monitorRegPath, string portName)
        {
            // Path.Combine joins the parts with a backslash on Windows, which gives a registry
            // subkey path.
            string portKey = Path.Combine(monitorRegPath, portName);
            string address = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, portKey, "IPAddress");
            if (String.IsNullOrEmpty(address))
            {
                address = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, portKey, "HostName");
            }
            // An empty value becomes null so the ?? chain in CreateDevice moves on to the next
            // monitor.
            return String.IsNullOrEmpty(address) ? null : address;
        }

        private string ReadPrinterValue(string printer, string name)
        {
            return m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, Path.Combine(PrintersRegPath, printer), name);
        }

        private string[] GetInstalledPrinters()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PrintersRegPath))
            {
                // A missing Printers key yields an empty array, so the loops over printers run
                // zero times.
                return (key == null) ? new string[0] : key.GetSubKeyNames();
            }
        }

        #endregion
    }
}
