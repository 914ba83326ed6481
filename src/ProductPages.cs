/*
 * Builds three screens for managing products, categories and product groups, each backed by a grid
 * that re-queries the database through Db.Table whenever a filter or an edit changes. Filter text
 * is placed into the SQL after its single quotes are doubled, and row actions first read the id of
 * the grid's current row, where 0 means nothing is selected. Creating or editing a product goes
 * through ProductEditorDialog, and the grid is reloaded only when that dialog returns OK.
 * Activating and deactivating only flips the active column, so rows are never deleted here.
 */
using System.Data;
namespace ZenmeDex;

/// <summary>
/// Product list with a text search, a category filter, a detail line for the selected row and a CSV
/// export of whatever the grid currently shows.
/// </summary>
public class ProductsPage : PageBase {
    TextBox search; ComboBox category;
    DataGridView grid = new DataGridView();
    Label detail = new Label();

    public ProductsPage() {
        Tag = "Ürün Yönetimi - SYMENEX POS OTOMASYONU";
        var card = Card(); Controls.Add(card);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        card.Controls.Add(layout);
        layout.Controls.Add(Title("Ürün Yönetimi - SYMENEX POS OTOMASYONU"), 0, 0);

        // Column 0 takes the remaining width for the search box, column 1 holds the category
        // filter, and columns 2 to 7 hold the six buttons.
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, BackColor = Soft, Padding = new Padding(8) };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        // The loop gives i=0..2 a width of 105, i=3 a width of 120 and i=4..5 a width of 115, so
        // New/Edit/Refresh get 105, Deactivate gets 120, and Activate and Export get 115.
        for(int i=0;i<6;i++) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, i<3?105:(i==3?120:115)));
        search = Input("Barkod / ürün / kategori / grup ara");
        search.TextChanged += (_,_)=>LoadData();
        // The search box is assigned before this handler is attached, so LoadData can read it when
        // LoadFilters later sets the selection and raises this event.
        category = SelectBox(); category.SelectedIndexChanged += (_,_)=>LoadData();
        var newBtn = Btn("Yeni", Blue); newBtn.Dock = DockStyle.Fill; newBtn.Click += (_,_)=>NewProduct();
        var editBtn = Btn("Düzenle", Blue); editBtn.Dock = DockStyle.Fill; editBtn.Click += (_,_)=>Edit();
        var refreshBtn = Btn("Güncelle", Accent); refreshBtn.Dock = DockStyle.Fill; refreshBtn.Click += (_,_)=>LoadData();
        var passiveBtn = Btn("Pasifleştir", RedBg); passiveBtn.Dock = DockStyle.Fill; passiveBtn.Click += (_,_)=>Passive();
        var activeBtn = Btn("Aktifleştir", Orange); activeBtn.Dock = DockStyle.Fill; activeBtn.Click += (_,_)=>Activate();
        var exportBtn = Btn("CSV Aktar", Teal); exportBtn.Dock = DockStyle.Fill; exportBtn.Click += (_,_)=>ExportCsv();
        actions.Controls.Add(search,0,0); actions.Controls.Add(category,1,0); actions.Controls.Add(newBtn,2,0); actions.Controls.Add(editBtn,3,0); actions.Controls.Add(refreshBtn,4,0); actions.Controls.Add(passiveBtn,5,0); actions.Controls.Add(activeBtn,6,0); actions.Controls.Add(exportBtn,7,0);
        layout.Controls.Add(actions,0,1);

        // UpdateDetail and ExportCsv read the grid through the column aliases set in LoadData, so
        // renaming an alias there breaks them.
        StyleGrid(grid); grid.CellDoubleClick += (_,_)=>Edit(); grid.SelectionChanged += (_,_)=>UpdateDetail();
        layout.Controls.Add(grid,0,2);
        detail.Dock = DockStyle.Fill; detail.Font=new Font("Segoe UI",10,FontStyle.Bold); detail.ForeColor=DarkText; detail.TextAlign=ContentAlignment.MiddleLeft; detail.BackColor=Soft; detail.Padding=new Padding(12);
        layout.Controls.Add(detail,0,3);
        // LoadFilters must run first so the category box has a selected item before the query
        // reads its text.
        LoadFilters(); LoadData();
    }

    void LoadFilters() {
        // The current choice is saved before the list is cleared, so a reload keeps the selected
        // category when it still exists and otherwise falls back to the first item.
        var cur = category?.Text ?? "";
        category.Items.Clear(); category.Items.Add("Tüm Kategoriler");
        foreach(DataRow r in Db.Table("SELECT name FROM categories WHERE active=1 ORDER BY sort_order,name").Rows) {
            string v = Convert.ToString(r[0])??""; if(v!="") category.Items.Add(v);
        }
        // Setting the index raises SelectedIndexChanged, which already calls LoadData once during
        // this reload.
        category.SelectedIndex = 0;
        if(cur!="" && category.Items.Contains(cur)) category.Text = cur;
    }

    void LoadData() {
        string q = search.Text.Replace("'","''");
        // Picking the first item removes the category filter: cat becomes empty, so the '{cat}'=''
        // test is true for every row.
        string cat = category.Text=="Tüm Kategoriler" ? "" : category.Text.Replace("'","''");
        // With empty search text the first condition is true for every row; otherwise each of the
        // four columns is matched as a substring, e.g. "süt" matches any name that contains it.
        // Active rows sort first, newest id first within each group.
        grid.DataSource = Db.Table($@"
SELECT id, barcode Barkod, name Ürün, category Kategori, group_name Grup, buy Alış, price Satış, stock Stok, min_stock 'Min Stok', vat KDV, fast Hızlı, active Aktif
FROM products
WHERE ('{q}'='' OR barcode LIKE '%{q}%' OR name LIKE '%{q}%' OR category LIKE '%{q}%' OR group_name LIKE '%{q}%')
AND ('{cat}'='' OR category='{cat}')
ORDER BY active DESC, id DESC");
        UpdateDetail();
    }

    /// <summary>
    /// Returns 0 when no row is current, and every caller treats an id of 0 or less as nothing
    /// selected.
    /// </summary>
    int Id() => grid.CurrentRow == null ? 0 : Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);

    void NewProduct() {
        using var dlg = new ProductEditorDialog(0);
        // Categories are reloaded too, since the dialog may have saved a product under a category
        // that is not yet in the filter list.
        if(dlg.ShowDialog()==DialogResult.OK) { LoadFilters(); LoadData(); }
    }
    void Edit() {
        int id = Id(); if(id<=0) return;
        using var dlg = new ProductEditorDialog(id);
        if(dlg.ShowDialog()==DialogResult.OK) { LoadFilters(); LoadData(); }
    }
    /// <summary>
    /// Only the active flag changes; because the query sorts by active DESC, the product moves
    /// below the active rows after the reload.
    /// </summary>
    void Passive() { int id=Id(); if(id>0){ Db.Execute($"UPDATE products SET active=0 WHERE id={id}"); LoadData(); } }
    void Activate() { int id=Id(); if(id>0){ Db.Execute($"UPDATE products SET active=1 WHERE id={id}"); LoadData(); } }
    void ExportCsv() {
        using var dlg = new SaveFileDialog { Filter = "CSV dosyası (*.csv)|*.csv", FileName = "urunler.csv" };
        if(dlg.ShowDialog()!=DialogResult.OK) return;
        ExportCsv(dlg.FileName);
        MessageBox.Show("Ürünler CSV olarak aktarıldı:\n" + dlg.FileName);
    }
    /// <summary>
    /// Writes the visible grid rows, headers first, as semicolon-separated UTF-8 lines, so the
    /// active search and category filters also limit the export.
    /// </summary>
    public void ExportCsv(string path) {
        // A value is wrapped in quotes only if it contains a semicolon, a quote or a line break,
        // with inner quotes doubled, e.g. a"b;c becomes "a""b;c".
        string Cell(object v) { string s = Convert.ToString(v) ?? ""; return s.IndexOfAny(new[]{';','"','\r','\n'})>=0 ? "\"" + s.Replace("\"","\"\"") + "\"" : s; }
        var cols = grid.Columns.Cast<DataGridViewColumn>().ToList();
        var lines = new List<string> { string.Join(";", cols.Select(c => Cell(c.HeaderText))) };
        // Cells are read by column index so the values stay aligned with the header line.
        foreach(DataGridViewRow r in grid.Rows) lines.Add(string.Join(";", cols.Select(c => Cell(r.Cells[c.Index].Value))));
        File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
    }
    void UpdateDetail() {
        // When the grid is empty or nothing is selected, a placeholder message is shown instead of
        // reading cells.
        if(grid.CurrentRow==null) { detail.Text="Seçili ürün yok."; return; }
        detail.Text = $"Seçili Ürün: {grid.CurrentRow.Cells["Ürün"].Value}   |   Barkod: {grid.CurrentRow.Cells["Barkod"].Value}   |   Stok: {grid.CurrentRow.Cells["Stok"].Value}   |   Satış: {grid.CurrentRow.Cells["Satış"].Value} TL";
    }
}

