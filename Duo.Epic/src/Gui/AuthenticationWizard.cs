using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Duo.Gui {
    /// <summary>
    /// The native prompt: the factors that preauth offers, a passcode box for passcode, Log In and
    /// Cancel.
    /// </summary>
    public class AuthenticationWizard : Form {
        private readonly ComboBox factorBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(12, 12), Width = 260 };
        private readonly TextBox passcodeBox = new TextBox { Location = new Point(12, 44), Width = 260 };

        private AuthenticationWizard(string username, List<string> factors, string passcode) {
            Text = "Duo Authentication for " + username;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(284, 112);
            passcodeBox.Text = passcode;
            factorBox.Items.AddRange(factors.ToArray());
            factorBox.SelectedIndexChanged += (sender, e) => passcodeBox.Enabled = (string)factorBox.SelectedItem == "passcode";
            factorBox.SelectedIndex = 0;
            var logIn = new Button { Text = "Log In", DialogResult = DialogResult.OK, Location = new Point(116, 76) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(197, 76) };
            Controls.AddRange(new Control[] { factorBox, passcodeBox, logIn, cancel });
            AcceptButton = logIn;
            CancelButton = cancel;
        }

        /// <summary>
        /// Shows the prompt over the owner window when it is one of this process's; trustToken,
        /// clientIp and sessionId are not used (remembered authentication is off and the service
        /// takes the client's address from the connection), passcode fills the passcode box.
        /// </summary>
        public static ShowResult DoShow(IntPtr ownerHandle, ClientBaseConfiguration configuration, string trustToken, string clientIp, string username, Authentication.ClientIpSource clientIpSource, string passcode, string sessionId, string samlAudience) {
            return ShowResult.Run(configuration, username, samlAudience, factors => {
                using (var wizard = new AuthenticationWizard(username, factors, passcode)) {
                    if (wizard.ShowDialog(Control.FromHandle(ownerHandle)) != DialogResult.OK) {
                        return null;
                    }
                    return Tuple.Create((string)wizard.factorBox.SelectedItem, wizard.passcodeBox.Text);
                }
            });
        }
    }
}
