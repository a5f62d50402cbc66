/*
 * Tests the Public IP tool with two local HTTP listeners, first with both answering, then with
 * only the address service left.
 */
using System.Net;
using Xunit;

namespace WorkgroupSpeedMonitor.Tests
{
    public class PublicIpTests
    {
        [Fact]
        public void PublicIpShowsTheAddressAndItsLookupOrOnlyTheAddress()
        {
            // tests/App.config points PublicIpUrl at port 18087 and IpLookupUrl at 18088.
            using (HttpListener address = Servers.Http("http://127.0.0.1:18087/", IpService.Answer))
            using (Window w = new Window())
            {
                using (HttpListener lookup = Servers.Http("http://127.0.0.1:18088/", IpService.Answer))
                {
                    Assert.Equal(new[] { "Public IP | 127.0.0.1", "Lookup | {\"ip\":\"127.0.0.1\",\"hostname\":\"localhost\"}" }, w.Click("Public IP"));
                }
                // The lookup listener is disposed by now, so the address row keeps its value while
                // the lookup reports unavailable.
                Assert.Equal(new[] { "Public IP | 127.0.0.1", "Lookup | (optional service unavailable)" }, w.Click("Public IP"));
            }
        }
    }
}
