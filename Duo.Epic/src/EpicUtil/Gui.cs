using System.Windows.Forms;

namespace EpicUtil {
    public static class Gui {
        /// <summary>
        /// A message box owned by the active form of this process, if there is one.
        /// </summary>
        public static DialogResult ShowMessageBoxOverActiveWindow(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
            return MessageBox.Show(Form.ActiveForm, text, caption, buttons, icon, defaultButton);
        }
    }
}
