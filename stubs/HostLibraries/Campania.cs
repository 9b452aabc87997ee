// Stand-in for the host's input box (Eu.Teltaza.MilleCommons.Utility), used by the Campania
// therapy-plan plug-ins: a plain modal dialog with a prompt, a text box and OK/Cancel.
using System.Windows.Forms;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static partial class TopMostMessageBox
    {
        /// <summary>Asks for a value; null when the user cancels.</summary>
        public static string ShowInputBox(string prompt, string caption, MessageBoxButtons buttons, string defaultValue, string descrizione)
        {
            using (var form = new Form { Text = caption, TopMost = true, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new System.Drawing.Size(340, 110), MinimizeBox = false, MaximizeBox = false })
            {
                var testo = new TextBox { Name = "txtValore", Text = defaultValue, Left = 12, Top = 40, Width = 316 };
                var ok = new Button { Name = "btnOk", Text = "OK", DialogResult = DialogResult.OK, Left = 172, Top = 72 };
                var annulla = new Button { Name = "btnAnnulla", Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 253, Top = 72, Visible = buttons != MessageBoxButtons.OK };
                form.Controls.AddRange(new Control[] { new Label { Text = string.IsNullOrEmpty(descrizione) ? prompt : prompt + " " + descrizione, Left = 12, Top = 12, Width = 316 }, testo, ok, annulla });
                form.AcceptButton = ok;
                form.CancelButton = annulla;
                return form.ShowDialog() == DialogResult.OK ? testo.Text : null;
            }
        }
    }
}
