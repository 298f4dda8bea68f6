/*
 * Checks how AddressFromFriendlyName finds a printer's MAC and IP address. Each test writes a
 * printer key under PrintersRegPath, and may add a per-port settings file in binary or SOAP form
 * and values under the port monitor keys; it then asks a CreateMock instance by friendly name. The
 * HPLaserJetService types give the binary file the shape its reader expects. Registry keys and
 * files stay in place after a test, so every test uses its own printer name and port.
 * InstallPrinter, SetPortValue, WriteBinarySettings and the path constants are also used by
 * ToolboxProxyTests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters.Soap;
using Com.HP.App.Device.Discovery;
using Com.HP.App.HPTools.Registry;
using Microsoft.Win32;
using Xunit;

namespace HPLaserJetService
{
    /// <summary>
    /// The settings types as the older LJ service wrote them.
    /// </summary>
    [Serializable]
    public class Adapters
    {
        public List<Adapter> Adapter { get; set; }
    }

    /// <summary>
    /// BinaryFormatter writes the namespace and class names into the stream, so these names are
    /// part of the file format that WriteBinarySettings produces.
    /// </summary>
    [Serializable]
    public class Adapter
    {
        public string MacAddress { get; set; }
        public string IpAddress { get; set; }
        public string HostName { get; set; }
        public string AgingStamp { get; set; }
    }
}

namespace ToolboxProxy.Tests
{
    public class AddressFromFriendlyNameTests
    {
        /// <summary>
        /// These paths are relative to HKEY_LOCAL_MACHINE and end in a backslash, so a printer or
        /// port name can be appended directly.
        /// </summary>
        internal const string PrintersRegPath = @"System\CurrentControlSet\Control\Print\Printers\";
        internal const string HPPortsRegPath = @"System\CurrentControlSet\Control\Print\Monitors\HP Standard TCP/IP Port\Ports\";
        internal const string MSPortsRegPath = @"System\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";

        /// <summary>
        /// Installs a printer in the test registry (MONO_REGISTRY_PATH).
        /// </summary>
        internal static void InstallPrinter(string name, string port, string driver)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PrintersRegPath + name))
            {
                key.SetValue("Port", port);
                key.SetValue("Printer Driver", driver);
            }
        }

        /// <summary>
        /// Writes one string value on a port key of the given monitor and creates the key if
        /// needed; calling it again for the same name overwrites the value.
        /// </summary>
        internal static void SetPortValue(string monitorPath, string port, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(monitorPath + port))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// The settings file that the LJ service keeps for a port, binary as the older service wrote it.
        /// </summary>
        internal static void WriteBinarySettings(string file, string mac, string ip)
        {
            HPLaserJetService.Adapters settings = new HPLaserJetService.Adapters();
            settings.Adapter = new List<HPLaserJetService.Adapter> { new HPLaserJetService.Adapter { MacAddress = mac, IpAddress = ip } };
            using (FileStream stream = File.Create(file))
            {
                new BinaryFormatter().Serialize(stream, settings);
            }
        }

        private static string MockSettingsFile(string port)
        {
            string folder = Path.GetDirectoryName(typeof(AddressFromFriendlyName).Assembly.Location);
            return folder + "\\HPLaserJetService_" + port.Replace('.', '_') + "_Storage.bin";
        }

        private static AddressFromFriendlyName CreateMock()
        {
            AddressFromFriendlyName afn = new AddressFromFriendlyName(new RegistryImpl(null));
            afn.UsingMock = true;
            return afn;
        }

        [Fact]
        public void MacAndPersistedIPComeFromTheBinarySettingsFile()
        {
            InstallPrinter("Afn Binary", "IP_192.0.2.11", "Afn Driver");
            WriteBinarySettings(MockSettingsFile("IP_192.0.2.11"), "00:1B:2C:3D:4E:11", "192.0.2.11");
            AddressFromFriendlyName afn = CreateMock();

            Assert.Equal("00:1B:2C:3D:4E:11", afn.GetMacAddress("Afn Binary"));
            Assert.Equal("192.0.2.11", afn.GetPersistedIPAddressFromLJServiceSettingsFile());
            // Checked on a fresh instance, so the IP lookup holds without the earlier calls made
            // on afn.
            Assert.Equal("192.0.2.11", CreateMock().GetIpAddress("Afn Binary"));
        }

        [Fact]
        public void MacAndIPComeFromTheSoapSettingsFileWhenItIsNotBinaryAndHoldsNoOtherTypes()
        {
            InstallPrinter("Afn Soap", "IP_192.0.2.12", "Afn Driver");
            // A SOAP-written Hashtable with MacAddress and IPAddress keys is the other form the
            // reader accepts.
            Hashtable settings = new Hashtable();
            settings["MacAddress"] = "00:1B:2C:3D:4E:12";
            settings["IPAddress"] = "192.0.2.12";
            using (FileStream stream = File.Create(MockSettingsFile("IP_192.0.2.12")))
            {
                new SoapFormatter().Serialize(stream, settings);
            }
            AddressFromFriendlyName afn = CreateMock();

            Assert.Equal("00:1B:2C:3D:4E:12", afn.GetMacAddress("Afn Soap"));
            Assert.Equal("192.0.2.12", afn.GetIpAddress("Afn Soap"));

            // A file holding other types is read neither way, and the port monitors are asked.
            settings["Adapter"] = new HPLaserJetService.Adapter();
            using (FileStream stream = File.Create(MockSettingsFile("IP_192.0.2.12")))
            {
                new SoapFormatter().Serialize(stream, settings);
            }
            // The same afn sees the rewritten file, so the file is read on every call; with no
            // port monitor values for this port, the MAC is null and the IP is the empty string.
            Assert.Null(afn.GetMacAddress("Afn Soap"));
            Assert.Equal("", afn.GetIpAddress("Afn Soap"));
            // Serialized as binary instead, the table carrying an Adapter is refused as well.
            using (FileStream stream = File.Create(MockSettingsFile("IP_192.0.2.12")))
            {
                new BinaryFormatter().Serialize(stream, settings);
            }
            Assert.Null(afn.GetMacAddress("Afn Soap"));
            Assert.Equal("", afn.GetIpAddress("Afn Soap"));
        }

        [Fact]
        public void MacComesFromThePortMonitorsInTheirOrder()
        {
            InstallPrinter("Afn Monitors", "IP_192.0.2.13", "Afn Driver");
            AddressFromFriendlyName afn = CreateMock();
            // Without a settings file or port values nothing is found: null for the MAC and an
            // empty string for the IP.
            Assert.Null(afn.GetMacAddress("Afn Monitors"));
            Assert.Equal("", afn.GetIpAddress("Afn Monitors"));

            // Precedence traced below: the HWAddress under MSPortsRegPath is used when it is the
            // only value, DeviceGUID under HPPortsRegPath overrides it, and HWAddress under
            // HPPortsRegPath overrides both; the value comes back with its dashes as stored.
            SetPortValue(MSPortsRegPath, "IP_192.0.2.13", "HWAddress", "00-1B-2C-3D-4E-13");
            Assert.Equal("00-1B-2C-3D-4E-13", afn.GetMacAddress("Afn Monitors"));

            SetPortValue(HPPortsRegPath, "IP_192.0.2.13", "DeviceGUID", "00-1B-2C-3D-4E-23");
            Assert.Equal("00-1B-2C-3D-4E-23", afn.GetMacAddress("Afn Monitors"));

            SetPortValue(HPPortsRegPath, "IP_192.0.2.13", "HWAddress", "00-1B-2C-3D-4E-33");
            Assert.Equal("00-1B-2C-3D-4E-33", afn.GetMacAddress("Afn Monitors"));

            // A friendly name with no printer key gives null.
            Assert.Null(afn.GetMacAddress("Afn No Such Printer"));
        }
    }
}
