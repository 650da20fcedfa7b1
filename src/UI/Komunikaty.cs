using System.Windows.Forms;
using PELSANIA.RALSAVEL.Common.Context;

namespace PELSANIA.RALSAVEL.Paczki.UI
{
    /// <summary>
    /// Questions and messages shown to the user of the parcels module.
    /// </summary>
    public class Komunikaty
    {
        private const string Tytul = "Paczki";

        public Komunikaty(AppContext context)
        {
        }

        public bool Pytanie(string tresc)
        {
            return MessageBox.Show(tresc, Tytul, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public void Informacja(string tresc)
        {
            MessageBox.Show(tresc, Tytul, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the chosen folder, or "" when the dialog is cancelled.
        /// </summary>
        public string WybierzFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : string.Empty;
            }
        }
    }
}
