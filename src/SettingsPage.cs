/*
 * Presents an editor for the program's stored settings: company card, receipt behaviour, theme,
 * quick-sale list names, licence and cloud, printer, fiscal device, and a static about page. The
 * constructor builds each tab, and each builder assigns the control fields it owns. LoadSettings
 * then fills those controls from the key/value store through Db.Setting and Db.SecretSetting, so
 * it can only run once every tab exists. Save writes the controls back with Db.Set and mirrors the
 * licence values into row 1 of the licenses table. UpdateStatusLabels rebuilds the two status
 * cards from stored keys rather than from the controls, so they show what was saved. The cloud
 * buttons run Save(false) before calling CloudSyncClient, then refresh those cards.
 */
using System.Data.SQLite;
using System.Text.Json;

namespace ZenmeDex;

internal class SettingsPage : PageBase
{
    /// <summary>
    /// The null! initialisers only quiet nullable warnings. The company-card boxes on this line are
    /// created in BuildCompanyTab, which must run before LoadSettings or Save touches them.
    /// </summary>
    TextBox company=null!, tradeTitle=null!, taxOffice=null!, taxNo=null!, mersis=null!, phone=null!, email=null!, website=null!, address=null!, city=null!, district=null!, branch=null!;
    /// <summary>
    /// The receipt boxes come from BuildReceiptTab. licenseKey, companyCode, cloudApiUrl and
    /// cloudToken come from BuildCloudLicenseTab, where only cloudApiUrl is editable.
    /// </summary>
    TextBox cashierPrefix=null!, receiptNote=null!, receiptHeader=null!, receiptFooter=null!, receiptWidth=null!, licenseKey=null!, companyCode=null!, cloudApiUrl=null!, cloudToken=null!;
    /// <summary>
    /// Currency and paper get fixed item lists, printer gets the installed printers, and the fiscal
    /// combos get fixed device and connection choices. All of them use the DropDownList style from
    /// SelectBox.
    /// </summary>
    ComboBox currency=null!, printer=null!, paper=null!, fiscalType=null!, fiscalConnection=null!;
    /// <summary>
    /// The position of the selected theme item, not its text, is what LoadSettings and Save
    /// translate to and from the ui_theme key.
    /// </summary>
    ComboBox sectorTheme=null!;
    TextBox fiscalBrand=null!, fiscalModel=null!, fiscalIp=null!, fiscalPort=null!;
    /// <summary>
    /// blockNoStock, showVat and gibQueue live on the receipt tab and map to "1"/"0" keys.
    /// LoadSettings touches licenseRequired and cloudProducts only behind a null check.
    /// </summary>
    CheckBox blockNoStock=null!, showVat=null!, gibQueue=null!, licenseRequired=null!, cloudProducts=null!;
    /// <summary>
    /// Both labels are status cards whose whole Text is replaced by UpdateStatusLabels.
    /// </summary>
    Label licenseStatus=null!, cloudStatus=null!;
    /// <summary>
    /// Fixed-height title row of 64 px, a tab area that takes the rest, and a 74 px action bar. The
    /// action buttons call Save(false) before any cloud call, so the cloud client always works from
    /// stored settings; when Save refuses the API address, no cloud call is made.
    /// </summary>
    public SettingsPage()
    {
        Tag="Ayarlar";
        var shell=Card(); Controls.Add(shell);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(12),BackColor=Color.White};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,74));
        shell.Controls.Add(layout);
        layout.Controls.Add(Title("Kurumsal Sistem Ayarları"),0,0);

        // The tabs appear in the order they are added here. Each builder also assigns the fields
        // its page owns.
        var tabs=new TabControl{Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        tabs.TabPages.Add(BuildCompanyTab());
        tabs.TabPages.Add(BuildReceiptTab());
        tabs.TabPages.Add(BuildThemeTab());
        tabs.TabPages.Add(BuildQuickSaleTab());
        tabs.TabPages.Add(BuildCloudLicenseTab());
        tabs.TabPages.Add(BuildPrinterTab());
        tabs.TabPages.Add(BuildFiscalTab());
        tabs.TabPages.Add(BuildAboutTab());
        layout.Controls.Add(tabs,0,1);

        // Column 0 takes the width left after the five fixed button columns (four of 160 px and
        // one of 210 px for the save button), so only the info label shrinks when the window
        // narrows.
        var actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=6,Padding=new Padding(6),BackColor=Color.White};
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,210));
        // The text and colour are picked once, when the page is built, from
        // LicenseGuard.IsLimitedMode(). A mode change while the page is open does not update this
        // label.
        actions.Controls.Add(new Label{Text=LicenseGuard.IsLimitedMode()?"Yerel kullanım aktif. Temel POS, ürün, stok, cari, rapor ve yedekleme işlemleri bilgisayarda çalışmaya devam eder.":"Firma kartı, bulut ürün, fiş yazıcı ve GİB ayarları yönetilir. Lisans bilgileri panel onayından otomatik gelir.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=LicenseGuard.IsLimitedMode()?Orange:SubText},0,0);
        // After provisioning, LoadSettings re-reads every control from the store, so the read-only
        // licence key, company code and token boxes show whatever the store now holds. Edits made
        // on screen were already written by Save(false), so reloading does not discard them.
        var refresh=Btn("LİSANSI YENİLE",Green); refresh.Dock=DockStyle.Fill; refresh.Click+=async(_,_)=>{if(!Save(false))return; MessageBox.Show(await CloudSyncClient.RefreshProvisionAsync(),"Lisansı Panelden Yenile"); LoadSettings(); UpdateStatusLabels();};
        // The pull reloads no controls, only the status cards, so cloud_last_sync or licence keys
        // written during the call show up in the cards.
        var pull=Btn("BULUTTAN ÇEK",Teal); pull.Dock=DockStyle.Fill; pull.Click+=async(_,_)=>{if(!Save(false))return; MessageBox.Show(await CloudSyncClient.PullProductsAsync(),"Buluttan Çek"); UpdateStatusLabels();};
        // This sends through the same Save-first path as the pull button. Only the status cards
        // are refreshed afterwards.
        var push=Btn("BULUTA GÖNDER",Color.FromArgb(20,184,166)); push.Dock=DockStyle.Fill; push.Click+=async(_,_)=>{if(!Save(false))return; MessageBox.Show(await CloudSyncClient.PushDirtyClientProductsAsync(),"Buluta Gönder"); UpdateStatusLabels();};
        // The three calls run one after another, each awaited before the next, so local changes
        // are pushed before the pull runs. The cards are refreshed before the combined message
        // appears, with the three results separated by blank lines.
        var combined=Btn("SENKRONİZE ET",Dark); combined.Dock=DockStyle.Fill; combined.Click+=async(_,_)=>{if(!Save(false))return; var l=await CloudSyncClient.LicenseCheckAsync(); var push2=await CloudSyncClient.PushDirtyClientProductsAsync(); var pull2=await CloudSyncClient.PullProductsAsync(); UpdateStatusLabels(); MessageBox.Show(l+"\n\n"+push2+"\n\n"+pull2,"Senkronize Et");};
        // Save(true) shows its own confirmation. Its return value is not needed here, because on a
        // bad API address Save has already warned and focused the box.
        var save=Btn("AYARLARI KAYDET",Red); save.Dock=DockStyle.Fill; save.Click+=(_,_)=>Save(true);
        actions.Controls.Add(refresh,1,0); actions.Controls.Add(pull,2,0); actions.Controls.Add(push,3,0); actions.Controls.Add(combined,4,0); actions.Controls.Add(save,5,0);
        layout.Controls.Add(actions,0,2);
        // This must come last because it reads and writes every control field created by the tab
        // builders above.
        LoadSettings();
    }
    /// <summary>
    /// This tab stores no setting of its own. Its button opens the list-name dialog modally, owned
    /// by the enclosing form, and confirms only when the dialog returns OK.
    /// </summary>
    TabPage BuildQuickSaleTab()
    {
        var p=new TabPage("Hızlı Satış"){BackColor=Color.White};
        var g=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(24),BackColor=Color.White};
        g.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        g.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
        g.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        g.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
        p.Controls.Add(g);
        g.Controls.Add(Title("Hızlı satış listeleri"),0,0);
        g.Controls.Add(new Label{Text="Ana Ürünler ve Liste 1–4 adlarını burada değiştirin. Satış ekranında yalnızca liste sekmeleri görünür; yönetim alanı ekrana yük bindirmez.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=SubText,TextAlign=ContentAlignment.MiddleLeft},0,1);
        g.Controls.Add(InfoBox("Liste adları değiştiğinde hızlı satış ekranı bir sonraki açılışta otomatik yenilenir. Ürünlerin hangi listede görüneceği Hızlı Reyonlar bölümünden belirlenir."),0,2);
        // The using declaration disposes the dialog when the handler returns, after the optional
        // confirmation box closes.
        var b=Btn("LİSTE ADLARINI DÜZENLE",Red); b.Dock=DockStyle.Left; b.Width=240; b.Click+=(_,_)=>{using var d=new QuickGroupNamesDialog(); if(d.ShowDialog(FindForm())==DialogResult.OK) MessageBox.Show("Hızlı satış liste adları kaydedildi.","SYMENEX POS");};
        g.Controls.Add(b,0,3); return p;
    }
    TabPage BuildCompanyTab()
    {
        var p=new TabPage("Firma Kartı"){BackColor=Color.White};
        var g=WideFormGrid(); p.Controls.Add(g);
        // The placeholders are only hints. LoadSettings replaces Text right away, with "SYMENEX
        // Bilişim" as the fallback for company and "Merkez" for branch.
        company=Input("Tabela adı"); tradeTitle=Input("Ticari unvan"); taxOffice=Input("Vergi dairesi"); taxNo=Input("VKN / TCKN"); mersis=Input("MERSİS no"); phone=Input("Telefon"); email=Input("E-posta"); website=Input("Web sitesi"); address=Input("Adres"); city=Input("İl"); district=Input("İlçe"); branch=Input("Şube adı");
        AddRow(g,0,"Firma Adı",company,"Ticari Unvan",tradeTitle);
        AddRow(g,1,"Vergi Dairesi",taxOffice,"VKN / TCKN",taxNo);
        AddRow(g,2,"MERSİS",mersis,"Şube",branch);
        AddRow(g,3,"Telefon",phone,"E-posta",email);
        // The "İl / İlçe" label sits beside city alone, and district gets its own row two rows
        // lower.
        AddRow(g,4,"Web Sitesi",website,"İl / İlçe",city);
        // The address box spans columns 1 to 3, so it is the widest field on the form.
        g.Controls.Add(L("Adres"),0,5); g.Controls.Add(address,1,5); g.SetColumnSpan(address,3);
        // Columns 0 and 1 of row 6 stay empty, which puts district under the right-hand pair of
        // the grid.
        g.Controls.Add(L("İlçe"),2,6); g.Controls.Add(district,3,6);
        var note=InfoBox("Kurumsal fiş, satış raporu, lisans ve bulut firma doğrulama alanlarında bu firma kartı kullanılacak.");
        g.Controls.Add(note,0,7); g.SetColumnSpan(note,4);
        return p;
    }
    TabPage BuildReceiptTab()
    {
        var p=new TabPage("Satış / Fiş"){BackColor=Color.White};
        var g=WideFormGrid(); p.Controls.Add(g);
        // The receiptWidth placeholder "58" matches the fallback width LoadSettings uses when the
        // key is missing.
        cashierPrefix=Input("Kasa kodu / fiş ön eki"); receiptNote=Input("Fiş alt notu"); receiptHeader=Input("Fiş üst mesajı"); receiptFooter=Input("Fiş alt mesajı"); receiptWidth=Input("58"); currency=SelectBox(); currency.Items.AddRange(new object[]{"TRY","USD","EUR"});
        blockNoStock=new CheckBox{Text="Stok bitince satış yapma",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        showVat=new CheckBox{Text="Fişte KDV yazsın",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        gibQueue=new CheckBox{Text="Satıştan sonra GİB kuyruğuna ekle",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        AddRow(g,0,"Para Birimi",currency,"Fiş Genişliği",receiptWidth);
        AddRow(g,1,"Kasa Ön Eki",cashierPrefix,"Fiş Notu",receiptNote);
        AddRow(g,2,"Fiş Üst Yazı",receiptHeader,"Fiş Alt Yazı",receiptFooter);
        // The empty Label fills column 0, so the three checkboxes line up under the input columns
        // 1 to 3.
        g.Controls.Add(new Label(),0,3); g.Controls.Add(blockNoStock,1,3); g.Controls.Add(showVat,2,3); g.Controls.Add(gibQueue,3,3);
        var note=InfoBox("Satış davranışı, fiş şablonu ve mali kuyruk tercihleri burada saklanır. Fiş ekranı bu alanları otomatik kullanır.");
        // Rows 4 and 5 are left empty, which leaves a gap between the checkboxes and the note.
        g.Controls.Add(note,0,6); g.SetColumnSpan(note,4);
        return p;
    }
    TabPage BuildThemeTab()
    {
        var p=new TabPage("Tema / Sektör"){BackColor=Color.White};
        var g=WideFormGrid(); p.Controls.Add(g);
        sectorTheme=SelectBox();
        // The item order is the contract with LoadSettings and Save: index 0 is "market", 1 is
        // "kebap", 2 is "teknik". Reordering or inserting items changes which theme key is stored.
        sectorTheme.Items.AddRange(new object[]{"Market / Sade Kurumsal","Kebap / Lahmacun - Büyük Yazı","Teknik Servis / Kurumsal"});
        sectorTheme.DropDownStyle=ComboBoxStyle.DropDownList;
        // The second value cell is a read-only hint box and is never read back by Save.
        AddRow(g,0,"Sektör Teması",sectorTheme,"Uygulama Tipi",ReadBox("Tema kaydedildikten sonra programı yeniden açın"));
        var note=InfoBox("Market teması sade ve kurumsal renkleri kullanır. Kebap/Lahmacun teması büyük yazı ve sıcak tonlar kullanır. Teknik Servis teması daha kurumsal mavi/gri yapıdadır. Sağ ürün etiketleri ve hızlı satış görünümü seçilen temaya göre sadeleşir.");
        g.Controls.Add(note,0,2); g.SetColumnSpan(note,4);
        return p;
    }
    /// <summary>
    /// Returns a read-only, shaded box. The program can still set its Text, and LoadSettings does
    /// so for the licence fields. For those fields the hint passed here is replaced by the stored
    /// value even when that value is an empty string.
    /// </summary>
    TextBox ReadBox(string text)
    {
        return new TextBox{Text=text, ReadOnly=true, Dock=DockStyle.Fill, BackColor=Soft, Font=new Font("Segoe UI",10,FontStyle.Bold), Margin=new Padding(6)};
    }
    TabPage BuildCloudLicenseTab()
    {
        var p=new TabPage("Lisans / Bulut"){BackColor=Color.White};
        var outer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(18),BackColor=Color.White};
        // The licence form gets 62% of the width and the status column 38%.
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));
        p.Controls.Add(outer);

        var left=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(12),Margin=new Padding(0,0,12,0)};
        var right=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(246,250,253),Padding=new Padding(18),Margin=new Padding(8,0,0,0)};
        // The right panel draws its own one-pixel border on every paint, using the Border colour
        // from the base page.
        right.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,right.ClientRectangle,Border,ButtonBorderStyle.Solid);
        outer.Controls.Add(left,0,0);
        outer.Controls.Add(right,1,0);

        left.Controls.Add(new Label{Text="Otomatik Lisans Bilgileri",Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",15,FontStyle.Bold),ForeColor=Dark});

        var page=new TableLayoutPanel{Dock=DockStyle.Top,Height=230,ColumnCount=4,RowCount=4,BackColor=Color.White,Padding=new Padding(0,8,0,0)};
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        // Four 48 px rows are reserved, but AddRow fills only rows 0 and 1.
        for(int i=0;i<4;i++)page.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        left.Controls.Add(page);
        // Each top-docked control on the left panel is brought to the front after it is added.
        // WinForms docks front-most controls last, so each one lands below those added earlier:
        // title, then grid, then the two info labels.
        page.BringToFront();

        licenseKey=ReadBox("Panel onayı sonrası otomatik gelir");
        companyCode=ReadBox("Panel onayı sonrası otomatik gelir");
        // The address typed here is what Save validates and normalises. The placeholder shows only
        // while the box is empty.
        cloudApiUrl=Input("https://pos-cloud.example");
        cloudToken=ReadBox("Panel onayı sonrası otomatik gelir");
        // The token is masked on screen. LoadSettings fills it from Db.SecretSetting rather than
        // Db.Setting.
        cloudToken.UseSystemPasswordChar=true;

        AddRow(page,0,"Lisans Anahtarı",licenseKey,"Firma / Bayi Kodu",companyCode);
        AddRow(page,1,"Bulut API Adresi",cloudApiUrl,"API Token",cloudToken);
        var autoInfo=new Label{Text="Lisans bilgileri otomatik tanımlanır. Müşteri hesabı onaylı lisansla eşleştiğinde lisans anahtarı, firma kodu ve API token programa güvenli şekilde gelir.",Dock=DockStyle.Top,Height=96,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=SubText,BackColor=Color.FromArgb(246,250,253),Padding=new Padding(16),Margin=new Padding(0,20,0,0)};
        left.Controls.Add(autoInfo);
        autoInfo.BringToFront();
        // Like the action bar label, this text is chosen once at build time from IsLimitedMode().
        var cloudInfo=new Label{Text=LicenseGuard.IsLimitedMode()?"Lisans süresi dolduğu için bulut senkronizasyonu durduruldu. Yerel ürün, stok ve satış verileri korunur. Lisans yenilenince aynı tenant üzerinden senkron tekrar açılır.":"Buluttan çekilen ürün/stok verileri yalnızca giriş yapan müşterinin lisans hesabından gelir. Buluta gönderilen ürünler de sadece o müşterinin tenant alanına yazılır.",Dock=DockStyle.Top,Height=86,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=SubText,BackColor=Color.White,Padding=new Padding(16),Margin=new Padding(0,12,0,0)};
        left.Controls.Add(cloudInfo);
        cloudInfo.BringToFront();

        right.Controls.Add(new Label{Text="Lisans Durumu",Dock=DockStyle.Top,Height=42,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Dark});
        // A top-down flow with wrapping off keeps the two cards and the help text in a single
        // column, however tall the panel is.
        var status=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(0,14,0,0)};
        right.Controls.Add(status);
        status.BringToFront();
        // These starting texts are replaced by UpdateStatusLabels, which LoadSettings calls before
        // the page is first shown.
        licenseStatus=StatusCard("Lisans","Kurulum bekliyor",Green);
        cloudStatus=StatusCard("Bulut Senkron","Bekliyor",Teal);
        status.Controls.Add(licenseStatus);
        status.Controls.Add(cloudStatus);
        status.Controls.Add(new Label{Text="Lisans Test Et: Lisans anahtarı ve firma kodu doğrulanır.\n\nBuluttan Çek: Kayıtlı ürün, fiyat ve stok bilgilerini indirir.\n\nBuluta Gönder: Bu bilgisayardaki güncel kayıtları güvenli şekilde gönderir.\n\nSenkronize Et: İndirme ve gönderme işlemlerini tek adımda tamamlar.",Width=420,Height=170,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=SubText,Padding=new Padding(10)});
        return p;
    }
    TabPage BuildPrinterTab()
    {
        var p=new TabPage("Fiş Yazıcı"){BackColor=Color.White};
        var g=WideFormGrid(); p.Controls.Add(g);
        // The list always starts with the fixed default entry, followed by every installed printer
        // with a non-blank name. LoadSettings selects a stored printer only when its exact name is
        // in this list, and falls back to index 0 otherwise.
        printer=SelectBox(); printer.Items.Add("Varsayılan Windows Yazıcısı"); foreach(string p2 in System.Drawing.Printing.PrinterSettings.InstalledPrinters) if(!string.IsNullOrWhiteSpace(p2)) printer.Items.Add(p2);
        paper=SelectBox(); paper.Items.AddRange(new object[]{"58","80"});
        // Save never reads the paper combo. A paper choice reaches the receipt_width key only
        // because this handler copies it into the width box. For example, picking "80" sets
        // receiptWidth to "80", and Save then stores "80".
        paper.SelectedIndexChanged+=(_,_)=>receiptWidth.Text=paper.Text;
        AddRow(g,0,"Yazıcı",printer,"Kağıt",paper);
        var note=InfoBox("Yazdırma, fiş önizleme ve yazıcı seçimi bu ayarlara göre çalışır. Yazıcı boşsa Windows varsayılan yazıcısı kullanılır.");
        g.Controls.Add(note,0,3); g.SetColumnSpan(note,4);
        return p;
    }
    TabPage BuildFiscalTab()
    {
        var p=new TabPage("Yazar Kasa / GİB"){BackColor=Color.White};
        var g=WideFormGrid(); p.Controls.Add(g);
        fiscalType=SelectBox(); fiscalType.Items.AddRange(new object[]{"Yazar Kasa POS","ÖKC","POS","Entegratör API","Sanal POS"});
        fiscalConnection=SelectBox(); fiscalConnection.Items.AddRange(new object[]{"API","TCP/IP","COM","USB","Windows Driver"});
        // Brand, model, IP and port are free text. Save stores them trimmed, with no format check.
        fiscalBrand=Input("Ingenico / Ödeal / Pavo / Beko / Inpos"); fiscalModel=Input("Model"); fiscalIp=Input("IP adresi"); fiscalPort=Input("Port");
        AddRow(g,0,"Cihaz Türü",fiscalType,"Bağlantı",fiscalConnection);
        AddRow(g,1,"Marka",fiscalBrand,"Model",fiscalModel);
        AddRow(g,2,"IP",fiscalIp,"Port",fiscalPort);
        var note=InfoBox("Yazar kasa/POS cihazları için üretici protokolü gerekir. Bu ekran cihaz ve bağlantı bilgilerini saklar; satıştan sonra GİB kuyruğu oluşur.");
        g.Controls.Add(note,0,5); g.SetColumnSpan(note,4);
        return p;
    }
    TabPage BuildAboutTab()
    {
        var p=new TabPage("Marka / Hakkında"){BackColor=Color.White};
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(22),BackColor=Color.White};
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62));
        p.Controls.Add(layout);

        var left=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,BackColor=Color.White};
        left.RowStyles.Add(new RowStyle(SizeType.Absolute,170));
        left.RowStyles.Add(new RowStyle(SizeType.Absolute,130));
        left.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.Controls.Add(left,0,0);

        var logo=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.CenterImage,BackColor=Color.White};
        try
        {
            string logoPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","symenex_bilisim_logo.png");
            // The logo is loaded only if the file exists in the assets folder under the
            // application directory. Any load error is swallowed and leaves the picture box empty.
            if(File.Exists(logoPath)) logo.Image=Image.FromFile(logoPath);
        }
        catch{}
        left.Controls.Add(logo,0,0);
        left.Controls.Add(new Label{Text="SYMENEX POS OTOMASYONU\nTicari Otomasyon\n\nİletişim: 0555 000 00 00\nBölge: Çerkezköy / Tekirdağ",Dock=DockStyle.Fill,Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=Dark,TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(10)},0,1);
        left.Controls.Add(InfoBox("Yasal Not\nBu yazılım SYMENEX Bilişim markası altında ticari kullanım için hazırlanmıştır. İzinsiz kopyalama, dağıtma, lisans anahtarı paylaşma ve kaynak kodu üçüncü kişilere verme yasaktır."),0,2);

        // The about text is fixed in code and is never loaded from or saved to settings.
        var text=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BorderStyle=BorderStyle.FixedSingle,BackColor=Soft,Font=new Font("Segoe UI",10),ForeColor=Dark,Text=@"HAKKIMIZDA

