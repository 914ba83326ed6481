/*
 * Modal picker that fills CustomerName and CustomerPhone either from a row of the active-customer
 * grid or from a newly inserted customer, then closes with DialogResult.OK. The search box reloads
 * the grid on every change through ReloadCustomerGrid, which the constructor also calls once at
 * its end so the grid opens already filled. Double-clicking a row and the select button share
 * UseSelectedCustomer, while the add button goes through CreateAndUseCustomer. Callers should read
 * the two properties only after an OK result; on any other close they keep their empty defaults.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenmeDex;

public class CustomerSelectDialog : Form
{
    public string CustomerName { get; private set; } = "";
    public string CustomerPhone { get; private set; } = "";

    private DataGridView grid=new();
    private TextBox search=new();
    private TextBox newName=new();
    private TextBox newPhone=new();

    public CustomerSelectDialog()
    {
        Text="Müşteri Seç";
        Width=760;
        Height=560;
        StartPosition=FormStartPosition.CenterParent;
        BackColor=Color.FromArgb(238,245,252);

        var root=new TableLayoutPanel
        {
            Dock=DockStyle.Fill,
            RowCount=4,
            Padding=new Padding(14)
        };

        root.RowStyles.Add(new RowStyle(SizeType.Absolute,62));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,54));
        root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,70));

        Controls.Add(root);

        root.Controls.Add(
            new Label
            {
                Text="Müşteri seç veya yeni müşteri gir",
                Dock=DockStyle.Fill,
                Font=new Font("Segoe UI",17,FontStyle.Bold)
            },
            0,
            0
        );

        search.Dock=DockStyle.Fill;
        search.PlaceholderText="Müşteri ara...";
        // Each text change runs a fresh query with no delay or minimum length, so clearing the box
        // lists every active customer again.
        search.TextChanged+=(_,_)=>ReloadCustomerGrid();
        root.Controls.Add(search,0,1);

        grid.Dock=DockStyle.Fill;
        grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        grid.ReadOnly=true;
        grid.AllowUserToAddRows=false;
        grid.CellDoubleClick+=(_,_)=>UseSelectedCustomer();
        root.Controls.Add(grid,0,2);

        var f=new TableLayoutPanel
        {
            Dock=DockStyle.Fill,
            ColumnCount=4
        };

        f.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,40));
        f.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));
        f.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135));
        f.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,135));

        newName.PlaceholderText="Yeni müşteri adı";
        newName.Dock=DockStyle.Fill;
        newPhone.PlaceholderText="Telefon";
        newPhone.Dock=DockStyle.Fill;

        var use=B("SEÇ",Color.FromArgb(14,165,233));
        use.Click+=(_,_)=>UseSelectedCustomer();

        var add=B("EKLE / KULLAN",Color.FromArgb(34,197,94));
        add.Click+=(_,_)=>CreateAndUseCustomer();

        f.Controls.Add(newName,0,0);
        f.Controls.Add(newPhone,1,0);
        f.Controls.Add(use,2,0);
        f.Controls.Add(add,3,0);

        root.Controls.Add(f,0,3);

        ReloadCustomerGrid();
    }

    private Button B(string text,Color c)
    {
        return new Button
        {
            Text=text,
            Dock=DockStyle.Fill,
            BackColor=c,
            ForeColor=Color.White,
            FlatStyle=FlatStyle.Flat,
            Font=new Font("Segoe UI",10,FontStyle.Bold),
            Margin=new Padding(6,10,0,10)
        };
    }

    private void ReloadCustomerGrid()
    {
        // Single quotes are doubled so the text can sit inside the SQL string literals below, e.g.
        // O'Neil becomes O''Neil.
        var s=search.Text.Replace("'","''");

        // With empty search text the ('{s}'='') test is true and every active customer is listed
        // by name; otherwise a row matches when the text appears anywhere in name or phone. The
        // aliases Müşteri and Telefon become grid column names that UseSelectedCustomer looks up,
        // so renaming them here breaks that lookup.
        grid.DataSource=Db.Table(
            $"SELECT id,name Müşteri,phone Telefon,balance Bakiye FROM customers WHERE active=1 AND ('{s}'='' OR name LIKE '%{s}%' OR phone LIKE '%{s}%') ORDER BY name"
        );
    }

    private void UseSelectedCustomer()
    {
        // There is no current row when the grid is empty, for example after a search that matched
        // nothing; the dialog then simply stays open.
        if(grid.CurrentRow==null)
            return;

        CustomerName=Convert.ToString(grid.CurrentRow.Cells["Müşteri"].Value)??"";
        CustomerPhone=Convert.ToString(grid.CurrentRow.Cells["Telefon"].Value)??"";

        DialogResult=DialogResult.OK;
        Close();
    }

    private void CreateAndUseCustomer()
    {
        // A name of only spaces counts as empty; the phone may be blank and is then stored as an
        // empty string.
        if(newName.Text.Trim()=="")
        {
            MessageBox.Show("Müşteri adı gir.");
            return;
        }

        // The new customer starts with balance 0 and active=1, so it appears in later searches of
        // this grid. No check against existing names is made, so adding the same name twice
        // inserts two rows.
        Db.Execute(
            $"INSERT INTO customers(name,phone,balance,active) VALUES('{newName.Text.Trim().Replace("'","''")}','{newPhone.Text.Trim().Replace("'","''")}',0,1)"
        );

        // The caller receives the trimmed text, not the quote-doubled form used in the SQL.
        CustomerName=newName.Text.Trim();
        CustomerPhone=newPhone.Text.Trim();

        DialogResult=DialogResult.OK;
        Close();
    }
}
