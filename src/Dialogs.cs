/*
 * Chooses English or German text based on KeePass's current translation language, and shows a
 * simple information message box.
 */
using System.Windows.Forms;

namespace RenleTo {
    public static class Dialogs {
        public static string T(string en, string de) {
            return KeePass.Program.Translation.Properties.Iso6391Code == "de" ? de : en;
        }

        public static void Info(IWin32Window owner, string title, string text) {
            MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
