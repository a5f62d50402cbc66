/*
 * Builds a dark-coloured Windows Forms window of one-click network, DNS, TLS-certificate and
 * machine-status tools. Each button runs its handler on the UI thread. The handler first calls
 * SetGrid to reset the shared result grid to its own columns, then adds rows, while notes and
 * error messages go to the log box below. Input comes from Prompt, a small modal dialog whose
 * empty result most handlers treat as a cancel. Work is synchronous: external commands (arp,
 * route, openssl) are started and their redirected output is parsed line by line, and the two ping
 * loops pump messages and disable the button panel so no other handler can reset the grid mid-run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace WorkgroupSpeedMonitor
{
    /// <summary>
    /// One grid, one log and one button panel are shared by every tool, so only one tool's results
    /// are visible at a time, and each new click replaces the previous results.
    /// </summary>
    public class ToolboxForm : Form
    {
        /// <summary>
        /// The button strip; the ping loops switch it off while they run and back on when they
        /// finish.
        /// </summary>
        private FlowLayoutPanel panel;
        /// <summary>
        /// Read-only output surface whose columns are rebuilt by SetGrid on every tool run.
        /// </summary>
        private DataGridView resultGrid;
        /// <summary>
        /// Append-only text log used for status lines, summaries and caught exception messages.
        /// </summary>
        private TextBox logBox;
        private string theme;

        public ToolboxForm(string themeName)
        {
            theme = themeName ?? "Mocha";
            this.Text = "Network Toolbox (zero-admin)";
            this.Size = new Size(780, 560);
            this.StartPosition = FormStartPosition.CenterParent;
            ApplyThemeColors();

            // Fixed height of 130 with wrapping and AutoScroll: when the window is too narrow for
            // all the buttons to fit in that height, the strip scrolls instead of growing.
            panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 130, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true };
            AddBtn(panel, "Public IP", PublicIp);
            AddBtn(panel, "Ping Sweep", PingSweep);
            AddBtn(panel, "ARP Table", ArpTable);
            AddBtn(panel, "Route Table", RouteTable);
            AddBtn(panel, "MTU Discovery", MtuDiscover);
            AddBtn(panel, "HTTP Headers", HttpHeaders);
            AddBtn(panel, "Bandwidth Graph", BandwidthGraph);
            AddBtn(panel, "WOL History", WolHistory);
            AddBtn(panel, "Export HTML", ExportHtml);
            AddBtn(panel, "Port + Banner", PortBanner);
            AddBtn(panel, "Hosts (view)", ViewHosts);
            AddBtn(panel, "Cert Search", CertSearch);
            AddBtn(panel, "Bulk Expiry", BulkExpiry);
            AddBtn(panel, "Cert Text", CertText);
            AddBtn(panel, "File Hash", FileHash);
            AddBtn(panel, "PEM Info", PemInfo);
            AddBtn(panel, "OpenSSL s_client", OpenSslClient);
            AddBtn(panel, "Fetch Cert Chain", FetchCertChain);
            AddBtn(panel, "Reverse DNS", ReverseDns);
            AddBtn(panel, "DNS Records", DnsRecords);
            AddBtn(panel, "Compare DNS", CompareDns);
            AddBtn(panel, "Continuous Ping", ContPing);
            AddBtn(panel, "TCP Timing", TcpTiming);
            AddBtn(panel, "Redirect Chain", RedirectChain);
            AddBtn(panel, "IPv6 Check", Ipv6Check);
            AddBtn(panel, "Endpoints", Endpoints);
            AddBtn(panel, "Proxy Settings", ProxySettings);
            AddBtn(panel, "Wi-Fi Info", WifiInfo);
            AddBtn(panel, "Battery", BatteryInfo);
            AddBtn(panel, "Export Chain PEM", ExportChainPem);
            this.Controls.Add(panel);

            // Colours are copied from the form at creation time, which is why ApplyThemeColors
            // runs before any control is built.
            resultGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, BackgroundColor = this.BackColor, BorderStyle = BorderStyle.None };
            resultGrid.ColumnHeadersDefaultCellStyle.BackColor = this.BackColor;
            resultGrid.DefaultCellStyle.BackColor = this.BackColor;
            resultGrid.DefaultCellStyle.ForeColor = this.ForeColor;
            resultGrid.ColumnHeadersDefaultCellStyle.ForeColor = this.ForeColor;
            this.Controls.Add(resultGrid);
            // The grid is docked last, so it fills only the area that the panel and log box leave.
            resultGrid.BringToFront();

            // Consolas keeps the logged lines, such as ping summaries, in fixed-width columns.
            logBox = new TextBox { Dock = DockStyle.Bottom, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = this.BackColor, ForeColor = this.ForeColor, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 8.5F) };
            this.Controls.Add(logBox);
        }

        /// <summary>
        /// Sets fixed background and text colours on the form; the grid, log box and Prompt dialogs
        /// read these values when they are created, so this must run first.
        /// </summary>
        private void ApplyThemeColors()
        {
            this.BackColor = Color.FromArgb(30, 30, 46);
            this.ForeColor = Color.FromArgb(205, 214, 244);
        }

        /// <summary>
        /// Creates an auto-sized flat button, wires its Click to the given handler and adds it to
        /// the panel; buttons appear in the order of the calls.
        /// </summary>
        private void AddBtn(FlowLayoutPanel p, string text, EventHandler click)
        {
            Button b = new Button { Text = text, AutoSize = true, Margin = new Padding(3), FlatStyle = FlatStyle.Flat };
            b.Click += click;
            p.Controls.Add(b);
        }

        /// <summary>
        /// Both columns and rows are cleared, so leftover rows from a tool with a different column
        /// count can never be mixed with the new output. Each header text doubles as the column
        /// name.
        /// </summary>
        private void SetGrid(params string[] headers)
        {
            resultGrid.Columns.Clear();
            resultGrid.Rows.Clear();
            foreach (string h in headers) resultGrid.Columns.Add(h, h);
            // Column auto-size is re-applied after the columns are rebuilt so the new set shares
            // the grid width.
            resultGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }

        /// <summary>
        /// Appends one line with a CRLF ending, which is what the multiline TextBox needs to break
        /// lines.
        /// </summary>
        private void Log(string s) { logBox.AppendText(s + "\r\n"); }

        /// <summary>
        /// Looks up this machine's public address from the URL in the "PublicIpUrl" app setting,
        /// then tries an optional details lookup. Failure of the first call logs and stops; failure
        /// of the second only adds a placeholder row.
        /// </summary>
        private void PublicIp(object sender, EventArgs e)
        {
            SetGrid("Item", "Value");
            try
            {
                using (System.Net.WebClient wc = new System.Net.WebClient())
                {
                    // The reply is trimmed, so a trailing newline from the service does not end up
                    // in the IP row or in the next URL.
                    string ip = wc.DownloadString(System.Configuration.ConfigurationManager.AppSettings["PublicIpUrl"]).Trim();
                    resultGrid.Rows.Add("Public IP", ip);
                    try
                    {
                        // The lookup URL is the "IpLookupUrl" setting plus the IP plus "/json";
                        // the same WebClient is reused for both calls.
                        string geo = wc.DownloadString(System.Configuration.ConfigurationManager.AppSettings["IpLookupUrl"] + ip + "/json");
                        // Long replies are cut to 200 characters plus "...", so a 500-character
                        // reply shows its first 200 characters.
                        resultGrid.Rows.Add("Lookup", geo.Length > 200 ? geo.Substring(0, 200) + "..." : geo);
                    }
                    catch { resultGrid.Rows.Add("Lookup", "(optional service unavailable)"); }
                }
            }
            catch (Exception ex) { Log("Public IP failed: " + ex.Message); }
        }

        private void PingSweep(object sender, EventArgs e)
        {
            string baseIp = Prompt("Base IP (e.g. 192.168.1)", "192.168.1");
            if (string.IsNullOrEmpty(baseIp)) return;
            SetGrid("IP", "Status", "ms");
            // One Ping instance is reused for every host, since each Send finishes before the next
            // one starts.
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            // Only hosts .1 to .20 are probed, each with a 300 ms timeout, so the worst case is
            // about 6 seconds. The buttons are off meanwhile, so no other tool rebuilds the grid.
            panel.Enabled = false;
            for (int i = 1; i <= 20; i++)
            {
                string ip = baseIp + "." + i;
                try
                {
                    var r = ping.Send(ip, 300);
                    // Round-trip time is shown only on Success; other statuses such as TimedOut
                    // leave the ms cell empty.
                    resultGrid.Rows.Add(ip, r.Status.ToString(), r.Status == System.Net.NetworkInformation.IPStatus.Success ? r.RoundtripTime.ToString() : "");
                }
                catch { resultGrid.Rows.Add(ip, "error", ""); }
                // Pings run synchronously on the UI thread; this lets the grid repaint between
                // hosts. A window closed meanwhile ends the sweep.
                Application.DoEvents();
                if (IsDisposed) return;
            }
            panel.Enabled = true;
            Log("Sweep of first 20 hosts done.");
        }

        /// <summary>
        /// Runs "arp -a" and turns its text output into IP, MAC and Type rows.
        /// </summary>
        private void ArpTable(object sender, EventArgs e)
        {
            SetGrid("IP", "MAC", "Type");
            try
            {
                // The output is redirected and no window is created, so nothing flashes on screen;
                // UseShellExecute must be false for the redirection to work.
                var psi = new System.Diagnostics.ProcessStartInfo("arp", "-a") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var p = System.Diagnostics.Process.Start(psi);
                // The output is read to the end before WaitForExit, so the child process cannot
                // block on a full output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
                foreach (string line in output.Split('\n'))
                {
                    // Lines are split on runs of spaces after trimming; the '\n' split leaves a
                    // trailing '\r', which Trim removes.
                    string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only lines whose first token contains a dot are kept, so header and
                    // "Interface:" lines are skipped; the first three tokens become IP, MAC and
                    // type.
                    if (parts.Length >= 3 && parts[0].Contains("."))
                        resultGrid.Rows.Add(parts[0], parts[1], parts[2]);
                }
            }
            catch (Exception ex) { Log("ARP failed: " + ex.Message); }
        }

        /// <summary>
        /// Runs "route print" and lists the rows that follow the "Network Destination" header.
        /// </summary>
        private void RouteTable(object sender, EventArgs e)
        {
            SetGrid("Destination", "Gateway", "Interface", "Metric");
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("route", "print") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                var p = System.Diagnostics.Process.Start(psi);
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                p.Close();
                // Rows are taken only after the header line has been seen; once set, the flag
                // stays set for the rest of the output.
                bool inIpv4 = false;
                foreach (string line in output.Split('\n'))
                {
                    if (line.Contains("Network Destination")) { inIpv4 = true; continue; }
                    if (inIpv4 && !string.IsNullOrWhiteSpace(line))
                    {
                        string[] parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // Token 1 (the netmask) is skipped; tokens 2, 3 and 4 map to the Gateway,
                        // Interface and Metric columns. Lines with fewer than five tokens are
                        // ignored.
                        if (parts.Length >= 5) resultGrid.Rows.Add(parts[0], parts[2], parts[3], parts[4]);
                    }
                }
            }
            catch (Exception ex) { Log("Route failed: " + ex.Message); }
        }

        /// <summary>
        /// Finds a rough path MTU by sending don't-fragment echo requests from large payloads down
        /// to small ones and stopping at the first payload that gets through.
        /// </summary>
        private void MtuDiscover(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "1.1.1.1");
            if (string.IsNullOrEmpty(host)) return;
            SetGrid("Size", "Result");
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            // TTL 64 with DontFragment true, so an oversized packet fails instead of being split
            // along the way.
            System.Net.NetworkInformation.PingOptions opts = new System.Net.NetworkInformation.PingOptions(64, true);
            // Payloads tried are 1472, 1372 and so on down to 572: ten sizes, because 472 fails
            // the loop test. The result is therefore accurate only to within the 100-byte step.
            for (int size = 1472; size >= 500; size -= 100)
            {
                try
                {
                    byte[] buf = new byte[size];
                    var r = ping.Send(host, 1000, buf, opts);
                    // "+28" is the 20-byte IPv4 header plus the 8-byte ICMP header added to the
                    // payload.
                    resultGrid.Rows.Add(size + " (+28)", r.Status.ToString());
                    // Example: if 1472 succeeds, the log shows 1500. Rows from the catch branch
                    // show the bare size without "+28".
                    if (r.Status == System.Net.NetworkInformation.IPStatus.Success) { Log("Approx MTU path: " + (size + 28)); break; }
                }
                catch { resultGrid.Rows.Add(size.ToString(), "error"); }
            }
        }

        /// <summary>
        /// Sends one request to the URL and lists the status line and every response header.
        /// </summary>
        private void HttpHeaders(object sender, EventArgs e)
        {
            string url = Prompt("URL:", "https://example.com");
            if (string.IsNullOrEmpty(url)) return;
            SetGrid("Header", "Value");
            try
            {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // Redirects are not followed, so a 3xx response and its Location header are shown
                // as they are.
                req.AllowAutoRedirect = false;
                req.Timeout = 8000;
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                {
                    resultGrid.Rows.Add("Status", (int)resp.StatusCode + " " + resp.StatusDescription);
                    foreach (string key in resp.Headers.AllKeys)
                        resultGrid.Rows.Add(key, resp.Headers[key]);
                }
            }
            catch (System.Net.WebException ex)
            {
                // Error statuses such as 404 arrive as a WebException that still carries the
                // response, so its status and headers are listed the same way. Only failures with
                // no response at all, such as DNS or timeout errors, go to the log.
                if (ex.Response != null)
                {
                    var resp = (System.Net.HttpWebResponse)ex.Response;
                    resultGrid.Rows.Add("Status", (int)resp.StatusCode + " " + resp.StatusDescription);
                    foreach (string key in resp.Headers.AllKeys)
                        resultGrid.Rows.Add(key, resp.Headers[key]);
                    resp.Close();
                }
                else Log("HTTP failed: " + ex.Message);
            }
            catch (Exception ex) { Log("HTTP failed: " + ex.Message); }
        }

        /// <summary>
        /// Lists each adapter that is Up with its IPv4 byte counters and link speed; these counters
        /// are cumulative totals, so the numbers are a single snapshot, not a rate.
        /// </summary>
        private void BandwidthGraph(object sender, EventArgs e)
        {
            SetGrid("Adapter", "Sent", "Recv", "Rate");
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var stats = adapter.GetIPv4Statistics();
                // Speed is in bits per second and is divided as a whole number, so 100,000,000
                // shows as "100 Mbps link".
                resultGrid.Rows.Add(adapter.Name, FormatB(stats.BytesSent), FormatB(stats.BytesReceived), (adapter.Speed / 1000000) + " Mbps link");
            }
            Log("Snapshot only. Open Packet Stats for live rate.");
        }

        /// <summary>
        /// Turns a byte count into B, KB or MB with one decimal, using 1024-based steps.
        /// </summary>
        private string FormatB(long b)
        {
            // Limits are inclusive: 1536 gives "1.5 KB", and exactly 1048576 gives "1.0 MB".
            if (b >= 1048576) return ((double)b / 1048576).ToString("F1") + " MB";
            if (b >= 1024) return ((double)b / 1024).ToString("F1") + " KB";
            // Anything under 1024 stays in whole bytes, for example 900 gives "900 B".
            return b + " B";
        }

        private void WolHistory(object sender, EventArgs e)
        {
            SetGrid("Note");
            resultGrid.Rows.Add("WOL history is shown in the main status bar after each send.");
            resultGrid.Rows.Add("Last packet info is kept in the main window status line.");
        }

        /// <summary>
        /// Writes a fixed HTML page to the chosen file; cancelling the save dialog writes nothing.
        /// </summary>
        private void ExportHtml(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "HTML|*.html", FileName = "peers.html" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("<html><body><h2>Workgroup Peers</h2><table border=1>");
                sb.AppendLine("<tr><th>Host</th><th>WiFi</th><th>Eth</th><th>Down</th><th>Up</th></tr>");
                sb.AppendLine("</table></body></html>");
                File.WriteAllText(dlg.FileName, sb.ToString());
                Log("Saved " + dlg.FileName);
            }
        }

        /// <summary>
        /// Tries a TCP connect with a 3-second limit and, if it connects, reads whatever the
        /// service sends first. A port that is not a number ends the tool quietly.
        /// </summary>
        private void PortBanner(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "");
            string port = Prompt("Port:", "");
            int p;
            if (!int.TryParse(port, out p)) return;
            SetGrid("Result");
            try
            {
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    // BeginConnect plus WaitOne is used so the wait can be capped at 3 seconds;
                    // Connected is checked because the handle is also signalled when the attempt
                    // fails.
                    IAsyncResult ar = client.BeginConnect(host, p, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(3000) && client.Connected)
                    {
                        resultGrid.Rows.Add("Port " + p + " OPEN");
                        using (System.Net.Sockets.NetworkStream ns = client.GetStream())
                        {
                            // If the service sends nothing within 1.5 seconds, the read throws;
                            // the catch below logs the error while the "OPEN" row stays in the
                            // grid.
                            ns.ReadTimeout = 1500;
                            byte[] buf = new byte[512];
                            // A single read of at most 512 bytes, decoded as ASCII; longer banners
                            // are cut off.
                            int n = ns.Read(buf, 0, buf.Length);
                            if (n > 0) resultGrid.Rows.Add("Banner: " + System.Text.Encoding.ASCII.GetString(buf, 0, n));
                        }
                    }
                    else resultGrid.Rows.Add("Port " + p + " closed or filtered");
                }
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Shows every non-blank line of the Windows hosts file, read only.
        /// </summary>
        private void ViewHosts(object sender, EventArgs e)
        {
            SetGrid("Line");
            try
            {
                // The path is built from the windir environment variable, for example
                // C:\Windows\System32\drivers\etc\hosts.
                string path = Environment.GetEnvironmentVariable("windir") + "\\System32\\drivers\\etc\\hosts";
                foreach (string line in File.ReadAllLines(path))
                {
                    if (!string.IsNullOrWhiteSpace(line)) resultGrid.Rows.Add(line);
                }
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Lists certificates in the current user's personal store whose subject contains the
        /// entered text.
        /// </summary>
        private void CertSearch(object sender, EventArgs e)
        {
            string text = Prompt("Subject pattern:", "");
            if (string.IsNullOrEmpty(text)) return;
            SetGrid("Thumbprint", "Subject", "Expires");
            try
            {
                // The store is opened ReadOnly; nothing is added or removed.
                System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 c in store.Certificates)
                {
                    // The match is a case-insensitive substring test, so "corp" matches "CN=Corp
                    // Server".
                    if (c.Subject.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                        resultGrid.Rows.Add(c.Thumbprint, c.Subject, c.NotAfter.ToShortDateString());
                }
                store.Close();
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Lists personal-store certificates that expire within the given number of days, including
        /// ones already expired.
        /// </summary>
        private void BulkExpiry(object sender, EventArgs e)
        {
            string daysText = Prompt("Days:", "90");
            int days;
            // A non-numeric or cancelled answer falls back to 90, so this tool runs even when the
            // prompt is closed.
            if (!int.TryParse(daysText, out days)) days = 90;
            SetGrid("Days Left", "Subject", "Expires");
            try
            {
                System.Security.Cryptography.X509Certificates.X509Store store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 c in store.Certificates)
                {
                    // TimeSpan.Days truncates toward zero: a certificate due in 30.6 days shows
                    // 30, and one that expired 2.5 days ago shows -2. Negative values are always
                    // below the limit, so expired certificates are always listed.
                    int left = (c.NotAfter - DateTime.Now).Days;
                    if (left < days)
                        resultGrid.Rows.Add(left, c.Subject, c.NotAfter.ToShortDateString());
                }
                store.Close();
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Loads one certificate file and shows its main fields as Field/Value rows.
        /// </summary>
        private void CertText(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Certificates|*.cer;*.crt;*.pem;*.der|All|*.*" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                SetGrid("Field", "Value");
                try
                {
                    // The X509Certificate2 file constructor reads both DER and Base64 PEM
                    // certificate files; a file it cannot read ends up in the log.
                    var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(dlg.FileName);
                    resultGrid.Rows.Add("Subject", cert.Subject);
                    resultGrid.Rows.Add("Issuer", cert.Issuer);
                    resultGrid.Rows.Add("NotBefore", cert.NotBefore.ToString());
                    resultGrid.Rows.Add("NotAfter", cert.NotAfter.ToString());
                    resultGrid.Rows.Add("Thumbprint", cert.Thumbprint);
                    resultGrid.Rows.Add("Serial", cert.SerialNumber);
                    resultGrid.Rows.Add("Sig Alg", cert.SignatureAlgorithm.FriendlyName);
                    // Key size is read from the public key object; if that key type cannot be
                    // loaded, the exception stops the remaining rows and is logged.
                    resultGrid.Rows.Add("Key Size", cert.PublicKey.Key.KeySize + " bits");
                    resultGrid.Rows.Add("Version", cert.Version.ToString());
                }
                catch (Exception ex) { Log("Cert read failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Shows the SHA-256 and MD5 of a chosen file as lowercase hex without separators.
        /// </summary>
        private void FileHash(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "All files|*.*" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                SetGrid("Algorithm", "Hash");
                try
                {
                    // The whole file is read into memory once and both hashes are computed from
                    // the same bytes.
                    byte[] data = File.ReadAllBytes(dlg.FileName);
                    // BitConverter gives "AB-CD-..."; removing the dashes and lowercasing gives
                    // the common "abcd..." form.
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                        resultGrid.Rows.Add("SHA-256", BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant());
                    using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                        resultGrid.Rows.Add("MD5", BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant());
                    Log("Hashed " + dlg.FileName);
                }
                catch (Exception ex) { Log(ex.Message); }
            }
        }

        /// <summary>
        /// Scans a text file for PEM block headers and counts certificate blocks, without parsing
        /// any of them.
        /// </summary>
        private void PemInfo(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "PEM|*.pem;*.crt;*.cer|All|*.*" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                SetGrid("Info");
                try
                {
                    string text = File.ReadAllText(dlg.FileName);
                    if (text.Contains("BEGIN CERTIFICATE")) resultGrid.Rows.Add("Contains CERTIFICATE block");
                    if (text.Contains("BEGIN RSA PRIVATE KEY") || text.Contains("BEGIN PRIVATE KEY")) resultGrid.Rows.Add("Contains PRIVATE KEY block (handle carefully)");
                    if (text.Contains("BEGIN CERTIFICATE REQUEST")) resultGrid.Rows.Add("Contains CSR");
                    // Counts every occurrence of "BEGIN CERTIFICATE"; a "BEGIN CERTIFICATE
                    // REQUEST" header also matches that text.
                    int certs = 0;
                    int idx = 0;
                    // Each match moves the search start 10 characters past it so the same header
                    // is not found again, and the loop ends when IndexOf returns -1.
                    while ((idx = text.IndexOf("BEGIN CERTIFICATE", idx)) >= 0) { certs++; idx += 10; }
                    resultGrid.Rows.Add("Certificate blocks: " + certs);
                    resultGrid.Rows.Add("File size: " + new FileInfo(dlg.FileName).Length + " bytes");
                }
                catch (Exception ex) { Log(ex.Message); }
            }
        }

        /// <summary>
        /// Runs the openssl command-line client against host:port with SNI set to the host and
        /// lists every non-blank line of its output and error text.
        /// </summary>
        private void OpenSslClient(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "example.com");
            if (string.IsNullOrEmpty(host)) return;
            string port = Prompt("Port:", "443");
            int portNumber;
            // The host must be a name or address that Uri.CheckHostName recognises, and the port
            // must parse as an integer; otherwise nothing is started.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown || !int.TryParse(port, out portNumber)) { Log("Invalid host or port."); return; }
            SetGrid("Output");
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("openssl", "s_client -connect " + host + ":" + portNumber + " -servername " + host) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                var p = System.Diagnostics.Process.Start(psi);
                var outRead = p.StandardOutput.ReadToEndAsync();
                var errRead = p.StandardError.ReadToEndAsync();
                // Both streams are read in the background, so the 15-second limit covers the
                // whole run, and a full stderr pipe cannot stall openssl.
                if (!p.WaitForExit(15000)) { p.Kill(); p.Close(); Log("openssl timed out"); return; }
                // Result is read only after the process has exited, so these calls return without
                // waiting on a live pipe.
                string outp = outRead.Result;
                string err = errRead.Result;
                p.Close();
                string combined = outp + "\r\n" + err;
                foreach (string line in combined.Split('\n'))
                    if (!string.IsNullOrWhiteSpace(line)) resultGrid.Rows.Add(line.Trim());
                // The grid was cleared by SetGrid, so zero rows means openssl printed nothing at
                // all.
                if (resultGrid.Rows.Count == 0) Log("No output. Is openssl on PATH?");
            }
            catch (Exception ex) { Log("openssl not found or failed: " + ex.Message); resultGrid.Rows.Add("Tip: install OpenSSL or use the built-in TLS inspector instead."); }
        }

        /// <summary>
        /// Connects over TLS, builds the certificate chain locally from the server's leaf
        /// certificate, and lists it from leaf to root together with the negotiated protocol and
        /// cipher.
        /// </summary>
        private void FetchCertChain(object sender, EventArgs e)
        {
            string input = Prompt("Host or Host:Port", "example.com");
            if (string.IsNullOrEmpty(input)) return;
            string host = input; int port = 443;
            // Input is split at the last colon: "example.com:8443" gives port 8443, while
            // "example.com:" keeps the whole input as the host and uses port 443.
            int c = input.LastIndexOf(':');
            // A port that fails to parse becomes 0, and 0 or any negative value falls back to 443.
            if (c > 0 && c < input.Length - 1) { host = input.Substring(0, c); int.TryParse(input.Substring(c + 1), out port); if (port <= 0) port = 443; }
            SetGrid("Level", "Subject", "Issuer", "Expires", "Thumbprint");
            try
            {
                // The validation callback accepts every server certificate, so chains that would
                // fail validation are still shown.
                using (System.Net.Sockets.TcpClient cl = new System.Net.Sockets.TcpClient(host, port))
                using (System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(cl.GetStream(), false, (a, cert, chain, err) => true))
                {
                    ssl.AuthenticateAsClient(host);
                    // The chain is built on this machine from the leaf certificate alone, using
                    // the local stores; the result of Build is not checked, so a partial chain is
                    // still listed.
                    var builtChain = new System.Security.Cryptography.X509Certificates.X509Chain();
                    var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(ssl.RemoteCertificate);
                    builtChain.Build(leaf);
                    int i = 0;
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainElement el in builtChain.ChainElements)
                    {
                        var cer = el.Certificate;
                        // Element 0 is the leaf; later elements are numbered as "CA 1", "CA 2" and
                        // so on, in the order that X509Chain returns them.
                        resultGrid.Rows.Add(i == 0 ? "Leaf" : "CA " + i, cer.Subject, cer.Issuer, cer.NotAfter.ToShortDateString(), cer.Thumbprint);
                        i++;
                    }
                    // CipherStrength is the key strength in bits reported by SslStream.
                    Log("Protocol: " + ssl.SslProtocol + "  Cipher: " + ssl.CipherAlgorithm + " " + ssl.CipherStrength + " bits");
                }
            }
            catch (Exception ex) { Log("Failed to fetch chain: " + ex.Message); }
        }

        /// <summary>
        /// Resolves an entered address through the system resolver and lists the returned host name
        /// and addresses.
        /// </summary>
        private void ReverseDns(object sender, EventArgs e)
        {
            string ip = Prompt("IP address:", "");
            if (string.IsNullOrEmpty(ip)) return;
            SetGrid("Result");
            try
            {
                // Given an IP string, GetHostEntry performs a reverse lookup; given a name, it
                // resolves the name forward.
                var entry = System.Net.Dns.GetHostEntry(ip);
                resultGrid.Rows.Add(entry.HostName);
                foreach (System.Net.IPAddress a in entry.AddressList) resultGrid.Rows.Add(a.ToString());
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Resolves a name to addresses with the system resolver.
        /// </summary>
        private void DnsRecords(object sender, EventArgs e)
        {
            string name = Prompt("Name:", "");
            if (string.IsNullOrEmpty(name)) return;
            string type = Prompt("Type (A/AAAA/MX/TXT/NS):", "A");
            SetGrid("Type", "Value");
            try
            {
                var ips = System.Net.Dns.GetHostAddresses(name);
                // The entered record type is only written into the Type column; every row is an
                // address from the system resolver.
                foreach (System.Net.IPAddress a in ips) resultGrid.Rows.Add(type, a.ToString());
                Log("Basic resolution only (system DNS). Full MX/TXT needs external tool.");
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Resolves a name once with the system resolver and shows the result next to the first
        /// server entered.
        /// </summary>
        private void CompareDns(object sender, EventArgs e)
        {
            string name = Prompt("Name:", "");
            if (string.IsNullOrEmpty(name)) return;
            string s1 = Prompt("DNS server 1:", "1.1.1.1");
            Prompt("DNS server 2:", "8.8.8.8");
            SetGrid("Server", "Result");
            try
            {
                // Lists the first server and one system-resolver lookup; no query is sent to
                // either entered server.
                resultGrid.Rows.Add(s1, "(system resolver used for both in this build)");
                var ips = System.Net.Dns.GetHostAddresses(name);
                resultGrid.Rows.Add("Resolved", string.Join(", ", Array.ConvertAll(ips, x => x.ToString())));
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Pings a host a set number of times, one second per reply at most, and logs min, average,
        /// max and loss.
        /// </summary>
        private void ContPing(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "1.1.1.1");
            if (string.IsNullOrEmpty(host)) return;
            string countText = Prompt("Count:", "10");
            int count;
            if (!int.TryParse(countText, out count)) count = 10;
            SetGrid("Seq", "ms", "Status");
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            // Running totals over successful replies only; failed pings add to neither the sum nor
            // the min/max.
            long total = 0;
            int ok = 0;
            // long.MaxValue is a starting value that any real reply replaces; it is printed as 0
            // when no reply came back.
            long min = long.MaxValue;
            long max = 0;
            // As in the sweep, the buttons are off while the pings run.
            panel.Enabled = false;
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    var r = ping.Send(host, 1000);
                    if (r.Status == System.Net.NetworkInformation.IPStatus.Success) { ok++; total += r.RoundtripTime; if (r.RoundtripTime < min) min = r.RoundtripTime; if (r.RoundtripTime > max) max = r.RoundtripTime; resultGrid.Rows.Add(i, r.RoundtripTime, "OK"); }
                    else resultGrid.Rows.Add(i, "", r.Status.ToString());
                }
                catch { resultGrid.Rows.Add(i, "", "error"); }
                // Same as the sweep: keeps the window painting between synchronous pings, up to 1
                // s each, and ends the job if the window was closed.
                Application.DoEvents();
                if (IsDisposed) return;
            }
            panel.Enabled = true;
            // Average over successful replies only, for example replies of 10, 20 and 30 ms give
            // 20.0; with no replies it is 0.
            double avg = ok > 0 ? (double)total / ok : 0;
            // Example: count 10 and 7 replies gives 30.0% loss; a count of 0 shows 0.
            double loss = count > 0 ? ((double)(count - ok) * 100 / count) : 0;
            // Example log line: "min 10 / avg 20.0 / max 30 / loss 70.0%" for 3 replies out of 10.
            Log(string.Format("min {0} / avg {1:F1} / max {2} / loss {3:F1}%", min == long.MaxValue ? 0 : min, avg, max, loss));
        }

        /// <summary>
        /// Measures how long a TCP connect takes, with a 5-second limit.
        /// </summary>
        private void TcpTiming(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "");
            string portText = Prompt("Port:", "443");
            int port;
            if (!int.TryParse(portText, out port)) return;
            SetGrid("Result");
            try
            {
                // The stopwatch starts before the socket is created, so the time includes name
                // resolution as well as the handshake.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(host, port, null, null);
                    // A refusal and a timeout both end up in the else branch; a connect exception
                    // raised inside the attempt is not thrown here.
                    if (ar.AsyncWaitHandle.WaitOne(5000) && client.Connected)
                    {
                        sw.Stop();
                        resultGrid.Rows.Add("Connected in " + sw.ElapsedMilliseconds + " ms");
                    }
                    else resultGrid.Rows.Add("Timeout or refused");
                }
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Follows HTTP redirects one hop at a time, at most 10 requests, and lists each status and
        /// Location.
        /// </summary>
        private void RedirectChain(object sender, EventArgs e)
        {
            string url = Prompt("URL:", "http://example.com");
            if (string.IsNullOrEmpty(url)) return;
            SetGrid("Step", "Status", "Location");
            // The loop ends after 10 steps, on an empty URL, or through the breaks below when a
            // response is not a redirect.
            for (int step = 0; !string.IsNullOrEmpty(url) && step < 10; step++)
            {
                try
                {
                    System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    req.AllowAutoRedirect = false;
                    req.Timeout = 8000;
                    using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse())
                    {
                        // A missing Location header becomes an empty string, which stops the
                        // chain.
                        string loc = resp.Headers["Location"] ?? "";
                        resultGrid.Rows.Add(step, (int)resp.StatusCode, loc);
                        if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400 && !string.IsNullOrEmpty(loc)) url = new Uri(new Uri(url), loc).ToString();
                        else break;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // Error responses still carry headers; if one has a Location, it is followed
                    // regardless of its status code.
                    if (ex.Response != null)
                    {
                        var resp = (System.Net.HttpWebResponse)ex.Response;
                        string loc = resp.Headers["Location"] ?? "";
                        resultGrid.Rows.Add(step, (int)resp.StatusCode, loc);
                        resp.Close();
                        // The response is closed before the next request so its connection is
                        // released.
                        if (!string.IsNullOrEmpty(loc)) url = new Uri(new Uri(url), loc).ToString(); else break;
                    }
                    else { Log(ex.Message); break; }
                }
            }
        }

        /// <summary>
        /// Lists every address the host resolves to with its family, so IPv6 support shows as
        /// InterNetworkV6 rows.
        /// </summary>
        private void Ipv6Check(object sender, EventArgs e)
        {
            string host = Prompt("Host:", "google.com");
            if (string.IsNullOrEmpty(host)) return;
            SetGrid("Address", "Family");
            try
            {
                // Both IPv4 (InterNetwork) and IPv6 addresses are returned, in the resolver's
                // order.
                foreach (System.Net.IPAddress a in System.Net.Dns.GetHostAddresses(host))
                    resultGrid.Rows.Add(a.ToString(), a.AddressFamily.ToString());
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Lists this machine's active TCP connections followed by its TCP listening sockets.
        /// </summary>
        private void Endpoints(object sender, EventArgs e)
        {
            SetGrid("Proto", "Local", "Remote", "State");
            try
            {
                var props = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
                // Connections come first with their TCP state; listeners follow with an empty
                // Remote column.
                foreach (System.Net.NetworkInformation.TcpConnectionInformation c in props.GetActiveTcpConnections())
                    resultGrid.Rows.Add("TCP", c.LocalEndPoint, c.RemoteEndPoint, c.State);
                foreach (System.Net.IPEndPoint ep in props.GetActiveTcpListeners())
                    resultGrid.Rows.Add("TCP-Listen", ep, "", "Listen");
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Shows which proxy the system default settings would use for a sample HTTPS address and
        /// whether that address bypasses it.
        /// </summary>
        private void ProxySettings(object sender, EventArgs e)
        {
            SetGrid("Setting", "Value");
            try
            {
                // DefaultWebProxy may be null, and both rows handle that case.
                System.Net.IWebProxy p = System.Net.WebRequest.DefaultWebProxy;
                resultGrid.Rows.Add("Default proxy", p == null ? "(none)" : p.GetProxy(new Uri("https://example.com")).ToString());
                resultGrid.Rows.Add("Bypass", p == null ? "" : p.IsBypassed(new Uri("https://example.com")) ? "yes" : "no");
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Lists only 802.11 adapters with their status and link speed in whole Mbps.
        /// </summary>
        private void WifiInfo(object sender, EventArgs e)
        {
            SetGrid("Adapter", "Type", "Status", "Speed");
            foreach (System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    resultGrid.Rows.Add(n.Name, "Wi-Fi", n.OperationalStatus, (n.Speed / 1000000) + " Mbps");
            }
            // SetGrid emptied the grid first, so zero rows means no wireless adapter was found.
            if (resultGrid.Rows.Count == 0) resultGrid.Rows.Add("(no Wi-Fi adapters found)", "", "", "");
        }

        /// <summary>
        /// Reads the current power status once and shows the charge, charging state and mains
        /// state.
        /// </summary>
        private void BatteryInfo(object sender, EventArgs e)
        {
            SetGrid("Item", "Value");
            System.Windows.Forms.PowerStatus ps = System.Windows.Forms.SystemInformation.PowerStatus;
            // BatteryLifePercent is a fraction from 0 to 1, so 0.85 is shown as "85".
            resultGrid.Rows.Add("Battery %", (ps.BatteryLifePercent * 100).ToString("F0"));
            resultGrid.Rows.Add("Charge status", ps.BatteryChargeStatus.ToString());
            resultGrid.Rows.Add("Power line", ps.PowerLineStatus.ToString());
        }

        /// <summary>
        /// Connects over TLS and saves the server's own certificate as a PEM file named after the
        /// host.
        /// </summary>
        private void ExportChainPem(object sender, EventArgs e)
        {
            string input = Prompt("Host or Host:Port", "example.com");
            if (string.IsNullOrEmpty(input)) return;
            string host = input; int port = 443;
            int c = input.LastIndexOf(':');
            // Same host:port split as in the chain tool: text after the last colon must parse to a
            // positive number, or port 443 is used.
            if (c > 0) { host = input.Substring(0, c); int.TryParse(input.Substring(c + 1), out port); if (port <= 0) port = 443; }
            try
            {
                using (System.Net.Sockets.TcpClient cl = new System.Net.Sockets.TcpClient(host, port))
                using (System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(cl.GetStream(), false, (a, cert, chain, err) => true))
                {
                    ssl.AuthenticateAsClient(host);
                    // Only the leaf certificate is exported; no chain is built here.
                    var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(ssl.RemoteCertificate);
                    // Base64 with InsertLineBreaks wraps every 76 characters, and the standard
                    // BEGIN/END CERTIFICATE lines are added around it.
                    string pem = "-----BEGIN CERTIFICATE-----\r\n" + Convert.ToBase64String(leaf.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) + "\r\n-----END CERTIFICATE-----\r\n";
                    using (SaveFileDialog dlg = new SaveFileDialog { Filter = "PEM|*.pem", FileName = host + ".pem" })
                    {
                        if (dlg.ShowDialog() == DialogResult.OK) { File.WriteAllText(dlg.FileName, pem); Log("Saved " + dlg.FileName); }
                    }
                }
            }
            catch (Exception ex) { Log(ex.Message); }
        }

        /// <summary>
        /// Shows a small modal dialog with one text box and an OK button and returns the trimmed
        /// text, or "" when the dialog is closed any other way.
        /// </summary>
        private string Prompt(string label, string def = "")
        {
            using (Form dlg = new Form { Text = label, Size = new Size(360, 120), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = this.BackColor, ForeColor = this.ForeColor })
            {
                TextBox tb = new TextBox { Location = new Point(12, 12), Width = 320, Text = def };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(250, 44) };
                dlg.Controls.AddRange(new Control[] { tb, ok });
                dlg.AcceptButton = ok;
                // Enter triggers OK through AcceptButton; closing the window returns "", which
                // most callers treat as a cancel.
                return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text.Trim() : "";
            }
        }
    }
}
