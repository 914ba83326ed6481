using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using StandIn;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    /// <summary>The program's own code against the stand-ins in stubs/, each started here on a free loopback port.</summary>
    public class StandInTests
    {
        [Fact]
        public void UpdateCenterCheckOffersTheStandInsVersionAndHash()
        {
            TestDb.Fresh();
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "standin-update-folder")).FullName;
            File.WriteAllText(Path.Combine(dir, "ZenmeDex.exe"), "program");
            using var server = new StandInServer();
            // Port 0 lets the system pick a free port, which BaseUrl then reports.
            server.Start(0, null, dir, "99.1.0");
            // A loopback address is accepted over plain HTTP, unlike the outside address tried at
            // the end of this test.
            Db.Set("update_api_url", server.BaseUrl + "/api/update_check.php");

            // Kontrol Et runs AutoUpdater.GetUpdateInfoAsync; its answer is shown once the test pumps the messages.
            using var form = new UpdateCenterForm();
            form.Show();
            All(form).OfType<Button>().Single(b => b.Text == "Kontrol Et").PerformClick();
            var notes = All(form).OfType<TextBox>().Single();
            WaitFor(() => notes.Text.Contains("Dosya dogrulama: " + server.UpdateSha256));
            Assert.Contains(All(form), c => c is Label && c.Text == "99.1.0");
            Assert.Contains("Durum: Yeni sürüm kurulabilir.", notes.Text);
            // The stand-in's download serves the zip whose hash it announced.
            using (var web = new System.Net.WebClient())
            using (var sha = SHA256.Create())
                Assert.Equal(server.UpdateSha256, Hex(sha.ComputeHash(web.DownloadData(server.BaseUrl + "/download/update.zip"))));

            // Kontrol Et ve Kur installs nothing from a feed that gives no SHA-256.
            server.AnnounceHash = false;
            bool answered = false;
            // The action clicks and then waits for answered, so CloseWhile returns only after the
            // follow-up message has appeared and been captured.
            var install = Modals.CloseWhile(() => { All(form).OfType<Button>().Single(b => b.Text == "Kontrol Et ve Kur").PerformClick(); WaitFor(() => answered); }, f =>
            {
                // Answering Yes to this confirmation closes it through DialogResult, and returning
                // true keeps CloseWhile from closing it a second time.
                if (f.Text == "SYMENEX POS Guvenli Guncelleme") { f.DialogResult = DialogResult.Yes; return true; }
                // Any other modal is taken as the answer and is closed by CloseWhile, and its text
                // lands in install.
                answered = true; return false;
            });
            Assert.Contains(install, s => s.Contains("SHA256 yok"));
            // An update address on plain HTTP is refused unless it is on this machine.
            Db.Set("update_api_url", "http://updates.example/api/update_check.php");
            // The task is polled rather than awaited, because the test method is synchronous and
            // WaitFor keeps messages flowing; its InvalidOperationException shows up wrapped in
            // the task's AggregateException.
            var refused = AutoUpdater.GetUpdateInfoAsync();
            WaitFor(() => refused.IsCompleted);
            Assert.IsType<System.InvalidOperationException>(refused.Exception?.InnerException);
        }

        [Fact]
        public async Task MemberLoginIsRefusedAndTheLicenceStaysLocked()
        {
            TestDb.Fresh();
            using var server = new StandInServer();
            var seen = new ConcurrentQueue<string>();
            server.Log = seen.Enqueue;
            server.Start(0);
            Db.Set("cloud_api_url", server.BaseUrl);

            var login = await CloudSyncClient.MemberLoginAsync("owner@example.com", "secret");
            Assert.False(login.Success);
            Assert.Contains("auth_error", login.Message);
            // A refused login leaves the key as an empty string, not null.
            Assert.Equal("", login.LicenseKey);
            // A key and a company code typed in by hand make no difference: the licence answers refuse too.
            Db.Set("cloud_license_key", "TYPED-KEY");
            Db.Set("cloud_company_code", "TYPED");
            await CloudSyncClient.LicenseCheckAsync();
            await CloudSyncClient.RefreshProvisionAsync();
            // The request got a 200 status, so the refusal comes from the answer's content and not
            // from a transport failure.
            Assert.Contains(seen, l => l.StartsWith("POST /api/license_check.php -> 200"));
            Assert.Equal("locked", LicenseGuard.AccessMode);
            Assert.False(LicenseGuard.IsLimitedMode());
            // No token was stored; the "" default is returned when the secret setting is absent or
            // empty.
            Assert.Equal("", Db.SecretSetting("cloud_token", ""));
        }

        [Fact]
        public async Task FiscalBridgeReachesTheRestReceiverAndSendsTheQueue()
        {
            TestDb.Fresh();
            using var server = new StandInServer();
            server.Start(0);
            Db.Set("fiscal_connection", "REST API");
            Db.Set("fiscal_api_url", server.BaseUrl + "/fiscal");

            var test = await FiscalBridge.TestAsync();
            Assert.True(test.Success, test.Message);
            Assert.Contains("\"document_no\":1", test.Response);
            Assert.Contains("connection_test", server.FiscalPayloads.Single());
            Db.Set("fiscal_brand", "Beko");
            // The success message names the brand that is set. This call is document 2.
            Assert.Equal("Beko API bağlantısı başarılı.", (await FiscalBridge.TestAsync()).Message);

            Queue("S-1", "{\"sale_no\":\"S-1\"}");
            Queue("S-2", "{\"sale_no\":\"S-2\"}");
            Queue("S-3", "not json");
            // With fiscal_auto_send unset, processing leaves every queued row pending.
            await FiscalBridge.ProcessPendingAsync();
            Assert.Equal("pending,pending,pending", Statuses());
            Db.Set("fiscal_auto_send", "1");
            await FiscalBridge.ProcessPendingAsync();
            // The rows come back ordered by id, that is in queueing order, and only the payload
            // that is not JSON ends as error.
            Assert.Equal("sent,sent,error", Statuses());
            // The numbering goes on from the two tests: S-1 gets 3, so S-2 gets 4.
            Assert.Contains("\"document_no\":4", Db.Table("SELECT response FROM fiscal_queue WHERE sale_no='S-2'").Rows[0][0].ToString());
        }

        [Fact]
        public async Task FiscalBridgeReachesTheTcpReceiver()
        {
            TestDb.Fresh();
            using var server = new StandInServer();
            // The second 0 also lets the system pick the port of the TCP receiver, which is read
            // back as TcpPort.
            server.Start(0, 0);
            Db.Set("fiscal_connection", "TCP/IP");
            // For TCP the address setting holds only the host, and the port sits in fiscal_port.
            Db.Set("fiscal_api_url", "127.0.0.1");
            Db.Set("fiscal_port", server.TcpPort.ToString());

            var test = await FiscalBridge.TestAsync();
            Assert.True(test.Success, test.Message);
            // The test does not assume the payload is already recorded when TestAsync returns, so
            // it polls the count.
            WaitFor(() => server.FiscalPayloads.Count == 1);
            Assert.Contains("connection_test", server.FiscalPayloads.Single());
        }

        [Fact]
        public async Task BekoUsbScanAndBridgeRunThroughTheScripts()
        {
            TestDb.Fresh();
            var bin = Path.Combine(RepoRoot(), "stubs", "bin");
            var path = System.Environment.GetEnvironmentVariable("PATH");
            // Putting stubs/bin first on PATH makes its scripts run in place of the tools the
            // integration calls.
            System.Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                // With no device chosen, a phone listed alone is not taken for the register.
                var phone = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenmedex-phone-bin")).FullName;
                // A shell script named powershell.exe prints one pipe-separated device line; chmod
                // makes it runnable.
                File.WriteAllText(Path.Combine(phone, "powershell.exe"), "#!/bin/sh\necho 'Galaxy Android ADB Interface|USB\\VID_04E8&PID_6860\\R58N|'\n");
                Process.Start("chmod", "+x " + Path.Combine(phone, "powershell.exe")).WaitForExit();
                // This PATH holds the phone folder but not stubs/bin, so only that one device is
                // listed.
                System.Environment.SetEnvironmentVariable("PATH", phone + Path.PathSeparator + path);
                Assert.Null(BekoIntegration.FindConfiguredOrFirst());
                System.Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                // With stubs/bin back in front, exactly one device is found, on COM7.
                var device = BekoIntegration.DiscoverUsbDevices().Single();
                Assert.Equal("COM7", device.ComPort);
                Db.Set("fiscal_brand", "Beko");
                Db.Set("fiscal_connection", "USB");
                Db.Set("beko_usb_bridge_path", Path.Combine(bin, "beko-usb-bridge"));
                var test = await FiscalBridge.TestAsync();
                Assert.True(test.Success, test.Message);
                // A successful USB test stores the PnP id of the device it used.
                Assert.Equal(device.PnpId, Db.Setting("beko_usb_pnp_id"));
                Assert.False((await new BekoUsbFiscalAdapter().SendAsync("not json")).Success);
            }
            finally { System.Environment.SetEnvironmentVariable("PATH", path); }
        }

        /// <summary>
        /// The status is not set here, so new rows take the table's default, which the REST test
        /// sees as pending.
        /// </summary>
        static void Queue(string saleNo, string payload)
        {
            using var c = Db.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "INSERT INTO fiscal_queue(sale_no,document_type,payload) VALUES(@no,'receipt',@p)";
            cmd.Parameters.AddWithValue("@no", saleNo);
            cmd.Parameters.AddWithValue("@p", payload);
            cmd.ExecuteNonQuery();
        }

        static string Statuses() => string.Join(",", Db.Table("SELECT status FROM fiscal_queue ORDER BY id").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));

        /// <summary>
        /// Yields every descendant control depth-first, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// BitConverter gives "AB-01" for {0xAB, 0x01}; dropping dashes and lowering the case gives
        /// "ab01".
        /// </summary>
        static string Hex(byte[] bytes) => System.BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        static void WaitFor(System.Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 20 ms for at most 20 seconds, calling DoEvents so timers, clicks and
            // awaited continuations on this thread keep running.
            while (!done() && clock.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(done(), "timed out");
        }

        static string RepoRoot()
        {
            var dir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