2013'ten Bugüne: Çerkezköy’de Dijital Dönüşümün Öncüsü

SYMENEX Bilişim, 2013 yılından bu yana Çerkezköy ve Trakya bölgesindeki işletmelere web tasarım, yazılım, SEO, kurumsal kimlik, teknik bakım ve dijital dönüşüm hizmetleri sunar. Amacımız sadece yazılım üretmek değil; işletmelerin satış, stok, müşteri ve operasyon süreçlerini daha düzenli, güvenli ve ölçülebilir hale getirmektir.

SYMENEX POS OTOMASYONU NEDİR?

SYMENEX POS OTOMASYONU; market, perakende, teknik servis, bayi ve yerel işletmeler için geliştirilen ticari satış otomasyonudur. Sistem; hızlı satış, stok takibi, cari hesap, satış raporları, alış faturaları, kritik stok, yedekleme, fiş yazıcı, yazar kasa/GİB altyapısı ve bulut lisans yönetimini tek merkezde toplar.

SYMENEX POS OTOMASYONUFESYONEL HİZMETLERİMİZ

• Kurumsal Web Tasarım ve Yazılım
• Mobil uyumlu, hızlı ve SEO dostu projeler
• Google odaklı arama motoru optimizasyonu
• E-ticaret, bayi paneli ve özel otomasyon çözümleri
• Teknik bakım, güvenlik, yedekleme ve sürekli destek
• Yerel işletmeler için dijital pazarlama danışmanlığı

