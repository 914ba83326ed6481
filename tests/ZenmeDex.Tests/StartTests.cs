/*
 * Checks that the seeded administrator can log in and that logging in records the user, role and
 * permission settings. It then shows the main window and confirms that reopening a page disposes
 * the page it replaces. A second test fixes the rules of PasswordHasher: salted hashes, plain
 * stored values that still verify but need an upgrade, and secrets stored with an $ENC$ prefix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public class StartTests
    {
        [Fact]
        public void SeededAdministratorLogsInAndOpensTheMainWindow()
        {
            TestDb.Fresh();
            Assert.False(Db.Login("12", "wrong", "admin"));
            // A correct password under any other user number is refused.
            Assert.False(Db.Login("100", "1234", "admin"));
            Assert.True(Db.Login("12", "1234", "admin"));
            Assert.Equal("1", Db.Setting("current_user_id"));
            Assert.Equal("admin", Db.Setting("current_user_role"));
            Assert.Equal("1", Db.Setting("current_perm_can_settings"));
            Db.Set("update_api_url", "http://127.0.0.1:9/api/update_check.php");
            using var main = new MainForm();
            // DoEvents lets the window finish loading, so the first dashboard exists.
            main.Show(); Application.DoEvents();
            // Opening a page again disposes the page that it replaces.
            var first = All(main).OfType<DashboardPage>().Single();
            // The button is matched by its text ending, since its text may carry a prefix.
            All(main).OfType<Button>().First(b => b.Text.EndsWith("Ana Panel")).PerformClick();
            Assert.True(first.IsDisposed);
            Assert.False(All(main).OfType<DashboardPage>().Single().IsDisposed);
        }

        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void PasswordHasherRules()
        {
            TestDb.Fresh();
            var h1 = PasswordHasher.Hash("s3cret");
            Assert.True(PasswordHasher.Verify("s3cret", h1));
            Assert.False(PasswordHasher.Verify("other", h1));
            // Two hashes of one password differ, so each hash carries its own salt.
            Assert.NotEqual(h1, PasswordHasher.Hash("s3cret"));
            Assert.False(PasswordHasher.NeedsUpgrade(h1));
            // A stored value that is not a hash is compared as plain text, and NeedsUpgrade flags
            // it.
            Assert.True(PasswordHasher.Verify("plain", "plain"));
            Assert.True(PasswordHasher.NeedsUpgrade("plain"));

            var secret = PasswordHasher.ProtectSecret("token-1");
            Assert.StartsWith("$ENC$", secret);
            Assert.Equal("token-1", PasswordHasher.UnprotectSecret(secret));
            // An empty secret stays empty and gets no prefix.
            Assert.Equal("", PasswordHasher.ProtectSecret(""));

            Db.Set("cloud_token", "plain-token");
            Assert.Equal("plain-token", Db.SecretSetting("cloud_token"));
            // Db.Set encrypts the token on the way in, and SecretSetting decrypts it on the way
            // out.
            Assert.StartsWith("$ENC$", Db.Setting("cloud_token"));
        }
    }
}
