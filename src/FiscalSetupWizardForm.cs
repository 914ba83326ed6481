/*
 * Edits the settings for the fiscal device that FiscalBridge talks to. LoadSettings fills the
 * controls from Db when the form opens, and SaveSettings writes every control back. Test saves
 * before it runs, and the queue button works from whatever is already saved. Picking a brand
 * reshapes the model box through FillModels. USB Tara fills the device list, and SaveSettings
 * reads the chosen PnP id from it. The API key and password go through the secret setters; every
 * other value is stored as a plain setting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// Quick setup of the one fiscal device that FiscalBridge sends to. It edits the fiscal_* and
    /// beko_* settings that FiscalBridge.CreateAdapter and the adapters read; secrets are stored
    /// through Db.SetSecret.
    /// </summary>
    public class FiscalSetupWizardForm : Form
    {
        /// <summary>
        /// The usb box holds the BekoUsbDevice objects returned by ScanUsb, not strings.
        /// </summary>
        private readonly ComboBox brand=new(), model=new(), connection=new(), usb=new();
        private readonly TextBox url=new(), port=new(), apiKey=new(), username=new(), password=new(), merchant=new(), terminal=new(), bridge=new();
        private readonly CheckBox autoSend=new();
        public FiscalSetupWizardForm()
        {
            Text="Hızlı Mali Kurulum";Width=1000;Height=640;MinimumSize=new Size(900,600);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(241,246,243);
            // Build must run first: LoadSettings writes into the controls Build lays out, and it
            // relies on the brand handler Build wires.
            Build();LoadSettings();
        }
        private void Build()
        {
            var f=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(22)};
            f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));f.RowStyles.Add(new RowStyle(SizeType.Percent,100));f.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
            Controls.Add(f);
            f.Controls.Add(new Label{Text="Yazar kasa / ÖKC bağlantısını kurun",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)},0,0);
            // Four columns make two label/input pairs per row. A last, empty row takes the spare
            // height, so the seven rows keep their size.
            var g=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=8,BackColor=Color.White,Padding=new Padding(14)};
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
            for(int i=0;i<7;i++) g.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
            g.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            f.Controls.Add(g,0,1);
            brand.Items.AddRange(new object[]{"Beko","Ingenico","Hugin","Pax","inPOS","Pavo","Ödeal"});
            // TextChanged fires on every keystroke in the editable brand box; FillModels returns
            // early unless the brand crosses between Beko and any other brand.
            brand.TextChanged+=(_,_)=>FillModels();
            // Both boxes are list-only, so their text is always one of their items; for
            // connection, that limits the saved text to the four values below.
            connection.DropDownStyle=usb.DropDownStyle=ComboBoxStyle.DropDownList;
            // "Üretici SDK" matches none of CreateAdapter's API, REST, TCP or USB rules, so it gives
            // the vendor SDK adapter.
            connection.Items.AddRange(new object[]{"REST API","TCP/IP","USB","Üretici SDK"});
            password.UseSystemPasswordChar=true;
            AddCell(g,0,0,"Marka",brand);AddCell(g,2,0,"Model",model);
            AddCell(g,0,1,"Bağlantı",connection);AddCell(g,2,1,"Port (TCP)",port);
            AddCell(g,0,2,"API URL / IP",url);AddCell(g,2,2,"API Anahtarı",apiKey);
            AddCell(g,0,3,"Kullanıcı Adı",username);AddCell(g,2,3,"Şifre",password);
            AddCell(g,0,4,"İşyeri No",merchant);AddCell(g,2,4,"Terminal No",terminal);
            AddCell(g,0,5,"USB Köprüsü",bridge);AddCell(g,2,5,"USB Cihazı",usb);
            autoSend.Text="Mali kuyruğu otomatik gönder";autoSend.Dock=DockStyle.Fill;autoSend.Font=new Font("Segoe UI",10,FontStyle.Bold);autoSend.ForeColor=Color.FromArgb(17,35,27);autoSend.Margin=new Padding(10,0,0,0);
            // The checkbox sits in the second column of row 6 and spans the remaining three
            // columns.
            g.Controls.Add(autoSend,1,6);g.SetColumnSpan(autoSend,3);
            var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
            // The form stays open after saving; only the confirmation message appears.
            var save=B("Kaydet",Color.FromArgb(31,122,83));save.Click+=(_,_)=>{SaveSettings();MessageBox.Show("Mali cihaz ayarları kaydedildi.","Hızlı Mali Kurulum");};
            var test=B("Test",Color.FromArgb(124,58,237));test.Click+=(_,_)=>RunTest();
            var queue=B("Kuyruğu Gönder",Color.FromArgb(15,37,76));queue.Click+=(_,_)=>SendQueue();
            var scan=B("USB Tara",Color.FromArgb(14,165,233));scan.Click+=(_,_)=>ScanUsb();
            var close=B("Kapat",Color.FromArgb(72,91,81));close.Click+=(_,_)=>Close();
            // With RightToLeft flow, Kaydet is added first and so sits at the right edge.
            buttons.Controls.Add(save);buttons.Controls.Add(test);buttons.Controls.Add(queue);buttons.Controls.Add(scan);buttons.Controls.Add(close);f.Controls.Add(buttons,0,2);
        }
        /// <summary>
        /// Puts the label in column col and the input in col + 1, so col 0 and col 2 give the two
        /// pairs of a row.
        /// </summary>
        private void AddCell(TableLayoutPanel g,int col,int row,string label,Control box)
        {
            g.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},col,row);
            box.Dock=DockStyle.Fill;box.Margin=new Padding(10,10,6,10);box.Font=new Font("Segoe UI",11,FontStyle.Bold);
            g.Controls.Add(box,col+1,row);
        }
        private Button B(string t,Color c){var b=new Button{Text=t,Width=150,Height=48,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8)};b.FlatAppearance.BorderSize=0;return b;}
        /// <summary>
        /// A Beko brand offers only BekoIntegration.Models; any other brand takes a typed model.
        /// Nothing changes while the brand stays on the same side.
        /// </summary>
        private void FillModels()
        {
            bool beko=BekoIntegration.IsBeko(brand.Text);
            // A non-empty item list means the Beko list is loaded. Example: while the list is
            // loaded, typing from Bek to Beko changes nothing; switching to Hugin empties the list
            // and makes the box editable again.
            if(beko==(model.Items.Count>0))return;
            // The current model text is kept across the switch: a Beko model is reselected if it
            // is listed, and any text is restored on leaving Beko.
            string m=model.Text;model.Items.Clear();
            // IndexOf gives -1 for a model that is not in the list, and Math.Max turns that into
            // the first model.
            if(beko){model.Items.AddRange(BekoIntegration.Models);model.DropDownStyle=ComboBoxStyle.DropDownList;model.SelectedIndex=Math.Max(0,model.Items.IndexOf(m));}
            else{model.DropDownStyle=ComboBoxStyle.DropDown;model.Text=m;}
        }
        private void LoadSettings()
        {
            // FillModels is called here even if setting the text raised no TextChanged; a second
            // call changes nothing.
            brand.Text=Db.Setting("fiscal_brand","");FillModels();
            string m=Db.Setting("fiscal_model","");
            // Same rule as in FillModels: a stored model missing from the Beko list falls back to
            // the first one.
            if(model.Items.Count>0)model.SelectedIndex=Math.Max(0,model.Items.IndexOf(m));else model.Text=m;
            // The stored text is matched the way CreateAdapter reads it, so "API" from the settings
            // page shows as REST API and an unknown connection as the SDK.
            string c=Db.Setting("fiscal_connection","REST API");
            // Tested in the order USB, API or REST, TCP. "REST API" gives 0, "TCP/IP" gives 1 and
            // "USB" gives 2; "Üretici SDK" contains none of these and gives 3.
            connection.SelectedIndex=c.Contains("USB",StringComparison.OrdinalIgnoreCase)?2:c.Contains("API",StringComparison.OrdinalIgnoreCase)||c.Contains("REST",StringComparison.OrdinalIgnoreCase)?0:c.Contains("TCP",StringComparison.OrdinalIgnoreCase)?1:3;
            // The address falls back to the fiscal_ip setting when no fiscal_api_url is stored;
            // the port defaults to 9100.
            url.Text=Db.Setting("fiscal_api_url",Db.Setting("fiscal_ip",""));port.Text=Db.Setting("fiscal_port","9100");
            apiKey.Text=Db.SecretSetting("fiscal_api_key","");password.Text=Db.SecretSetting("fiscal_api_password","");
            username.Text=Db.Setting("fiscal_api_username","");merchant.Text=Db.Setting("fiscal_merchant_id","");terminal.Text=Db.Setting("fiscal_terminal_id","");
            // Only the stored text "1" checks auto send.
            bridge.Text=Db.Setting("beko_usb_bridge_path","");autoSend.Checked=Db.Setting("fiscal_auto_send","0")=="1";
        }
        private void SaveSettings()
        {
            // The connection is saved as the item text, which LoadSettings maps back to an index.
            Db.Set("fiscal_brand",brand.Text.Trim());Db.Set("fiscal_model",model.Text.Trim());Db.Set("fiscal_connection",connection.Text);
            Db.Set("fiscal_api_url",url.Text.Trim());Db.Set("fiscal_port",port.Text.Trim());
            Db.SetSecret("fiscal_api_key",apiKey.Text.Trim());Db.SetSecret("fiscal_api_password",password.Text.Trim());
            Db.Set("fiscal_api_username",username.Text.Trim());Db.Set("fiscal_merchant_id",merchant.Text.Trim());Db.Set("fiscal_terminal_id",terminal.Text.Trim());
            Db.Set("beko_usb_bridge_path",bridge.Text.Trim());Db.Set("fiscal_auto_send",autoSend.Checked?"1":"0");
            // The device id is written only when a scanned device is selected; otherwise the
            // stored id is kept.
            if(usb.SelectedItem is BekoUsbDevice d)Db.Set("beko_usb_pnp_id",d.PnpId);
        }
        /// <summary>
        /// DiscoverUsbDevices handles its own failures (no PowerShell, no access) and then returns
        /// an empty list. The saved device is chosen again when it is still listed.
        /// </summary>
        private void ScanUsb()
        {
            // The scan runs on the UI thread, so the wait cursor covers the pause.
            Cursor=Cursors.WaitCursor;var found=BekoIntegration.DiscoverUsbDevices();Cursor=Cursors.Default;
            // The list is emptied before the count check, so a scan that finds nothing leaves it
            // empty.
            usb.Items.Clear();
            if(found.Count==0){MessageBox.Show("USB üzerinden Beko cihazı bulunamadı. Cihazı bağlayın, sürücüsünü kurun ve yeniden tarayın.","USB Tara",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
            foreach(var d in found)usb.Items.Add(d);
            string wanted=Db.Setting("beko_usb_pnp_id","");
            // FindIndex gives -1 when the saved id is not among the found devices, and Math.Max
            // then picks the first device.
            usb.SelectedIndex=Math.Max(0,found.FindIndex(d=>d.PnpId.Equals(wanted,StringComparison.OrdinalIgnoreCase)));
        }
        private async void RunTest()
        {
            // Saving first makes the test use what is on screen.
            SaveSettings();
            var r=await FiscalBridge.TestAsync();
            // The device response is added on its own line only when it is not blank.
            MessageBox.Show((r.Success?"Bağlantı başarılı.":"Bağlantı başarısız.")+"\n"+r.Message+(string.IsNullOrWhiteSpace(r.Response)?"":"\n"+r.Response),"Mali Cihaz Testi",MessageBoxButtons.OK,r.Success?MessageBoxIcon.Information:MessageBoxIcon.Warning);
        }
        /// <summary>
        /// ProcessPendingAsync sends nothing unless fiscal_auto_send is saved as "1".
        /// </summary>
        private async void SendQueue()
        {
            await FiscalBridge.ProcessPendingAsync();
            // The count is read after processing, so it shows the rows still pending.
            MessageBox.Show("Kuyruk işlendi. Bekleyen kayıt: "+Db.ScalarInt("SELECT COUNT(*) FROM fiscal_queue WHERE status='pending'"),"Kuyruğu Gönder");
        }
    }
}