MARKA VE TELİF HAKKI

SYMENEX Bilişim adı, logosu, yazılım arayüzleri, lisans sistemi, kaynak kodları, dokümantasyonları ve tasarım bileşenleri SYMENEX Bilişim’e aittir. Yazılım yalnızca lisans verilen firma/cihaz kapsamında kullanılabilir. Lisanssız kullanım, çoğaltma, tersine mühendislik, izinsiz dağıtım ve marka unsurlarının izinsiz kullanımı yasaktır.

LİSANS VE KULLANIM ŞARTLARI

• Her lisans firma ve cihaz bazlı takip edilir.
• Bulut lisans doğrulaması yapılmadan ticari kullanım aktif edilmeyebilir.
• Ürün senkronizasyonu, bayi yapısı ve bulut servisleri API erişimine bağlıdır.
• Kullanıcı, firma bilgilerini doğru girmekten sorumludur.
• Yedekleme ve veri güvenliği işletme sorumluluğundadır; sistem yedekleme araçları sunar.

NEDEN SYMENEX BİLİŞİM?

Çerkezköy’ün yerel dinamiklerini biliyor, esnaf ve sanayi işletmelerinin gerçek ihtiyaçlarına göre çözümler geliştiriyoruz. Hedefimiz; işletmenizin dijitalde güçlü, hızlı, güvenli ve profesyonel görünmesini sağlamaktır.

