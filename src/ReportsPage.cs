/*
 * Shows a sales report page with five summary cards, a list of recent sales and a modal window for
 * one sale's items. The constructor builds the layout, computes every card value once through
 * Stat, and binds the grid through LoadData. The refresh button and the grid's double-click both
 * rely on the grid's hidden "id" column. SelectedId reads that column, and OpenSaleDetail uses it
 * to load the sale header and its sale_items rows into a dialog. The card values are not
 * recomputed by LoadData, so they reflect the moment the page was built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ZenmeDex{public class ReportsPage:PageBase{readonly DataGridView grid=new DataGridView();
/// <summary>
/// The page is stacked in four rows: a 58-pixel title, 112 pixels of stat cards, 58 pixels of
/// buttons, and the grid taking all remaining height.
/// </summary>
public ReportsPage(){Tag="Raporlar";Panel c=Card();Controls.Add(c);var main=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(10),BackColor=Color.White};
main.RowStyles.Add(new RowStyle(SizeType.Absolute,58));main.RowStyles.Add(new RowStyle(SizeType.Absolute,112));main.RowStyles.Add(new RowStyle(SizeType.Absolute,58));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));c.Controls.Add(main);main.Controls.Add(Title("Ciro ve Satış Analiz Merkezi"),0,0);
// The five equal 20% columns match the five Stat cards added at columns 0 to 4 below.
var cards=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,BackColor=Soft,Padding=new Padding(8)};for(int i=0;i<5;i++)cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
// Every card except the cancelled-count card filters out status 'cancelled', and IFNULL turns an
// empty table into 0. For example, sales of 100 and 200 plus one cancelled sale of 50 give a total
// of 300, a count of 2, an average of 150 and a cancelled count of 1.
cards.Controls.Add(Stat("Toplam Ciro","SELECT IFNULL(SUM(total),0) FROM sales WHERE status<>'cancelled'","₺",Green),0,0);
// Only sales whose created_at falls on today's local date are summed; date('now','localtime')
// shifts the comparison from UTC to the machine's clock.
cards.Controls.Add(Stat("Bugünkü Ciro","SELECT IFNULL(SUM(total),0) FROM sales WHERE status<>'cancelled' AND date(created_at)=date('now','localtime')","₺",Sky),1,0);
cards.Controls.Add(Stat("Satış Adedi","SELECT COUNT(*) FROM sales WHERE status<>'cancelled'","fiş",Purple),2,0);
cards.Controls.Add(Stat("Ortalama Fiş","SELECT IFNULL(AVG(total),0) FROM sales WHERE status<>'cancelled'","₺",Orange),3,0);
cards.Controls.Add(Stat("İptal Satış","SELECT COUNT(*) FROM sales WHERE status='cancelled'","fiş",Red),4,0);
main.Controls.Add(cards,0,1);
var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Soft,Padding=new Padding(8)};var load=Btn("Yenile",Sky);load.Width=130;load.Height=40;load.Click+=(_,_)=>LoadData();var detail=Btn("Satış Detayı",Navy);detail.Width=150;detail.Height=40;detail.Click+=(_,_)=>OpenSaleDetail();buttons.Controls.Add(load);buttons.Controls.Add(detail);
buttons.Controls.Add(new Label{Text="Satış satırına çift tıklayınca ürün detayları ayrı pencerede açılır.",AutoSize=true,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Slate,Padding=new Padding(16,10,0,0)});main.Controls.Add(buttons,0,2);
// The button and a double-click on a row both lead to the same dialog. LoadData runs last so the
// list is filled as soon as the page appears.
StyleGrid(grid);grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.CellDoubleClick+=(_,_)=>OpenSaleDetail();main.Controls.Add(grid,0,3);LoadData();}
/// <summary>
/// The newest 500 sales by id are shown, with the Turkish aliases becoming column headers. The
/// unaliased id column must stay in the select because SelectedId looks it up by that name.
/// </summary>
void LoadData(){grid.DataSource=Db.Table("SELECT id, no 'Satış No', customer Müşteri, total Tutar, pay_type Ödeme, paid Ödenen, remain Kalan, status Durum, created_at Tarih FROM sales ORDER BY id DESC LIMIT 500");}
int SelectedId(){
    // With no current row or an empty id cell this returns 0, which callers treat as nothing
    // selected.
    if(grid.CurrentRow!=null && grid.CurrentRow.Cells["id"].Value!=null)
        return Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
    return 0;
}
/// <summary>
/// A missing selection gets a message, but an id with no matching sales row returns silently
/// without opening anything.
/// </summary>
void OpenSaleDetail(){int id=SelectedId();if(id<=0){MessageBox.Show("Satış detayı için listeden bir satış seçin.");return;}var h=Db.Table("SELECT * FROM sales WHERE id="+id);if(h.Rows.Count==0)return;var sale=h.Rows[0];
// The dialog is modal; the using block disposes the form once ShowDialog returns, after Kapat or
// the window's close box. It has four rows: the heading, four Mini cards from the header row, the
// read-only item grid for this sale_id, and a right-aligned close button.
using(var f=new Form{Text="Satış Detayı - "+Convert.ToString(sale["no"]),StartPosition=FormStartPosition.CenterParent,Width=980,Height=660,BackColor=Bg}){var p=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(16),BackColor=Bg};p.RowStyles.Add(new RowStyle(SizeType.Absolute,62));p.RowStyles.Add(new RowStyle(SizeType.Absolute,112));p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,60));f.Controls.Add(p);p.Controls.Add(new Label{Text="Satış Detayı",Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Navy,TextAlign=ContentAlignment.MiddleLeft},0,0);var info=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,Padding=new Padding(10),BackColor=Color.White};for(int i=0;i<4;i++)info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));info.Controls.Add(Mini("Satış No",Convert.ToString(sale["no"])??""),0,0);info.Controls.Add(Mini("Toplam",Convert.ToDecimal(sale["total"]).ToString("N2")+" ₺"),1,0);info.Controls.Add(Mini("Ödeme",Convert.ToString(sale["pay_type"])??""),2,0);info.Controls.Add(Mini("Durum",Convert.ToString(sale["status"])??""),3,0);p.Controls.Add(info,0,1);var g=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.White};g.EnableHeadersVisualStyles=false;g.ColumnHeadersDefaultCellStyle.BackColor=Navy;g.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;g.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI",9,FontStyle.Bold);g.RowTemplate.Height=34;g.DataSource=Db.Table("SELECT barcode Barkod,name Ürün,qty Miktar,price Fiyat,total Tutar FROM sale_items WHERE sale_id="+id);p.Controls.Add(g,0,2);var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,BackColor=Bg};var close=Btn("Kapat",Slate);close.Width=130;close.Height=44;close.Click+=(_,_)=>f.Close();bottom.Controls.Add(close);p.Controls.Add(bottom,0,3);f.ShowDialog(this);}}
/// <summary>
/// A bordered tile with a small caption at top 8 and a large value at top 36. The border is redrawn
/// on every Paint, so it follows the panel's current size.
/// </summary>
Control Mini(string title,string value){var p=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(5),Padding=new Padding(10)};p.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,p.ClientRectangle,Border,ButtonBorderStyle.Solid);p.Controls.Add(new Label{Text=title,AutoSize=true,Left=12,Top=8,ForeColor=Slate,Font=new Font("Segoe UI",9,FontStyle.Bold)});p.Controls.Add(new Label{Text=value,AutoSize=true,Left=12,Top=36,ForeColor=Navy,Font=new Font("Segoe UI",14,FontStyle.Bold)});return p;}
/// <summary>
/// The value is the first cell of the first row of the query result. Any exception, such as no rows
/// or a value not convertible to decimal, leaves it at 0. It is shown with N2 in the current
/// culture, for example 1234.5 becomes "1,234.50" in en-US. The color tints only the unit label.
/// </summary>
Control Stat(string title,string sql,string unit,Color color){var p=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Margin=new Padding(5),Padding=new Padding(12)};p.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,p.ClientRectangle,Border,ButtonBorderStyle.Solid);decimal value=0;try{value=Convert.ToDecimal(Db.Table(sql).Rows[0][0]);}catch{}p.Controls.Add(new Label{Text=title,AutoSize=true,Left=16,Top=12,ForeColor=Slate,Font=new Font("Segoe UI",9,FontStyle.Bold)});p.Controls.Add(new Label{Text=value.ToString("N2"),AutoSize=true,Left=16,Top=38,ForeColor=Navy,Font=new Font("Segoe UI",19,FontStyle.Bold)});p.Controls.Add(new Label{Text=unit,AutoSize=true,Left=18,Top=78,ForeColor=color,Font=new Font("Segoe UI",8,FontStyle.Bold)});return p;}
}}
