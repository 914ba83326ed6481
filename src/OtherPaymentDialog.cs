/*
 * Modal dialog that records a non-cash payment against a given total. The user picks a payment
 * type from a fixed list, edits the received amount prefilled with the total, adds an optional
 * note, and may flag the remainder for the customer's account. Build lays out the controls once
 * from the constructor; Confirm validates the amount and copies the choices into the public
 * properties before closing with OK, while Vazgeç closes with Cancel and leaves the defaults in
 * place.
 */
using System; using System.Drawing; using System.Windows.Forms;
namespace ZenmeDex;
public class OtherPaymentDialog:Form
{
 /// <summary>
 /// The amount due, fixed at construction; Confirm compares PaidAmount with it to decide IsCari.
 /// </summary>
 private readonly decimal total;
 public string PaymentType {get;private set;}="Diğer Ödeme";
 public decimal PaidAmount {get;private set;}
 public bool IsCari {get;private set;}
 public string PaymentNote {get;private set;}="";
 private ComboBox type=new();private TextBox amount=new(),note=new();private CheckBox cari=new(){Text="Kalan tutarı cari hesaba yaz"};
 public OtherPaymentDialog(decimal totalAmount){total=totalAmount;Text="Diğer Ödeme";Width=560;Height=390;StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(238,245,252);Build();}
 /// <summary>
 /// SelectedIndex 0 preselects the first entry, and the DropDownList style lets the user only
 /// switch between entries, so Confirm always finds a selected item.
 /// </summary>
 private void Build(){var root=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,Padding=new Padding(18),BackColor=BackColor};root.RowStyles.Add(new RowStyle(SizeType.Absolute,64));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,48));root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));Controls.Add(root);root.Controls.Add(new Label{Text="Diğer Ödeme Tipi",Dock=DockStyle.Fill,Font=new Font("Segoe UI",20,FontStyle.Bold),ForeColor=Color.FromArgb(8,23,44)},0,0);var f=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new Padding(18)};f.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));f.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.Controls.Add(f,0,1);AddLabel(f,0,"Ödeme Tipi");type.Dock=DockStyle.Fill;type.Font=new Font("Segoe UI",11,FontStyle.Bold);type.DropDownStyle=ComboBoxStyle.DropDownList;type.Items.AddRange(new object[]{"Veresiye","Havale/EFT","Yemek Kartı","İskonto","Satışı İptal","Online Ödeme","Çek / Senet","Sodexo / Multinet","Cari Tahsilat","Diğer Ödeme"});type.SelectedIndex=0;f.Controls.Add(type,1,0);
 // The 0.## format drops trailing zeros, so 150.50 shows as 150.5 and 150 as 150; the separator
 // follows the current culture.
 AddLabel(f,1,"Alınan Tutar");amount.Dock=DockStyle.Fill;amount.Font=new Font("Segoe UI",12,FontStyle.Bold);amount.Text=total.ToString("0.##");f.Controls.Add(amount,1,1);
 AddLabel(f,2,"Not");note.Dock=DockStyle.Fill;note.Font=new Font("Segoe UI",10);note.PlaceholderText="Ödeme açıklaması";f.Controls.Add(note,1,2);
 cari.Dock=DockStyle.Fill;cari.Font=new Font("Segoe UI",10,FontStyle.Bold);root.Controls.Add(cari,0,2);
 // The empty label fills the 100% column, pushing the two buttons to the right edge.
 var o=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=3,BackColor=BackColor};o.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));o.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,130));o.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,140));var c=B("Vazgeç",Color.FromArgb(72,91,81));c.Click+=(_,_)=>{DialogResult=DialogResult.Cancel;Close();};var ok=B("Tamamla",Color.FromArgb(34,197,94));ok.Click+=(_,_)=>Confirm();o.Controls.Add(new Label(),0,0);o.Controls.Add(c,1,0);o.Controls.Add(ok,2,0);root.Controls.Add(o,0,3);}
 /// <summary>
 /// Adds one 56-pixel row per call, so calling it for rows 0, 1 and 2 in order builds the three
 /// form rows; the matching field goes into column 1 separately.
 /// </summary>
 private void AddLabel(TableLayoutPanel f,int row,string text){f.RowStyles.Add(new RowStyle(SizeType.Absolute,56));f.Controls.Add(new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Color.FromArgb(8,23,44)},0,row);}
 private Button B(string text,Color color){var b=new Button{Text=text,Dock=DockStyle.Fill,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(6,10,0,10)};b.FlatAppearance.BorderSize=0;return b;}
 /// <summary>
 /// Dots become commas and tr-TR parsing reads the comma as the decimal separator, so 12.5 and 12,5
 /// both give 12.5, and 1.250 gives 1.25. A blank field counts as zero; other unparsable text shows
 /// a message and keeps the dialog open. Negative amounts are raised to 0. IsCari is true when the
 /// box is checked or the paid amount is below the total: with total 100, paying 60 sets it, while
 /// paying 120 leaves it false unless the box is checked.
 /// </summary>
 private void Confirm(){bool parsed=decimal.TryParse((amount.Text??"").Replace(".",","),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out var a);if(!parsed&&(amount.Text??"").Trim()!=""){MessageBox.Show("Geçerli bir tutar girin.");amount.Focus();return;}PaymentType=Convert.ToString(type.SelectedItem)??"Diğer Ödeme";PaidAmount=parsed?Math.Max(0,a):0;IsCari=cari.Checked||PaidAmount<total;PaymentNote=note.Text.Trim();DialogResult=DialogResult.OK;Close();}
}
