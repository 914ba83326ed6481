/*
 * Shows a list of purchase invoices and opens a modal dialog to create or edit one. LoadData fills
 * the main grid from purchase_invoices. A double-click or the edit button passes the selected
 * row's id to OpenInvoiceDetail, and the new-invoice button passes 0. On save, the dialog inserts
 * or updates the header row, reloads the main grid and closes. PageBase gives UserControl pages a
 * shared palette and control factories. Program initialises Db before it shows the login form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace ZenmeDex
{
public class PurchaseInvoiceForm : Form
{
    readonly Color Bg = Color.FromArgb(244,247,245), Navy=Color.FromArgb(11,31,26), Blue=Color.FromArgb(31,122,83), Green=Color.FromArgb(31,122,83), Red=Color.FromArgb(190,18,60), Slate=Color.FromArgb(72,91,81);
    /// <summary>
    /// Build replaces this placeholder grid with the styled one that LoadData and SelectedId read.
    /// </summary>
    DataGridView grid=new DataGridView();
    public PurchaseInvoiceForm()
    {
        Text="Alış Faturaları / Stok Giriş";
        Width=1120; Height=700; StartPosition=FormStartPosition.CenterParent; BackColor=Bg;
        // Build must run before LoadData, because LoadData binds to the grid that Build creates.
        Build();
        LoadData();
    }
    void Build()
    {
        var main=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(16),BackColor=Bg};
        main.RowStyles.Add(new RowStyle(SizeType.Absolute,64)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); main.RowStyles.Add(new RowStyle(SizeType.Percent,100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
        Controls.Add(main);
        main.Controls.Add(new Label{Text="Alış Faturaları ve Stok Giriş Merkezi",Dock=DockStyle.Fill,Font=new Font("Segoe UI",19,FontStyle.Bold),ForeColor=Navy,TextAlign=ContentAlignment.MiddleLeft},0,0);
        var tools=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(8)};
        var newBtn=Btn("Yeni Fatura",Green); newBtn.Click+=(_,_)=>OpenInvoiceDetail(0);
        var edit=Btn("Detay / Düzenle",Blue); edit.Click+=(_,_)=>OpenSelected();
        var yenile=Btn("Yenile",Navy); yenile.Click+=(_,_)=>LoadData();
        tools.Controls.Add(newBtn); tools.Controls.Add(edit); tools.Controls.Add(yenile);
        tools.Controls.Add(new Label{Text="Alış faturası üzerine çift tıklayınca detay penceresi açılır.",AutoSize=true,Padding=new Padding(16,10,0,0),Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Slate});
        main.Controls.Add(tools,0,1);
        grid=Grid();
        grid.CellDoubleClick+=(_,_)=>OpenSelected();
        main.Controls.Add(grid,0,2);
        main.Controls.Add(new Label{Text="Fatura detayında ürün satırları ve stok girişi yönetilir.",Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=Slate,Font=new Font("Segoe UI",10,FontStyle.Bold),Padding=new Padding(12),TextAlign=ContentAlignment.MiddleLeft},0,3);
    }
    void LoadData()
    {
        // The id column keeps its own name, so SelectedId can find it as Cells["id"]; descending
        // order puts the highest id first.
        grid.DataSource=Db.Table("SELECT id, invoice_no Fatura, firm Firma, total Toplam, note Notlar, created_at Tarih FROM purchase_invoices ORDER BY id DESC");
    }
    int SelectedId()
    {
        // Returns 0 when no row is current or the id cell is empty, and 0 is the value
        // OpenSelected treats as no selection.
        if(grid.CurrentRow==null || grid.CurrentRow.Cells["id"].Value==null)return 0;
        return Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
    }
    void OpenSelected()
    {
        int id=SelectedId();
        // This guard keeps a missing selection from reaching OpenInvoiceDetail, where id 0 would
        // open a blank new invoice instead of an edit.
        if(id<=0){MessageBox.Show("Fatura seçin.");return;}
        OpenInvoiceDetail(id);
    }
    /// <summary>
    /// Doubles each single quote so text can sit inside the quoted SQL literals built on save; null
    /// becomes an empty string.
    /// </summary>
    string Esc(string v){return (v??"").Replace("'","''");}
    void OpenInvoiceDetail(int id)
    {
        // Disposal happens when this method returns, after ShowDialog ends, whether through Close
        // or Save.
        using var f=new Form{Text=id==0?"Yeni Alış Faturası":"Alış Faturası Detayı",StartPosition=FormStartPosition.CenterParent,Width=1000,Height=720,BackColor=Bg};
        var main=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(16),BackColor=Bg};
        main.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,132)); main.RowStyles.Add(new RowStyle(SizeType.Percent,100)); main.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
        f.Controls.Add(main);
        main.Controls.Add(new Label{Text=id==0?"Yeni Alış Faturası":"Alış Faturası Detayı",Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Navy,TextAlign=ContentAlignment.MiddleLeft},0,0);
        var head=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,Padding=new Padding(10),BackColor=Color.White};
        head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110)); head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); head.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110)); head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        for(int i=0;i<3;i++)head.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
        main.Controls.Add(head,0,1);
        var no=Input("Fatura no"); var firm=Input("Firma"); var total=Input("0"); var note=Input("Not");
        // The stored total is shown in tr-TR N2 format, so 1234.5 appears as "1.234,50", which the
        // save parser reads back as 1234.50.
        if(id>0){var dr=Db.Table("SELECT * FROM purchase_invoices WHERE id="+id); if(dr.Rows.Count>0){var r=dr.Rows[0];no.Text=Convert.ToString(r["invoice_no"]);firm.Text=Convert.ToString(r["firm"]);total.Text=Convert.ToDecimal(r["total"]).ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));note.Text=Convert.ToString(r["note"]);}}
        // The two header rows pair the label and control for invoice number with supplier, and
        // total with note.
        AddRow(head,0,"Fatura No",no,"Tedarikçi",firm);
        AddRow(head,1,"Toplam",total,"Not",note);
        var g=Grid();
        // For a new invoice, the WHERE 1=0 query returns the same column headings with no rows.
        // The line grid is read-only, and saving writes only the header fields.
        g.DataSource=id>0?Db.Table("SELECT barcode Barkod,name Ürün,qty Miktar,buy Fiyat,total Tutar FROM purchase_items WHERE invoice_id="+id):Db.Table("SELECT '' Barkod,'' Ürün,0 Miktar,0 Fiyat,0 Tutar WHERE 1=0");
        main.Controls.Add(g,0,2);
        var btns=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,BackColor=Bg};
        var kapat=Btn("Kapat",Slate); kapat.Click+=(_,_)=>f.Close();
        var kaydet=Btn("Kaydet",Green); kaydet.Click+=(_,_)=>{var totalText=total.Text??"";
            // If the text contains a comma, every dot is taken as a thousands separator and
            // removed, so "1.234,50" becomes "1234,50". Otherwise each dot becomes the tr-TR
            // decimal comma, so "12.5" becomes "12,5".
            totalText=totalText.Contains(',')?totalText.Replace(".",""):totalText.Replace(".",",");
            // Only non-blank text that fails to parse is rejected. Blank text leaves val at 0, and
            // 0 is saved as the total.
            if(!decimal.TryParse(totalText,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out var val)&&totalText.Trim()!=""){MessageBox.Show("Geçerli bir toplam tutar girin.");total.Focus();return;}
            // val is written with InvariantCulture so the SQL gets a dot decimal, such as 1234.50,
            // whatever the UI culture is. id 0 inserts a new row, and any other id updates that
            // row.
            if(id==0)Db.Execute($"INSERT INTO purchase_invoices(invoice_no,firm,total,note) VALUES('{Esc(no.Text)}','{Esc(firm.Text)}',{val.ToString(System.Globalization.CultureInfo.InvariantCulture)},'{Esc(note.Text)}')");
            else Db.Execute($"UPDATE purchase_invoices SET invoice_no='{Esc(no.Text)}',firm='{Esc(firm.Text)}',total={val.ToString(System.Globalization.CultureInfo.InvariantCulture)},note='{Esc(note.Text)}' WHERE id={id}");
            // The main list is reloaded before the dialog closes, so the saved invoice shows in it
            // straight away.
            LoadData(); MessageBox.Show("Alış faturası kaydedildi."); f.Close();};
        btns.Controls.Add(kapat); btns.Controls.Add(kaydet);
        main.Controls.Add(btns,0,3);
        f.ShowDialog(this);
    }
    TextBox Input(string p)=>new TextBox{PlaceholderText=p,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10),Margin=new Padding(4)};
    Label L(string t)=>new Label{Text=t,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,ForeColor=Navy,Font=new Font("Segoe UI",10,FontStyle.Bold)};
    /// <summary>
    /// Fills one row of the four-column header: label, control, label, control, in columns 0 to 3.
    /// </summary>
    void AddRow(TableLayoutPanel f,int row,string l1,Control c1,string l2,Control c2){f.Controls.Add(L(l1),0,row);f.Controls.Add(c1,1,row);f.Controls.Add(L(l2),2,row);f.Controls.Add(c2,3,row);}
    Button Btn(string t,Color c)=>new Button{Text=t,Width=145,Height=40,BackColor=c,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9,FontStyle.Bold),Margin=new Padding(5),FlatAppearance={BorderSize=0}};
    /// <summary>
    /// Read-only, single full-row selection with no add row means CurrentRow is always a real
    /// invoice row or null.
    /// </summary>
    DataGridView Grid()=>new DataGridView{Dock=DockStyle.Fill,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,ReadOnly=true,AllowUserToAddRows=false,BackgroundColor=Color.White,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,EnableHeadersVisualStyles=false,ColumnHeadersDefaultCellStyle={BackColor=Navy,ForeColor=Color.White,Font=new Font("Segoe UI",9,FontStyle.Bold)},RowTemplate={Height=34}};
}
/// <summary>
/// Base class for UserControl pages. It holds a second colour palette and helpers that build styled
/// cards, buttons, inputs, labels and grids.
/// </summary>
public class PageBase : UserControl
{
    protected readonly Color Bg=Color.FromArgb(238,245,252), Navy=Color.FromArgb(15,37,76), Sky=Color.FromArgb(14,165,233), Green=Color.FromArgb(34,197,94), Red=Color.FromArgb(225,29,72), Orange=Color.FromArgb(249,115,22), Purple=Color.FromArgb(124,58,237), Slate=Color.FromArgb(72,91,81), Border=Color.FromArgb(205,220,235), Soft=Color.FromArgb(238,243,240);
    protected readonly Color Accent=Color.FromArgb(34,197,94), Blue=Color.FromArgb(37,99,235), RedBg=Color.FromArgb(225,29,72), Teal=Color.FromArgb(13,148,136), Dark=Color.FromArgb(15,37,76), DarkText=Color.FromArgb(15,37,76), SubText=Color.FromArgb(100,116,139);
    protected Panel Card()
    {
        var p=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(18),Margin=new Padding(4)};
        // The border is drawn again on every Paint, so it follows the panel's current client size
        // after each resize.
        p.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,p.ClientRectangle,Border,ButtonBorderStyle.Solid);
        return p;
    }
    protected Button Btn(string text,Color color)=>new Button{Text=text,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(4),Cursor=Cursors.Hand,FlatAppearance={BorderSize=0}};
    protected TextBox Input(string placeholder)=>new TextBox{PlaceholderText=placeholder,Dock=DockStyle.Fill,Font=new Font("Segoe UI",10),Margin=new Padding(5)};
    /// <summary>
    /// DropDownList allows only items already in the list and blocks free text.
    /// </summary>
    protected ComboBox SelectBox()=>new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList,Font=new Font("Segoe UI",10),Margin=new Padding(5)};
    protected Label L(string text)=>new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,ForeColor=Navy,Font=new Font("Segoe UI",10,FontStyle.Bold)};
    protected Label Title(string text)=>new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,ForeColor=Navy,Font=new Font("Segoe UI",21,FontStyle.Bold)};
    /// <summary>
    /// Applies the shared grid style to a grid that already exists, as the instance counterpart of
    /// PurchaseInvoiceForm.Grid. Rows are read-only, full-row selected and have alternating
    /// backgrounds.
    /// </summary>
    protected void StyleGrid(DataGridView g)
    {
        g.Dock=DockStyle.Fill;
        g.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        g.AllowUserToAddRows=false;
        g.ReadOnly=true;
        g.RowTemplate.Height=36;
        g.BackgroundColor=Color.White;
        g.BorderStyle=System.Windows.Forms.BorderStyle.None;
        g.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
        g.EnableHeadersVisualStyles=false;
        g.ColumnHeadersDefaultCellStyle.BackColor=Navy;
        g.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
        g.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold);
        g.DefaultCellStyle.Font=new Font("Segoe UI",9);
        g.AlternatingRowsDefaultCellStyle.BackColor=Soft;
    }
    /// <summary>
    /// Returns a bordered, soft-coloured panel that holds one bold left-aligned label filling its
    /// area.
    /// </summary>
    protected Panel InfoBox(string text)
    {
        var p=new Panel{Dock=DockStyle.Fill,BackColor=Soft,Padding=new Padding(14),Margin=new Padding(6)};
        p.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,p.ClientRectangle,Border,ButtonBorderStyle.Solid);
        p.Controls.Add(new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Slate});
        return p;
    }
}
public static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for its dialogs and
    /// COM-based controls.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Db.Init runs before any form is created, so every query made from a form comes after it.
        Db.Init();
        var login=new LoginForm();
        AppIcon.Apply(login);
        // The login form is the main form, so closing it ends the message loop and the
        // application.
        Application.Run(login);
    }
}
}
