/*
 * Two product-card dialogs. PriceInfoDialog reads a product's columns from a DataRow, computes
 * profit, markup and VAT, and shows them as six colored cards in a 3×2 grid. Its edit button opens
 * ProductEditorDialog for the same barcode and closes itself when that returns OK.
 * NewProductCardDialog collects text and numeric fields, checks that barcode and name are filled
 * in, and upserts one row into the products table keyed on barcode. Only after that write succeeds
 * does it set DialogResult to OK, and callers can then read SavedBarcode.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Drawing.Printing;

namespace ZenmeDex
{
    /// <summary>
    /// Read-only summary window: every value is read once from the row in the constructor, and
    /// nothing on screen is refreshed later.
    /// </summary>
    public class PriceInfoDialog : Form
    {
        /// <summary>
        /// Sole source of data for V and D; the constructor assigns it before calling them.
        /// </summary>
        private readonly DataRow row;
        public PriceInfoDialog(DataRow r)
        {
            row=r;
            Text="Profesyonel Ürün Fiyat / Stok Bilgisi";
            Width=760;Height=560;StartPosition=FormStartPosition.CenterScreen;
            BackColor=Color.FromArgb(246,248,252);
            FormBorderStyle=FormBorderStyle.FixedDialog;
            MaximizeBox=false;MinimizeBox=false;

            string name=V("name"), barcode=V("barcode"), category=V("category"), group=V("group_name"), brand=V("brand");
            decimal buy=D("buy"), price=D("price"), vat=D("vat"), stock=D("stock"), min=D("min_stock");
            // Margin is markup over cost: buy 80, price 100 gives diff 20 and margin 25%. A buy of
            // zero skips the division and shows 0. VAT is added on top of price: price 100 at 10%
            // gives 10. diff is negative when price is below buy.
            decimal diff=price-buy, margin=buy>0?(diff/buy*100m):0, vatAmount=price*vat/100m;

            var wrap=new Panel{Dock=DockStyle.Fill,Padding=new Padding(26),BackColor=BackColor}; Controls.Add(wrap);
            var header=new Panel{Dock=DockStyle.Top,Height=112,BackColor=Color.White,Padding=new Padding(18)}; header.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,header.ClientRectangle,Color.FromArgb(210,224,238),ButtonBorderStyle.Solid); wrap.Controls.Add(header);
            var title=new Label{Text=name,Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",19,FontStyle.Bold),ForeColor=Color.FromArgb(8,32,61)};
            var sub=new Label{Text=$"Barkod: {barcode}     Marka: {(string.IsNullOrWhiteSpace(brand)?"-":brand)}     Kategori: {category}     Grup: {group}",Dock=DockStyle.Top,Height=26,Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(72,91,81)};
            // Equality counts as critical: stock 5 with min 5 is flagged. A row missing both
            // columns reads as 0 ≤ 0 and is flagged too.
            var critical=new Label{Text=stock<=min?"KRİTİK STOK: Ürün minimum stok seviyesinde.":"Stok durumu normal.",Dock=DockStyle.Top,Height=28,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=stock<=min?Color.FromArgb(190,18,60):Color.FromArgb(20,132,86)};
            // Added in reverse because WinForms docks the last-added control first, so the title
            // ends up on top, then the sub line, then the status.
            header.Controls.Add(critical); header.Controls.Add(sub); header.Controls.Add(title);

            var grid=new TableLayoutPanel{Dock=DockStyle.Top,Height=245,ColumnCount=3,RowCount=2,Padding=new Padding(0,18,0,0)};
            for(int i=0;i<3;i++)grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.33F));
            // BringToFront makes the grid dock after the header, which places it below the header
            // instead of above it.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent,50F));grid.RowStyles.Add(new RowStyle(SizeType.Percent,50F));wrap.Controls.Add(grid);grid.BringToFront();
            AddInfoCard(grid,"SATIŞ FİYATI",price.ToString("N2")+" ₺","Kasada uygulanacak güncel satış fiyatı",Color.FromArgb(20,132,86),0,0);
            AddInfoCard(grid,"ALIŞ FİYATI",buy.ToString("N2")+" ₺","Ürün maliyet bilgisi",Color.FromArgb(13,110,182),1,0);
            AddInfoCard(grid,"KÂR",diff.ToString("N2")+" ₺","Kâr oranı: %"+margin.ToString("N2"),Color.FromArgb(111,66,193),2,0);
            AddInfoCard(grid,"MEVCUT STOK",stock.ToString("N2"),"Minimum stok: "+min.ToString("N2"),Color.FromArgb(8,32,61),0,1);
            AddInfoCard(grid,"KDV","%"+vat.ToString("N2"),"Tahmini KDV: "+vatAmount.ToString("N2")+" ₺",Color.FromArgb(184,90,10),1,1);
            AddInfoCard(grid,"BARKOD",barcode,"Ürün kartı benzersiz kodu",Color.FromArgb(80,93,110),2,1);

            var note=new Label{Text="Bu ekran ürünün satış fiyatı, alış maliyeti, kâr oranı ve stok durumunu hızlı kontrol etmek için hazırlanmıştır.",Dock=DockStyle.Top,Height=70,Padding=new Padding(16),BackColor=Color.FromArgb(238,243,248),ForeColor=Color.FromArgb(41,55,75),Font=new Font("Segoe UI",10,FontStyle.Bold)};
            // Same trick as the grid: the note is docked after the grid, so it sits under the
            // cards.
            wrap.Controls.Add(note);note.BringToFront();
            // With RightToLeft flow, the first button added (close) appears rightmost.
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=62,FlowDirection=FlowDirection.RightToLeft,BackColor=BackColor};wrap.Controls.Add(bottom);
            var close=ActionButton("Kapat",Color.FromArgb(8,32,61),120); var edit=ActionButton("Ürün Kartını Düzenle",Color.FromArgb(13,110,182),190);
            bottom.Controls.Add(close);bottom.Controls.Add(edit);
            close.Click+=(_,__)=>Close();
            // On OK this dialog closes, since its figures came from the old row and would now be
            // stale.
            edit.Click+=(_,__)=>{using var f=new ProductEditorDialog(barcode); if(f.ShowDialog(this)==DialogResult.OK) Close();};
        }
        /// <summary>
        /// A missing column or DBNull gives an empty string rather than throwing.
        /// </summary>
        private string V(string col){return row.Table.Columns.Contains(col)&&row[col]!=DBNull.Value?Convert.ToString(row[col])??"":"";}
        /// <summary>
        /// A missing column, DBNull or a value Convert cannot turn into a decimal all give 0, so
        /// one bad column cannot stop the dialog from opening.
        /// </summary>
        private decimal D(string col){try{return row.Table.Columns.Contains(col)&&row[col]!=DBNull.Value?Convert.ToDecimal(row[col]):0;}catch{return 0;}}
        private static Button ActionButton(string text, Color color, int width){var b=new Button{Text=text,Width=width,Height=44,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8),Cursor=Cursors.Hand};b.FlatAppearance.BorderSize=0;return b;}
        /// <summary>
        /// Builds one card in the given grid cell. Children are added fill-first and accent-last,
        /// so the 5-pixel left strip docks first at full height, then title and value dock at the
        /// top, and the subtitle fills what is left.
        /// </summary>
        private static void AddInfoCard(TableLayoutPanel grid,string title,string value,string sub,Color accent,int col,int row)
        {
            var card=new Panel{Dock=DockStyle.Fill,Margin=new Padding(8),BackColor=Color.White,Padding=new Padding(14)}; card.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,card.ClientRectangle,Color.FromArgb(210,224,238),ButtonBorderStyle.Solid);
            var left=new Panel{Dock=DockStyle.Left,Width=5,BackColor=accent};
            var t=new Label{Text=title,Dock=DockStyle.Top,Height=22,Font=new Font("Segoe UI",8,FontStyle.Bold),ForeColor=Color.FromArgb(72,91,81)};
            var v=new Label{Text=value,Dock=DockStyle.Top,Height=38,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Color.FromArgb(8,32,61),AutoEllipsis=true};
            var s=new Label{Text=sub,Dock=DockStyle.Fill,Font=new Font("Segoe UI",8,FontStyle.Bold),ForeColor=Color.FromArgb(100,116,139),AutoEllipsis=true};
            card.Controls.Add(s);card.Controls.Add(v);card.Controls.Add(t);card.Controls.Add(left); grid.Controls.Add(card,col,row);
        }
    }
    /// <summary>
    /// Entry form for a product. Despite its wording, a barcode that already exists is overwritten
    /// rather than rejected.
    /// </summary>
    public class NewProductCardDialog : Form
    {
        /// <summary>
        /// Reads the textbox live, trimmed the same way SaveProduct trims it, so after OK it
        /// matches the stored key.
        /// </summary>
        public string SavedBarcode{get{return barcode.Text.Trim();}}
        private TextBox barcode=new();private TextBox name=new();private TextBox brand=new();private TextBox category=new();private TextBox group=new();
        private NumericUpDown buy=new();private NumericUpDown price=new();private NumericUpDown vat=new();private NumericUpDown stock=new();private NumericUpDown minStock=new();
        /// <summary>
        /// A null initialBarcode is treated as empty.
        /// </summary>
        public NewProductCardDialog(string initialBarcode="")
        {
            Text="Yeni Ürün Kartı";Width=760;Height=590;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(246,248,251);
            FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
            var wrap=new Panel{Dock=DockStyle.Fill,Padding=new Padding(26),BackColor=BackColor};Controls.Add(wrap);
            var title=new Label{Text="Yeni Ürün Oluştur",Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Color.FromArgb(8,32,61),Dock=DockStyle.Top,Height=48};wrap.Controls.Add(title);
            var sub=new Label{Text="Barkod sistemde bulunamadı. Ürün kartını doldurup kaydettiğinizde ürün hızlı satışa hazır olur.",Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(77,91,111),Dock=DockStyle.Top,Height=36};wrap.Controls.Add(sub);sub.BringToFront();
            // Four columns form two label/input pairs per row. Five rows hold field indexes 0–9,
            // laid out by AddText and AddNum.
            var grid=new TableLayoutPanel{Dock=DockStyle.Top,Height=335,ColumnCount=4,RowCount=5,Padding=new Padding(0,14,0,0)};
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,115F));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,115F));grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50F));
            wrap.Controls.Add(grid);grid.BringToFront();
            barcode.Text=initialBarcode??"";
            AddText(grid,"Barkod",barcode,0);AddText(grid,"Ürün Adı",name,1);AddText(grid,"Marka",brand,2);AddText(grid,"Kategori",category,3);AddText(grid,"Ürün Grubu",group,4);
            SetupNum(buy);SetupNum(price);SetupNum(vat);SetupNum(stock);SetupNum(minStock);
            // Defaults are applied after SetupNum raises the maximum. The minimum stays at the
            // control default, so values cannot go negative.
            vat.Value=10;stock.Value=1;minStock.Value=5;
            AddNum(grid,"Alış Fiyatı",buy,5);AddNum(grid,"Satış Fiyatı",price,6);AddNum(grid,"KDV %",vat,7);AddNum(grid,"Stok",stock,8);AddNum(grid,"Min. Stok",minStock,9);
            // Filled last through BringToFront, so the note takes whatever height remains between
            // the grid and the buttons.
            var note=new Label{Text="Not: Bulut lisans aktif olduğunda bu ürün lisans/firma bazında senkronize edilir. Ana barkod havuzu bozulmaz.",Dock=DockStyle.Fill,Padding=new Padding(14),BackColor=Color.FromArgb(238,243,248),ForeColor=Color.FromArgb(41,55,75),Font=new Font("Segoe UI",10,FontStyle.Bold)};wrap.Controls.Add(note);note.BringToFront();
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft};wrap.Controls.Add(bottom);
            var ok=ActionButton("Kaydet ve Satışa Ekle",Color.FromArgb(20,132,86),190); var cancel=ActionButton("İptal",Color.FromArgb(80,93,110),110);
            // RightToLeft flow puts the save button on the far right.
            bottom.Controls.Add(ok);bottom.Controls.Add(cancel);
            cancel.Click+=(_,__)=>{DialogResult=DialogResult.Cancel;Close();};
            ok.Click+=(_,__)=>SaveProduct();
        }
        /// <summary>
        /// Every numeric field allows two decimals up to 999,999,999.
        /// </summary>
        private void SetupNum(NumericUpDown n){n.Maximum=999999999;n.DecimalPlaces=2;n.ThousandsSeparator=true;n.Font=new Font("Segoe UI",10,FontStyle.Regular);n.Dock=DockStyle.Fill;}
        private static Button ActionButton(string text, Color color, int width){var b=new Button{Text=text,Width=width,Height=42,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(8)};b.FlatAppearance.BorderSize=0;return b;}
        /// <summary>
        /// index/2 gives the row and index%2 the pair: index 3 gives row 1, pair 1, so the label
        /// goes in column 2 and the textbox in column 3.
        /// </summary>
        private static void AddText(TableLayoutPanel f,string label,TextBox tb,int index){int row=index/2;int col=index%2;var l=new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(8,32,61)};tb.Dock=DockStyle.Fill;tb.Font=new Font("Segoe UI",10);tb.Margin=new Padding(8);f.Controls.Add(l,col*2,row);f.Controls.Add(tb,col*2+1,row);}
        /// <summary>
        /// Same layout rule as AddText. Index 5 (buy) lands in row 2, label column 2, input column
        /// 3.
        /// </summary>
        private static void AddNum(TableLayoutPanel f,string label,NumericUpDown n,int index){int row=index/2;int col=index%2;var l=new Label{Text=label,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(8,32,61)};n.Margin=new Padding(8);f.Controls.Add(l,col*2,row);f.Controls.Add(n,col*2+1,row);}
        /// <summary>
        /// Validates, writes one row, and closes with OK. On a validation failure the dialog stays
        /// open with focus on the offending field.
        /// </summary>
        private void SaveProduct()
        {
            string bc=barcode.Text.Trim();
            string nm=name.Text.Trim();
            // The barcode is checked before the name, so only the first missing field is reported
            // per click.
            if(string.IsNullOrWhiteSpace(bc)){MessageBox.Show("Barkod boş olamaz.","Ürün Kartı",MessageBoxButtons.OK,MessageBoxIcon.Warning);barcode.Focus();return;}
            if(string.IsNullOrWhiteSpace(nm)){MessageBox.Show("Ürün adı boş olamaz.","Ürün Kartı",MessageBoxButtons.OK,MessageBoxIcon.Warning);name.Focus();return;}
            // ON CONFLICT(barcode) only works if the products table has a unique constraint on
            // barcode. On conflict every edited field is replaced, so stock is overwritten rather
            // than added to. The active column is not in the SET list, so it keeps its stored
            // value and is set to 1 only for new rows.
            string q=@"INSERT INTO products(barcode,name,brand,category,group_name,buy,price,vat,stock,min_stock,active,updated_at)
                       VALUES(@barcode,@name,@brand,@category,@group,@buy,@price,@vat,@stock,@min,1,CURRENT_TIMESTAMP)
                       ON CONFLICT(barcode) DO UPDATE SET
                       name=excluded.name, brand=excluded.brand, category=excluded.category, group_name=excluded.group_name,
                       buy=excluded.buy, price=excluded.price, vat=excluded.vat, stock=excluded.stock, min_stock=excluded.min_stock, updated_at=CURRENT_TIMESTAMP";
            // The using declarations dispose the command and the connection when the method
            // returns, including when it returns through an exception.
            using var c=Db.Open();
            using var cmd=c.CreateCommand(); cmd.CommandText=q;
            cmd.Parameters.AddWithValue("@barcode",bc);
            cmd.Parameters.AddWithValue("@name",nm);
            cmd.Parameters.AddWithValue("@brand",brand.Text.Trim());
            // A blank category falls back to "Genel" and a blank group to "Ana Ürünler". A blank
            // brand is stored as an empty string.
            cmd.Parameters.AddWithValue("@category",string.IsNullOrWhiteSpace(category.Text)?"Genel":category.Text.Trim());
            cmd.Parameters.AddWithValue("@group",string.IsNullOrWhiteSpace(group.Text)?"Ana Ürünler":group.Text.Trim());
            cmd.Parameters.AddWithValue("@buy",buy.Value);
            cmd.Parameters.AddWithValue("@price",price.Value);
            cmd.Parameters.AddWithValue("@vat",vat.Value);
            cmd.Parameters.AddWithValue("@stock",stock.Value);
            cmd.Parameters.AddWithValue("@min",minStock.Value);
            // If this throws, the exception leaves the click handler before DialogResult is set,
            // so the caller never sees OK for a failed write.
            cmd.ExecuteNonQuery();
            DialogResult=DialogResult.OK;Close();
        }
    }
}
