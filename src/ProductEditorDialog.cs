/*
 * Creates or edits one product row in a WinForms dialog. Each constructor first settles the
 * product id, either given directly or found by barcode, then Build lays out the controls,
 * LoadLists fills the category and group choices, and LoadData fills the fields when id is
 * positive. All edits stay in the controls until Save writes them, parsing numeric text through D,
 * and then closes with DialogResult.OK. ChooseImage copies a picked picture into a product image
 * folder as PNG and puts that path in imagePath, from which UpdatePreview redraws the picture box.
 * The stock buttons change only the stock text.
 */
using System.Data;
using System.Data.SQLite;
using Microsoft.VisualBasic;

namespace ZenmeDex{
/// <summary>
/// The id field is 0 for a new product and holds the row id when editing; its value picks the
/// titles, the save button text and which SQL statement Save runs.
/// </summary>
public class ProductEditorDialog:Form{int id;
/// <summary>
/// The defaults of vat "20" and origin "Türkiye" are repeated in ClearForm and in LoadData's
/// fallback, so a change to them must be made in all three places.
/// </summary>
TextBox barcode=new TextBox(),name=new TextBox(),buy=new TextBox(),price=new TextBox(),price2=new TextBox(),stock=new TextBox(),minStock=new TextBox(),vat=new TextBox{Text="20"},imagePath=new TextBox(),stockCode=new TextBox(),origin=new TextBox{Text="Türkiye"};ComboBox unit=new ComboBox(),cat=new ComboBox(),grp=new ComboBox();
TextBox detailBox=new TextBox();
PictureBox preview=new PictureBox();
/// <summary>
/// The order Build, LoadLists, LoadData matters: LoadData sets cat, grp and unit text, so their
/// items must already exist. LoadData runs only for a positive id.
/// </summary>
CheckBox fast=new CheckBox{Text="Hızlı satışta göster",Checked=true},active=new CheckBox{Text="Aktif ürün",Checked=true};readonly Color Navy=Color.FromArgb(15,37,76),Green=Color.FromArgb(34,197,94),Blue=Color.FromArgb(14,165,233),Slate=Color.FromArgb(72,91,81),Soft=Color.FromArgb(238,243,240);public ProductEditorDialog(int productId=0){id=productId;Text=id==0?"Ürün Ekle":"Ürün Düzenle";Width=1280;Height=780;MinimumSize=new Size(1180,720);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(238,245,252);Build();LoadLists();if(id>0)LoadData();}

public ProductEditorDialog(string initialBarcode){
// A null barcode is looked up as an empty string. A miss, a DBNull or any database exception
// leaves id at 0, so the dialog opens as a new product card.
try{using var c=Db.Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT id FROM products WHERE barcode=@b LIMIT 1";cmd.Parameters.AddWithValue("@b",initialBarcode??"");var found=cmd.ExecuteScalar();id=found==null||found==DBNull.Value?0:Convert.ToInt32(found);}catch{id=0;}
Text=id==0?"Yeni Ürün Kartı":"Ürün Düzenle";Width=1280;Height=780;MinimumSize=new Size(1180,720);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(238,245,252);Build();LoadLists();
// When no product matched, the scanned barcode is prefilled and the caret is placed after it,
// ready for more typing.
if(id>0)LoadData();else{barcode.Text=initialBarcode??"";barcode.SelectionStart=barcode.Text.Length;}}

void Build(){
var main=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,Padding=new Padding(16),BackColor=Color.FromArgb(238,245,252)};
// The three rows are a 96 px header, a body that takes the remaining height, and a 76 px footer
// for the action buttons.
main.RowStyles.Add(new RowStyle(SizeType.Absolute,96));main.RowStyles.Add(new RowStyle(SizeType.Percent,100));main.RowStyles.Add(new RowStyle(SizeType.Absolute,76));Controls.Add(main);

var header=new Panel{Dock=DockStyle.Fill,BackColor=Navy,Padding=new Padding(24)};
header.Controls.Add(new Label{Text=id==0?"Ürün Ekle / Güncelle":"Ürün Düzenle",AutoSize=true,ForeColor=Color.White,Font=new Font("Segoe UI",22,FontStyle.Bold),Location=new Point(20,14)});
header.Controls.Add(new Label{Text="Barkod, fiyat, stok, kategori, ürün resmi ve detay bilgilerinin tamamını tek ekrandan yönetin.",AutoSize=true,ForeColor=Color.FromArgb(191,219,254),Font=new Font("Segoe UI",10,FontStyle.Bold),Location=new Point(22,58)});main.Controls.Add(header,0,0);

var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.White,Padding=new Padding(18)};
// The body splits 64/36 between the field form on the left and the image and stock panel on the
// right.
body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,64));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,36));
// The border is redrawn on every Paint, so it follows resizing of the body.
body.Paint+=(_,e)=>{ControlPaint.DrawBorder(e.Graphics,body.ClientRectangle,Color.FromArgb(205,220,235),ButtonBorderStyle.Solid);};main.Controls.Add(body,0,1);

