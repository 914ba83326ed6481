/*
 * A customer-accounts page with a form row to add, edit or deactivate customers, a searchable
 * customer grid, and a second grid of the selected customer's transactions with a collection box.
 * Selecting a row fills the inputs and reloads the transactions. Every write goes through
 * ListPage.Run, after which the list is reloaded with the affected id selected again. ListPage
 * below supplies the row layout, boxed sections, id lookup and parameterised SQL that CustomerPage
 * builds on.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace ZenmeDex
{
    public class CustomerPage : ListPage
    {
        TextBox name, phone, email, address, search, amount;
        DataGridView customers = new DataGridView(), moves = new DataGridView();

        public CustomerPage()
        {
            Tag = "Cari Hesap";
            var card = Card(); Controls.Add(card);
            var l = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
            l.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            card.Controls.Add(l);
            l.Controls.Add(Title("Cari Hesap / Müşteri Yönetimi"), 0, 0);

            name = Input("Müşteri adı"); phone = Input("Telefon"); email = Input("E-posta"); address = Input("Adres");
            l.Controls.Add(Row(name, phone, email, address, Act("Ekle", Accent, AddCustomer), Act("Güncelle", Blue, UpdateCustomer), Act("Pasifleştir", RedBg, PassiveCustomer)), 0, 1);

            var mid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60)); mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            // Every keystroke in the search box reruns the query.
            search = Input("Ad / telefon / e-posta ara"); search.TextChanged += (_, _) => LoadData();
            amount = Input("Tahsilat tutarı");
            mid.Controls.Add(Section("Cariler", Row(search), customers), 0, 0);
            mid.Controls.Add(Section("Hesap Hareketleri", Row(amount, Act("Tahsilat", Teal, Collect)), moves), 1, 0);
            l.Controls.Add(mid, 0, 2);
            l.Controls.Add(InfoBox("Satışta ödenmeyen tutar bakiyeye eklenir; tahsilat bakiyeyi düşürür ve kasaya giriş yazar."), 0, 3);
            customers.SelectionChanged += (_, _) => ShowSelected();
            LoadData();
        }

        void LoadData(int keep = 0)
        {
            // ShowSelected and Collect read cells by these column aliases, and Id and Select look
            // up the unaliased id column, so renaming any of them breaks selection. The search
            // text is wrapped in %, so it matches anywhere, and an empty search lists every
            // customer that has a name. Inactive customers sort after active ones.
            customers.DataSource = Query("SELECT id, name Müşteri, phone Telefon, email 'E-posta', address Adres, balance Bakiye, active Aktif FROM customers WHERE name LIKE @q OR phone LIKE @q OR email LIKE @q ORDER BY active DESC, name", ("@q", "%" + search.Text.Trim() + "%"));
            Select(customers, keep);
        }

        // The selected customer fills the inputs, as a category fills its box on CategoryGroupPage,
        // and its transactions fill the second grid.
        void ShowSelected()
        {
            var r = customers.CurrentRow;
            // With no current row the inputs keep their text, and Id returns 0, so the transaction
            // query finds nothing.
            if (r != null) { name.Text = Convert.ToString(r.Cells["Müşteri"].Value); phone.Text = Convert.ToString(r.Cells["Telefon"].Value); email.Text = Convert.ToString(r.Cells["E-posta"].Value); address.Text = Convert.ToString(r.Cells["Adres"].Value); }
            moves.DataSource = Query("SELECT created_at Tarih, title Açıklama, type Tür, amount Tutar, note 'Not' FROM customer_transactions WHERE customer_id=@id ORDER BY id DESC", ("@id", Id(customers)));
        }

        (string, object)[] Fields() => new (string, object)[] { ("@n", name.Text.Trim()), ("@p", phone.Text.Trim()), ("@e", email.Text.Trim()), ("@a", address.Text.Trim()) };
        /// <summary>
        /// Run returns the new row's id, and LoadData then selects that row again.
        /// </summary>
        void AddCustomer() { if (name.Text.Trim() == "") return; LoadData((int)Run("INSERT INTO customers(name,phone,email,address,balance,active) VALUES(@n,@p,@e,@a,0,1)", Fields())); }
        void UpdateCustomer() { int id = Id(customers); if (id == 0 || name.Text.Trim() == "") return; Run("UPDATE customers SET name=@n, phone=@p, email=@e, address=@a WHERE id=@id", Fields().Append(("@id", id)).ToArray()); LoadData(id); }
        /// <summary>
        /// Deactivation only sets active=0: the customer stays in the list, sorted among the
        /// inactive ones.
        /// </summary>
        void PassiveCustomer() { int id = Id(customers); if (id == 0) return; Run("UPDATE customers SET active=0 WHERE id=@id", ("@id", id)); LoadData(id); }

        // The three writes of a collection go in one transaction (Run), so the balance, the
        // account line and the cash line never part.
        void Collect()
        {
            int id = Id(customers);
            if (id == 0) { MessageBox.Show("Tahsilat için listeden bir cari seçin."); return; }
            // The dot is turned into a comma before a Turkish-culture parse, so both 12.50 and
            // 12,50 give 12.5. Zero, negatives and non-numeric text are rejected.
            if (!decimal.TryParse(amount.Text.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out var value) || value <= 0) { MessageBox.Show("Tahsilat tutarı sıfırdan büyük bir sayı olmalı."); return; }
            // The same @v lowers the balance, adds a payment line and records cash in, with the
            // cash line titled with the selected customer's name.
            Run(@"UPDATE customers SET balance=balance-@v WHERE id=@id;
INSERT INTO customer_transactions(customer_id,type,title,amount) VALUES(@id,'payment','Tahsilat',@v);
INSERT INTO cash(type,title,amount) VALUES('in',@t,@v);", ("@id", id), ("@v", value), ("@t", "Tahsilat - " + Convert.ToString(customers.CurrentRow.Cells["Müşteri"].Value)));
            amount.Clear(); LoadData(id);
        }
    }

    /// <summary>
    /// What CustomerPage and FastSaleGroupPage share: a titled box with a row of inputs and buttons
    /// over a grid (as CategoryGroupPage's boxes), the selected row's id, and SQL with parameters.
    /// </summary>
    public abstract class ListPage : PageBase
    {
        /// <summary>
        /// Wraps an Action in a fill-docked button, so callers can pass plain methods.
        /// </summary>
        protected Button Act(string text, Color color, Action action) { var b = Btn(text, color); b.Dock = DockStyle.Fill; b.Click += (_, _) => action(); return b; }

        // Buttons get the width of their caption, a number box 70 px, and the inputs and labels
        // share what is left.
        protected TableLayoutPanel Row(params Control[] parts)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = parts.Length, RowCount = 1, Margin = new Padding(0) };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Example: a button captioned Ekle gets its measured text width plus 28 px, and two
            // text boxes in the same row split the rest evenly.
            foreach (var c in parts) { row.ColumnStyles.Add(c is Button ? new ColumnStyle(SizeType.Absolute, TextRenderer.MeasureText(c.Text, c.Font).Width + 28) : c is NumericUpDown ? new ColumnStyle(SizeType.Absolute, 70) : new ColumnStyle(SizeType.Percent, 100)); row.Controls.Add(c); }
            return row;
        }

        /// <summary>
        /// A 44 px row for the title and a 58 px row for the top control; the grid takes the rest
        /// and allows only one selected row at a time.
        /// </summary>
        protected Control Section(string title, Control top, DataGridView grid)
        {
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(6) }; p.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, p.ClientRectangle, Border, ButtonBorderStyle.Solid);
            var l = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 }; l.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); l.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); l.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); p.Controls.Add(l);
            l.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = DarkText }, 0, 0);
            l.Controls.Add(top, 0, 1);
            StyleGrid(grid); grid.MultiSelect = false; l.Controls.Add(grid, 0, 2);
            return p;
        }

        /// <summary>
        /// 0 means nothing is selected, and every caller here treats it as no selection.
        /// </summary>
        protected static int Id(DataGridView g) => g.CurrentRow == null ? 0 : Convert.ToInt32(g.CurrentRow.Cells["id"].Value);
        // After a reload the grid is back on its first row; this puts it on the row it was on.
        protected static void Select(DataGridView g, int id) { foreach (DataGridViewRow r in g.Rows) if (Convert.ToInt32(r.Cells["id"].Value) == id) { g.CurrentCell = r.Cells["id"]; return; } }

        protected static DataTable Query(string sql, params (string Name, object Value)[] args)
        {
            using var c = Db.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = sql;
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value);
            using var da = new SQLiteDataAdapter(cmd); var t = new DataTable(); da.Fill(t); return t;
        }

        /// <summary>Runs the statements in one transaction and returns the id of the last row inserted (0 if none).</summary>
        protected static long Run(string sql, params (string Name, object Value)[] args)
        {
            // All statements in the text run inside the one transaction, so an exception before
            // Commit leaves nothing written.
            using var c = Db.Open(); using var tx = c.BeginTransaction(); using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql;
            foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value);
            cmd.ExecuteNonQuery(); tx.Commit();
            // Read from this connection, so only inserts made by the statements above count.
            return c.LastInsertRowId;
        }
    }
}
