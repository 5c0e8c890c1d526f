// Takes the Facebook access token typed by the user, in place of Facebook's browser sign-in,
// which needs the maker's app id and a browser engine that Mono's WebBrowser does not have.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Mivolix.DocumentCapture.UI
{
    public class AuthenticationForm : Form
    {
        private TextBox m_tokenTextBox;

        public AuthenticationForm()
        {
            Label tokenLabel = new Label();
            tokenLabel.Text = "Access token:";
            tokenLabel.SetBounds(12, 15, 90, 20);
            m_tokenTextBox = new TextBox();
            m_tokenTextBox.SetBounds(105, 12, 260, 20);
            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.SetBounds(209, 45, 75, 25);
            okButton.Click += delegate(object sender, EventArgs e)
            {
                // OK does nothing while no token is typed.
                if (m_tokenTextBox.Text.Length > 0)
                {
                    DialogResult = DialogResult.OK;
                }
            };
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.SetBounds(290, 45, 75, 25);

            Text = "Facebook sign-in";
            ClientSize = new Size(377, 82);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[] { tokenLabel, m_tokenTextBox, okButton, cancelButton });
        }

        public string AccessToken
        {
            get { return m_tokenTextBox.Text; }
        }
    }
}