var left=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3};left.RowStyles.Add(new RowStyle(SizeType.Absolute,36));left.RowStyles.Add(new RowStyle(SizeType.Absolute,350));left.RowStyles.Add(new RowStyle(SizeType.Percent,100));body.Controls.Add(left,0,0);
left.Controls.Add(new Label{Text="Ürün temel bilgileri",Dock=DockStyle.Fill,Font=new Font("Segoe UI",13,FontStyle.Bold),ForeColor=Navy},0,0);
// The grid runs label, field, label, field; the two label columns are fixed at 145 px and the
// field columns share the rest equally.
var form=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4};form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));left.Controls.Add(form,0,1);

// imagePath is read-only, so only ChooseImage and the remove button change it.
Setup(barcode,"Barkod");Setup(name,"Ürün adı");Setup(buy,"Alış fiyatı");Setup(price,"Satış fiyatı");Setup(price2,"Fiyat 2");Setup(stock,"Stok");Setup(minStock,"Minimum stok");Setup(vat,"KDV");Setup(imagePath,"Ürün resmi yolu");Setup(stockCode,"Stok kodu");Setup(origin,"Menşe");imagePath.ReadOnly=true;detailBox.Multiline=true;detailBox.ScrollBars=ScrollBars.Vertical;detailBox.Dock=DockStyle.Fill;detailBox.Font=new Font("Segoe UI",10);detailBox.Margin=new Padding(5);
cat.Dock=grp.Dock=unit.Dock=DockStyle.Fill;unit.DropDownStyle=grp.DropDownStyle=cat.DropDownStyle=ComboBoxStyle.DropDownList;cat.Font=grp.Font=unit.Font=new Font("Segoe UI",10);cat.Margin=grp.Margin=unit.Margin=new Padding(5);
// Unit choices are fixed here rather than loaded from the database; index 0 is the default for new
// products and for ClearForm.
unit.Items.AddRange(new object[]{"Adet","Kg","Gram","Litre","Paket","Koli","Metre"});if(unit.Items.Count>0)unit.SelectedIndex=0;

// r counts grid rows: seven field pairs use rows 0 to 6, leaving r at 7 for the options row. Each
// Add call also appends its own 44 px row style.
int r=0;Add(form,r++,"Barkod",barcode,"Ürün Adı",name);Add(form,r++,"Kategori",cat,"Ürün Grubu",grp);Add(form,r++,"Alış Fiyatı",buy,"Satış Fiyatı",price);Add(form,r++,"Fiyat 2",price2,"Stok",stock);Add(form,r++,"Min. Stok",minStock,"KDV %",vat);Add(form,r++,"Stok Kodu",stockCode,"Birim",unit);Add(form,r++,"Menşe",origin,"Ürün Resmi",imagePath);
// The options panel spans columns 1 to 3 so both checkboxes sit beside a single label.
var opt=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.White,FlowDirection=FlowDirection.LeftToRight};fast.Font=active.Font=new Font("Segoe UI",10,FontStyle.Bold);opt.Controls.Add(fast);opt.Controls.Add(active);form.Controls.Add(new Label{Text="Seçenekler",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},0,r);form.Controls.Add(opt,1,r);form.SetColumnSpan(opt,3);

