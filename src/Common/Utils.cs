using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PELSANIA.RALSAVEL.Common.Utils
{
    /// <summary>
    /// File and printer helpers shared by the ERP's modules.
    /// </summary>
    public class Utils
    {
        private static readonly char[] ZnakiNiedozwolone = "\\/:*?\"<>|".ToCharArray();

        /// <summary>
        /// Saves the label under sciezka, or in the temp folder under a new name when sciezka is
        /// empty. zapisanaSciezka receives the path written; false when nothing was saved.
        /// </summary>
        public bool ZapiszPlikEtykietyTemp(string sciezka, byte[] plik, string format, ref string zapisanaSciezka)
        {
            try
            {
                if (string.IsNullOrEmpty(sciezka))
                    sciezka = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + format.TrimStart('.'));
                File.WriteAllBytes(sciezka, plik);
                zapisanaSciezka = sciezka;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Drops the characters that a Windows file name cannot hold.
        /// </summary>
        public string UsunZnakiSpecjalne(string tekst)
        {
            return new string(tekst.Where(z => !char.IsControl(z) && !ZnakiNiedozwolone.Contains(z)).ToArray());
        }

        /// <summary>
        /// Lets the user pick one of the installed printers; "" when the choice is cancelled.
        /// </summary>
        public string WybierzDrukarke()
        {
            using (Form okno = new Form { Text = "Wybierz drukarkę", Width = 360, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                ListBox lista = new ListBox { Dock = DockStyle.Fill };
                foreach (string drukarka in PrinterSettings.InstalledPrinters)
                    lista.Items.Add(drukarka);
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                okno.Controls.Add(lista);
                okno.Controls.Add(ok);
                okno.AcceptButton = ok;
                if (okno.ShowDialog() != DialogResult.OK || lista.SelectedItem == null)
                    return string.Empty;
                return lista.SelectedItem.ToString();
            }
        }
    }
}
