using System.Windows.Forms;

namespace Garranix.Tools.Dialogs
{
    /// <summary>
    /// Asks for the Windows user name, password and domain, prefilled with the given values.
    /// </summary>
    public partial class EnterUserPasswordDialog : Form
    {
        public EnterUserPasswordDialog(string userName, string password, string domain)
        {
            InitializeComponent();
            txtUserName.Text = userName;
            txtPassword.Text = password;
            txtDomain.Text = domain;
        }

        public string UserName
        {
            get { return txtUserName.Text; }
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }

        public string Domain
        {
            get { return txtDomain.Text; }
        }
    }
}
