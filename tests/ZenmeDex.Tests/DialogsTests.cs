/*
 * Drives dialog forms through their visible controls and checks what they save and which messages
 * they show. Buttons and labels are found by their displayed text, and Field takes the input
 * sitting one column right of a label in its TableLayoutPanel. Click runs a button inside
 * Modals.CloseWhile and joins the texts it collects into one string, so a single Assert.Contains
 * checks every message. ClickAndWait does the same for handlers that await, pumping messages until
 * a message box has appeared. The tests cover password change, receipt design and the printed
 * receipt, and the fiscal wizard's adapter choice, connection test, queue send and USB scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ZenmeDex;

namespace ZenmeDex.Tests
{
    public class DialogsTests
    {
        /// <summary>
        /// Depth-first over the whole tree, each control before its children, so controls in nested
        /// panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        /// <summary>
        /// First throws if no button carries exactly this text, which fails the test at the lookup.
        /// </summary>
        static Button Button(Form f, string text) => All(f).OfType<Button>().First(b => b.Text == text);

        /// <summary>The input that sits right of a label in the same layout row.</summary>
        static T Field<T>(Form f, string label) where T : Control
        {
            var l = All(f).OfType<Label>().First(x => x.Text == label);
            // The cast throws unless the label sits directly in a TableLayoutPanel.
            var p = (TableLayoutPanel)l.Parent;
            var pos = p.GetPositionFromControl(l);
            // Same row, next column; for example, a label at column 0, row 2 gives the control at
            // column 1, row 2.
            return (T)p.GetControlFromPosition(pos.Column + 1, pos.Row);
        }

        static string Click(Form f, string button) => string.Join("\n", Modals.CloseWhile(() => Button(f, button).PerformClick()));

        /// <summary>Clicks a button whose handler awaits, and pumps messages until its MessageBox has come and gone.</summary>
        static string ClickAndWait(Form f, string button)
        {
            bool shown = false;
            var seen = Modals.CloseWhile(() =>
            {
                // PerformClick returns once the handler reaches its first await, so the rest of
                // the handler runs only while messages are pumped.
                Button(f, button).PerformClick();
                var end = DateTime.Now.AddSeconds(40);
                // The loop pumps messages every 10 ms until the callback given to CloseWhile has
                // set shown, or 40 seconds have passed.
                while (!shown && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            }, _ => { shown = true; return false; });
            return string.Join("\n", seen);
        }

        [Fact]
        public void ChangePasswordFormRefusesBadInputAndChangesThePassword()
        {
            TestDb.Fresh();
            // The seeded administrator 12/1234 must log in before the form opens; the form then
            // changes this user's password.
            Assert.True(Db.Login("12", "1234", "admin"));
            using var form = new ChangePasswordForm();
            form.Show();
            string Save(string current, string next, string again)
            {
                Field<TextBox>(form, "Mevcut Şifre").Text = current;
                Field<TextBox>(form, "Yeni Şifre").Text = next;
                Field<TextBox>(form, "Yeni Şifre (Tekrar)").Text = again;
                return Click(form, "KAYDET");
            }

            // Refusals are checked one at a time: repeat mismatch, wrong current password, and a
            // new password under 8 characters.
            Assert.Contains("birbirini tutmuyor", Save("1234", "yeni12345", "yeni12346"));
            Assert.Contains("Mevcut şifre yanlış", Save("9999", "yeni12345", "yeni12345"));
            Assert.Contains("en az 8 karakter", Save("1234", "a1", "a1"));
            // After the refusals the form is still open and the old password still works.
            Assert.True(form.Visible);
            Assert.True(Db.Login("12", "1234", "admin"));

            Assert.Contains("değiştirildi", Save("1234", "yeni12345", "yeni12345"));
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.False(Db.Login("12", "1234", "admin"));
            Assert.True(Db.Login("12", "yeni12345", "admin"));
        }

        [Fact]
        public void ReceiptDesignerSettingsChangeTheReceiptText()
        {
            TestDb.Fresh();
            // The phone is set so the preview has a "Tel:" line that the later setting can remove,
            // and auto print is turned on; the preview must still yield only one window.
            Db.Set("company_phone", "0212 555 00 00");
            Db.Set("auto_receipt_print", "1");
            using (var form = new ReceiptDesignerForm())
            {
                form.Show();
                // The preview is a ReceiptForm of a sample sale that does not print on show: one window only.
                var preview = Modals.CloseWhile(() => Button(form, "ÖNİZLE").PerformClick());
                // Assert.Single checks that exactly one window appeared and returns its text for
                // the next checks.
                Assert.StartsWith("Kurumsal Fiş Önizleme", Assert.Single(preview));
                Assert.Contains("Tel: 0212 555 00 00", preview[0]);
                Assert.Contains("Bu çıktı bilgi fişidir.", preview[0]);

                All(form).OfType<CheckBox>().First(c => c.Text == "Telefon").Checked = false;
                Field<TextBox>(form, "Yasal Not").Text = "Yasal not denemesi";
                Field<ComboBox>(form, "Kağıt (mm)").SelectedItem = "80";
                Field<ComboBox>(form, "Belge Türü").SelectedIndex = 1;
                // The settings take effect only through this save; the asserts below read them
                // back from the database and from a new receipt.
                Button(form, "KAYDET").PerformClick();
            }
            Assert.Equal("0", Db.Setting("receipt_show_phone"));
            Assert.Equal("1", Db.Setting("receipt_show_company"));

            // With no company name, the sale's lines are still printed.
            Db.Set("company", "");
            using var receipt = new ReceiptForm("Ekmek x1  10,00", "S-1", 10m, 0m, "Nakit", false);
            string text = All(receipt).OfType<RichTextBox>().Single().Text;
            Assert.Contains("Ekmek x1", text);
            Assert.DoesNotContain("Tel:", text);
            Assert.Contains("Yasal not denemesi", text);
            Assert.DoesNotContain("Bu çıktı bilgi fişidir.", text);
            Assert.Contains(new string('=', 48), text);
            Assert.Contains("BELGE ONAYI CİHAZ/ENTEGRATÖRDEN", text);
            // The footer is empty, so the receipt note takes its place.
            Assert.Contains("İyi günler dileriz.", text);

            // Show plus DoEvents lays the form out before the footer button heights are read.
            receipt.Show(); Application.DoEvents();
            var footer = All(receipt).OfType<FlowLayoutPanel>().Single().Controls.Cast<Button>().ToList();
            Assert.All(footer, b => Assert.Equal(44, b.Height));
            // KAPAT must close and dispose the receipt.
            footer.Single(b => b.Text == "KAPAT").PerformClick();
            Assert.True(receipt.IsDisposed);
        }

        [Fact]
        public void FiscalWizardSettingsChooseTheAdapter()
        {
            TestDb.Fresh();
            using var form = new FiscalSetupWizardForm();
            form.Show();
            void Pick(string brand, string connection)
            {
                // Marka is set by its Text, while Bağlantı must match one of its items through
                // SelectedItem.
                Field<ComboBox>(form, "Marka").Text = brand;
                Field<ComboBox>(form, "Bağlantı").SelectedItem = connection;
                // Each pick saves at once, and the adapter type asserted next follows from the
                // settings just saved.
                Assert.Contains("kaydedildi", Click(form, "Kaydet"));
            }

            Pick("Ingenico", "REST API");
            Assert.IsType<RestFiscalAdapter>(FiscalBridge.CreateAdapter());
            Pick("Ingenico", "TCP/IP");
            Assert.IsType<TcpFiscalAdapter>(FiscalBridge.CreateAdapter());
            Pick("Ingenico", "Üretici SDK");
            Assert.IsType<VendorSdkFiscalAdapter>(FiscalBridge.CreateAdapter());

            // The key is typed before the Beko save so that this save stores it; it is read back
            // stored with the $ENC$ prefix, while SecretSetting returns the typed value.
            Field<TextBox>(form, "API Anahtarı").Text = "tok-1";
            Pick("Beko", "REST API");
            // Picking Beko fills the Model list from BekoIntegration.Models and saves its first
            // entry.
            Assert.Equal(BekoIntegration.Models, Field<ComboBox>(form, "Model").Items.Cast<string>());
            Assert.Equal(BekoIntegration.Models[0], Db.Setting("fiscal_model"));
            Assert.IsType<BekoApiFiscalAdapter>(FiscalBridge.CreateAdapter());
            Assert.StartsWith("$ENC$", Db.Setting("fiscal_api_key"));
            Assert.Equal("tok-1", Db.SecretSetting("fiscal_api_key"));
            Pick("Beko", "USB");
            Assert.IsType<BekoUsbFiscalAdapter>(FiscalBridge.CreateAdapter());
        }

        [Fact]
        public void FiscalWizardTestAndQueueFailCleanlyWhereNothingListens()
        {
            TestDb.Fresh();
            using var form = new FiscalSetupWizardForm();
            form.Show();
            Field<ComboBox>(form, "Marka").Text = "Ingenico";
            Field<ComboBox>(form, "Bağlantı").SelectedItem = "REST API";
            Field<TextBox>(form, "API URL / IP").Text = "http://127.0.0.1:9";
            Assert.Contains("Bağlantı başarısız.", ClickAndWait(form, "Test"));
            // Running Test also saved the typed URL.
            Assert.Equal("http://127.0.0.1:9", Db.Setting("fiscal_api_url"));

            Field<ComboBox>(form, "Bağlantı").SelectedItem = "TCP/IP";
            Field<TextBox>(form, "API URL / IP").Text = "127.0.0.1";
            Field<TextBox>(form, "Port (TCP)").Text = "9";
            Assert.Contains("Bağlantı başarısız.", ClickAndWait(form, "Test"));

            // The queue is sent only with auto send on; a failed row leaves the pending list.
            Db.Execute("INSERT INTO fiscal_queue(sale_no,payload) VALUES('S-1','{}')");
            // Single assumes this form has exactly one check box, the one that turns on auto send.
            All(form).OfType<CheckBox>().Single().Checked = true;
            Click(form, "Kaydet");
            // After the send the pending count is 0, and the row is marked error rather than left
            // pending.
            Assert.Contains("Bekleyen kayıt: 0", ClickAndWait(form, "Kuyruğu Gönder"));
            Assert.Equal("error", Convert.ToString(Db.Scalar("SELECT status FROM fiscal_queue WHERE sale_no='S-1'")));

            // powershell.exe does not exist here: the scan fails into its own handling.
            Assert.Contains("Beko cihazı bulunamadı", Click(form, "USB Tara"));
            // The failed scan leaves the USB device list empty.
            Assert.Empty(Field<ComboBox>(form, "USB Cihazı").Items);
        }
    }
}
