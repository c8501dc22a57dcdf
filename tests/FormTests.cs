/*
 * Drives the program's forms against a PostgreSQL database. Each test seeds rows through Sql with
 * unique values, then either opens a form with Open or starts Program.Main through RunMain. It
 * presses buttons and then checks the database, the grids and the recorded message-box texts. A
 * Windows Forms timer answers message boxes with `answer` and passes every other open window to
 * `onForm`. Set `answer` or `onForm` before the action that opens the window; forms from Open are
 * disposed with the test instance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Npgsql;
using Xunit;

namespace CarApp.Tests
{
    // Drives the forms as a user does, against the database that db/setup.sh creates.
    public class FormTests : IDisposable
    {
        /// <summary>
        /// Ticks run on the UI thread and only while messages are pumped, so in synchronous tests
        /// they fire inside the modal loop that a message box or dialog starts.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 20 };
        readonly List<Form> opened = new List<Form>();
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Stays OK unless a test sets it, as Delete_asks_first does for its confirmation.
        /// </summary>
        DialogResult answer = DialogResult.OK;
        /// <summary>
        /// Does nothing until RunMain replaces it.
        /// </summary>
        Action<Form> onForm = f => { };

        // Every tick answers the open message boxes with `answer`, keeping their texts,
        // and hands the program's other open windows to `onForm`.
        public FormTests()
        {
            timer.Tick += (s, e) =>
            {
                // ToList takes a copy, so forms closed during the loop do not change the
                // collection being walked.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.GetType().Name != "MessageBoxForm") { onForm(form); continue; }
                    // Each answered box adds one entry, and tests compare the whole list, so an
                    // unexpected extra box fails them.
                    messages.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                    // Setting DialogResult on a modal form ends its ShowDialog with that value.
                    form.DialogResult = answer;
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
            // Only forms opened through Open are disposed here.
            opened.ForEach(f => f.Dispose());
        }

        static object Sql(string sql, params object[] values)
        {
            using (var c = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["dbwork"].ConnectionString))
            {
                c.Open();
                var cmd = new NpgsqlCommand(sql, c);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Ten hex characters of a new GUID, so seeded rows do not clash with rows left by earlier
        /// runs.
        /// </summary>
        static string Unique() => Guid.NewGuid().ToString("N").Substring(0, 10);

        static int NewClient(string city) =>
            (int)Sql("INSERT INTO klient(adres, nomer_telefona, gorod) VALUES(@p0, @p1, @p2) RETURNING id_klienta", "ул. " + Unique(), "+7 " + Unique(), city);

        static string NewUser()
        {
            string login = Unique();
            // The password "pw" is hashed with pgcrypto's bcrypt, and the login tests type that
            // same word.
            Sql("INSERT INTO users(login, password, role) VALUES(@p0, crypt('pw', gen_salt('bf')), 'manager')", login);
            return login;
        }

        static T Get<T>(object form, string field) => (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Returns null when no row holds the id; OpenMainWithSelected then throws on the missing
        /// row.
        /// </summary>
        static DataGridViewRow Row(DataGridView grid, int id) =>
            grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToInt32(r.Cells[0].Value) == id);

        T Open<T>(T form) where T : Form
        {
            opened.Add(form);
            // Show is non-modal and returns at once, so the test keeps control.
            form.Show();
            return form;
        }

        MainForm OpenMainWithSelected(int id)
        {
            var main = Open(new MainForm());
            var grid = Get<DataGridView>(main, "grid");
            // Setting the current cell selects the row as a click would;
            // Selected_client_fills_boxes relies on this filling the text boxes.
            grid.CurrentCell = Row(grid, id).Cells[0];
            return main;
        }

        static void LogIn(LoginForm form, string login, string password)
        {
            Get<TextBox>(form, "txtLogin").Text = login;
            Get<TextBox>(form, "txtPassword").Text = password;
            Get<Button>(form, "btnLogin").PerformClick();
        }

        // Program.Main as the user starts it; returns whether the main window was opened.
        bool RunMain(Action<LoginForm> atLogin)
        {
            bool mainOpened = false, loginSeen = false;
            // Called for each non-message window on every tick while Main runs.
            onForm = f =>
            {
                // Run outside the tick, so the timer can answer a message box; a refused login is closed to end the program.
                if (f is LoginForm login && !loginSeen)
                {
                    // Ticks repeat every 20 ms while the login window stays open, so this flag
                    // keeps atLogin from being scheduled twice.
                    loginSeen = true;
                    login.BeginInvoke(new Action(() => { atLogin(login); if (login.DialogResult == DialogResult.None) login.Close(); }));
                }
                // The result is true only if the window's title equals that caption. Closing the
                // window ends Main's message loop so that Invoke returns.
                if (f is MainForm) { mainOpened = f.Text == "Продажа автомобилей"; f.Close(); }
            };
            // Main is non-public, static and parameterless, so it is invoked with no target and no
            // arguments. It blocks until the program's windows close.
            typeof(MainForm).Assembly.GetType("CarApp.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            return mainOpened;
        }

        [Fact]
        public void Login_right_pair_opens_main_window()
        {
            string login = NewUser(), role = null;
            // The role is read after the click, once the form has accepted the pair.
            Assert.True(RunMain(form => { LogIn(form, login, "pw"); role = form.UserRole; }));
            Assert.Equal("manager", role);
        }

        [Fact]
        public void Login_closed_ends_program()
        {
            Assert.False(RunMain(form => form.Close()));
        }

        [Fact]
        public void Login_wrong_pair_is_refused()
        {
            var form = Open(new LoginForm());
            LogIn(form, NewUser(), "wrong");
            // Exactly one box with that text, and no other.
            Assert.Equal(new[] { "Неверный логин или пароль" }, messages);
            Assert.Equal(DialogResult.None, form.DialogResult);
            Assert.True(form.Visible);
        }

        [Fact]
        public void Selected_client_fills_boxes()
        {
            int id = NewClient("Город " + Unique());
            var main = OpenMainWithSelected(id);
            // Both sides are joined with '|', so one comparison checks all three fields in order.
            Assert.Equal(Sql("SELECT concat_ws('|', adres, nomer_telefona, gorod) FROM klient WHERE id_klienta=@p0", id),
                string.Join("|", new[] { "txtAdres", "txtPhone", "txtGorod" }.Select(box => Get<TextBox>(main, box).Text)));
        }

        [Fact]
        public void Add_puts_client_in_table_and_grid()
        {
            string u = Unique();
            var main = Open(new MainForm());
            Get<TextBox>(main, "txtAdres").Text = "ул. " + u;
            Get<TextBox>(main, "txtPhone").Text = "+7 " + u;
            Get<TextBox>(main, "txtGorod").Text = "Город " + u;
            Get<Button>(main, "btnAdd").PerformClick();
            // The unique suffix matches only the new row. If the add failed, id is null and the
            // cast throws.
            var id = Sql("SELECT id_klienta FROM klient WHERE adres=@p0 AND nomer_telefona=@p1 AND gorod=@p2", "ул. " + u, "+7 " + u, "Город " + u);
            Assert.NotNull(Row(Get<DataGridView>(main, "grid"), (int)id));
        }

        [Fact]
        public void Update_changes_selected_client_only()
        {
            string other = "Город " + Unique(), changed = "Город " + Unique();
            int id = NewClient("Город " + Unique()), otherId = NewClient(other);
            var main = OpenMainWithSelected(id);
            Get<TextBox>(main, "txtGorod").Text = changed;
            Get<Button>(main, "btnUpdate").PerformClick();
            Assert.Equal(changed, Sql("SELECT gorod FROM klient WHERE id_klienta=@p0", id));
            Assert.Equal(other, Sql("SELECT gorod FROM klient WHERE id_klienta=@p0", otherId));
            // The grid must also show the new city in its fourth cell, without a reload by the
            // test.
            Assert.Equal(changed, Row(Get<DataGridView>(main, "grid"), id).Cells[3].Value);
        }

        [Fact]
        public void Update_without_selection_is_refused()
        {
            // Only an empty list leaves no row selected.
            Sql("DELETE FROM prodazha; DELETE FROM klient");
            var main = Open(new MainForm());
            // Pressing Update with nothing selected must show the warning box instead of changing
            // data.
            Get<Button>(main, "btnUpdate").PerformClick();
            Assert.Equal(new[] { "Выберите строку" }, messages);
        }

        [Theory]
        [InlineData(DialogResult.Yes, 0L)]
        [InlineData(DialogResult.No, 1L)]
        public void Delete_asks_first(DialogResult reply, long left)
        {
            int id = NewClient("Город " + Unique());
            var main = OpenMainWithSelected(id);
            // Set before the click, because the confirmation box is shown inside PerformClick.
            answer = reply;
            Get<Button>(main, "btnDelete").PerformClick();
            Assert.Equal(new[] { "Удалить?" }, messages);
            // count(*) is bigint and comes back as long, hence the 0L and 1L in the data.
            Assert.Equal(left, Sql("SELECT count(*) FROM klient WHERE id_klienta=@p0", id));
            Assert.Equal(left == 1, Row(Get<DataGridView>(main, "grid"), id) != null);
        }

        [Fact]
        public void Cities_of_brand_sold_in_period()
        {
            string u = Unique();
            var names = new[] { "Б " + u, "В " + u, "А " + u };
            // Brands are inserted as Б, В, А and the ids follow that order, so brandId belongs to
            // Б and otherId to В.
            var ids = names.Select(n => (int)Sql("INSERT INTO marka(nazvanie_marki) VALUES(@p0) RETURNING id_marki", n)).ToArray();
            int brandId = ids[0], otherId = ids[1];
            string first = "Город 1 " + u, last = "Город 2 " + u;
            int a = NewClient(first), b = NewClient(last), c = NewClient("Город 3 " + u), d = NewClient("Город 4 " + u);
            // Within 2024-01-01 to 2024-06-30 only a (twice) and b bought brand Б. c bought
            // another brand, and d bought the day after the period. The expected result is first
            // and last, each once.
            foreach (var sale in new[] { (a, brandId, "2024-01-01"), (b, brandId, "2024-06-30"), (a, brandId, "2024-03-15"),
                                         (c, otherId, "2024-03-15"), (d, brandId, "2024-07-01") })
                Sql("INSERT INTO prodazha(id_klienta, id_marki, data_prodazhi) VALUES(@p0, @p1, @p2::date)", sale.Item1, sale.Item2, sale.Item3);

            var main = Open(new MainForm());
            ((TabControl)main.Controls[0]).SelectedIndex = 1;
            var marki = Get<ComboBox>(main, "cmbMarka");
            // All three names must be in the list, in the order А, Б, В.
            var positions = names.OrderBy(n => n).Select(n => marki.Items.IndexOf(n)).ToArray();
            Assert.True(positions[0] >= 0 && positions[0] < positions[1] && positions[1] < positions[2]);
            marki.SelectedItem = names[0];
            Get<DateTimePicker>(main, "dtpOt").Value = new DateTime(2024, 1, 1);
            // Both bounds equal sale dates, so the report must include the ends of the period.
            Get<DateTimePicker>(main, "dtpDo").Value = new DateTime(2024, 6, 30);
            Get<Button>(main, "btnProc").PerformClick();

            var cities = Get<DataGridView>(main, "gridProc").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value);
            // Cities come from the first column, in this order.
            Assert.Equal(new object[] { first, last }, cities);
            // Exactly one message box is shown while the report runs.
            Assert.Single(messages);
        }
    }
}
