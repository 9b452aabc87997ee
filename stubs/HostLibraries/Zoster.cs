// Stand-in for the host's contact picker (DAO.Millewin.DaoTools.GetContactAddress), used by
// ZosterVaccinati: a plain modal dialog listing the contacts the caller read from the database.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DAO.Millewin
{
    public static partial class DaoTools
    {
        /// <summary>
        /// The host's contact picker: shows the contacts and gives back the index chosen (idSel),
        /// or a negative index when the user closes it.
        /// </summary>
        public static void GetContactAddress(string titolo, string descrizione, string filtro, ContactAddressType tipo, List<Contact> contatti, Silent silent, bool modale, out int idSel, out string messaggioErrore, string a, string b, string c, int larghezza)
        {
            var lista = new ListBox { Name = "lstContatti", Dock = DockStyle.Fill };
            lista.Items.AddRange(contatti.Select(k => k.role + " - " + k.fullName + ": " + (k.contactAddresses.TryGetValue(tipo, out var v) ? v : "")).ToArray());
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            using (var form = new Form { Name = "ContactPicker", Text = descrizione, Width = larghezza * 2, Height = 250, AcceptButton = ok })
            {
                form.Controls.Add(lista);
                form.Controls.Add(ok);
                idSel = form.ShowDialog() == DialogResult.OK ? lista.SelectedIndex : -1;
            }
            messaggioErrore = "";
        }
    }
}