İLETİŞİM

SYMENEX Bilişim
Telefon: 0555 000 00 00
Hizmet Bölgesi: Çerkezköy, Kapaklı, Çorlu, Tekirdağ ve tüm Türkiye
Ana Hizmet: Çerkezköy Web Tasarım, Yazılım ve Ticari Otomasyon"};
        layout.Controls.Add(text,1,0);
        return p;
    }

    /// <summary>
    /// Builds the shared form grid: label, input, label, input, with 150 px label columns and the
    /// two input columns splitting the rest evenly. Its twelve 58 px rows cover every row index the
    /// tab builders use, which is at most 7.
    /// </summary>
    TableLayoutPanel WideFormGrid()
    {
        var g=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,Padding=new Padding(24),BackColor=Color.White};
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        for(int i=0;i<12;i++) g.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        return g;
    }
    /// <summary>
    /// The placeholder only shows while the box is empty. The box starts with no Text.
    /// </summary>
    TextBox Input(string ph)=>new(){PlaceholderText=ph,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10),Margin=new Padding(6,10,14,10)};
    ComboBox SelectBox()=>new(){Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Font=new Font("Segoe UI",10),Margin=new Padding(6,10,14,10)};
    /// <summary>
    /// Labels are right-aligned so they sit next to the input in the column to their right.
    /// </summary>
    Label L(string t)=>new(){Text=t,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Dark,Margin=new Padding(0,0,6,0)};
    /// <summary>
    /// Places two label and control pairs in one row: label at column 0, control at 1, label at 2,
    /// control at 3.
    /// </summary>
    void AddRow(TableLayoutPanel g,int row,string l1,Control c1,string l2,Control c2)
    {
        g.Controls.Add(L(l1),0,row); g.Controls.Add(c1,1,row);
        g.Controls.Add(L(l2),2,row); g.Controls.Add(c2,3,row);
    }
    /// <summary>
    /// The card is fixed at 430 by 118 with AutoSize off, so its size never follows the text
    /// UpdateStatusLabels writes into it.
    /// </summary>
    Label StatusCard(string title,string value,Color color)=>new(){Text=title+"\n"+value,Width=430,Height=118,AutoSize=false,BackColor=Color.White,ForeColor=color,Font=new Font("Segoe UI",10,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(14),Margin=new Padding(0,6,0,8)};

    /// <summary>
    /// Fills every control from the store, passing the fallback for each key as the second
    /// argument. It ends by rebuilding the status cards, so it needs all tab controls and both
    /// cards to exist.
    /// </summary>
    void LoadSettings()
    {
        company.Text=Db.Setting("company","SYMENEX Bilişim");
        tradeTitle.Text=Db.Setting("company_trade_title",""); taxOffice.Text=Db.Setting("company_tax_office",""); taxNo.Text=Db.Setting("company_tax_no",""); mersis.Text=Db.Setting("company_mersis",""); phone.Text=Db.Setting("company_phone",""); email.Text=Db.Setting("company_email",""); website.Text=Db.Setting("company_website",""); address.Text=Db.Setting("company_address",""); city.Text=Db.Setting("company_city",""); district.Text=Db.Setting("company_district",""); branch.Text=Db.Setting("branch_name","Merkez");
        // The paper combo is fed from the same receipt_width key as the width box. A stored "58"
        // or "80" selects that paper item, while any other width leaves the paper combo unselected
        // and the box holding the stored text.
        cashierPrefix.Text=Db.Setting("cashier_prefix","KASA"); receiptNote.Text=Db.Setting("receipt_note","İyi günler dileriz."); receiptHeader.Text=Db.Setting("receipt_header",""); receiptFooter.Text=Db.Setting("receipt_footer",""); receiptWidth.Text=Db.Setting("receipt_width","58"); currency.Text=Db.Setting("currency","TRY"); paper.Text=Db.Setting("receipt_width","58"); string p=Db.Setting("printer","Varsayılan Windows Yazıcısı"); if(printer.Items.Contains(p))printer.Text=p; else if(printer.Items.Count>0)printer.SelectedIndex=0;
        // A box is checked only when the stored value is exactly "1". With the fallback "1", a
        // missing key shows as checked.
        blockNoStock.Checked=Db.Setting("block_no_stock","1")=="1"; showVat.Checked=Db.Setting("show_vat","1")=="1"; gibQueue.Checked=Db.Setting("gib_auto_queue","1")=="1";
        // The API address falls back first to default_cloud_api_url and then to the literal
        // example address. It is normalised for display when TryNormalizeApiBaseUrl accepts it.
        // Otherwise the raw text stays, and the next Save rejects it.
        if(licenseRequired!=null)licenseRequired.Checked=false; if(cloudProducts!=null)cloudProducts.Checked=true; licenseKey.Text=Db.Setting("cloud_license_key",""); companyCode.Text=Db.Setting("cloud_company_code",""); cloudApiUrl.Text=Db.Setting("cloud_api_url",Db.Setting("default_cloud_api_url","https://pos-cloud.example")); if(CloudSyncClient.TryNormalizeApiBaseUrl(cloudApiUrl.Text,out string normalizedApiUrl,out _))cloudApiUrl.Text=normalizedApiUrl; cloudToken.Text=Db.SecretSetting("cloud_token",""); fiscalType.Text=Db.Setting("fiscal_type","Yazar Kasa POS"); fiscalConnection.Text=Db.Setting("fiscal_connection","API"); fiscalBrand.Text=Db.Setting("fiscal_brand",""); fiscalModel.Text=Db.Setting("fiscal_model",""); fiscalIp.Text=Db.Setting("fiscal_ip",""); fiscalPort.Text=Db.Setting("fiscal_port","");
        // Anything other than "kebap" or "teknik", including an unknown value, selects index 0,
        // the market theme.
        string theme=Db.Setting("ui_theme","market"); if(sectorTheme!=null){ if(theme=="kebap")sectorTheme.SelectedIndex=1; else if(theme=="teknik")sectorTheme.SelectedIndex=2; else sectorTheme.SelectedIndex=0; }
        UpdateStatusLabels();
    }
    /// <summary>
    /// Copies every field into the settings store. The order matters. The company, receipt, theme,
    /// printer, checkbox and licence-mode keys are written first. Only then is the cloud API
    /// address checked. If that address fails to normalise, the method returns at that point: the
    /// earlier keys stay saved, but the API address, the fiscal fields and the licenses row are not
    /// written. No status refresh or confirmation follows, and false is returned.
    /// </summary>
    bool Save(bool showMessage)
    {
        // Each company field is trimmed before storing, so a box holding only spaces is saved as
        // an empty string.
        Db.Set("company",company.Text.Trim()); Db.Set("company_trade_title",tradeTitle.Text.Trim()); Db.Set("company_tax_office",taxOffice.Text.Trim()); Db.Set("company_tax_no",taxNo.Text.Trim()); Db.Set("company_mersis",mersis.Text.Trim()); Db.Set("company_phone",phone.Text.Trim()); Db.Set("company_email",email.Text.Trim()); Db.Set("company_website",website.Text.Trim()); Db.Set("company_address",address.Text.Trim()); Db.Set("company_city",city.Text.Trim()); Db.Set("company_district",district.Text.Trim()); Db.Set("branch_name",branch.Text.Trim());
        // The receipt_width key comes from the width box, which a Kağıt choice fills. Each checkbox is
        // stored as "1" or "0". The theme index maps back to a key: 1 is "kebap", 2 is "teknik",
        // and anything else is "market". license_required and demo_limited_mode are always set to
        // "1". cloud_work_mode is derived from LicenseGuard in this order: licensed, then limited,
        // otherwise locked.
        Db.Set("cashier_prefix",cashierPrefix.Text.Trim()); Db.Set("receipt_note",receiptNote.Text.Trim()); Db.Set("receipt_header",receiptHeader.Text.Trim()); Db.Set("receipt_footer",receiptFooter.Text.Trim()); Db.Set("receipt_width",receiptWidth.Text.Trim()); Db.Set("currency",currency.Text); if(sectorTheme!=null){string t="market"; if(sectorTheme.SelectedIndex==1)t="kebap"; else if(sectorTheme.SelectedIndex==2)t="teknik"; Db.Set("ui_theme",t);} Db.Set("printer",printer.Text); Db.Set("block_no_stock",blockNoStock.Checked?"1":"0"); Db.Set("show_vat",showVat.Checked?"1":"0"); Db.Set("gib_auto_queue",gibQueue.Checked?"1":"0"); Db.Set("license_required","1"); Db.Set("demo_limited_mode","1"); Db.Set("cloud_work_mode",LicenseGuard.HasUsableLicense()?"licensed":LicenseGuard.IsLimitedMode()?"limited":"locked"); Db.Set("cloud_products",LicenseGuard.CloudSyncAllowed()?"1":"0");
        // The normalised address is written back to the box and to both cloud_api_url and
        // default_cloud_api_url, so LoadSettings' fallback chain reads the same value next time.
        // SaveLicenseRow runs after these writes, because it reads the box and the stored keys.
        if(!CloudSyncClient.TryNormalizeApiBaseUrl(cloudApiUrl.Text,out string apiBaseUrl,out string apiUrlMessage)){MessageBox.Show(apiUrlMessage,"Bulut API Adresi",MessageBoxButtons.OK,MessageBoxIcon.Warning);cloudApiUrl.Focus();return false;} cloudApiUrl.Text=apiBaseUrl; Db.Set("cloud_api_url",apiBaseUrl); Db.Set("default_cloud_api_url",apiBaseUrl); Db.Set("fiscal_type",fiscalType.Text); Db.Set("fiscal_connection",fiscalConnection.Text); Db.Set("fiscal_brand",fiscalBrand.Text.Trim()); Db.Set("fiscal_model",fiscalModel.Text.Trim()); Db.Set("fiscal_ip",fiscalIp.Text.Trim()); Db.Set("fiscal_port",fiscalPort.Text.Trim()); SaveLicenseRow(); UpdateStatusLabels(); if(showMessage)MessageBox.Show("Kurumsal ayarlar kaydedildi.","Ayarlar"); return true;
    }
    /// <summary>
    /// Inserts or updates the single licenses row with id 1. Licence key, company code and token
    /// come from the store rather than the controls. The API address comes from the box, which Save
    /// has just normalised. Any database error is swallowed, so Save still returns true.
    /// </summary>
    void SaveLicenseRow()
    {
        // The token read through SecretSetting is passed through PasswordHasher.ProtectSecret
        // before binding. Status is "pending" when the licence key is blank, otherwise the stored
        // license_status or "configured". last_check is local time as yyyy-MM-dd HH:mm:ss, and
        // device_hash is the machine name.
        try{using var c=Db.Open(); using var cmd=c.CreateCommand(); cmd.CommandText="INSERT INTO licenses(id,license_key,company_code,api_url,cloud_token,status,last_check,device_hash)\nVALUES(1,@license,@company,@api,@token,@status,@last,@device)\nON CONFLICT(id) DO UPDATE SET\nlicense_key=excluded.license_key,\ncompany_code=excluded.company_code,\napi_url=excluded.api_url,\ncloud_token=excluded.cloud_token,\nstatus=excluded.status,\nlast_check=excluded.last_check,\ndevice_hash=excluded.device_hash"; cmd.Parameters.AddWithValue("@license",Db.Setting("cloud_license_key","").Trim()); cmd.Parameters.AddWithValue("@company",Db.Setting("cloud_company_code","").Trim()); cmd.Parameters.AddWithValue("@api",cloudApiUrl.Text.Trim()); cmd.Parameters.AddWithValue("@token",PasswordHasher.ProtectSecret(Db.SecretSetting("cloud_token","").Trim())); cmd.Parameters.AddWithValue("@status",string.IsNullOrWhiteSpace(Db.Setting("cloud_license_key",""))?"pending":Db.Setting("license_status","configured")); cmd.Parameters.AddWithValue("@last",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); cmd.Parameters.AddWithValue("@device",Environment.MachineName); cmd.ExecuteNonQuery();}catch{}
    }
    /// <summary>
    /// Builds both cards purely from stored keys, so values typed but not yet saved do not appear
    /// here.
    /// </summary>
    void UpdateStatusLabels()
    {
        // The customer line falls back to the company key when license_company is blank. tenant is
        // simply the stored licence key.
        string state=Db.Setting("license_status","pending"); string package=Db.Setting("license_package",""); string customer=Db.Setting("license_company",""); if(string.IsNullOrWhiteSpace(customer))customer=Db.Setting("company",""); string expire=Db.Setting("license_expire",""); string msg=Db.Setting("license_message",""); string tenant=Db.Setting("cloud_license_key",""); string code=Db.Setting("cloud_company_code","");
        string taxNoInfo=Db.Setting("company_tax_no",""); string phoneInfo=Db.Setting("company_phone",""); string emailInfo=Db.Setting("company_email",""); string branchInfo=Db.Setting("branch_name","");
        // Limited mode overrides the stored state. Otherwise each known state maps to its label,
        // and any unknown or missing state shows "Kurulum Bekliyor".
        string s=LicenseGuard.IsLimitedMode()?"Yerel Kullanım":state=="active"?"Aktif":state=="demo"?"Deneme":state=="configured"?"Bilgiler Girildi":state=="invalid"?"Doğrulama Hatası":state=="expired"?"Süresi Doldu":state=="blocked"?"Engelli":state=="passive"?"Pasif":"Kurulum Bekliyor";
        // Only non-empty values get a line. For example, state "active" with package "Pro" gives
        // "Durum: Aktif / Pro". The Firma Bilgi line joins only the filled parts, each followed by
        // two spaces: a tax number 123 and a branch Merkez give "VKN 123  Şube Merkez".
        System.Text.StringBuilder sb=new(); sb.AppendLine("Lisans Durumu"); sb.AppendLine("Durum: "+s+(package!=""?" / "+package:"")); if(customer!="")sb.AppendLine("Firma: "+customer); if(tenant!="")sb.AppendLine("Lisans: "+tenant); if(code!="")sb.AppendLine("Firma Kodu: "+code); if(expire!="")sb.AppendLine("Bitiş: "+expire); if(taxNoInfo!=""||phoneInfo!=""||emailInfo!=""||branchInfo!="")sb.AppendLine("Firma Bilgi: "+(taxNoInfo!=""?"VKN "+taxNoInfo+"  ":"")+(phoneInfo!=""?"Tel "+phoneInfo+"  ":"")+(emailInfo!=""?emailInfo+"  ":"")+(branchInfo!=""?"Şube "+branchInfo:"")); if(msg!="")sb.AppendLine(msg);
        // TrimEnd drops the newline left by the last AppendLine, so the card ends without a blank
        // line.
        licenseStatus.Text=sb.ToString().TrimEnd();
        // In limited mode the card ignores cloud_last_sync and reports sync as off. Otherwise it
        // shows the last sync time or a not-yet-synced note. In both cases the tenant falls back
        // to "Lisans bekliyor" when no licence key is stored.
        string last=Db.Setting("cloud_last_sync",""); if(LicenseGuard.IsLimitedMode())cloudStatus.Text="Bulut Senkron\nKısıtlı mod nedeniyle kapalı\nYerel veriler korunuyor\nTenant: "+(tenant==""?"Lisans bekliyor":tenant); else cloudStatus.Text="Bulut Senkron\n"+(last==""?"Henüz senkron yapılmadı":"Son işlem: "+last)+"\nTenant: "+(tenant==""?"Lisans bekliyor":tenant);
    }
    /// <summary>
    /// Follows the same steps as the refresh button. Here the controls and cards are reloaded
    /// before the result message appears.
    /// </summary>
    async void TestLicense()
    {
        if(!Save(false))return;
        string result=await CloudSyncClient.RefreshProvisionAsync();
        LoadSettings(); UpdateStatusLabels();
        MessageBox.Show(result,"Lisansı Panelden Yenile");
    }
    /// <summary>
    /// Follows the same Save-first pull as the "BULUTTAN ÇEK" button and refreshes only the status
    /// cards.
    /// </summary>
    async void CloudSyncProducts()
    {
        if(!Save(false))return;
        MessageBox.Show(await CloudSyncClient.PullProductsAsync(),"Buluttan Çek");
        UpdateStatusLabels();
    }
}
