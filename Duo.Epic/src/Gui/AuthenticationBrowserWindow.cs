/*
 * Shows the Duo prompt as a generated HTML form in a WebBrowser and turns navigation to duo: URLs
 * into the dialog's result. The page has one radio button per offered factor, with the first one
 * checked, and a prefilled passcode field. Submitting the form goes to duo:choose with the form's
 * fields as the query, and the Cancel link goes to duo:cancel. The Navigating handler parses that
 * query into choice and closes the dialog, and DoShow reads choice only after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace Duo.Gui {
    /// <summary>
    /// The prompt as an HTML page in a WebBrowser: the page's choice navigates to duo:choose with
    /// the factor and passcode, or to duo:cancel.
    /// </summary>
    public class AuthenticationBrowserWindow : Form {
        /// <summary>
        /// Factor and passcode; the passcode is null when the query has none.
        /// </summary>
        private Tuple<string, string> choice;

        private AuthenticationBrowserWindow(string username, List<string> factors, string passcode) {
            Text = "Duo Authentication for " + username;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 300);
            var browser = new WebBrowser { Dock = DockStyle.Fill };
            browser.Navigating += (sender, e) => {
                if (e.Url.Scheme != "duo") {
                    return;
                }
                // The duo: URL is never loaded; only its query is read.
                e.Cancel = true;
                // Example: ?factor=passcode&passcode=12+34 gives passcode "12 34", because + is
                // turned into a space before unescaping; a name without = maps to an empty string.
                var query = e.Url.Query.TrimStart('?').Split('&').Select(p => p.Split(new[] { '=' }, 2))
                    .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
                // With no factor checked, the form sends none and the dialog ends as Cancel.
                if (e.Url.AbsolutePath == "choose" && query.ContainsKey("factor")) {
                    choice = Tuple.Create(query["factor"], query.ContainsKey("passcode") ? query["passcode"] : null);
                    DialogResult = DialogResult.OK;
                } else {
                    DialogResult = DialogResult.Cancel;
                }
            };
            Controls.Add(browser);
            browser.DocumentText = string.Format(
                "<html><body><h3>Duo Authentication for {0}</h3><form action=\"duo:choose\">{1}" +
                "<p>Passcode <input name=\"passcode\" value=\"{2}\"></p><input type=\"submit\" value=\"Log In\"> <a href=\"duo:cancel\">Cancel</a></form></body></html>",
                WebUtility.HtmlEncode(username),
                string.Concat(factors.Select((factor, i) => string.Format("<p><label><input type=\"radio\" name=\"factor\" value=\"{0}\"{1}> {0}</label></p>", WebUtility.HtmlEncode(factor), i == 0 ? " checked" : ""))),
                WebUtility.HtmlEncode(passcode));
        }

        /// <summary>
        /// Takes the same arguments as AuthenticationWizard.DoShow and runs the same flow.
        /// </summary>
        public static ShowResult DoShow(IntPtr ownerHandle, ClientBaseConfiguration configuration, string trustToken, string clientIp, string username, Authentication.ClientIpSource clientIpSource, string passcode, string sessionId, string samlAudience) {
            return ShowResult.Run(configuration, username, samlAudience, factors => {
                using (var window = new AuthenticationBrowserWindow(username, factors, passcode)) {
                    // Control.FromHandle gives null for a window not of this process, and
                    // ShowDialog then picks its owner itself.
                    return window.ShowDialog(Control.FromHandle(ownerHandle)) == DialogResult.OK ? window.choice : null;
                }
            });
        }
    }
}
