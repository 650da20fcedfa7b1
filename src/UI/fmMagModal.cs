/*
 * A fixed-size centred window that shows one line of text and closes with OK; SetText fills it and
 * returns the same form, so a caller can chain ShowDialog.
 */
using System.Windows.Forms;

namespace MagDialogs
{
    /// <summary>
    /// The warehouse module's small message and progress window.
    /// </summary>
    public class fmMagModal : Form
    {
        private readonly Label tresc = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

        public fmMagModal()
        {
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Width = 360;
            Height = 160;
            StartPosition = FormStartPosition.CenterScreen;
            // The label is added before the bottom-docked button, so its fill takes only the space
            // the button leaves.
            Controls.Add(tresc);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public fmMagModal SetText(string text, string caption)
        {
            tresc.Text = text;
            Text = caption;
            return this;
        }
    }
}