/// <summary>
/// A simpler product list than ProductsPage, with a search over barcode and name only and no
/// category filter, detail line, activation or export.
/// </summary>
public class ProductEditPage : PageBase {
    TextBox search;
    DataGridView grid = new DataGridView();
    public ProductEditPage() {
        Tag="Ürün Ekle";
        var card=Card(); Controls.Add(card);
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4};
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,84)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
        card.Controls.Add(layout);
        layout.Controls.Add(Title("Ürün Ekle / Güncelle - SYMENEX POS OTOMASYONU - SYMENEX POS OTOMASYONU"),0,0);
        var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,BackColor=Soft,Padding=new Padding(8)};
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // All four buttons after the stretching search column get a fixed width of 145.
        for(int i=0;i<4;i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,145));
        search=Input("Ürün ara / barkod ara"); search.TextChanged += (_,_)=>LoadData();
        var add=Btn("Yeni Ürün", Accent); add.Dock=DockStyle.Fill; add.Click+=(_,_)=>Add();
        var edit=Btn("Düzenle", Blue); edit.Dock=DockStyle.Fill; edit.Click+=(_,_)=>Edit();
        var refresh=Btn("Güncelle", Orange); refresh.Dock=DockStyle.Fill; refresh.Click+=(_,_)=>LoadData();
        var passive=Btn("Pasifleştir", RedBg); passive.Dock=DockStyle.Fill; passive.Click+=(_,_)=>Passive();
        top.Controls.Add(search,0,0); top.Controls.Add(add,1,0); top.Controls.Add(edit,2,0); top.Controls.Add(refresh,3,0); top.Controls.Add(passive,4,0);
        layout.Controls.Add(top,0,1);
        StyleGrid(grid); grid.CellDoubleClick+=(_,_)=>Edit(); layout.Controls.Add(grid,0,2);
        layout.Controls.Add(InfoBox("Bu ekranda yeni ürün ekleyebilir, seçili ürünü düzenleyebilir, listeyi yenileyebilir ve pasifleştirebilirsin."),0,3);
        LoadData();
    }
    int Id()=>grid.CurrentRow==null?0:Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
    void LoadData(){
        string q=search.Text.Replace("'","''");
        // Same column aliases and sort order as ProductsPage, but the search matches only barcode
        // and name.
        grid.DataSource=Db.Table($@"
SELECT id, barcode Barkod, name Ürün, category Kategori, group_name Grup, buy Alış, price Satış, stock Stok, min_stock 'Min Stok', vat KDV, fast Hızlı, active Aktif
FROM products
WHERE ('{q}'='' OR barcode LIKE '%{q}%' OR name LIKE '%{q}%')
ORDER BY active DESC, id DESC");
    }
    /// <summary>
    /// Unlike ProductsPage there is no category list here, so only the grid is reloaded after a
    /// successful save.
    /// </summary>
    void Add(){ using var dlg=new ProductEditorDialog(0); if(dlg.ShowDialog()==DialogResult.OK) LoadData(); }
    void Edit(){ int id=Id(); if(id>0){ using var dlg=new ProductEditorDialog(id); if(dlg.ShowDialog()==DialogResult.OK) LoadData(); } }
    void Passive(){ int id=Id(); if(id>0){ Db.Execute($"UPDATE products SET active=0 WHERE id={id}"); LoadData(); } }
}

