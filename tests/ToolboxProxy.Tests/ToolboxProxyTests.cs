/*
 * Tests ToolboxProxy. GetDevice finds a printer in the registry, and LaunchNetworkedToolbox picks
 * an address and opens it through whichever xdg-open comes first on PATH. Printer and port keys
 * come from the AddressFromFriendlyNameTests helpers and neighbour tables from
 * DeviceDiscoveryTests, so the registry, PATH and environment changes made here stay for the rest
 * of the run. One test starts the program itself under mono with a copied stub registry and reads
 * what it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Com.HP.App.HPToolkit;
using Com.HP.App.HPToolkit.HPDevice;
using Com.HP.EVRARIA.InstanceFinderLib;
using Microsoft.Win32;
using Xunit;

namespace ToolboxProxy.Tests
{
    public class ToolboxProxyTests
    {
        /// <summary>
        /// When the UseDeviceDefaultNetwAddress DWORD under this key is 1, LaunchNetworkedToolbox
        /// takes the device's DefaultNetworkAddress before any other address; deleting the key
        /// turns that off.
        /// </summary>
        private const string ToolboxRegPath = @"SOFTWARE\MellaDor\HP Device Toolbox";

        /// <summary>
        /// Five parent steps up from the test assembly's folder, where the stubs folder is looked
        /// up.
        /// </summary>
        private static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(typeof(ToolboxProxyTests).Assembly.Location), "..", "..", "..", "..", ".."));

        private readonly SampleLaserJetService _service = new SampleLaserJetService(Path.GetTempPath(), string.Empty);

        /// <summary>
        /// Puts a browser of the test's own first on PATH; it writes each URL it is asked to open to the returned file.
        /// </summary>
        private static string InstallBrowser()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string log = Path.Combine(folder, "urls");
            // A shell script that appends its first argument, the URL, as a line of the log file.
            File.WriteAllText(Path.Combine(folder, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + log + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "xdg-open")).WaitForExit();
            // Prepended with a colon separator, so this script is found before any other xdg-open;
            // the change is process-wide, and each call adds another folder.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
            return log;
        }

        private static string WaitForLine(string file)
        {
            // Waits up to 100 rounds of 50 ms for the log, then 50 ms more so the script can
            // finish writing; if the log never appears, ReadAllLines throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(50);
            string[] lines = File.ReadAllLines(file);
            // Deleting the log makes the next wait see only the next URL.
            File.Delete(file);
            return lines[0];
        }

        [Fact]
        public void MainOpensTheNetworkedSamplePrinterInTheBrowser()
        {
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The stub registry is copied so the program's registry writes do not change the copy
            // in the repository.
            Process.Start("cp", "-r '" + Path.Combine(RepositoryRoot, "stubs", "registry") + "' '" + registry + "'").WaitForExit();
            ProcessStartInfo start = new ProcessStartInfo("mono",
                "'" + typeof(Com.HP.EVRARIA.ToolboxProxy.Program).Assembly.Location + "' /prfn 'Sample Network Printer'");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Putting the stubs folder first on PATH puts its programs ahead of the system ones;
            // the xdg-open line asserted below is read from the program's output. The neighbour
            // table /dev/null is empty, which leaves discovery nothing to find.
            start.EnvironmentVariables["PATH"] = Path.Combine(RepositoryRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["HPZJCD01_NEIGHBOURS"] = "/dev/null";

            using (Process program = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
                Assert.Contains("xdg-open: http://127.0.0.2", output);
            }
        }

        [Fact]
        public void GetDeviceFindsThePrinterByDriverAndPortByNameAndByDriverFallback()
        {
            AddressFromFriendlyNameTests.InstallPrinter("Tbp Printer", "IP_192.0.2.21", "Tbp Driver");
            AddressFromFriendlyNameTests.SetPortValue(AddressFromFriendlyNameTests.MSPortsRegPath, "IP_192.0.2.21", "HostName", "printer.example");
            AddressFromFriendlyNameTests.SetPortValue(AddressFromFriendlyNameTests.HPPortsRegPath, "IP_192.0.2.21", "IPAddress", "192.0.2.21");
            AddressFromFriendlyNameTests.InstallPrinter("Tbp Usb Printer", "USB021", "Tbp Usb Driver");
            Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy proxy = new Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy();

            // Found by driver and port: the name matches ignoring case, the address equals the
            // IPAddress under HPPortsRegPath rather than the HostName under MSPortsRegPath, and
            // the service passed in is kept.
            ClientDevice byPort = proxy.GetDevice("Tbp Driver", "IP_192.0.2.21", _service).GetDeviceList()[0];
            Assert.Equal("Tbp Printer", byPort.FriendlyName, ignoreCase: true);
            Assert.Equal("192.0.2.21", byPort.DefaultNetworkAddress);
            Assert.True(byPort.IsNetworked);
            Assert.Same(_service, proxy.HPLaserJetServiceInstance);

            ClientDevice byName = proxy.GetDevice("Tbp Usb Printer", false, string.Empty, _service).GetDeviceList()[0];
            Assert.Equal("USB021", byName.PortName);
            Assert.Equal("Tbp Usb Driver", byName.DriverName);
            Assert.False(byName.IsNetworked);

            // An unknown name gives an empty list when the bool is false; true falls back to the
            // printer with the given driver.
            Assert.Empty(proxy.GetDevice("Tbp No Such Printer", false, "Tbp Usb Driver", _service).GetDeviceList());
            ClientDevice byFallback = proxy.GetDevice("Tbp No Such Printer", true, "Tbp Usb Driver", _service).GetDeviceList()[0];
            Assert.Equal("USB021", byFallback.PortName);

            // An empty name gives null instead of a list, in both overloads.
            Assert.Null(proxy.GetDevice(string.Empty, "USB021", _service));
            Assert.Null(proxy.GetDevice(string.Empty, true, "Tbp Usb Driver", _service));
        }

        [Fact]
        public void LaunchNetworkedToolboxTakesTheAddressesInTheirOrder()
        {
            string browser = InstallBrowser();
            AddressFromFriendlyNameTests.InstallPrinter("Tbp Order", "IP_192.0.2.31", "Tbp Driver");
            AddressFromFriendlyNameTests.SetPortValue(AddressFromFriendlyNameTests.HPPortsRegPath, "IP_192.0.2.31", "HWAddress", "00-1B-2C-3D-4E-31");
            DeviceDiscoveryTests.WriteNeighbourTable("192.0.2.131 dev eth0 lladdr 00:1b:2c:3d:4e:31 REACHABLE");
            string settingsFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                "\\MellaDor\\HPLaserJetService\\Settings\\HPLaserJetService_IP_192_0_2_31_Storage.bin";
            AddressFromFriendlyNameTests.WriteBinarySettings(settingsFile, "00-1B-2C-3D-4E-31", "192.0.2.231");
            ClientDevice device = new ClientDevice { FriendlyName = "Tbp Order", PortName = "IP_192.0.2.31", DefaultNetworkAddress = "192.0.2.41", IsConnected = true };
            Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy proxy = new Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy();

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ToolboxRegPath))
            {
                key.SetValue("UseDeviceDefaultNetwAddress", 1, RegistryValueKind.DWord);
            }
            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            Assert.Equal("http://192.0.2.41", WaitForLine(browser));
            Registry.LocalMachine.DeleteSubKey(ToolboxRegPath);

            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            Assert.Equal("http://192.0.2.231", WaitForLine(browser));

            File.Delete(settingsFile);
            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            Assert.Equal("http://192.0.2.131", WaitForLine(browser));

            DeviceDiscoveryTests.WriteNeighbourTable();
            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            Assert.Equal("http://192.0.2.41", WaitForLine(browser));

            device.DefaultNetworkAddress = string.Empty;
            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            Assert.Equal("http://IP_192.0.2.31", WaitForLine(browser));

            device.DefaultNetworkAddress = "fe80::1%4";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ToolboxRegPath))
            {
                key.SetValue("UseDeviceDefaultNetwAddress", 1, RegistryValueKind.DWord);
            }
            Assert.Equal(0, proxy.LaunchNetworkedToolbox(device));
            // An IPv6 default address loses its %4 zone and is put in brackets.
            Assert.Equal("http://[fe80::1]", WaitForLine(browser));
            Registry.LocalMachine.DeleteSubKey(ToolboxRegPath);
        }

        [Fact]
        public void LaunchNetworkedToolboxRefusesADeviceThatIsNotConnected()
        {
            Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy proxy = new Com.HP.EVRARIA.ToolboxProxy.ToolboxProxy();
            // A null device and one not marked connected both give -1.
            Assert.Equal(-1, proxy.LaunchNetworkedToolbox(null));
            Assert.Equal(-1, proxy.LaunchNetworkedToolbox(new ClientDevice { FriendlyName = "Tbp Order", DefaultNetworkAddress = "192.0.2.41" }));
        }
    }
}
