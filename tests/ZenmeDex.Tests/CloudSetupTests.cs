/*
 * Tests cloud setup against local addresses: whether the API base URL is normalized or refused,
 * whether product pull and push stop before the network when no licence has been confirmed,
 * whether a failed member login leaves the licence settings unchanged, and whether the setup
 * wizard's local path replaces the seeded administrator. Network checks use loopback addresses.
 * One test binds a listener to a free port that serves only as a tripwire, and another points at a
 * port where nothing is expected to answer. Async client calls are run through Task.Run and read
 * with Result.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public class CloudSetupTests
    {
        [Fact]
        public void ApiBaseUrlIsNormalizedOrRefused()
        {
            // Per these assertions, surrounding spaces and a trailing slash are dropped, and a
            // bare host gets https.
            Assert.True(CloudSyncClient.TryNormalizeApiBaseUrl("  pos.example.com/ ", out var url, out _));
            Assert.Equal("https://pos.example.com", url);
            // An explicit http scheme and port are kept; only the trailing slash goes.
            Assert.True(CloudSyncClient.TryNormalizeApiBaseUrl("http://127.0.0.1:9/", out url, out _));
            Assert.Equal("http://127.0.0.1:9", url);
            // Every input here must fail with a non-blank message; passing bad as the assertion
            // message names the input that broke.
            foreach (var bad in new[] { "", "   ", "ftp://pos.example.com", "http://", "https://bad host" })
            {
                Assert.False(CloudSyncClient.TryNormalizeApiBaseUrl(bad, out url, out var message), bad);
                Assert.False(string.IsNullOrWhiteSpace(message));
            }
        }

        [Fact]
        public void PullAndPushRefuseWithoutUsableLicenseAndSendNothing()
        {
            TestDb.Fresh();
            // Port 0 takes a free loopback port; nothing ever accepts on it, so any connection the
            // client opens stays pending and fails the Pending check below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Db.Set("cloud_api_url", "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                // An identity without an active status from the service is not enough.
                Db.Set("cloud_license_key", "LIC-1"); Db.Set("cloud_company_code", "C1");
                // A dirty row under the same key gives push something to send, so the final dirty
                // check can show it was not treated as synced.
                Db.Execute("INSERT INTO client_products(license_key,barcode,price,dirty) VALUES('LIC-1','869001',5,1)");
                // Key and company code alone must not open sync; the guard has to refuse before
                // either call runs.
                Assert.False(LicenseGuard.CloudSyncAllowed());

                // Task.Run moves the async call off the test thread, so its awaits do not try to
                // resume on a thread that Result is blocking.
                string pull = Task.Run(() => CloudSyncClient.PullProductsAsync()).Result;
                string push = Task.Run(() => CloudSyncClient.PushDirtyClientProductsAsync()).Result;

                // Case-insensitive, so a message starting with "Lisans" also passes.
                Assert.Contains("lisans", pull, System.StringComparison.OrdinalIgnoreCase);
                Assert.Contains("lisans", push, System.StringComparison.OrdinalIgnoreCase);
                // No connection attempt reached the tripwire listener, so nothing was sent.
                Assert.False(listener.Pending());
                // No pull or push time was recorded, and the row keeps dirty = 1.
                Assert.Equal("", Db.Setting("cloud_last_pull"));
                Assert.Equal("", Db.Setting("cloud_last_push"));
                Assert.Equal(1, Db.ScalarInt("SELECT dirty FROM client_products WHERE barcode='869001'"));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void MemberLoginWhereNothingListensReturnsMessageAndRecordsNoLicense()
        {
            TestDb.Fresh();
            // The test expects no service to answer at this address, so the login has to fail on
            // the connection itself.
            Db.Set("cloud_api_url", "http://127.0.0.1:9");

            CloudMemberLoginResult result = Task.Run(() => CloudSyncClient.MemberLoginAsync("owner@example.com", "secret1")).Result;

            Assert.False(result.Success);
            Assert.False(result.Active);
            Assert.Equal("", result.LicenseKey);
            Assert.False(string.IsNullOrWhiteSpace(result.Message));
            // A connection failure must not be worded as the service's auth_error (wrong password)
            // answer.
            Assert.DoesNotContain("auth_error", result.Message);
            Assert.Equal("", Db.Setting("cloud_license_key"));
            Assert.Equal("", Db.Setting("cloud_member_username"));
            // Licence state stays as the fresh database left it: no key, no member name, status
            // "pending", and neither usable nor limited mode.
            Assert.Equal("pending", Db.Setting("license_status"));
            Assert.False(LicenseGuard.HasUsableLicense());
            Assert.False(LicenseGuard.IsLimitedMode());
            // Rows[0][0] takes the first logged member_login row, so at least one must exist, and
            // its status must be "error".
            Assert.Equal("error", Db.Table("SELECT status FROM cloud_sync_logs WHERE sync_type='member_login'").Rows[0][0]);
        }

        [Fact]
        public void LocalSetupThroughTheWizardReplacesTheSeededAdministrator()
        {
            TestDb.Fresh();
            Db.Execute("INSERT INTO products(barcode,name,price) VALUES('111','Eski ürün',1)");
            using var wizard = new SetupWizardForm();
            wizard.Show();
            // Controls.Find with true searches the whole control tree; Single fails the test if
            // the name is missing or used twice.
            T Find<T>(string name) where T : Control => (T)wizard.Controls.Find(name, true).Single();
            var save = Find<Button>("localSetup");

            Find<TextBox>("company").Text = "Deneme Market";
            Find<TextBox>("adminCode").Text = "55";
            Find<TextBox>("adminName").Text = "Ayşe";
            Find<TextBox>("adminPass").Text = "yeni1234";
            // The repeat field is still empty here, so the save must be refused with a message
            // about the password (parola) and setup left unfinished.
            var seen = Modals.CloseWhile(() => save.PerformClick());
            Assert.Contains(seen, s => s.Contains("parola", System.StringComparison.OrdinalIgnoreCase));

            Find<TextBox>("adminPass2").Text = "baska999";
            seen = Modals.CloseWhile(() => save.PerformClick());
            Assert.Contains(seen, s => s.Contains("Parolalar aynı değil"));
            Assert.False(Db.SetupCompleted());

            Find<TextBox>("adminPass2").Text = "yeni1234";
            // Ticking emptyDb is what the product count of 0 below depends on; the row inserted at
            // the start must be gone.
            Find<CheckBox>("emptyDb").Checked = true;
            seen = Modals.CloseWhile(() => save.PerformClick());

            Assert.Empty(seen);
            Assert.Equal(DialogResult.OK, wizard.DialogResult);
            Assert.Equal("1", Db.Setting("setup_completed"));
            Assert.Equal("local", Db.Setting("setup_mode"));
            Assert.Equal("Deneme Market", Db.Setting("company"));
            Assert.Equal("55", Db.Setting("setup_auto_login_username"));
            // The auto-login password is read back through SecretSetting and must equal what was
            // typed.
            Assert.Equal("yeni1234", Db.SecretSetting("setup_auto_login_password"));
            Assert.Equal("1", Db.Setting("setup_auto_open_main"));
            Assert.Equal(0, Db.ScalarInt("SELECT COUNT(*) FROM products"));
            // Neither the seeded 12/1234 administrator nor the new code with the old password may
            // log in; only 55 with the new password does.
            Assert.False(Db.Login("55", "1234", "admin"));
            Assert.False(Db.Login("12", "1234", "admin"));
            Assert.True(Db.Login("55", "yeni1234", "admin"));
            Assert.Equal("1", Db.Setting("current_user_id"));
            Assert.Equal("Ayşe", Db.Setting("current_user_name"));
        }
    }
}
