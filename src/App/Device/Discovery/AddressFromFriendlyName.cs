/*
 * Resolves a printer's MAC or IP address from its friendly name. The Port value under
 * PrintersRegPath gives the port name, and that name selects a per-port settings .bin file or a
 * port-monitor registry key. For a MAC address, the settings file is read first as a
 * binary-serialized Adapters object, then as a SOAP-serialized Hashtable if that read fails to
 * deserialize. When the file yields nothing, the keys under HPPortMonitorRegPath and then
 * MSPortMonitorRegPath are tried. The IP address comes from the settings file only, and a binary
 * read can also cache it in m_ipAddress for GetPersistedIPAddressFromLJServiceSettingsFile.
 */
using System;
using System.Collections;
using System.Text;
using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPTools.Registry;
using Com.HP.EVRARIA.ToolboxProxy;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization;
using System.IO;

namespace Com.HP.App.Device.Discovery
{
    /// <summary>
    /// Every lookup goes through the injected IRegistry. Set UsingMock before calling a lookup,
    /// because each call reads it when it builds the settings file path.
    /// </summary>
    public class AddressFromFriendlyName
    {
        /// <summary>
        /// Set once by the constructor and never null afterwards, so the lookup methods use it
        /// without checks.
        /// </summary>
        private IRegistry m_registry;
        /// <summary>
        /// Holds the IP address from the last binary settings file read that found one. It starts
        /// as an empty string rather than null.
        /// </summary>
        private string m_ipAddress;
        /// <summary>
        /// Set whenever a binary settings file yields a non-null MAC address. It starts as an empty
        /// string.
        /// </summary>
        private string m_macAddress;

        // Set this flag to indicate that a mock lj service settings file is being used.
        private bool m_usingMock;

        /// <summary>
        /// These paths are relative to HKEY_LOCAL_MACHINE, and a printer or port name is appended
        /// with Path.Combine. A printer named "Office", for example, is read from the Printers path
        /// followed by a backslash and "Office".
        /// </summary>
        private readonly string PrintersRegPath = @"System\CurrentControlSet\Control\Print\Printers";
        /// <summary>
        /// Each port has its own subkey here, named by the port name. HWAddress is read from it
        /// first and DeviceGUID second.
        /// </summary>
        private readonly string HPPortMonitorRegPath = @"System\CurrentControlSet\Control\Print\Monitors\HP Standard TCP/IP Port\Ports";
        private readonly string MSPortMonitorRegPath = @"System\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";

        /// <summary>
        /// A null registry is rejected here, so no later method needs to check it. Both cached
        /// addresses start as empty strings.
        /// </summary>
        public AddressFromFriendlyName(IRegistry registry)
        {
            if (null == registry)
            {
                throw new System.NullReferenceException(
                    "registry parameter cannot be null"
                    );
            }

            m_registry = registry;
            m_ipAddress = "";
            m_macAddress = "";
        }

        /// <summary>
        /// Use this property to specify that the settings bin file used to retrieve ip or mac
        /// information must be a mock or actual settings bin file.
        /// </summary>
        public bool UsingMock
        {
            get
            {
                return m_usingMock;
            }
            set
            {
                m_usingMock = value;
            }
        }

        /// <summary>
        /// Returns null when the printer has no Port value, or when no source yields an address.
        /// Sources are tried in order: settings file, HP monitor key, MS monitor key. For example,
        /// a missing settings file gives "", an HP key with neither value gives null, and then the
        /// MS key decides the result.
        /// </summary>
        public string GetMacAddress(string printerFriendlyName)
        {
            // Retrieve the port that corresponds to this printer.
            DebugOutput.WriteLine("Retrieving port for printer friendly name: {0}", DebugOutput.minimal, printerFriendlyName);
            string printerNameRegPath = Path.Combine(PrintersRegPath, printerFriendlyName);
            string portName = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, printerNameRegPath, "Port");
            DebugOutput.WriteLine("Port name: {0}", DebugOutput.detailed, portName);
            string macAddress = null;

