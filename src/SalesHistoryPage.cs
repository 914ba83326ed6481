/*
 * Lists recent sales with an inline item panel and a summary line, a modal item window, and
 * cancellation that returns sold quantities to stock. The row the user selects in grid gives
 * SelectedSaleId. That id drives LoadDetail on a single click, OpenDetailWindow on a double-click,
 * and CancelSale from the red button. LoadData rebinds the list, clears the detail grid and resets
 * the summary text, so it also runs after a cancellation.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
namespace ZenmeDex{public class SalesHistoryPage:PageBase{
/// <summary>
/// grid holds the sales list, detail holds the selected sale's items, and summary describes the
/// selected sale.
/// </summary>
private DataGridView grid=new DataGridView(),detail=new DataGridView();private Label summary=new Label();
public SalesHistoryPage(){Tag="Satış Geçmişi";Panel c=Card();Controls.Add(c);
var main=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=5,Padding=new Padding(12),BackColor=Color.White};
// After the fixed title, buttons and summary rows, the remaining height is split 58/42 between the
// sales grid and the item grid.
main.RowStyles.Add(new RowStyle(SizeType.Absolute,58));main.RowStyles.Add(new RowStyle(SizeType.Absolute,64));main.RowStyles.Add(new RowStyle(SizeType.Percent,58));main.RowStyles.Add(new RowStyle(SizeType.Absolute,42));main.RowStyles.Add(new RowStyle(SizeType.Percent,42));
c.Controls.Add(main);main.Controls.Add(Title("Satış Geçmişi / İptal / Detay"),0,0);
var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Soft,Padding=new Padding(8)};var load=Btn("Yenile",Sky);load.Width=130;load.Height=42;load.Click+=(_,_)=>LoadData();var showDetail=Btn("Detay Aç",Navy);showDetail.Width=130;showDetail.Height=42;showDetail.Click+=(_,_)=>LoadDetail();var cancel=Btn("Satışı İptal / Stok Geri Al",Red);cancel.Width=230;cancel.Height=42;cancel.Click+=(_,_)=>CancelSale();buttons.Controls.Add(load);buttons.Controls.Add(showDetail);buttons.Controls.Add(cancel);main.Controls.Add(buttons,0,1);
StyleGrid(grid);grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.CellClick+=(_,_)=>LoadDetail();grid.CellDoubleClick+=(_,_)=>OpenDetailWindow();main.Controls.Add(grid,0,2);
summary.Dock=DockStyle.Fill;summary.TextAlign=ContentAlignment.MiddleLeft;summary.Font=new Font("Segoe UI",10,FontStyle.Bold);summary.ForeColor=Slate;summary.Padding=new Padding(12,0,0,0);summary.BackColor=Soft;main.Controls.Add(summary,0,3);
StyleGrid(detail);detail.SelectionMode=DataGridViewSelectionMode.FullRowSelect;detail.MultiSelect=false;main.Controls.Add(detail,0,4);
LoadData();}
/// <summary>
/// Clearing detail here keeps the item grid from showing rows of a sale that may no longer be
/// selected after a reload.
/// </summary>
void LoadData(){grid.DataSource=Db.Table("SELECT id, no 'Satış No', customer Müşteri, total Tutar, pay_type Ödeme, paid Ödenen, remain Kalan, status Durum, created_at Tarih FROM sales ORDER BY id DESC LIMIT 500");detail.DataSource=null;summary.Text="Satış seçildiğinde ürün detayları burada gösterilir. Çift tıklayınca ayrı detay penceresi açılır.";}
int SelectedSaleId(){if(grid.CurrentRow==null||grid.CurrentRow.Cells["id"].Value==null)return 0;return Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);}
/// <summary>
/// Items are bound even if the header query finds nothing. The summary is updated only when the
/// sales row exists, otherwise the previous text stays.
/// </summary>
void LoadDetail(){int id=SelectedSaleId();if(id<=0)return;detail.DataSource=Db.Table($"SELECT barcode Barkod, name Ürün, qty Miktar, price Fiyat, total Tutar FROM sale_items WHERE sale_id={id}");var h=Db.Table($"SELECT no,total,pay_type,paid,remain,status,created_at FROM sales WHERE id={id}");if(h.Rows.Count>0){var r=h.Rows[0];summary.Text=$"Seçili Satış: {r["no"]}  |  Toplam: {Convert.ToDecimal(r["total"]):N2} ₺  |  Ödeme: {r["pay_type"]}  |  Durum: {r["status"]}  |  Tarih: {r["created_at"]}";}}
void OpenDetailWindow(){int id=SelectedSaleId();if(id<=0)return;using(var f=new Form{Text="Satış Detayı",StartPosition=FormStartPosition.CenterParent,Width=900,Height=620,BackColor=Soft}){var p=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(16),BackColor=Soft};p.RowStyles.Add(new RowStyle(SizeType.Absolute,60));p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,60));f.Controls.Add(p);p.Controls.Add(new Label{Text="Satış Detayı",Dock=DockStyle.Fill,Font=new Font("Segoe UI",18,FontStyle.Bold),ForeColor=Navy,TextAlign=ContentAlignment.MiddleLeft},0,0);var g=new DataGridView();StyleGrid(g);g.DataSource=Db.Table($"SELECT barcode Barkod, name Ürün, qty Miktar, price Fiyat, total Tutar FROM sale_items WHERE sale_id={id}");p.Controls.Add(g,0,1);var b=Btn("Kapat",Slate);b.Dock=DockStyle.Right;b.Width=140;b.Click+=(_,_)=>f.Close();p.Controls.Add(b,0,2);f.ShowDialog(this);}}
/// <summary>
/// The status check keeps a sale from being cancelled twice, which would add its quantities back to
/// stock a second time. Nothing changes unless the user answers Yes.
/// </summary>
void CancelSale(){int id=SelectedSaleId();if(id<=0)return;var h=Db.Table($"SELECT status FROM sales WHERE id={id}");if(h.Rows.Count==0)return;if(Convert.ToString(h.Rows[0]["status"])=="cancelled"){MessageBox.Show("Bu satış zaten iptal edilmiş.");return;}if(MessageBox.Show("Satış iptal edilsin ve ürün stokları geri alınsın mı?","Satış İptali",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
// Each item's quantity is added back to the product with the same barcode. Single quotes are
// doubled for the SQL string literal. The invariant culture writes 2.5 as "2.5" rather than "2,5"
// under a Turkish culture.
foreach(DataRow r in Db.Table($"SELECT barcode,qty FROM sale_items WHERE sale_id={id}").Rows){string bc=(Convert.ToString(r["barcode"])??"").Replace("'","''");decimal qty=Convert.ToDecimal(r["qty"]);Db.Execute($"UPDATE products SET stock=stock+{qty.ToString(System.Globalization.CultureInfo.InvariantCulture)} WHERE barcode='{bc}'");}
// The status is set only after every stock update has run. LoadData then refreshes the list and
// clears the item panel.
Db.Execute($"UPDATE sales SET status='cancelled' WHERE id={id}");LoadData();MessageBox.Show("Satış iptal edildi ve stoklar geri alındı.");}
}}
