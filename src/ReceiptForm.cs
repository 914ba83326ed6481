/*
 * Shows a preview window for one sale's receipt and prints it. The constructor stores the sale
 * data, lays out the controls with Build, and then fills the preview with BuildReceiptText.
 * BuildReceiptText reformats the incoming item lines to a 32- or 48-column layout, using settings
 * read through Db. Each print path (the buttons, PrintDirect and the optional auto-print when the
 * form is shown) goes through PrintReceipt. PrintReceipt draws the preview box's current text on
 * one page.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;

namespace ZenmeDex;

public class ReceiptForm:Form
{
    private readonly string receiptText;
    private readonly string saleNo;
    private readonly decimal total;
    private readonly decimal vatTotal;
    private readonly string payType;
    /// <summary>
    /// These initial instances are replaced inside Build, so the constructor must set their text
    /// only after Build has run.
    /// </summary>
    private RichTextBox preview=new();
    private Label lblTotal=new(), lblPay=new(), lblPrinter=new();
    private CheckBox autoPrint=new();
    private Color Bg=Color.FromArgb(244,247,245), Ink=Color.FromArgb(15,23,42), Navy=Color.FromArgb(11,31,26), Blue=Color.FromArgb(31,122,83), Green=Color.FromArgb(31,122,83), Slate=Color.FromArgb(72,91,81), Border=Color.FromArgb(218,226,221);
    /// <summary>
    /// A vatTotal of 0 means BuildReceiptText never prints the VAT line, because that line needs
    /// vatTotal above zero.
    /// </summary>
    public ReceiptForm(string text,string no,decimal total,string payType):this(text,no,total,0,payType,true) {}
    public ReceiptForm(string text,string no,decimal total,decimal vatTotal,string payType):this(text,no,total,vatTotal,payType,true) {}
    public ReceiptForm(string text,string no,decimal total,decimal vatTotal,string payType,bool allowAutoPrintOnShow)
    {
        // Null text, number and payment type become empty strings, so the string work later on
        // cannot meet null.
        receiptText=text??""; saleNo=no??""; this.total=total; this.vatTotal=vatTotal; this.payType=payType??""; Text="Kurumsal Fiş Önizleme"; Width=760; Height=720; MinimumSize=new Size(680,620); StartPosition=FormStartPosition.CenterParent; BackColor=Bg; Font=new Font("Segoe UI",9);
        // Build must come first: text set before it would land on the discarded field-initializer
        // controls.
        Build(); preview.Text=BuildReceiptText(); lblTotal.Text="Genel Toplam\n"+total.ToString("N2")+" ₺"; lblPay.Text="Ödeme Tipi\n"+payType;
        // The setting is read once here. Printing is queued with BeginInvoke from Shown, so the
        // window is on screen before the print runs and its message box appears. Passing
        // allowAutoPrintOnShow as false turns this off.
        if(allowAutoPrintOnShow && Db.Setting("auto_receipt_print","0")=="1") Shown+=(_,_)=>BeginInvoke(new Action(()=>PrintReceipt(false)));
    }
    private void Build()
    {
        // The rows are a fixed 90-pixel header, a body that takes the remaining height, and a
        // fixed 68-pixel button footer.
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(18),BackColor=Bg};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
        Controls.Add(root);

        var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,BackColor=Color.White,Padding=new Padding(14)};
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,85));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,240));
        root.Controls.Add(header,0,0);

        header.Controls.Add(new Label{Text="SYMENEX\nPOS",Dock=DockStyle.Fill,BackColor=Navy,ForeColor=Color.White,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",12,FontStyle.Bold)},0,0);
        header.Controls.Add(new Label{Text=Db.Setting("company","SYMENEX Bilişim")+"\nKurumsal satış fişi önizleme",Dock=DockStyle.Fill,ForeColor=Ink,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",14,FontStyle.Bold)},1,0);
        // This timestamp is taken when the form is built, separately from the one in
        // BuildReceiptText, so the two can differ slightly.
        header.Controls.Add(new Label{Text="Fiş No: "+saleNo+"\n"+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"),Dock=DockStyle.Fill,ForeColor=Slate,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",9,FontStyle.Bold)},2,0);

        var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Bg,Padding=new Padding(0,14,0,14)};
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
        root.Controls.Add(body,0,1);
        // A monospace font with no word wrap keeps the padded, fixed-width receipt columns aligned
        // on screen.
        preview=new RichTextBox{Dock=DockStyle.Fill,ReadOnly=true,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle,Font=new Font("Consolas",10),WordWrap=false};
        body.Controls.Add(preview,0,0);

        // The eight rows are the title, total, payment, printer, a stretching hint, the checkbox
        // and two buttons.
        var side=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=8,Padding=new Padding(14),BackColor=Color.White};
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,82));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,72));
        side.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,42));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        side.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        body.Controls.Add(side,1,0);

        side.Controls.Add(new Label{Text="Ödeme Özeti",Dock=DockStyle.Fill,Font=new Font("Segoe UI",15,FontStyle.Bold),ForeColor=Ink},0,0);
        // The placeholder value is overwritten by the constructor once Build returns.
        lblTotal=SummaryLine("Genel Toplam","0,00 ₺",Green);
        lblPay=SummaryLine("Ödeme Tipi","-",Blue);
        side.Controls.Add(lblTotal,0,1); side.Controls.Add(lblPay,0,2);
        lblPrinter=SummaryLine("Yazıcı",GetPrinterDisplayName(),Slate);
        side.Controls.Add(lblPrinter,0,3);
        side.Controls.Add(new Label{Text="Yazdırmadan önce ürünleri, ödeme tipini ve toplam tutarı kontrol edin.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Slate},0,4);
        autoPrint=new CheckBox{Text="Satıştan sonra otomatik yazdır",Dock=DockStyle.Fill,Checked=Db.Setting("auto_receipt_print","0")=="1",Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Ink};
        // Toggling the box saves the setting at once. It affects forms opened later, not this one,
        // whose auto-print choice was made in the constructor.
        autoPrint.CheckedChanged+=(_,_)=>Db.Set("auto_receipt_print",autoPrint.Checked?"1":"0");
        side.Controls.Add(autoPrint,0,5);
        var print=Btn("YAZDIR",Green); print.Click+=(_,_)=>PrintReceipt(false);
        side.Controls.Add(print,0,6);
        var choose=Btn("YAZICI SEÇ / YAZDIR",Blue); choose.Click+=(_,_)=>PrintReceipt(true);
        side.Controls.Add(choose,0,7);

        var footer=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,BackColor=Bg,Padding=new Padding(0,10,0,0)};
        root.Controls.Add(footer,0,2);
        var close=Btn("KAPAT",Slate); close.Click+=(_,_)=>Close();
        var print2=Btn("YAZDIR",Green); print2.Click+=(_,_)=>PrintReceipt(false);
        var choose2=Btn("YAZICI SEÇ",Blue); choose2.Click+=(_,_)=>PrintReceipt(true);
        // Btn sets Dock to Fill, which is undone here so the flow panel keeps each button's 150x44
        // size. RightToLeft flow puts KAPAT at the right edge.
        foreach(var b in new[]{close,print2,choose2}){ b.Dock=DockStyle.None; footer.Controls.Add(b); }
    }
    /// <summary>
    /// Prints to the configured printer without a dialog and shows the same result message box.
    /// </summary>
    public void PrintDirect() => PrintReceipt(false);

    /// <summary>
    /// A stored printer name wins unless it is blank or the literal default label. Otherwise the
    /// system default printer is asked for. Any failure falls back to the default label, which must
    /// match the literal checked in PrintReceipt.
    /// </summary>
    private string GetPrinterDisplayName()
    {
        string p=Db.Setting("printer","");
        if(!string.IsNullOrWhiteSpace(p) && p!="Varsayılan Windows Yazıcısı") return p;
        try { using var doc=new PrintDocument(); string name=doc.PrinterSettings.PrinterName; return string.IsNullOrWhiteSpace(name)?"Varsayılan Windows Yazıcısı":name; }
        catch { return "Varsayılan Windows Yazıcısı"; }
    }
    /// <summary>
    /// The label shows the title and value on two lines. The constructor later rewrites the whole
    /// Text in the same layout.
    /// </summary>
    private Label SummaryLine(string t,string v,Color c)=>new Label{Text=t+"\n"+v,Dock=DockStyle.Fill,BackColor=Color.FromArgb(250,252,255),Padding=new Padding(14),Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=c,TextAlign=ContentAlignment.MiddleLeft,Margin=new Padding(0,4,0,4)};

    private Button Btn(string text,Color back){ var b=new Button{Text=text,Width=150,Height=44,Dock=DockStyle.Fill,BackColor=back,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9,FontStyle.Bold),Margin=new Padding(7)}; b.FlatAppearance.BorderSize=0; return b; }

    /// <summary>
    /// The receipt is built as a company header, sale details, filtered item lines, totals and
    /// closing lines. A receipt_width of "80" gives 48 columns; any other value, including the
    /// default "58", gives 32.
    /// </summary>
    private string BuildReceiptText()
    {
        // A missing flag defaults to "1", so its section is shown. Only the exact string "1"
        // enables a section.
        bool Show(string key)=>Db.Setting(key,"1")=="1";
        int width=Db.Setting("receipt_width","58")=="80"?48:32;
        var sb=new StringBuilder();
        string company=Db.Setting("company","SYMENEX Bilişim");
        string trade=Db.Setting("company_trade_title","");
        string tax=Db.Setting("company_tax_no","");
        string taxOffice=Db.Setting("company_tax_office","");
        string address=Db.Setting("company_address","");
        string phone=Db.Setting("company_phone","");
        string header=Db.Setting("receipt_header","");
        // If receipt_footer is absent or empty, receipt_note is used, and after that the fixed greeting.
        string footer=Db.Setting("receipt_footer","");
        if(string.IsNullOrWhiteSpace(footer)) footer=Db.Setting("receipt_note","İyi günler dileriz.");
        string legal=Db.Setting("receipt_legal_note","Bu çıktı bilgi fişidir. Mali belge yerine geçmez.");
        string currency=Db.Setting("currency","TRY");
        // A non-numeric mode falls back to 0. Only 0 prints the BİLGİ FİŞİ line; any other number
        // prints the alternative closing line.
        int mode=int.TryParse(Db.Setting("receipt_document_mode","0"),out int m)?m:0;
        if(Show("receipt_show_company")) { sb.AppendLine(Center(company,width)); if(!string.IsNullOrWhiteSpace(trade)) sb.AppendLine(Center(trade,width)); }
        // The line is printed when either the tax number or the tax office is set; the two are
        // joined with a space.
        if(Show("receipt_show_tax") && (!string.IsNullOrWhiteSpace(tax)||!string.IsNullOrWhiteSpace(taxOffice))) sb.AppendLine(Center("VKN/TCKN: "+tax+" "+taxOffice,width));
        if(Show("receipt_show_phone") && !string.IsNullOrWhiteSpace(phone)) sb.AppendLine(Center("Tel: "+phone,width));
        if(Show("receipt_show_address") && !string.IsNullOrWhiteSpace(address)) sb.AppendLine(Center(address,width));
        if(!string.IsNullOrWhiteSpace(header)) sb.AppendLine(Center(header,width));
        sb.AppendLine(new string('=',width));
        if(Show("receipt_show_sale_no")) sb.AppendLine("Fiş No : "+saleNo);
        sb.AppendLine("Tarih   : "+DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
        if(Show("receipt_show_cashier")) sb.AppendLine("Kasiyer : "+Db.Setting("current_user_name","Yönetici"));
        if(Show("receipt_show_payment")) sb.AppendLine("Ödeme   : "+payType);
        sb.AppendLine(new string('-',width));
        // CRLF and lone CR are turned into LF first, so every line-ending style splits the same
        // way.
        foreach(string raw in receiptText.Replace("\r\n","\n").Replace('\r','\n').Split('\n'))
        {
            string line=raw.TrimEnd();
            if(string.IsNullOrWhiteSpace(line)) continue;
            // These lines are skipped because the header and totals blocks already print the
            // company name, sale number, total and payment. Matching is a case-insensitive prefix
            // test, so any item line that starts with one of these words is dropped as well. An empty
            // company name matches no line.
            if((company.Length>0 && line.StartsWith(company,StringComparison.OrdinalIgnoreCase)) || line.StartsWith("Satış No",StringComparison.OrdinalIgnoreCase) || line.StartsWith("TOPLAM",StringComparison.OrdinalIgnoreCase) || line.StartsWith("ÖDEME",StringComparison.OrdinalIgnoreCase) || line.StartsWith("ÖDENEN",StringComparison.OrdinalIgnoreCase) || line.StartsWith("---",StringComparison.OrdinalIgnoreCase)) continue;
            // Long lines are cut, not wrapped. For example, a 40-character line at width 32 loses
            // its last 8 characters.
            sb.AppendLine(Fit(line,width));
        }
        sb.AppendLine(new string('-',width));
        // This line is printed only when the flag is on and vatTotal is above zero.
        if(Show("receipt_show_vat") && vatTotal>0) sb.AppendLine(RightLine("TOPLAM KDV",vatTotal.ToString("N2")+" "+currency,width));
        // Example: at width 32, "GENEL TOPLAM" (12 characters) with a 10-character amount string
        // gets 32-12-10=10 spaces between them.
        sb.AppendLine(RightLine("GENEL TOPLAM",total.ToString("N2")+" "+currency,width));
        if(Show("receipt_show_payment")) sb.AppendLine(RightLine("ÖDEME TİPİ",payType,width));
        sb.AppendLine(new string('=',width));
        if(!string.IsNullOrWhiteSpace(footer)) sb.AppendLine(Center(footer,width));
        if(!string.IsNullOrWhiteSpace(legal)) sb.AppendLine(Center(legal,width));
        sb.AppendLine(Center(mode==0?"BİLGİ FİŞİ":"BELGE ONAYI CİHAZ/ENTEGRATÖRDEN",width));
        sb.AppendLine(Center("SYMENEX POS OTOMASYONU",width));
        return sb.ToString();
    }

    /// <summary>
    /// The text printed is whatever the preview box holds, not a rebuilt receipt. PrintPage never
    /// sets HasMorePages, so everything is drawn on a single page.
    /// </summary>
    private void PrintReceipt(bool choosePrinter)
    {
        try
        {
            using var doc=new PrintDocument();
            string p=Db.Setting("printer","");
            // A blank setting or the default label leaves the PrintDocument on the system default
            // printer.
            if(!string.IsNullOrWhiteSpace(p) && p!="Varsayılan Windows Yazıcısı") doc.PrinterSettings.PrinterName=p;
            doc.DefaultPageSettings.Margins=new Margins(6,6,6,6);
            // A monospace font again keeps the padded columns aligned on paper. The text is drawn
            // at a fixed offset of 6,6.
            doc.PrintPage+=(s,e)=>{ using var f=new Font("Consolas",9); e.Graphics.DrawString(preview.Text,f,Brushes.Black,6,6); };
            if(choosePrinter)
            {
                using var d=new PrintDialog{Document=doc,UseEXDialog=true};
                // Cancelling the dialog returns without printing or showing a message.
                if(d.ShowDialog(this)!=DialogResult.OK) return;
            }
            // The message appears after Print returns. Any exception from printer lookup, the
            // dialog or printing is caught below and shown instead.
            doc.Print(); MessageBox.Show("Fiş yazıcıya gönderildi.");
        }
        catch(Exception ex){ MessageBox.Show("Yazdırma başlatılamadı:\n"+ex.Message); }
    }
    /// <summary>
    /// Text at or beyond the width is truncated. Shorter text is padded on the left only, by half
    /// the spare room rounded down. For example, 8 characters at width 32 get 12 leading spaces.
    /// </summary>
    private string Center(string s,int w){s=s??"";return s.Length>=w?s.Substring(0,w):new string(' ',(w-s.Length)/2)+s;}
    /// <summary>
    /// Null becomes empty; anything longer than w is cut to its first w characters.
    /// </summary>
    private string Fit(string s,int w){s=s??"";return s.Length>w?s.Substring(0,w):s;}
    /// <summary>
    /// At least one space always separates the parts, so a label and value wider than w make a line
    /// longer than w. A null part counts as length zero.
    /// </summary>
    private string RightLine(string l,string r,int w){int sp=Math.Max(1,w-(l?.Length??0)-(r?.Length??0)); return l+new string(' ',sp)+r;}
}
