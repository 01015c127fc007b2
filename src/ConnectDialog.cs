/*
 * Builds a connection string to master from the server, the authentication choice and the login,
 * and tests it through DataAccess. Only after the test passes does it fill ConnectionString and
 * MajorVersion and close with OK. A failure shows its message and keeps the dialog open for
 * another try.
 */
using System;
using System.Windows.Forms;

namespace XEventsProfiler
{
    /// <summary>
    /// Asks for the server and the login. OK closes the dialog only when DataAccess accepts the
    /// connection; the major version it returns picks the updater.
    /// </summary>
    public class ConnectDialog : Form
    {
        public string ConnectionString { get; private set; }

        public int MajorVersion { get; private set; }

        public ConnectDialog()
        {
            InitializeComponent();
            // Index 1 is SQL Server Authentication. The handler is already wired, so this also
            // enables the login and password boxes.
            this.comboBoxAuthentication.SelectedIndex = 1;
        }

        private void comboBoxAuthentication_SelectedIndexChanged(object sender, EventArgs e)
        {
            // With Windows Authentication both boxes are disabled but keep their text, which is
            // still passed to GetConnectionString.
            bool sqlAuthentication = (string)this.comboBoxAuthentication.SelectedItem == SessionInfo.SQL_AUTHENTICATION;
            this.textBoxLogin.Enabled = sqlAuthentication;
            this.textBoxPassword.Enabled = sqlAuthentication;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            try
            {
                string connectionString = DataAccess.GetConnectionString((string)this.comboBoxAuthentication.SelectedItem,
                    this.textBoxLogin.Text, this.textBoxPassword.Text, this.textBoxServer.Text, "master", 15);
                // The test runs before either property is set, so a failed attempt leaves both at
                // their earlier values.
                this.MajorVersion = DataAccess.TestConnectionString(connectionString);
                this.ConnectionString = connectionString;
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // DialogResult stays unset here, so the dialog remains open.
                MessageBox.Show(ex.Message, Properties.Resources.FullProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #region " UI Designer Generated "

        private System.ComponentModel.IContainer components;
        private Label labelServer;
        private TextBox textBoxServer;
        private Label labelAuthentication;
        private ComboBox comboBoxAuthentication;
        private Label labelLogin;
        private TextBox textBoxLogin;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private Button buttonOK;
        private Button buttonCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.labelServer = new System.Windows.Forms.Label();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.labelAuthentication = new System.Windows.Forms.Label();
            this.comboBoxAuthentication = new System.Windows.Forms.ComboBox();
            this.labelLogin = new System.Windows.Forms.Label();
            this.textBoxLogin = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelServer
            // 
            this.labelServer.AutoSize = true;
            this.labelServer.Location = new System.Drawing.Point(12, 15);
            this.labelServer.Text = "Server instance:";
            // 
            // textBoxServer
            // 
            this.textBoxServer.Location = new System.Drawing.Point(130, 12);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(200, 20);
            this.textBoxServer.TabIndex = 0;
            // 
            // labelAuthentication
            // 
            this.labelAuthentication.AutoSize = true;
            this.labelAuthentication.Location = new System.Drawing.Point(12, 41);
            this.labelAuthentication.Text = "Authentication:";
            // 
            // comboBoxAuthentication
            // 
            this.comboBoxAuthentication.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxAuthentication.Items.AddRange(new object[] {
            SessionInfo.WINDOWS_AUTHENTICATION,
            SessionInfo.SQL_AUTHENTICATION});
            this.comboBoxAuthentication.Location = new System.Drawing.Point(130, 38);
            this.comboBoxAuthentication.Name = "comboBoxAuthentication";
            this.comboBoxAuthentication.Size = new System.Drawing.Size(200, 21);
            this.comboBoxAuthentication.TabIndex = 1;
            this.comboBoxAuthentication.SelectedIndexChanged += new System.EventHandler(this.comboBoxAuthentication_SelectedIndexChanged);
            // 
            // labelLogin
            // 
            this.labelLogin.AutoSize = true;
            this.labelLogin.Location = new System.Drawing.Point(12, 68);
            this.labelLogin.Text = "Login:";
            // 
            // textBoxLogin
            // 
            this.textBoxLogin.Location = new System.Drawing.Point(130, 65);
            this.textBoxLogin.Name = "textBoxLogin";
            this.textBoxLogin.Size = new System.Drawing.Size(200, 20);
            this.textBoxLogin.TabIndex = 2;
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(12, 94);
            this.labelPassword.Text = "Password:";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(130, 91);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.Size = new System.Drawing.Size(200, 20);
            this.textBoxPassword.TabIndex = 3;
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(174, 125);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "Connect";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(255, 125);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            // 
            // ConnectDialog
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(344, 160);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelAuthentication);
            this.Controls.Add(this.comboBoxAuthentication);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.textBoxLogin);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConnectDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connect to Server";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