/// <summary>
/// Side-by-side editors for categories and product groups that share one layout builder and differ
/// only in their table and text box.
/// </summary>
public class CategoryGroupPage : PageBase {
    TextBox catName, grpName;
    DataGridView cats = new DataGridView(), grps = new DataGridView();
    public CategoryGroupPage() {
        Tag="Kategori / Grup";
        var card=Card(); Controls.Add(card);
        var l=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3};
        l.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); l.RowStyles.Add(new RowStyle(SizeType.Percent,100)); l.RowStyles.Add(new RowStyle(SizeType.Absolute,70));
        card.Controls.Add(l);
        l.Controls.Add(Title("Kategori / Ürün Grubu Yönetimi"),0,0);

        var mid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};
        mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));
        l.Controls.Add(mid,0,1);

        catName=Input("Kategori adı"); grpName=Input("Ürün grubu adı");
        mid.Controls.Add(Box("Kategoriler", catName, cats, AddCat, UpdateCat, PassiveCat),0,0);
        mid.Controls.Add(Box("Ürün Grupları", grpName, grps, AddGrp, UpdateGrp, PassiveGrp),1,0);
        l.Controls.Add(InfoBox("Kategori ürün kartı içindir. Hızlı satış reyonları ayrı modülden yönetilir."),0,2);
        LoadData();
    }
    /// <summary>
    /// Builds one bordered panel with a title, the name box, three buttons and a grid, and sends
    /// the button clicks to the given add, update and deactivate actions.
    /// </summary>
    Control Box(string title, TextBox input, DataGridView grid, Action add, Action update, Action passive){
        Panel p=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(12),Margin=new Padding(6)}; p.Paint+=(_,e)=>ControlPaint.DrawBorder(e.Graphics,p.ClientRectangle,Border,ButtonBorderStyle.Solid);
        var l=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3}; l.RowStyles.Add(new RowStyle(SizeType.Absolute,44)); l.RowStyles.Add(new RowStyle(SizeType.Absolute,58)); l.RowStyles.Add(new RowStyle(SizeType.Percent,100)); p.Controls.Add(l);
        l.Controls.Add(new Label{Text=title,Dock=DockStyle.Fill,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=DarkText},0,0);
        // Three columns of 105 are added, then column 1, the Add button, is replaced with 92.
        var top=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4}; top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); for(int i=0;i<3;i++) top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,105)); top.ColumnStyles[1]=new ColumnStyle(SizeType.Absolute,92);
        var a=Btn("Ekle",Accent); a.Dock=DockStyle.Fill; a.Click+=(_,_)=>add(); var u=Btn("Güncelle",Blue); u.Dock=DockStyle.Fill; u.Click+=(_,_)=>update(); var pz=Btn("Pasifleştir",RedBg); pz.Dock=DockStyle.Fill; pz.Click+=(_,_)=>passive();
        top.Controls.Add(input,0,0); top.Controls.Add(a,1,0); top.Controls.Add(u,2,0); top.Controls.Add(pz,3,0); l.Controls.Add(top,0,1);
        // Which column exists tells the two grids apart, so selecting a row copies its name into
        // that panel's own text box, ready for an update.
        StyleGrid(grid); grid.SelectionChanged+=(_,_)=>{ if(grid.CurrentRow!=null){ if(grid.Columns.Contains("Kategori")) input.Text=Convert.ToString(grid.CurrentRow.Cells["Kategori"].Value)??""; if(grid.Columns.Contains("Ürün Grubu")) input.Text=Convert.ToString(grid.CurrentRow.Cells["Ürün Grubu"].Value)??""; }}; l.Controls.Add(grid,0,2);
        return p;
    }
    /// <summary>
    /// Inactive entries are still listed, sorted after the active ones, so they can be seen and
    /// renamed.
    /// </summary>
    void LoadData(){ cats.DataSource=Db.Table("SELECT id, name Kategori, active Aktif FROM categories ORDER BY active DESC, sort_order, name"); grps.DataSource=Db.Table("SELECT id, name 'Ürün Grubu', active Aktif FROM product_groups ORDER BY active DESC, sort_order, name"); }
    int CatId()=>cats.CurrentRow==null?0:Convert.ToInt32(cats.CurrentRow.Cells["id"].Value); int GrpId()=>grps.CurrentRow==null?0:Convert.ToInt32(grps.CurrentRow.Cells["id"].Value);
    /// <summary>
    /// Blank names are ignored. INSERT OR IGNORE skips the row without an error when it breaks a
    /// table constraint, and the box is cleared either way.
    /// </summary>
    void AddCat(){ if(catName.Text.Trim()==""){return;} Db.Execute("INSERT OR IGNORE INTO categories(name,active) VALUES('"+catName.Text.Replace("'","''")+"',1)"); catName.Clear(); LoadData(); }
    /// <summary>
    /// Needs both a selected row and a non-blank name; UPDATE OR IGNORE leaves the row unchanged if
    /// the new name breaks a constraint.
    /// </summary>
    void UpdateCat(){ int id=CatId(); if(id==0||catName.Text.Trim()==""){return;} Db.Execute($"UPDATE OR IGNORE categories SET name='{catName.Text.Replace("'","''")}' WHERE id={id}"); LoadData(); }
    void PassiveCat(){ int id=CatId(); if(id==0){return;} Db.Execute($"UPDATE categories SET active=0 WHERE id={id}"); LoadData(); }
    /// <summary>
    /// Same rules as AddCat, applied to the product_groups table and the group name box.
    /// </summary>
    void AddGrp(){ if(grpName.Text.Trim()==""){return;} Db.Execute("INSERT OR IGNORE INTO product_groups(name,active) VALUES('"+grpName.Text.Replace("'","''")+"',1)"); grpName.Clear(); LoadData(); }
    void UpdateGrp(){ int id=GrpId(); if(id==0||grpName.Text.Trim()==""){return;} Db.Execute($"UPDATE OR IGNORE product_groups SET name='{grpName.Text.Replace("'","''")}' WHERE id={id}"); LoadData(); }
    void PassiveGrp(){ int id=GrpId(); if(id==0){return;} Db.Execute($"UPDATE product_groups SET active=0 WHERE id={id}"); LoadData(); }
}
