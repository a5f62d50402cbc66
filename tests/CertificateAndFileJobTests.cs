/*
 * Tests the certificate and file tools of the window against a temporary folder and a local TLS
 * server. TlsServer makes a self-signed certificate in that folder, starts openssl s_server on a
 * loopback port and waits until it listens. xUnit builds it once for the whole test class and
 * disposes it at the end, which kills the server and deletes the folder. Each test opens its own
 * Window, clicks a tool with its inputs and checks the returned rows, the log or a written file.
 * Files written by tests all land in the shared folder, so their names must differ between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace WorkgroupSpeedMonitor.Tests
{
    /// <summary>
    /// A folder of test files with a self-signed certificate, served by openssl s_server on
    /// 127.0.0.1 until the tests are done.
    /// </summary>
    public sealed class TlsServer : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder and the port already
        /// exist when the certificate is made and the server started.
        /// </summary>
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        public readonly string Cert;
        /// <summary>
        /// A port with no listener at this moment, which s_server then binds.
        /// </summary>
        public readonly int Port = Servers.ClosedPort();
        private readonly Process server;

        public TlsServer()
        {
            // The key lies beside the certificate under the same name with a .key extension, as
            // the -key argument below expects; the third argument is the validity in days.
            Cert = Servers.Certificate(Dir, "toolbox-test", 30);
            // Output is redirected so the constructor can read the server's startup lines;
            // redirection needs UseShellExecute set to false.
            server = Process.Start(new ProcessStartInfo("openssl", "s_server -www -accept 127.0.0.1:" + Port + " -cert " + Cert + " -key " + Path.ChangeExtension(Cert, "key")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // s_server prints a line on its DH parameters, then ACCEPT once it listens.
            server.StandardOutput.ReadLine();
            // If the server does not report that it listens, the fixture fails and with it every
            // test of the class.
            Assert.Equal("ACCEPT", server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The server is stopped first, then the folder is deleted recursively with the
            // certificate, the key and every file the tests wrote.
            server.Kill();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// xUnit's class fixture shares one TlsServer across all tests of this class.
    /// </summary>
    public class CertificateAndFileJobTests : IClassFixture<TlsServer>
    {
        private readonly TlsServer tls;
        private readonly string thumbprint;

        public CertificateAndFileJobTests(TlsServer tls)
        {
            this.tls = tls;
            // Thumbprint of the served certificate, used to check what the TLS tools fetched or
            // saved.
            thumbprint = new X509Certificate2(tls.Cert).Thumbprint;
        }

        [Fact]
        public void ExportHtmlWritesThePeersTable()
        {
            string file = Path.Combine(tls.Dir, "peers.html");
            using (Window w = new Window())
            {
                w.Click("Export HTML", file);
                Assert.Contains("Saved " + file, w.Log);
            }
            // A fresh window has no peers, so only the header lines and the closing line are
            // expected; the file is read after the window is disposed.
            Assert.Equal(new[] { "<html><body><h2>Workgroup Peers</h2><table border=1>", "<tr><th>Host</th><th>WiFi</th><th>Eth</th><th>Down</th><th>Up</th></tr>", "</table></body></html>" }, File.ReadAllLines(file));
        }

        [Fact]
        public void CertSearchAndBulkExpiryReadTheUserStore()
        {
            // Valid for 10 days this falls inside the 30-day window asked below, while 3650 days
            // falls outside it.
            X509Certificate2 soon = new X509Certificate2(Servers.Certificate(tls.Dir, "toolbox-soon", 10));
            X509Certificate2 late = new X509Certificate2(Servers.Certificate(tls.Dir, "toolbox-late", 3650));
            // Both certificates go into the current user's personal store, which the two tools
            // read; the finally block removes them even when an assertion fails.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(soon);
            store.Add(late);
            try
            {
                using (Window w = new Window())
                {
                    // The upper-case query still finds the lower-case subject, and exactly one row
                    // is expected, so the late certificate must not match.
                    Assert.Equal(new[] { soon.Thumbprint + " | CN=toolbox-soon | " + soon.NotAfter.ToShortDateString() }, w.Click("Cert Search", "TOOLBOX-SOON"));
                    var rows = w.Click("Bulk Expiry", "30");
                    // A certificate made a moment ago for 10 days has just under 10 days left, so
                    // its row is expected to begin with 9.
                    Assert.Contains("9 | CN=toolbox-soon | " + soon.NotAfter.ToShortDateString(), rows);
                    Assert.DoesNotContain(rows, r => r.Contains("toolbox-late"));
                }
            }
            finally
            {
                store.Remove(soon);
                store.Remove(late);
                store.Close();
            }
        }

        [Fact]
        public void CertTextReadsACertificateFile()
        {
            using (Window w = new Window())
            {
                var rows = w.Click("Cert Text", tls.Cert);
                Assert.Equal("Subject | CN=toolbox-test", rows[0]);
                Assert.Contains("Thumbprint | " + thumbprint, rows);
                // Expects the 2048-bit key of the certificate the fixture generated.
                Assert.Contains("Key Size | 2048 bits", rows);
            }
        }

        [Fact]
        public void FileHashGivesSha256AndMd5()
        {
            string file = Path.Combine(tls.Dir, "abc.txt");
            // File.WriteAllText writes the three bytes of "abc" with no newline and no byte order
            // mark, so the digests below cover exactly those bytes.
            File.WriteAllText(file, "abc");
            using (Window w = new Window())
            {
                Assert.Equal(new[] { "SHA-256 | ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "MD5 | 900150983cd24fb0d6963f7d28e17f72" }, w.Click("File Hash", file));
            }
        }

        [Fact]
        public void PemInfoFindsTheCertificateAndKeyBlocks()
        {
            string file = Path.Combine(tls.Dir, "both.pem");
            // Certificate PEM followed by key PEM, giving one certificate block and one private
            // key block in a single file.
            File.WriteAllText(file, File.ReadAllText(tls.Cert) + File.ReadAllText(Path.ChangeExtension(tls.Cert, "key")));
            using (Window w = new Window())
            {
                // The size row must equal the byte length of the combined file.
                Assert.Equal(new[] { "Contains CERTIFICATE block", "Contains PRIVATE KEY block (handle carefully)", "Certificate blocks: 1", "File size: " + new FileInfo(file).Length + " bytes" }, w.Click("PEM Info", file));
            }
        }

        [Fact]
        public void OpenSslClientShowsTheServerCertificate()
        {
            using (Window w = new Window())
            {
                // Host and port are separate inputs, the port given as text.
                var rows = w.Click("OpenSSL s_client", "127.0.0.1", tls.Port.ToString());
                Assert.Contains("-----BEGIN CERTIFICATE-----", rows);
                Assert.Contains(rows, r => r.StartsWith("subject=") && r.Contains("toolbox-test"));
            }
        }

        [Fact]
        public void FetchCertChainShowsTheLeaf()
        {
            using (Window w = new Window())
            {
                var rows = w.Click("Fetch Cert Chain", "127.0.0.1:" + tls.Port);
                // The certificate is self-signed, so subject and issuer are both CN=toolbox-test,
                // and the row ends with its thumbprint.
                Assert.StartsWith("Leaf | CN=toolbox-test | CN=toolbox-test | ", rows[0]);
                Assert.EndsWith(thumbprint, rows[0]);
                Assert.Contains("Protocol: ", w.Log);
            }
        }

        [Fact]
        public void ExportChainPemSavesTheServerCertificate()
        {
            string file = Path.Combine(tls.Dir, "chain.pem");
            using (Window w = new Window())
            {
                // Host and port as one input, then the path to save to.
                w.Click("Export Chain PEM", "127.0.0.1:" + tls.Port, file);
            }
            // Read after the window is disposed, the file must load as the very certificate the
            // server presents.
            Assert.Equal(thumbprint, new X509Certificate2(file).Thumbprint);
        }
    }
}
