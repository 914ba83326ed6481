/*
 * Defines three modal Windows Forms dialogs for quick sales, each building its controls in code
 * through a private Build method called from its constructor. One edits the five quick-sale list
 * names and stores them as settings. One lists active products matching typed text and opens a
 * price card for the chosen row. One splits a sale total across five payment types and derives the
 * paid sum, the remainder and a summary note, which the caller reads after an OK result.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenmeDex;

/// <summary>
/// Loads each of the five list names from settings, with a fixed default, and writes them all back
/// on save.
/// </summary>
public class QuickGroupNamesDialog : Form
{
    /// <summary>
    /// Box i holds the name stored under key "sale_group_name_" + (i+1), so index 0 maps to key
    /// suffix 1.
    /// </summary>
    private readonly TextBox[] boxes = Enumerable.Range(0,5).Select(_=>new TextBox()).ToArray();
    /// <summary>
    /// Parallel to boxes by index: the fallback shown when a setting is absent and the value saved
    /// when a box is left blank.
    /// </summary>
    private readonly string[] defaults = new[]{"Ana Ürünler","Liste 1","Liste 2","Liste 3","Liste 4"};
    public QuickGroupNamesDialog()
    {
        Text="Hızlı Satış Liste Adları"; Width=540; Height=470; StartPosition=FormStartPosition.CenterParent; BackColor=Color.FromArgb(241,246,243);
        Build();
    }
    private void Build()
    {
        // Row 0 holds the title, rows 1 to 5 hold the name rows and row 6 holds the save button,
        // hence RowCount 7.
        var f=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=7,Padding=new Padding(22)};
        f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        for(int i=0;i<5;i++) f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));
        f.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
        Controls.Add(f);
        f.Controls.Add(new Label{Text="Hızlı satış liste adlarını değiştir",Dock=DockStyle.Fill,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)},0,0);
        int row=1;
        for(int i=0;i<5;i++)
        {
            var r=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
            r.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,125));r.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            r.Controls.Add(new Label{Text="Liste "+(i+1),Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},0,0);
            boxes[i].Text=Db.Setting("sale_group_name_"+(i+1),defaults[i]);boxes[i].Dock=DockStyle.Fill;boxes[i].Margin=new Padding(10,10,0,10);boxes[i].Font=new Font("Segoe UI",11,FontStyle.Bold);
            r.Controls.Add(boxes[i],1,0);
            f.Controls.Add(r,0,row++);
        }
        Button save=new(){Text="KAYDET",Dock=DockStyle.Right,Width=150,BackColor=Color.FromArgb(31,122,83),ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(0,12,0,4)};save.FlatAppearance.BorderSize=0;
        // All five keys are written on every save, and a blank or whitespace-only box stores its
        // default instead of an empty name; other text is trimmed first.
        save.Click+=(_,_)=>{for(int i=0;i<5;i++)Db.Set("sale_group_name_"+(i+1),string.IsNullOrWhiteSpace(boxes[i].Text)?defaults[i]:boxes[i].Text.Trim());DialogResult=DialogResult.OK;Close();};
        f.Controls.Add(save,0,6);
    }
}

/// <summary>
/// Filters active products as the user types and, for the selected row, reads the full product
/// record and shows it in a PriceInfoDialog.
/// </summary>
public class ProductPriceSearchDialog : Form
{
    private readonly TextBox search=new();private readonly DataGridView grid=new();
    public ProductPriceSearchDialog(string initial="")
    {
        Text="Ürün Bul ve Fiyat Gör";Width=900;Height=640;MinimumSize=new(720,520);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(241,246,243);
        // Setting the initial text triggers Reload through TextChanged only when the text actually
        // changes, so the explicit Reload covers an empty start. On Shown the text is selected so
        // the first keystroke replaces it.
        Build();search.Text=initial;Reload();Shown+=(_,_)=>{search.Focus();search.SelectAll();};
    }
    private void Build()
    {
        var f=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(18)};
        f.RowStyles.Add(new RowStyle(SizeType.Absolute,64));f.RowStyles.Add(new RowStyle(SizeType.Absolute,58));f.RowStyles.Add(new RowStyle(SizeType.Percent,100));f.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
        Controls.Add(f);
        f.Controls.Add(new Label{Text="Ürün adını veya barkodunu yazın",Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Color.FromArgb(17,35,27)},0,0);
        search.Dock=DockStyle.Fill;search.Font=new Font("Segoe UI",14,FontStyle.Bold);search.PlaceholderText="Örnek: süt, 869...";
        search.TextChanged+=(_,_)=>Reload();
        // Enter opens the price card for the current row; SuppressKeyPress keeps the key from also
        // reaching the text box.
        search.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){ShowSelected();e.SuppressKeyPress=true;}};
        f.Controls.Add(search,0,1);
        grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;grid.RowTemplate.Height=40;grid.BackgroundColor=Color.White;
        grid.CellDoubleClick+=(_,_)=>ShowSelected();
        f.Controls.Add(grid,0,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};
        var price=B("FİYATI GÖSTER",Color.FromArgb(31,122,83));price.Click+=(_,_)=>ShowSelected();
        var close=B("KAPAT",Color.FromArgb(72,91,81));close.Click+=(_,_)=>Close();
        buttons.Controls.Add(price);buttons.Controls.Add(close);f.Controls.Add(buttons,0,3);
    }
    private Button B(string t,Color c){var b=new Button{Text=t,Width=170,Height=48,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8)};b.FlatAppearance.BorderSize=0;return b;}
    /// <summary>
    /// Runs on every text change, so the grid always reflects the current search text.
    /// </summary>
    private void Reload()
    {
        // Single quotes are doubled before the text is placed inside the SQL string literals; for
        // example, O'Neil becomes O''Neil.
        string s=search.Text.Trim().Replace("'","''");
        // When the search text is empty, the condition ''='' is true and every active product is
        // listed. Otherwise a row matches when the text occurs anywhere in its barcode or name. At
        // most 250 rows are returned, sorted by name. The column aliases become the grid headers,
        // and ShowSelected depends on the alias Barkod.
        grid.DataSource=Db.Table($"SELECT barcode Barkod,name Ürün,price Fiyat,stock Stok,brand Marka,category Kategori FROM products WHERE active=1 AND ('{s}'='' OR barcode LIKE '%{s}%' OR name LIKE '%{s}%') ORDER BY name LIMIT 250");
    }
    private void ShowSelected()
    {
        // Does nothing when the grid has no current row, for example after a search with no
        // matches.
        if(grid.CurrentRow==null)return;string barcode=Convert.ToString(grid.CurrentRow.Cells["Barkod"].Value)??"";
        // Reads the product again by barcode so the dialog gets fields the grid does not show,
        // such as purchase price, minimum stock and VAT.
        var t=Db.Table("SELECT barcode,name,brand,category,group_name,buy,price,stock,min_stock,vat FROM products WHERE barcode='"+barcode.Replace("'","''")+"' AND active=1 LIMIT 1");
        // If the product is no longer found as active, nothing is shown.
        if(t.Rows.Count>0){using var f=new PriceInfoDialog(t.Rows[0]);f.ShowDialog(this);}
    }
}

/// <summary>
/// Holds the sale total fixed and recomputes the paid and remaining amounts whenever any amount box
/// changes.
/// </summary>
public class PartialPaymentDialog : Form
{
    private readonly decimal total;
    /// <summary>
    /// PaidTotal, Remain and PaymentNote are meant to be read by the caller after the dialog
    /// returns OK.
    /// </summary>
    public decimal PaidTotal{get;private set;}
    public decimal Remain{get;private set;}
    public string PaymentNote{get;private set;}="";
    private TextBox cash=new(),pos=new(),eft=new(),meal=new(),other=new();
    private Label totalLbl=new(),paidLbl=new(),remainLbl=new();

    public PartialPaymentDialog(decimal totalAmount,decimal suggestedPaid)
    {
        total=totalAmount;
        Text="Parçalı Ödeme";Width=760;Height=660;MinimumSize=new Size(720,620);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;AutoScaleMode=AutoScaleMode.Dpi;BackColor=Color.FromArgb(238,245,252);
        Build();
        // The suggested amount goes into the cash box; because D turns a dot into a comma, the
        // "0.##" text parses the same under either decimal mark.
        cash.Text=suggestedPaid>0?suggestedPaid.ToString("0.##"):"0";
        Recalc();
    }

    private void Build()
    {
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(18),BackColor=BackColor};
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,88));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,318));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,102));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,78));
        Controls.Add(root);

        var header=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(15,37,76),Padding=new Padding(20,12,20,10)};
        var title=new Label{Text="Parçalı Ödeme",Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",22,FontStyle.Bold),ForeColor=Color.White};
        var help=new Label{Text="Nakit, POS, EFT, yemek kartı ve diğer ödeme tutarlarını ayrı ayrı girin. Kalan tutar varsa cari hesaba borç olarak aktarılır.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(210,232,255)};
        header.Controls.Add(help);header.Controls.Add(title);root.Controls.Add(header,0,0);

        // Each of the four columns alternates between a label and a box, so every AddRow call
        // fills two adjacent cells.
        var form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=4,BackColor=Color.White,Padding=new Padding(18)};
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,120));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        for(int i=0;i<4;i++)form.RowStyles.Add(new RowStyle(SizeType.Absolute,68));
        root.Controls.Add(form,0,1);
        AddRow(form,0,0,"Nakit",cash);AddRow(form,0,2,"POS / Kart",pos);AddRow(form,1,0,"Havale/EFT",eft);AddRow(form,1,2,"Yemek Kartı",meal);AddRow(form,2,0,"Diğer",other);

        var note=new Label{Text="Not: Cari kalan otomatik hesaplanır. Parçalı ödemede müşteri seçili değilse kalan tutar için müşteri seçimi istenir.",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(72,91,81),BackColor=Color.FromArgb(238,243,240),Padding=new Padding(12)};
        // The note sits in the cells beside the Diğer row and spans both right-hand columns.
        form.Controls.Add(note,2,2);form.SetColumnSpan(note,2);
        // The handlers are attached after AddRow has written "0" into each box, so those initial
        // texts do not trigger Recalc.
        foreach(var tb in new[]{cash,pos,eft,meal,other}) tb.TextChanged+=(_,_)=>Recalc();

        var summary=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,BackColor=Color.White,Padding=new Padding(10)};
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33));summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33));summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,34));
        totalLbl=Box("Toplam",Color.FromArgb(15,37,76));paidLbl=Box("Ödenen",Color.FromArgb(34,197,94));remainLbl=Box("Cari Kalan",Color.FromArgb(225,29,72));
        summary.Controls.Add(totalLbl,0,0);summary.Controls.Add(paidLbl,1,0);summary.Controls.Add(remainLbl,2,0);
        root.Controls.Add(summary,0,2);

        var buttons=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,BackColor=BackColor};
        // Column 0 holds an empty label at 100% width that pushes the three buttons to the right
        // edge.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));
        // Puts the whole total into cash and zeroes the other boxes, so after Recalc the remainder
        // is 0.
        var cashBtn=B("Tamamını Nakit",Color.FromArgb(14,165,233));cashBtn.Click+=(_,_)=>{cash.Text=total.ToString("0.##");pos.Text=eft.Text=meal.Text=other.Text="0";Recalc();};
        var cancel=B("Vazgeç",Color.FromArgb(72,91,81));cancel.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        var ok=B("Ödemeyi Tamamla",Color.FromArgb(34,197,94));ok.Click+=(_,_)=>Confirm();
        buttons.Controls.Add(new Label(),0,0);buttons.Controls.Add(cashBtn,1,0);buttons.Controls.Add(cancel,2,0);buttons.Controls.Add(ok,3,0);
        root.Controls.Add(buttons,0,3);
    }

    private void AddRow(TableLayoutPanel form,int row,int col,string label,TextBox box)
    {
        form.Controls.Add(new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(8,23,44)},col,row);
        box.Dock=DockStyle.Fill;box.Margin=new Padding(10,12,14,12);box.Font=new Font("Segoe UI",12,FontStyle.Bold);box.Text="0";
        form.Controls.Add(box,col+1,row);
    }
    private Label Box(string title,Color color)=>new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=color,BackColor=Color.FromArgb(238,243,240),Text=title+"\n0,00 TL"};
    private Button B(string text,Color color){var b=new Button{Text=text,Dock=DockStyle.Fill,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(6,10,0,10)};b.FlatAppearance.BorderSize=0;return b;}

    /// <summary>
    /// A typed dot is turned into a comma before parsing, so "12.50" and "12,50" are read alike,
    /// the comma being the decimal mark. Text that does not parse counts as 0, and negative amounts
    /// are clamped to 0.
    /// </summary>
    private decimal D(TextBox t)=>decimal.TryParse((t.Text??"").Replace(".",","),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out decimal v)?Math.Max(0,v):0;
    /// <summary>
    /// With a total of 150, cash of 100 and POS of 20,50, PaidTotal is 120,50 and Remain is 29,50.
    /// If more than the total is entered, Remain stays at 0 rather than going negative.
    /// </summary>
    private void Recalc()
    {
        PaidTotal=D(cash)+D(pos)+D(eft)+D(meal)+D(other);
        Remain=Math.Max(0,total-PaidTotal);
        totalLbl.Text="Toplam\n"+total.ToString("N2")+" TL";
        paidLbl.Text="Ödenen\n"+PaidTotal.ToString("N2")+" TL";
        remainLbl.Text="Cari Kalan\n"+Remain.ToString("N2")+" TL";
    }
    private void Confirm()
    {
        Recalc();
        // This blocks confirmation only when nothing is paid and nothing remains, which requires a
        // zero total. With a positive total and no payment, the whole amount passes on as Remain.
        if(PaidTotal<=0&&Remain<=0){MessageBox.Show("Ödeme tutarı girin.");return;}
        // With a total of 100 and cash of 120, the user is asked to accept 20,00 as change.
        // Answering No keeps the dialog open.
        if(PaidTotal>total)
        {
            decimal change=PaidTotal-total;
            if(MessageBox.Show("Ödenen tutar satış toplamından fazla. Para üstü: "+change.ToString("N2")+" TL\nDevam edilsin mi?","Parçalı Ödeme",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            Remain=0;
        }
        // Each amount is parsed again through D, so the note matches the clamped values used in
        // the totals. Cari records the amount left for the customer account.
        PaymentNote=$"Nakit:{D(cash):N2} | POS:{D(pos):N2} | EFT:{D(eft):N2} | Yemek:{D(meal):N2} | Diğer:{D(other):N2} | Cari:{Remain:N2}";
        DialogResult=DialogResult.OK;Close();
    }
}