var leftBottom=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2};leftBottom.RowStyles.Add(new RowStyle(SizeType.Absolute,32));leftBottom.RowStyles.Add(new RowStyle(SizeType.Percent,100));leftBottom.Controls.Add(new Label{Text="Ürün Detayı",Dock=DockStyle.Fill,Font=new Font("Segoe UI",11,FontStyle.Bold),ForeColor=Navy},0,0);leftBottom.Controls.Add(detailBox,0,1);left.Controls.Add(leftBottom,0,2);

// Eight row styles match the eight controls added below: title, 220 px preview, four 44 px
// buttons, tip text and the filler note.
var info=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=8,BackColor=Soft,Padding=new Padding(14)};info.RowStyles.Add(new RowStyle(SizeType.Absolute,34));info.RowStyles.Add(new RowStyle(SizeType.Absolute,220));info.RowStyles.Add(new RowStyle(SizeType.Absolute,44));info.RowStyles.Add(new RowStyle(SizeType.Absolute,44));info.RowStyles.Add(new RowStyle(SizeType.Absolute,44));info.RowStyles.Add(new RowStyle(SizeType.Absolute,44));info.RowStyles.Add(new RowStyle(SizeType.Absolute,64));info.RowStyles.Add(new RowStyle(SizeType.Percent,100));body.Controls.Add(info,1,0);
info.Controls.Add(new Label{Text="Görsel ve hızlı işlemler",Dock=DockStyle.Fill,Font=new Font("Segoe UI",13,FontStyle.Bold),ForeColor=Navy},0,0);
preview.Dock=DockStyle.Fill;preview.SizeMode=PictureBoxSizeMode.Zoom;preview.BackColor=Color.White;preview.BorderStyle=BorderStyle.FixedSingle;info.Controls.Add(preview,0,1);
var btnImage=B("",Blue);btnImage.Click+=(_,_)=>ChooseImage();info.Controls.Add(btnImage,0,2);
// This only clears the path and redraws the placeholder. The copied file stays on disk, and the
// database keeps the old path until Save.
var btnRemove=B("RESMİ SİL",Color.FromArgb(244,114,182));btnRemove.Click+=(_,_)=>{imagePath.Clear();UpdatePreview();};info.Controls.Add(btnRemove,0,3);
// Stock buttons change the text box only; nothing is written until Save.
var btnAdd=B("STOK EKLE",Color.FromArgb(16,185,129));btnAdd.Click+=(_,_)=>AdjustStock(true);info.Controls.Add(btnAdd,0,4);
var btnSub=B("STOK EKSİLT",Color.FromArgb(239,68,68));btnSub.Click+=(_,_)=>AdjustStock(false);info.Controls.Add(btnSub,0,5);
info.Controls.Add(new Label{Text="İpucu: Hızlı satış ekranında sepet satırına çift tıklayarak da bu düzenleme penceresini açabilirsiniz.",Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold),ForeColor=Slate,TextAlign=ContentAlignment.MiddleLeft},0,6);
info.Controls.Add(new Label{Text="Kategori ürün kartı içindir. Hızlı satış reyonları ayrı modülden yönetilir.",Dock=DockStyle.Fill,ForeColor=Slate,Font=new Font("Segoe UI",9,FontStyle.Bold)},0,7);

var footer=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5};footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));main.Controls.Add(footer,0,2);
// ClearForm does not reset id, so after clearing in edit mode Save still updates the same row.
var clear=B("",Blue);clear.Click+=(_,_)=>ClearForm();var close=B("",Slate);close.Click+=(_,_)=>Close();var save=B(id==0?"KAYDET":"GÜNCELLE",Green);save.Click+=(_,_)=>Save();
// Deactivation is a normal Save with active unchecked, so the row stays in the table. If Save
// returns early, the checkbox is left unchecked.
var removeBtn=B("PASİFLEŞTİR",Color.FromArgb(239,68,68));removeBtn.Click+=(_,_)=>{active.Checked=false;Save();};
// The empty label fills the 100% column and pushes the four buttons to the right edge.
footer.Controls.Add(new Label(),0,0);footer.Controls.Add(clear,1,0);footer.Controls.Add(close,2,0);footer.Controls.Add(removeBtn,3,0);footer.Controls.Add(save,4,0);
}

