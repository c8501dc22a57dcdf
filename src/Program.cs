/*
 * Starts the application by showing the sign-in dialog and runs the main window only if that
 * dialog returns OK. The first tab lists klient rows in a grid and edits them through three text
 * boxes. Selecting a row copies its id into selectedId and its fields into the boxes, and add,
 * update and delete each run one parameterized statement and then reload the grid. The second tab
 * fills a brand list from marka and shows the rows that the GetCitiesByMarkAndPeriod database
 * function returns for the chosen brand and date range. Every database call opens its own
 * connection and reports exceptions in a message box.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Npgsql;

namespace CarApp
{
    class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // ShowDialog returns something other than OK when the login window is closed without a
            // successful sign-in, and the program then exits without opening the main window.
            if (new LoginForm().ShowDialog() != DialogResult.OK) return;
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// Keeps the controls of both tabs as fields, so the constructor, the tab builders and the data
    /// methods all reach the same instances; selectedId ties the grid selection on the first tab to
    /// the update and delete actions.
    /// </summary>
    class MainForm : Form
    {
        string conn = System.Configuration.ConfigurationManager.ConnectionStrings["dbwork"].ConnectionString;
        DataGridView grid = new DataGridView();
        TextBox txtAdres = new TextBox(), txtPhone = new TextBox(), txtGorod = new TextBox();
        Button btnAdd = new Button(), btnUpdate = new Button(), btnDelete = new Button();
        /// <summary>
        /// -1 means no client row has been picked. Only the grid's SelectionChanged handler sets
        /// it, and UpdateClient and DeleteClient refuse to run while it holds -1.
        /// </summary>
        int selectedId = -1;

        // для процедуры
        ComboBox cmbMarka = new ComboBox();
        DateTimePicker dtpOt = new DateTimePicker(), dtpDo = new DateTimePicker();
        Button btnProc = new Button();
        DataGridView gridProc = new DataGridView();

        public MainForm()
        {
            Text = "Продажа автомобилей";
            Size = new System.Drawing.Size(950, 600);
            StartPosition = FormStartPosition.CenterScreen;

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };

            // --- Вкладка "Клиенты" ---
            tabs.TabPages.Add(MakeClientTab());

            // --- Вкладка "Процедура" ---
            tabs.TabPages.Add(MakeProcTab());

            Controls.Add(tabs);

            // Both loads catch their own exceptions, so a failed query shows a message and leaves
            // the grid or brand list empty instead of stopping the window from opening.
            LoadClients();
            LoadMarki();
        }

        TabPage MakeClientTab()
        {
            TabPage tab = new TabPage("Клиенты");

            grid.Location = new System.Drawing.Point(10, 10);
            grid.Size = new System.Drawing.Size(550, 500);
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AllowUserToAddRows = false;
            // Cells are read by position, so this handler relies on the SELECT in LoadClients
            // returning id, address, phone and city in that order.
            grid.SelectionChanged += (s, e) => {
                if (grid.CurrentRow == null) return;
                selectedId = Convert.ToInt32(grid.CurrentRow.Cells[0].Value);
                txtAdres.Text = grid.CurrentRow.Cells[1].Value?.ToString();
                txtPhone.Text = grid.CurrentRow.Cells[2].Value?.ToString();
                txtGorod.Text = grid.CurrentRow.Cells[3].Value?.ToString();
            };

            Label l1 = new Label { Text = "Адрес:", Left = 580, Top = 20, Width = 80 };
            Label l2 = new Label { Text = "Телефон:", Left = 580, Top = 65, Width = 80 };
            Label l3 = new Label { Text = "Город:", Left = 580, Top = 110, Width = 80 };

            txtAdres.Location = new System.Drawing.Point(580, 40);
            txtAdres.Width = 300;
            txtPhone.Location = new System.Drawing.Point(580, 85);
            txtPhone.Width = 300;
            txtGorod.Location = new System.Drawing.Point(580, 130);
            txtGorod.Width = 300;

            btnAdd.Text = "Добавить";
            btnAdd.Location = new System.Drawing.Point(580, 180);
            btnAdd.Width = 140;
            btnUpdate.Text = "Изменить";
            btnUpdate.Location = new System.Drawing.Point(740, 180);
            btnUpdate.Width = 140;
            btnDelete.Text = "Удалить";
            btnDelete.Location = new System.Drawing.Point(580, 220);
            btnDelete.Width = 300;

            btnAdd.Click += (s, e) => AddClient();
            btnUpdate.Click += (s, e) => UpdateClient();
            btnDelete.Click += (s, e) => DeleteClient();

            tab.Controls.AddRange(new Control[] { grid, l1, txtAdres, l2, txtPhone, l3, txtGorod, btnAdd, btnUpdate, btnDelete });
            return tab;
        }

        void LoadClients()
        {
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    var da = new NpgsqlDataAdapter("SELECT id_klienta, adres, nomer_telefona, gorod FROM klient", c);
                    DataTable t = new DataTable();
                    da.Fill(t);
                    // Binding a new table regenerates the grid's columns, so the header texts are
                    // set again after every reload.
                    grid.DataSource = t;
                    grid.Columns[0].HeaderText = "ID";
                    grid.Columns[1].HeaderText = "Адрес";
                    grid.Columns[2].HeaderText = "Телефон";
                    grid.Columns[3].HeaderText = "Город";
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        void AddClient()
        {
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    // id_klienta is left out of the column list, so its value comes from the
                    // table's definition; the reload afterwards shows the new row with that value.
                    var cmd = new NpgsqlCommand("INSERT INTO klient(adres, nomer_telefona, gorod) VALUES(@a,@p,@g)", c);
                    cmd.Parameters.AddWithValue("@a", txtAdres.Text);
                    cmd.Parameters.AddWithValue("@p", txtPhone.Text);
                    cmd.Parameters.AddWithValue("@g", txtGorod.Text);
                    cmd.ExecuteNonQuery();
                    // LoadClients handles its own errors, so a failed reload shows a message but
                    // does not undo the insert that already ran.
                    LoadClients();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// Writes all three text boxes over the row last selected in the grid; editing the boxes
        /// changes nothing until this runs. If that id no longer exists, the UPDATE affects no rows
        /// and no message says so.
        /// </summary>
        void UpdateClient()
        {
            if (selectedId == -1) { MessageBox.Show("Выберите строку"); return; }
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    var cmd = new NpgsqlCommand("UPDATE klient SET adres=@a, nomer_telefona=@p, gorod=@g WHERE id_klienta=@id", c);
                    cmd.Parameters.AddWithValue("@a", txtAdres.Text);
                    cmd.Parameters.AddWithValue("@p", txtPhone.Text);
                    cmd.Parameters.AddWithValue("@g", txtGorod.Text);
                    cmd.Parameters.AddWithValue("@id", selectedId);
                    cmd.ExecuteNonQuery();
                    LoadClients();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        void DeleteClient()
        {
            if (selectedId == -1) { MessageBox.Show("Выберите строку"); return; }
            if (MessageBox.Show("Удалить?", "", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    var cmd = new NpgsqlCommand("DELETE FROM klient WHERE id_klienta=@id", c);
                    cmd.Parameters.AddWithValue("@id", selectedId);
                    cmd.ExecuteNonQuery();
                    LoadClients();
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// cmbMarka uses DropDownList, so only brands loaded by LoadMarki can be chosen. The start
        /// picker gets a fixed initial date and the end picker gets today's date.
        /// </summary>
        TabPage MakeProcTab()
        {
            TabPage tab = new TabPage("Хранимая процедура");

            Label lM = new Label { Text = "Марка:", Left = 10, Top = 15, Width = 60 };
            cmbMarka.Location = new System.Drawing.Point(75, 12);
            cmbMarka.Width = 150;
            cmbMarka.DropDownStyle = ComboBoxStyle.DropDownList;

            Label lOt = new Label { Text = "С:", Left = 240, Top = 15, Width = 20 };
            dtpOt.Location = new System.Drawing.Point(263, 12);
            dtpOt.Width = 130;
            dtpOt.Format = DateTimePickerFormat.Short;
            dtpOt.Value = new System.DateTime(2023, 1, 1);

            Label lDo = new Label { Text = "По:", Left = 405, Top = 15, Width = 25 };
            dtpDo.Location = new System.Drawing.Point(433, 12);
            dtpDo.Width = 130;
            dtpDo.Format = DateTimePickerFormat.Short;
            dtpDo.Value = System.DateTime.Today;

            btnProc.Text = "Выполнить";
            btnProc.Location = new System.Drawing.Point(580, 10);
            btnProc.Width = 120;
            btnProc.Click += (s, e) => RunProc();

            gridProc.Location = new System.Drawing.Point(10, 50);
            gridProc.Size = new System.Drawing.Size(900, 480);
            gridProc.ReadOnly = true;
            gridProc.AllowUserToAddRows = false;
            gridProc.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

            tab.Controls.AddRange(new Control[] { lM, cmbMarka, lOt, dtpOt, lDo, dtpDo, btnProc, gridProc });
            return tab;
        }

        /// <summary>
        /// Brands are appended rather than replacing earlier items, and the constructor is the only
        /// caller. The first brand is preselected, so RunProc has a SelectedItem without any user
        /// action.
        /// </summary>
        void LoadMarki()
        {
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    var cmd = new NpgsqlCommand("SELECT nazvanie_marki FROM marka ORDER BY nazvanie_marki", c);
                    var r = cmd.ExecuteReader();
                    while (r.Read()) cmbMarka.Items.Add(r.GetString(0));
                    if (cmbMarka.Items.Count > 0) cmbMarka.SelectedIndex = 0;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// The parameter summary blocks until the user dismisses it, and only then does the query
        /// run; each run replaces gridProc's contents with a new table.
        /// </summary>
        void RunProc()
        {
            // With an empty marka table nothing is ever selected, so the button does nothing.
            if (cmbMarka.SelectedItem == null) return;
            MessageBox.Show(
                $"Марка: {cmbMarka.SelectedItem}\n" +
                $"Дата от: {dtpOt.Value.Date:d}\n" +
                $"Дата до: {dtpDo.Value.Date:d}");
            try
            {
                using (var c = new NpgsqlConnection(conn))
                {
                    c.Open();
                    // SELECT * lets the grid take whatever columns the function returns, named as
                    // the function names them.
                    var cmd = new NpgsqlCommand(
                        "SELECT * FROM GetCitiesByMarkAndPeriod(@m, @d1, @d2)", c);
                    cmd.Parameters.AddWithValue("@m", cmbMarka.SelectedItem.ToString());
                    // Value.Date drops the time of day, so both bounds are passed as midnight of
                    // the picked dates.
                    cmd.Parameters.AddWithValue("@d1", dtpOt.Value.Date);
                    cmd.Parameters.AddWithValue("@d2", dtpDo.Value.Date);
                    var da = new NpgsqlDataAdapter(cmd);
                    DataTable t = new DataTable();
                    da.Fill(t);
                    gridProc.DataSource = t;
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
