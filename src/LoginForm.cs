/*
 * Shows a small sign-in window that checks a login and password against the users table in
 * PostgreSQL. On a match it stores that user's role and closes with DialogResult.OK. The
 * constructor places two text boxes and a button by absolute position and wires the button to
 * Login_Click. Login_Click opens a fresh connection for each attempt, and on a wrong login or any
 * error it shows a message box and keeps the form open.
 */
using System;
using System.Windows.Forms;
using Npgsql;

namespace CarApp
{
    public class LoginForm : Form
    {
        private string conn = System.Configuration.ConfigurationManager.ConnectionStrings["dbwork"].ConnectionString;
        TextBox txtLogin = new TextBox();
        TextBox txtPassword = new TextBox();
        Button btnLogin = new Button();

        public string UserRole { get; private set; }

        public LoginForm()
        {
            Text = "Вход";
            txtLogin.Top = 20; txtLogin.Left = 20; txtLogin.Width = 200;
            txtPassword.Top = 60; txtPassword.Left = 20; txtPassword.Width = 200;
            txtPassword.PasswordChar = '*';
            btnLogin.Text = "Войти";
            btnLogin.Top = 100; btnLogin.Left = 20;
            btnLogin.Click += Login_Click;
            Controls.Add(txtLogin);
            Controls.Add(txtPassword);
            Controls.Add(btnLogin);
        }

        void Login_Click(object sender, EventArgs e)
        {
            try
            {
                using (var cn = new NpgsqlConnection(conn))
                {
                    cn.Open();
                    // crypt(entered password, stored hash) hashes the entered password with the
                    // salt held in the stored hash, so a row matches only when the two hashes are
                    // equal.
                    var cmd = new NpgsqlCommand("SELECT role FROM users WHERE login=@l AND password=crypt(@p, password)", cn);
                    cmd.Parameters.AddWithValue("@l", txtLogin.Text);
                    cmd.Parameters.AddWithValue("@p", txtPassword.Text);
                    var result = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches the login and password.
                    if (result != null)
                    {
                        UserRole = result.ToString();
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show("Неверный логин или пароль");
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