            if (portName != null)
            {
                // First see if it is a port monitored by the monitor used by the HP LaserJet Professional Service.
                macAddress = GetMacAddressFromLJServiceSettingsFile(portName);
                // IsNullOrEmpty is needed because the settings-file path signals "not found" with
                // "" (or null from a null entry), while the port-monitor helpers use null.
                if (String.IsNullOrEmpty(macAddress))
                {
                    // try hp standard port monitor
                    macAddress = GetMacAddressFromHPPortMonitor(portName);
                    // The port-monitor helpers turn empty values into null, so a plain null check
                    // is enough here.
                    if (macAddress == null)
                    {
                        // lastly, try ms standard port monitor
                        macAddress = GetMacAddressFromMSPortMonitor(portName);
                    }
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Returns only what an earlier binary settings file read stored. Before any such read, or
        /// when only SOAP reads succeeded, it is the constructor's empty string.
        /// </summary>
        public string GetPersistedIPAddressFromLJServiceSettingsFile()
        {
            return m_ipAddress;
        }

        /// <summary>
        /// Deserializes the whole file as a Hashtable and returns its "MacAddress" entry. It
        /// returns "" when the key is absent, and null when the entry is null; the null check only
        /// decides whether to log. Every exception is logged and rethrown to the caller.
        /// </summary>
        private string GetMacAddressFromSoapLJServiceSettingsFile(string ljSettingsFile)
        {
            string macAddress = "";
            using (Stream settingsFileStream = new FileStream(ljSettingsFile,
                                                FileMode.Open,
                                                FileAccess.Read,
                                                FileShare.Read))
            {

                if (settingsFileStream != null && settingsFileStream.CanRead)
                {
                    try
                    {
                        SoapFormatter formatter = new SoapFormatter();
                        // The binder is assigned before Deserialize so that type resolution during
                        // the read goes through UseSettingsHashtableOnly.
                        formatter.Binder = new UseSettingsHashtableOnly();
                        Hashtable settings = (Hashtable)formatter.Deserialize(settingsFileStream);
                        if (settings != null && settings.ContainsKey("MacAddress"))
                        {
                            macAddress = (string)settings["MacAddress"];
                            if (null != macAddress)
                            {
                                DebugOutput.WriteLine("MAC address found in SOAP file: {0}", DebugOutput.detailed, macAddress);
                                return macAddress;
                            }
                        }
                    }
                    catch (SerializationException e)
                    {
                        DebugOutput.WriteLine("SerializationException in Soap Format (done): {0}", DebugOutput.minimal, e.Message);
                        // Rethrown so that GetMacAddressFromLJServiceSettingsFile logs it as the
                        // final failure and returns "".
                        throw;
                    }
                    catch (Exception e)
                    {
                        DebugOutput.WriteLine("ioException in Soap Format (done): {0}", DebugOutput.minimal, e.Message);
                        throw;
                    }
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Uses only the first entry of settings.Adapter. It returns "" when there are no entries.
        /// A non-null MAC is cached in m_macAddress, and a non-empty IP from the same entry is
        /// cached in m_ipAddress. Only SerializationException is caught here; other exceptions,
        /// such as I/O failures, pass straight up.
        /// </summary>
        private string GetMacAddressFromBinaryLJServiceSettingsFile(string ljSettingsFile)
        {
            string macAddress = "";
            using (Stream settingsFileStream = new FileStream(ljSettingsFile,
                                                FileMode.Open,
                                                FileAccess.Read,
                                                FileShare.Read))
            {

                if (settingsFileStream != null && settingsFileStream.CanRead)
                {
                    try
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Binder = new UseAdapterInThisAssembly();
                        Adapters settings = (Adapters)formatter.Deserialize(settingsFileStream);
                        if (settings != null && settings.Adapter.Count > 0)
                        {
                            string IpAddress = settings.Adapter[0].IpAddress;
                            macAddress = settings.Adapter[0].MacAddress;

                            if (null != macAddress)
                            {
                                DebugOutput.WriteLine("MAC address found in Binary file: {0}", DebugOutput.detailed, macAddress);
                                // An empty IP leaves any previously cached m_ipAddress unchanged.
                                if (IpAddress != string.Empty)
                                {
                                    DebugOutput.WriteLine("IP address found in Binary file: {0}", DebugOutput.detailed, IpAddress);
                                    m_ipAddress = IpAddress;
                                }
                                m_macAddress = macAddress;
                                return macAddress;
                            }
                        }
                    }
                    catch (SerializationException e)
                    {
                        DebugOutput.WriteLine("Failed to deserialize using Binary Formatter. Reason: {0}", DebugOutput.minimal, e.Message);
                        // Rethrowing the SerializationException is what makes the caller retry the
                        // same file with the SOAP reader.
                        throw;
                    }
                }
            }
            return macAddress;
        }

        /// <summary>
        /// A missing file returns "". A SerializationException from the binary read triggers the
        /// SOAP read, and any SOAP failure is logged and swallowed, leaving "". Other exceptions
        /// from the binary read are not caught here and reach GetMacAddress's caller.
        /// </summary>
        private string GetMacAddressFromLJServiceSettingsFile(string portName)
        {
            string ljServiceSettingsFile = GetLJServiceSettingsFile(portName, m_usingMock);
            DebugOutput.WriteLine("LJ Service settings file for this printer: {0}", DebugOutput.detailed, ljServiceSettingsFile);

            string macAddress = "";
            if (File.Exists(ljServiceSettingsFile))
            {
                try
                {
                    macAddress = GetMacAddressFromBinaryLJServiceSettingsFile(ljServiceSettingsFile);
                } catch (SerializationException e)
                {
                    DebugOutput.WriteLine("SerializationException getting MAC address from Binary file (try soap): {0}", DebugOutput.minimal, e.Message);
                    try
                    {
                        macAddress = GetMacAddressFromSoapLJServiceSettingsFile(ljServiceSettingsFile);
                    }
                    catch (SerializationException ex)
                    {
                        DebugOutput.WriteLine("SerializationException getting MAC address from  Soap Format (done): {0}", DebugOutput.minimal, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.WriteLine("ioException getting MAC address from  Soap Format (done): {0}", DebugOutput.minimal, ex.Message);
                    }
                }
            }
            else
            {
                DebugOutput.WriteLine("LJ Settings file not found: {0}", DebugOutput.minimal, ljServiceSettingsFile);
            }

            return macAddress;
        }

        /// <summary>
        /// Unlike GetMacAddress, this consults only the settings file. A missing Port value is
        /// passed on as null, and GetLJServiceSettingsFile then returns only the base folder.
        /// File.Exists is false for a folder, so the result is "".
        /// </summary>
        public string GetIpAddress(string printerFriendlyName)
        {
            // Retrieve the port that corresponds to this printer.
            DebugOutput.WriteLine("Retrieving port for printer friendly name: {0}", DebugOutput.minimal, printerFriendlyName);
            string printerNameRegPath = Path.Combine(PrintersRegPath, printerFriendlyName);
            string portName = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, printerNameRegPath, "Port");
            DebugOutput.WriteLine("Port name: {0}", DebugOutput.detailed, portName);

            // First see if it is a port monitored by the monitor used by the HP LaserJet Professional Service.

            return GetIpAddressFromLJServiceSettingsFile(portName);
        }

        /// <summary>
        /// This method uses the LaserJet Service settings file as the backup information source
        /// for retrieving the ip address associated with the port name corresponding to a printer
        /// friendly name.
        /// </summary>
        /// <param name="portName"></param>
        /// <returns></returns>
        private string GetIpAddressFromLJServiceSettingsFile(string portName)
        {
            string ipAddress = "";
            string ljServiceSettingsFile = GetLJServiceSettingsFile(portName, m_usingMock);
            DebugOutput.WriteLine("LJ Service settings file for this printer: {0}", DebugOutput.minimal, ljServiceSettingsFile);

            // This uses the same fallback as the MAC lookup: SOAP is tried only after a
            // SerializationException from the binary read. Other exceptions rethrown by the binary
            // reader propagate out of this method.
            if (File.Exists(ljServiceSettingsFile))
            {
                try
                {
                    ipAddress = GetIpAddressFromBinaryLJServiceSettingsFile(ljServiceSettingsFile);
                }
                catch (SerializationException e)
                {
                    DebugOutput.WriteLine("SerializationException in Binary Format (try soap): {0}", DebugOutput.minimal, e.Message);
                    try
                    {
                        ipAddress = GetIpAddressFromSoapLJServiceSettingsFile(ljServiceSettingsFile);
                    }
                    catch(SerializationException ex)
                    {
                        DebugOutput.WriteLine("SerializationException in Soap Format (done): {0}", DebugOutput.minimal, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        DebugOutput.WriteLine("ioException in Soap Format (done): {0}", DebugOutput.minimal, ex.Message);
                    }
                }
            }
            else
            {
                DebugOutput.WriteLine("LJ Settings file not found: {0}", DebugOutput.minimal, ljServiceSettingsFile);
            }

            return ipAddress;
        }

        /// <summary>
        /// This method will look at the binary file populated by the libinstancefinder support class.
        /// When it finds an ip address, it will be available using GetPersistedIPAddressFromLJServiceSettingsFile.
        /// </summary>
        /// <param name="ljSettingsFile"></param>
        /// <returns></returns>
        private string GetIpAddressFromBinaryLJServiceSettingsFile(string ljSettingsFile)
        {
            // Returns the first adapter's IpAddress and caches it in m_ipAddress when it is not
            // null. It returns "" when there are no adapters, and null, without caching, when the
            // entry is null.
            string ipAddress = "";
            try
            {
                using (Stream settingsFileStream = new FileStream(ljSettingsFile,
                                                    FileMode.Open,
                                                    FileAccess.Read,
                                                    FileShare.Read))
                {

                    if (settingsFileStream != null && settingsFileStream.CanRead)
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Binder = new UseAdapterInThisAssembly();
                        Adapters settings = (Adapters)formatter.Deserialize(settingsFileStream);
                        if (settings != null && settings.Adapter.Count > 0)
                        {
                            ipAddress = settings.Adapter[0].IpAddress;
                            if (null != ipAddress)
                            {
                                DebugOutput.WriteLine("IP address found in file: {0}", DebugOutput.detailed, ipAddress);
                                m_ipAddress = ipAddress;
                                return ipAddress;
                            }
                        }
                    }
                }
            }
            catch (SerializationException e)
            {
                DebugOutput.WriteLine("SerializationException Exception getting IP from Binary File: {0}", DebugOutput.minimal, e.Message);
                // Both catches rethrow after logging. In the caller, only the
                // SerializationException leads to the SOAP retry.
                throw;
            }
            catch (Exception ex)
            {
                DebugOutput.WriteLine("I/O Exception: {0} getting IP from Binary File ", DebugOutput.minimal, ex.Message);
                throw;
            }
            return ipAddress;
        }

        /// <summary>
        /// Reads the "IPAddress" key from the deserialized Hashtable. Unlike the binary reader, it
        /// does not update m_ipAddress, so the persisted-address getter does not reflect an address
        /// read from SOAP. Any exception is logged and rethrown.
        /// </summary>
        private string GetIpAddressFromSoapLJServiceSettingsFile(string ljSettingsFile)
        {
            string ipAddress = "";
            try
            {
                using (Stream settingsFileStream = new FileStream(ljSettingsFile,
                                                    FileMode.Open,
                                                    FileAccess.Read,
                                                    FileShare.Read))
                {

                    if (settingsFileStream != null && settingsFileStream.CanRead)
                    {
                        SoapFormatter formatter = new SoapFormatter();
                        formatter.Binder = new UseSettingsHashtableOnly();
                        Hashtable settings = (Hashtable)formatter.Deserialize(settingsFileStream);
                        if (settings != null && settings.ContainsKey("IPAddress"))
                        {
                            ipAddress = (string)settings["IPAddress"];
                            if (null != ipAddress)
                            {
                                DebugOutput.WriteLine("IP address found in SOAP file: {0}", DebugOutput.detailed, ipAddress);
                                return ipAddress;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugOutput.WriteLine("I/O Exception: {0} getting IP from Soap File", DebugOutput.minimal, ex.Message);
                throw;
            }
            return ipAddress;
        }

        /// <summary>
        /// Builds the per-port file name by replacing every dot in the port name with an
        /// underscore. For example, port "PORT.1.2" becomes "PORT_1_2" between the fixed prefix and
        /// "_Storage.bin". With usingMock the file sits beside the executing assembly; otherwise it
        /// sits in a fixed subfolder of the common application data folder. A null port name yields
        /// the base directory alone.
        /// </summary>
        private static string GetLJServiceSettingsFile(string portName, bool usingMock)
        {
            StringBuilder sb;
			
            if (usingMock)
            {
                string currentAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                sb = new StringBuilder(Path.GetDirectoryName(currentAssemblyPath));

                if (portName != null)
                {
                    sb.Append("\\")
                    .Append("HPLaserJetService_")
                    .Append(portName.Replace('.', '_'))
                    .Append("_Storage.bin");
                }
            }
            else
            {
                sb = new StringBuilder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

                if (portName != null)
                {
                    sb.Append("\\MellaDor\\HPLaserJetService\\Settings\\")
                      .Append("HPLaserJetService_")
                      .Append(portName.Replace('.', '_'))
                      .Append("_Storage.bin");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null, never "", when both HWAddress and DeviceGUID are missing or empty.
        /// GetMacAddress relies on that null to move on to the MS monitor key.
        /// </summary>
        private string GetMacAddressFromHPPortMonitor(string portName)
        {
            string monitorPortKey = Path.Combine(HPPortMonitorRegPath, portName);
            string macAddress = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, monitorPortKey, "HWAddress");

            DebugOutput.WriteLine("MAC address using HWAddress: {0}", DebugOutput.detailed, macAddress);
            if (String.IsNullOrEmpty(macAddress))
            {
                // The DeviceGUID value is returned as is, with no conversion to MAC format.
                macAddress = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, monitorPortKey, "DeviceGUID");
                DebugOutput.WriteLine("MAC address using DeviceGUID: {0}", DebugOutput.detailed, macAddress);
                if (String.IsNullOrEmpty(macAddress))
                {
                    macAddress = null; // just to clearly indicate MAC address not found not an empty string
                }
            }
            return macAddress;
        }

        /// <summary>
        /// Performs the same two-value lookup under MSPortMonitorRegPath. Because it is
        /// GetMacAddress's last source, its null becomes the overall result.
        /// </summary>
        private string GetMacAddressFromMSPortMonitor(string portName)
        {
            string monitorPortKey = Path.Combine(MSPortMonitorRegPath, portName);
            string macAddress = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, monitorPortKey, "HWAddress");

            DebugOutput.WriteLine("MAC address using HWAddress: {0}", DebugOutput.detailed, macAddress);
            if (String.IsNullOrEmpty(macAddress))
            {
                macAddress = m_registry.ReadStringValue(RegistryHive.HKEY_LOCAL_MACHINE, monitorPortKey, "DeviceGUID");
                DebugOutput.WriteLine("MAC address using DeviceGUID: {0}", DebugOutput.detailed, macAddress);
                if (String.IsNullOrEmpty(macAddress))
                {
                    macAddress = null; // just to clearly indicate MAC address not found not an empty string
                }
            }
            return macAddress;
        }
    }
}