/// <summary>
/// A cancelled InputBox returns an empty string, which fails the parse and returns like zero or
/// negative input. '.' is changed to ',' because tr-TR uses ',' as its decimal mark, so "2.5" reads
/// as 2.5. Subtraction clamps at zero: stock 3 minus 5 gives 0. The "0.##" format drops trailing
/// zeros, so 4.50 is shown as 4.5.
/// </summary>
void AdjustStock(bool plus){string txt=Interaction.InputBox(plus?"Eklenecek stok miktarını girin:":"Eksiltilecek stok miktarını girin:",plus?"Stok Ekle":"Stok Eksilt","1");if(!decimal.TryParse((txt??"").Replace(".", ","),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out decimal v)||v<=0)return;decimal cur=D(stock.Text);cur=plus?cur+v:Math.Max(0,cur-v);stock.Text=cur.ToString("0.##");}

/// <summary>
/// The extension is checked again after the dialog, because the "all files" filter lets any file be
/// picked.
/// </summary>
void ChooseImage(){using(var dlg=new OpenFileDialog()){dlg.Title="Ürün resmi seç";dlg.Filter="Resim Dosyaları|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|JPEG|*.jpg;*.jpeg|PNG|*.png|Tüm Dosyalar|*.*";dlg.CheckFileExists=true;dlg.Multiselect=false;if(dlg.ShowDialog(this)!=DialogResult.OK)return;
var source=dlg.FileName;var ext=Path.GetExtension(source).ToLowerInvariant();
var allowed=new[]{".jpg",".jpeg",".png",".bmp",".gif",".webp"};
if(!allowed.Contains(ext)){MessageBox.Show("Lütfen jpg, jpeg, png, bmp, gif veya webp formatında ürün görseli seçin.","Ürün Görseli",MessageBoxButtons.OK,MessageBoxIcon.Warning);return;}
// The copy is made right away, but only the text box holds its path; the message reminds the user
// that Save is needed to store it.
try{var target=CopyProductImage(source,ext);imagePath.Text=target;UpdatePreview();MessageBox.Show("Ürün görseli eklendi. Kalıcı olması için GÜNCELLE / KAYDET butonuna basın.","Ürün Görseli",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception ex){MessageBox.Show("Görsel eklenemedi:\n"+ex.Message,"Ürün Görseli",MessageBoxButtons.OK,MessageBoxIcon.Error);}}}

/// <summary>
/// The file name is the barcode (or "urun" when blank) with invalid file-name characters and spaces
/// turned into '_' and cut to 48 characters, then a yyyyMMdd_HHmmss timestamp and 6 GUID hex
/// digits. For example, barcode "869 12" gives "869_12_&lt;timestamp&gt;_&lt;6 hex&gt;.png". The
/// output is always PNG, whatever the source format.
/// </summary>
string CopyProductImage(string source,string ext){string dir=ProductImageDirectory();string basePart=string.IsNullOrWhiteSpace(barcode.Text)?"urun":barcode.Text.Trim();foreach(char c in Path.GetInvalidFileNameChars())basePart=basePart.Replace(c,'_');basePart=basePart.Replace(" ","_");if(basePart.Length>48)basePart=basePart.Substring(0,48);string outName=basePart+"_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,6)+".png";string outPath=Path.Combine(dir,outName);if(ext==".webp"){
// WEBP goes through the Windows imaging codec; every other format is decoded by GDI+ and copied
// into a new Bitmap before it is saved. FileShare.ReadWrite lets the source be read while another
// program holds it open.
if(!TryConvertImageWithWindowsCodec(source,outPath,out string err))throw new Exception("WEBP görsel PNG'ye çevrilemedi. Bu sürümde güvenlik açığı olan harici görsel paketi kullanılmaz. Görseli JPG/PNG olarak kaydedip tekrar seçin. Detay: "+err);} else {using(var stream=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){using(var img=Image.FromStream(stream))using(var bmp=new System.Drawing.Bitmap(img))bmp.Save(outPath,System.Drawing.Imaging.ImageFormat.Png);}}
// This guards against a conversion that reported success but left no file or an empty one;
// ChooseImage shows the thrown message.
if(!File.Exists(outPath)||new FileInfo(outPath).Length==0)throw new Exception("Görsel dosyası oluşturulamadı.");return outPath;}

