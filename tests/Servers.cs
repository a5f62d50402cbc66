using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WorkgroupSpeedMonitor.Tests
{
    /// <summary>
    /// Small servers on 127.0.0.1 for the jobs to talk to; each stops with its listener.
    /// </summary>
    public static class Servers
    {
        /// <summary>
        /// A port that nothing listens on.
        /// </summary>
        public static int ClosedPort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Sends "HELLO" to each client that connects; closing the socket stops it.
        /// </summary>
        public static Socket Banner()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Loop(() => { using (TcpClient c = l.AcceptTcpClient()) c.GetStream().Write(Encoding.ASCII.GetBytes("HELLO\r\n"), 0, 7); });
            return l.Server;
        }

        /// <summary>
        /// /missing answers 404, /moved answers 301 to /, anything else 200 with an X-Test header.
        /// </summary>
        public static HttpListener Http(out string url)
        {
            url = "http://127.0.0.1:" + ClosedPort() + "/";
            return Http(url, c =>
            {
                string path = c.Request.Url.AbsolutePath;
                c.Response.StatusCode = path == "/missing" ? 404 : path == "/moved" ? 301 : 200;
                if (path == "/moved") c.Response.RedirectLocation = "/";
                c.Response.Headers["X-Test"] = "yes";
                c.Response.Close();
            });
        }

        /// <summary>
        /// Answers each request to url in turn.
        /// </summary>
        public static HttpListener Http(string url, Action<HttpListenerContext> answer)
        {
            HttpListener l = new HttpListener();
            l.Prefixes.Add(url);
            l.Start();
            Loop(() => answer(l.GetContext()));
            return l;
        }

        /// <summary>
        /// Makes a self-signed certificate for CN=name, valid for the given days, as name.pem
        /// with its key in name.key; returns the certificate's path.
        /// </summary>
        public static string Certificate(string dir, string name, int days)
        {
            string cert = Path.Combine(dir, name + ".pem");
            using (Process p = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=" + name + " -days " + days + " -keyout " + Path.Combine(dir, name + ".key") + " -out " + cert) { UseShellExecute = false, RedirectStandardError = true }))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            return cert;
        }

        /// <summary>
        /// Runs one step of a server again and again on a background thread until it throws,
        /// as it does once its listener is stopped.
        /// </summary>
        public static void Loop(Action step)
        {
            new Thread(() => { try { while (true) step(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }
    }
}
