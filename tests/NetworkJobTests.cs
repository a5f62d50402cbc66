/*
 * Tests the network tools of the window against loopback, local listeners and the machine's own
 * adapters and settings. Each test opens a Window, clicks a tool by its button text with the
 * prompt answers as strings, and checks the returned rows or the log. Listeners made by Servers
 * live only inside the using blocks that open them. Two tests use AtFirstRow to act while a job
 * still runs: one checks that another tool leaves a running sweep's grid alone, the other closes
 * the form mid-job. The last test reaches the private FormatB method through reflection.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace WorkgroupSpeedMonitor.Tests
{
    public class NetworkJobTests
    {
        [Fact]
        public void GridLiesBelowTheButtonPanel()
        {
            using (Window w = new Window())
            {
                // Exactly one FlowLayoutPanel must exist, and the grid's top may touch its bottom
                // but not rise above it.
                Assert.True(w.Grid.Top >= w.Form.Controls.OfType<FlowLayoutPanel>().Single().Bottom);
            }
        }

        [Fact]
        public void EmptyPromptEndsTheJobWithoutTouchingTheGrid()
        {
            using (Window w = new Window())
            {
                // WOL History fills the grid with two rows without asking anything, giving a known
                // state to compare against.
                var before = w.Click("WOL History");
                Assert.Equal(2, before.Count);
                // An empty answer to the sweep's prompt must leave both the rows and the column
                // headers of WOL History in place.
                Assert.Equal(before, w.Click("Ping Sweep", ""));
                Assert.Equal("Note", w.Grid.Columns[0].HeaderText);
            }
        }

        [Fact]
        public void PingSweepOfLoopbackGetsTwentyReplies()
        {
            using (Window w = new Window())
            {
                // Another tool clicked while the sweep runs leaves the sweep's grid alone.
                w.AtFirstRow(() => w.Button("WOL History").PerformClick());
                // Every 127.0.0.x address is loopback here, so all 20 swept hosts are expected to
                // reply.
                Assert.Equal(20, w.Click("Ping Sweep", "127.0.0").Count(r => r.Contains("| Success |")));
                Assert.Contains("Sweep of first 20 hosts done.", w.Log);
            }
        }

        [Fact]
        public void MtuDiscoveryToLoopbackPassesTheFirstSize()
        {
            using (Window w = new Window())
            {
                // 1472 bytes of payload plus 28 bytes of IPv4 and ICMP headers make 1500; loopback
                // passes that size at once, so a single row is expected.
                Assert.Equal(new[] { "1472 (+28) | Success" }, w.Click("MTU Discovery", "127.0.0.1"));
                Assert.Contains("Approx MTU path: 1500", w.Log);
            }
        }

        [Fact]
        public void HttpHeadersShowStatusAndHeadersAlsoForA404()
        {
            string url;
            // Servers.Http starts a local listener and hands back its base URL.
            using (HttpListener server = Servers.Http(out url))
            using (Window w = new Window())
            {
                var rows = w.Click("HTTP Headers", url);
                Assert.Equal("Status | 200 OK", rows[0]);
                Assert.Contains("X-Test | yes", rows);
                // The path "missing" gets a 404, and the headers must still be listed for it.
                rows = w.Click("HTTP Headers", url + "missing");
                Assert.Equal("Status | 404 Not Found", rows[0]);
                Assert.Contains("X-Test | yes", rows);
            }
        }

        [Fact]
        public void BandwidthGraphListsTheAdaptersThatAreUp()
        {
            using (Window w = new Window())
            {
                // Names of adapters that are up, in enumeration order; the comparison keeps order,
                // so the tool must list them in the same sequence.
                var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).Select(n => n.Name);
                Assert.Equal(up, w.Click("Bandwidth Graph").Select(r => r.Split('|')[0].Trim()));
                Assert.Contains("Snapshot only.", w.Log);
            }
        }

        [Fact]
        public void PortBannerReadsTheBannerAndTellsAClosedPort()
        {
            using (Socket server = Servers.Banner())
            using (Window w = new Window())
            {
                int port = ((IPEndPoint)server.LocalEndPoint).Port;
                // The banner server sends HELLO with CR LF, and the banner row keeps both
                // characters.
                Assert.Equal(new[] { "Port " + port + " OPEN", "Banner: HELLO\r\n" }, w.Click("Port + Banner", "127.0.0.1", port.ToString()));
                int closed = Servers.ClosedPort();
                // A port with no listener must be reported closed in one row, with no banner row.
                Assert.Equal(new[] { "Port " + closed + " closed or filtered" }, w.Click("Port + Banner", "127.0.0.1", closed.ToString()));
            }
        }

        [Fact]
        public void ReverseDnsOfLoopbackGivesLocalhost()
        {
            using (Window w = new Window())
            {
                Assert.Equal("localhost", w.Click("Reverse DNS", "127.0.0.1")[0]);
            }
        }

        [Fact]
        public void DnsRecordsResolveLocalhost()
        {
            using (Window w = new Window())
            {
                // The record type is the second input.
                Assert.Contains("A | 127.0.0.1", w.Click("DNS Records", "localhost", "A"));
                Assert.Contains("Basic resolution only", w.Log);
            }
        }

        [Fact]
        public void CompareDnsResolvesThroughTheSystemResolver()
        {
            using (Window w = new Window())
            {
                var rows = w.Click("Compare DNS", "localhost", "127.0.0.1", "127.0.0.2");
                Assert.Equal("127.0.0.1 | (system resolver used for both in this build)", rows[0]);
                Assert.Contains("127.0.0.1", rows[1]);
            }
        }

        [Fact]
        public void ContinuousPingCountsReplies()
        {
            using (Window w = new Window())
            {
                // Three pings asked, so three OK rows and no loss are expected.
                Assert.Equal(3, w.Click("Continuous Ping", "127.0.0.1", "3").Count(r => r.EndsWith("| OK")));
                Assert.Contains("loss 0.0%", w.Log);
                // Closing the window while the pings run ends the job there.
                w.AtFirstRow(w.Form.Close);
                // This second run is only started to be cut short by the close queued above; its
                // rows are not checked.
                w.Click("Continuous Ping", "127.0.0.1", "3");
                Assert.True(w.Form.IsDisposed);
            }
        }

        [Fact]
        public void TcpTimingConnectsToAListenerAndNotToAClosedPort()
        {
            using (Socket server = Servers.Banner())
            using (Window w = new Window())
            {
                // Single also requires exactly one row in each case.
                Assert.StartsWith("Connected in ", w.Click("TCP Timing", "127.0.0.1", ((IPEndPoint)server.LocalEndPoint).Port.ToString()).Single());
                Assert.Equal("Timeout or refused", w.Click("TCP Timing", "127.0.0.1", Servers.ClosedPort().ToString()).Single());
            }
        }

        [Fact]
        public void RedirectChainFollowsA301()
        {
            string url;
            using (HttpListener server = Servers.Http(out url))
            using (Window w = new Window())
            {
                // The "moved" path answers 301 with Location "/", which answers 200; each row
                // holds the hop number, the status and the location, and the last location is
                // empty.
                Assert.Equal(new[] { "0 | 301 | /", "1 | 200 | " }, w.Click("Redirect Chain", url + "moved"));
            }
        }

        [Fact]
        public void Ipv6CheckListsTheAddressFamilies()
        {
            using (Window w = new Window())
            {
                // InterNetwork is the .NET address family name for IPv4.
                Assert.Contains("127.0.0.1 | InterNetwork", w.Click("IPv6 Check", "localhost"));
            }
        }

        [Fact]
        public void EndpointsListAListener()
        {
            using (Socket server = Servers.Banner())
            using (Window w = new Window())
            {
                // A listener has no remote endpoint, so that column is empty between its
                // separators.
                Assert.Contains("TCP-Listen | " + server.LocalEndPoint + " |  | Listen", w.Click("Endpoints"));
            }
        }

        [Fact]
        public void ProxySettingsAskTheDefaultProxy()
        {
            using (Window w = new Window())
            {
                // No proxy is set here, so the default proxy sends the request straight on.
                Assert.Equal(new[] { "Default proxy | https://example.com/", "Bypass | yes" }, w.Click("Proxy Settings"));
            }
        }

        [Fact]
        public void WifiInfoFindsNoWirelessAdapter()
        {
            using (Window w = new Window())
            {
                // With no wireless adapter one placeholder row with three empty columns is
                // expected.
                Assert.Equal(new[] { "(no Wi-Fi adapters found) |  |  | " }, w.Click("Wi-Fi Info"));
            }
        }

        [Fact]
        public void FormatBSwitchesUnitAtEachLimit()
        {
            using (Window w = new Window())
            {
                // FormatB is a private instance method, so it is invoked through reflection on the
                // window's form.
                Func<long, object> format = b => typeof(ToolboxForm).GetMethod("FormatB", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(w.Form, new object[] { b });
                Assert.Equal("1023 B", format(1023));
                // 1024 is the first value shown in KB, 1536 / 1024 gives 1.5, and 1048576, which
                // is 1024 × 1024, is the first shown in MB.
                Assert.Equal("1.0 KB", format(1024));
                Assert.Equal("1.5 KB", format(1536));
                Assert.Equal("1.0 MB", format(1048576));
            }
        }
    }
}