/// <summary>
/// Errors are returned through the out parameter rather than thrown, and only the first frame is
/// kept. The absolute Uri needs a full path, which OpenFileDialog.FileName supplies.
/// </summary>
bool TryConvertImageWithWindowsCodec(string source,string target,out string error){
error="";
try{var uri=new Uri(source,UriKind.Absolute);
// BitmapCacheOption.OnLoad decodes the whole image when it is created, so the source file is not
// held open afterwards.
var dec=System.Windows.Media.Imaging.BitmapDecoder.Create(uri,System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
if(dec.Frames.Count==0){error="Windows görsel çözücü kare bulamadı.";return false;}
var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(dec.Frames[0]));
using(var fs=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)){enc.Save(fs);return File.Exists(target)&&new FileInfo(target).Length>0;}}catch(Exception ex){error=ex.Message;return false;}}
string ProductImageDirectory(){
// If the folder under Db.DataDir cannot be created, a folder under local application data is used
// instead. An exception from that fallback reaches the catch in ChooseImage.
try{string dir=Path.Combine(Db.DataDir,"product_images");Directory.CreateDirectory(dir);return dir;}catch{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SYMENEX_POS","product_images");Directory.CreateDirectory(dir);return dir;}}
void UpdatePreview(){
// The old image is detached before it is disposed, so the control never paints a disposed bitmap
// and image handles do not build up.
try{if(preview.Image!=null){var old=preview.Image;preview.Image=null;old.Dispose();}
string path=imagePath.Text.Trim();if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)){preview.Image=CreateImageNotice("Görsel seçilmedi","Ürün resmi seçtiğinizde burada görünecek.");return;}
string ext=Path.GetExtension(path).ToLowerInvariant();
// A stored .webp path is not decoded here. A notice is shown instead, since a new pick through
// ChooseImage always produces a PNG.
if(ext==".webp"){preview.Image=CreateImageNotice("WEBP kayıt algılandı","Ürünü yeniden RESİM SEÇ ile kaydedin, sistem PNG'ye çevirecek.");return;}
// Image.FromStream needs its stream for the life of the image, so a separate Bitmap copy is kept
// and the file can be closed.
using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){using(var img=Image.FromStream(stream))preview.Image=new System.Drawing.Bitmap(img);}
}catch(Exception ex){preview.Image=CreateImageNotice("Görsel okunamadı",ex.Message);}}
/// <summary>
/// Draws a 480x300 placeholder with a border inset 24 px. Descriptions longer than 90 characters
/// are cut to 90 plus "...". The caller owns the returned bitmap; UpdatePreview disposes it on the
/// next refresh.
/// </summary>
Image CreateImageNotice(string title,string desc){var bmp=new System.Drawing.Bitmap(480,300);using(var g=Graphics.FromImage(bmp)){g.Clear(Color.White);using(var pen=new Pen(Color.FromArgb(148,163,184),4)){using(var brush=new SolidBrush(Slate)){using(var f1=new Font("Segoe UI",16,FontStyle.Bold)){using(var f2=new Font("Segoe UI",10,FontStyle.Bold)){g.DrawRectangle(pen,24,24,432,252);g.DrawString(title,f1,brush,new PointF(54,100));g.DrawString(desc.Length>90?desc.Substring(0,90)+"...":desc,f2,brush,new RectangleF(54,145,380,80));return bmp;}}}}}}

