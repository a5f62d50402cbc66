/*
 * Checks the ARP, route and hosts tools against rows built straight from /proc/net/arp,
 * /proc/net/route and /etc/hosts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace WorkgroupSpeedMonitor.Tests
{
    /// <summary>
    /// The jobs that read Windows' arp, route and hosts file, run through the stand-ins of stubs/.
    /// </summary>
    public class WindowsStandInTests
    {
        [Fact]
        public void ArpTableListsTheArpCache()
        {
            // Fields are IP, hardware type, hex flags and hardware address; flags 0x6 have bit 4
            // set and give static, 0x2 gives dynamic, and colons in the address become dashes.
            var expected = File.ReadAllLines("/proc/net/arp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Select(f => f[0] + " | " + f[3].Replace(':', '-') + " | " + ((Convert.ToInt32(f[2], 16) & 4) != 0 ? "static" : "dynamic"));
            using (Window w = new Window())
            {
                // Both sides are sorted, so row order does not matter here.
                Assert.Equal(expected.OrderBy(r => r), w.Click("ARP Table").OrderBy(r => r));
            }
        }

        [Fact]
        public void RouteTableListsTheIpv4Routes()
        {
            // Route fields are hex in memory order, so on a little-endian machine "0100007F"
            // becomes 127.0.0.1.
            Func<string, string> dotted = hex => new IPAddress(Convert.ToUInt32(hex, 16)).ToString();
            Func<string, string> address = dev => NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Name == dev).GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            var expected = File.ReadAllLines("/proc/net/route").Skip(1).Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Select(f => dotted(f[1]) + " | " + (dotted(f[2]) == "0.0.0.0" ? "On-link" : dotted(f[2])) + " | " + address(f[0]) + " | " + f[6]);
            using (Window w = new Window())
            {
                // Unlike the ARP test, rows must follow the file's order.
                Assert.Equal(expected, w.Click("Route Table"));
            }
        }

        [Fact]
        public void HostsViewListsTheHostsFile()
        {
            using (Window w = new Window())
            {
                // Every non-blank line, comments included, in file order.
                Assert.Equal(File.ReadAllLines("/etc/hosts").Where(l => !string.IsNullOrWhiteSpace(l)), w.Click("Hosts (view)"));
            }
        }
    }
}
