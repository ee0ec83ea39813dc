using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WlmTrader.Controls.Forms
{
    /// <summary>
    /// The login form: user, password and Login. loginInfo holds what Program read from the command line.
    /// </summary>
    public class B1_Login : Form
    {
        private readonly Dictionary<string, string> m_loginInfo;
        private readonly TextBox m_user = new TextBox { Left = 90, Top = 15, Width = 180 };
        private readonly TextBox m_password = new TextBox { Left = 90, Top = 45, Width = 180, UseSystemPasswordChar = true };
        private readonly Button m_login = new Button { Left = 90, Top = 80, Width = 90, Text = "Login" };
        private readonly Label m_status = new Label { Left = 15, Top = 115, Width = 380, Height = 90 };

        public B1_Login(Dictionary<string, string> loginInfo)
        {
            m_loginInfo = loginInfo;
            Text = "Lanverel Login";
            ClientSize = new Size(410, 215);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Left = 15, Top = 18, Width = 70, Text = "User" });
            Controls.Add(new Label { Left = 15, Top = 48, Width = 70, Text = "Password" });
            Controls.AddRange(new Control[] { m_user, m_password, m_login, m_status });
            AcceptButton = m_login;
        }
    }
}