/// <summary>
/// Creates a flat, borderless button that fills its layout cell; the callers set the colour and
/// text.
/// </summary>
Button B(string text,Color color){var b=new Button{Text=text,Dock=DockStyle.Fill,BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",10,FontStyle.Bold),Margin=new Padding(6)};b.FlatAppearance.BorderSize=0;return b;}
void Setup(TextBox t,string placeholder){t.PlaceholderText=placeholder;t.Dock=DockStyle.Fill;t.Font=new Font("Segoe UI",10);t.Margin=new Padding(5);}
/// <summary>
/// Adds one 44 px grid row holding two right-aligned labels, each followed by its control, in
/// columns 0 to 3.
/// </summary>
void Add(TableLayoutPanel f,int row,string l1,Control c1,string l2,Control c2){f.RowStyles.Add(new RowStyle(SizeType.Absolute,44));f.Controls.Add(new Label{Text=l1,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},0,row);f.Controls.Add(c1,1,row);f.Controls.Add(new Label{Text=l2,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",10,FontStyle.Bold)},2,row);f.Controls.Add(c2,3,row);}
/// <summary>
/// Blank names are skipped, and the first category and group are preselected. unit is set only when
/// it has no selection, so a value chosen earlier is kept.
/// </summary>
void LoadLists(){cat.Items.Clear();grp.Items.Clear();foreach(DataRow r in Db.Table("SELECT name FROM categories WHERE active=1 ORDER BY sort_order,name").Rows){var s=r[0]?.ToString()??"";if(s!="")cat.Items.Add(s);}foreach(DataRow r in Db.Table("SELECT name FROM product_groups WHERE active=1 ORDER BY sort_order,name").Rows){var s=r[0]?.ToString()??"";if(s!="")grp.Items.Add(s);}if(cat.Items.Count>0)cat.SelectedIndex=0;if(grp.Items.Count>0)grp.SelectedIndex=0;if(unit.Items.Count>0&&unit.SelectedIndex<0)unit.SelectedIndex=0;}
/// <summary>
/// TryParse leaves 0 on failure, so a blank or invalid field counts as 0, and Save stores 0.
/// "12.50" becomes "12,50", which reads as 12.50 under tr-TR.
/// </summary>
decimal D(string? s){decimal v;decimal.TryParse((s??"").Replace(".", ","),System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out v);return v;}
/// <summary>
/// No row means the fields keep their defaults. Columns that may be absent are checked first:
/// price2 falls back to price, origin to "Türkiye", and the others to empty. UpdatePreview runs
/// after imagePath is set so the preview matches the loaded path.
/// </summary>
void LoadData(){var t=Db.Table("SELECT * FROM products WHERE id="+id);if(t.Rows.Count==0)return;var r=t.Rows[0];barcode.Text=r["barcode"].ToString();name.Text=r["name"].ToString();cat.Text=r["category"].ToString();grp.Text=r["group_name"].ToString();buy.Text=r["buy"].ToString();price.Text=r["price"].ToString();price2.Text=r.Table.Columns.Contains("price2")?r["price2"].ToString():r["price"].ToString();stock.Text=r["stock"].ToString();minStock.Text=r["min_stock"].ToString();vat.Text=r["vat"].ToString();imagePath.Text=r.Table.Columns.Contains("image_path")?r["image_path"].ToString():"";stockCode.Text=r.Table.Columns.Contains("stock_code")?r["stock_code"].ToString():"";origin.Text=r.Table.Columns.Contains("origin")?r["origin"].ToString():"Türkiye";detailBox.Text=r.Table.Columns.Contains("description")?r["description"].ToString():"";if(r.Table.Columns.Contains("unit"))unit.Text=r["unit"].ToString()??"Adet";UpdatePreview();fast.Checked=Convert.ToInt32(r["fast"])==1;active.Checked=Convert.ToInt32(r["active"])==1;}

/// <summary>
/// Category and group selections and id are left as they are; only the fields, the preview, the
/// checkboxes and unit are reset.
/// </summary>
void ClearForm(){barcode.Clear();name.Clear();buy.Clear();price.Clear();price2.Clear();stock.Clear();minStock.Clear();vat.Text="20";imagePath.Clear();stockCode.Clear();origin.Text="Türkiye";detailBox.Clear();UpdatePreview();fast.Checked=true;active.Checked=true;if(unit.Items.Count>0)unit.SelectedIndex=0;barcode.Focus();}
/// <summary>
/// Save stops without a message of its own when LicenseGuard.CanCreateProduct returns false, and it
/// requires a non-blank barcode and name.
/// </summary>
void Save(){if(!LicenseGuard.CanCreateProduct(id==0,true))return;if(barcode.Text.Trim()==""||name.Text.Trim()==""){MessageBox.Show("Barkod ve ürün adı zorunlu.");return;}using var c=Db.Open();using var cmd=c.CreateCommand();
// For a new product, a barcode already in the table turns the insert into an update of that row,
// so a new card can overwrite an existing product. product_source stays 'cloud' if it was already
// 'cloud' and is otherwise set to 'local'. SQLite only accepts ON CONFLICT(barcode) when barcode
// has a unique constraint or index. In edit mode the row is updated by id, so the barcode itself
// can change.
cmd.CommandText=id==0?@"INSERT INTO products(barcode,name,category,group_name,buy,price,price2,stock,vat,fast,min_stock,active,image_path,unit,origin,stock_code,description,product_source)
VALUES(@b,@n,@c,@g,@buy,@p,@p2,@s,@v,@f,@m,@a,@img,@unit,@origin,@scode,@desc,'local')
ON CONFLICT(barcode) DO UPDATE SET name=@n,category=@c,group_name=@g,buy=@buy,price=@p,price2=@p2,stock=@s,vat=@v,fast=@f,min_stock=@m,active=@a,image_path=@img,unit=@unit,origin=@origin,stock_code=@scode,description=@desc,product_source=CASE WHEN IFNULL(product_source,'')='cloud' THEN product_source ELSE 'local' END"
:@"UPDATE products SET barcode=@b,name=@n,category=@c,group_name=@g,buy=@buy,price=@p,price2=@p2,stock=@s,vat=@v,fast=@f,min_stock=@m,active=@a,image_path=@img,unit=@unit,origin=@origin,stock_code=@scode,description=@desc WHERE id=@id";
// @id is bound only for the UPDATE statement; the insert branch has no @id in its text.
if(id!=0)cmd.Parameters.AddWithValue("@id",id);
// Numeric fields go through D, so unparsable text is stored as 0. After the write,
// Db.BackupLocalProductsSnapshot runs, and DialogResult.OK signals the caller that the product
// changed.
cmd.Parameters.AddWithValue("@b",barcode.Text.Trim());cmd.Parameters.AddWithValue("@n",name.Text.Trim());cmd.Parameters.AddWithValue("@c",cat.Text);cmd.Parameters.AddWithValue("@g",grp.Text);cmd.Parameters.AddWithValue("@buy",D(buy.Text));cmd.Parameters.AddWithValue("@p",D(price.Text));cmd.Parameters.AddWithValue("@p2",D(price2.Text));cmd.Parameters.AddWithValue("@s",D(stock.Text));cmd.Parameters.AddWithValue("@v",D(vat.Text));cmd.Parameters.AddWithValue("@f",fast.Checked?1:0);cmd.Parameters.AddWithValue("@m",D(minStock.Text));cmd.Parameters.AddWithValue("@a",active.Checked?1:0);cmd.Parameters.AddWithValue("@img",imagePath.Text.Trim());cmd.Parameters.AddWithValue("@unit",unit.Text);cmd.Parameters.AddWithValue("@origin",origin.Text.Trim());cmd.Parameters.AddWithValue("@scode",stockCode.Text.Trim());cmd.Parameters.AddWithValue("@desc",detailBox.Text.Trim());cmd.ExecuteNonQuery();Db.BackupLocalProductsSnapshot(false);DialogResult=DialogResult.OK;Close();}}}
