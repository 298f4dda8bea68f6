/*
 * Tests DeviceDiscovery's MAC normalisation and its MAC-to-IP lookup, which reads the neighbour
 * table file named by the HPZJCD01_NEIGHBOURS environment variable.
 */
using System;
using System.IO;
using Com.HP.App.Device.Discovery;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolboxProxy.Tests
{
    public class DeviceDiscoveryTests
    {
        /// <summary>
        /// Points the discovery library's stand-in at a neighbour table of the test's own.
        /// </summary>
        internal static void WriteNeighbourTable(params string[] lines)
        {
            string table = Path.GetTempFileName();
            File.WriteAllLines(table, lines);
            // The variable is process-wide and is read on each lookup, so an existing
            // DeviceDiscovery picks up a rewritten table, as the last test relies on.
            Environment.SetEnvironmentVariable("HPZJCD01_NEIGHBOURS", table);
        }

        [Fact]
        public void IsValidMAC_TakesTheThreeFormatsAndRefusesOtherText()
        {
            DeviceDiscovery discovery = new DeviceDiscovery(new RBacabodMarshaller());
            // A valid MAC comes back as twelve hex digits without separators, with its letter case
            // kept; any other text gives an empty string.
            Assert.Equal("001B2C3D4E5F", discovery.IsValidMAC("001B2C3D4E5F"));
            Assert.Equal("001B2C3D4E5F", discovery.IsValidMAC("00-1B-2C-3D-4E-5F"));
            Assert.Equal("001b2c3d4e5f", discovery.IsValidMAC("00:1b:2c:3d:4e:5f"));
            Assert.Equal("", discovery.IsValidMAC("printer"));
        }

        [Fact]
        public void GetIPAddress_FindsTheNeighbourOfTheMAC()
        {
            WriteNeighbourTable(
                "192.0.2.7 dev eth0 lladdr 02:fc:00:00:00:05 STALE",
                "fe80::21b:2cff:fe3d:4e5f dev eth0 lladdr 00:1b:2c:3d:4e:5f router REACHABLE",
                "192.0.2.40 dev eth0 lladdr 00:1b:2c:3d:4e:5f REACHABLE",
                "192.0.2.9 dev eth0 FAILED");
            DeviceDiscovery discovery = new DeviceDiscovery(new RBacabodMarshaller());

            // The IPv4 line wins over the earlier IPv6 line for the same MAC; lines for other MACs
            // or without lladdr are skipped.
            Assert.Equal("192.0.2.40", discovery.GetIPAddress("00-1B-2C-3D-4E-5F"));
            Assert.Null(discovery.GetIPAddress("00-1B-2C-3D-4E-60"));
            Assert.Null(discovery.GetIPAddress("no mac"));
        }

        [Fact]
        public void GetIPAddress_GivesTheFirstIPv6AddressWhenTheMACHasNoIPv4NeighbourElseNull()
        {
            WriteNeighbourTable(
                "2001:db8::40 dev eth0 lladdr 00:1b:2c:3d:4e:5f REACHABLE",
                "fe80::21b:2cff:fe3d:4e5f dev eth0 lladdr 00:1b:2c:3d:4e:5f router STALE");
            DeviceDiscovery discovery = new DeviceDiscovery(new RBacabodMarshaller());

            // With only IPv6 neighbours, the first one listed is returned, here the global address
            // ahead of the link-local one.
            Assert.Equal("2001:db8::40", discovery.GetIPAddress("001B2C3D4E5F"));

            // An all-zero IPv4 address is not taken, so null comes back.
            WriteNeighbourTable("0.0.0.0 dev eth0 lladdr 00:1b:2c:3d:4e:5f REACHABLE");
            Assert.Null(discovery.GetIPAddress("001B2C3D4E5F"));
        }
    }
}
