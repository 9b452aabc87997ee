/*
 * Tests the ZosterVaccinati plug-in. It lists a doctor's patients with the e-mail and mobile of a
 * contact, and sends them to the contacts service that StartServices runs in-process, whose store
 * is Renrovia.Contatti, keyed by fiscal code. The tests check the grid filled as the form opens,
 * contacts picked by hand in the ContactPicker dialog, a first send that creates a contact and a
 * second that updates it with the stored id, and the error shown on a row when the token is
 * refused. Row finds a grid row by patient name, and Pick simulates the user's click on a cell.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using RegionalServices;
using Xunit;

namespace MilleExtractor.Tests
{
    public class ZosterVaccinatiTests
    {
        [Fact]
        public void The_doctors_living_patients_show_with_their_contacts_and_relatives()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DZ01", "ZosterVaccinati");
                Assert.Equal("Vaccinazioni Ciclo EPV", form.Text);

                // The grid is filled as the form opens, before any btnEstrai call.
                Assert.Equal(new[] { "COLOMBO ANDREA", "COLOMBO SOFIA", "FERRARI MARCO", "GALLI ANNA", "RICCI CHIARA", "ROMANO GIUSEPPE" },
                    FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Paziente")).OrderBy(n => n));
                var ferrari = Row(form, "FERRARI MARCO");
                Assert.Equal("marco.ferrari@studio.example.org", FormHarness.Cell(ferrari, "Ereferente"));
                Assert.Equal("393331112222", FormHarness.Cell(ferrari, "CellulareReferente"));
                // Invia is true when a contact could be found without help.
                Assert.Equal(true, ferrari.Cells["Invia"].Value);
                // A child with father and mother: the contact must be picked by hand.
                var sofia = Row(form, "COLOMBO SOFIA");
                Assert.Equal("Selezionare manualmente", FormHarness.Cell(sofia, "Errore"));
                Assert.Equal(false, sofia.Cells["Invia"].Value);
                Assert.Equal("Z006", FormHarness.Cell(Row(form, "ROMANO GIUSEPPE"), "CareGiver"));
                Assert.Equal("Non è stato trovato alcun Email nella scheda paziente.", FormHarness.Cell(Row(form, "GALLI ANNA"), "Errore"));

                // Stampa returns a title and gives the printed page as HTML through its out
                // parameter.
                Assert.StartsWith("Stampa Millwin - ", form.extractor.Stampa(out string html));
                Assert.Contains("FERRARI MARCO", html);
            }
        }

        [Fact]
        public void Contacts_picked_for_a_patient_are_created_then_updated_with_the_stored_id()
        {
            FormHarness.StartServices();
            using (var h = new FormHarness())
            {
                var form = h.Open("DZ01", "ZosterVaccinati");
                // An old man with a care giver: his own e-mail, the care giver's mobile.
                Pick(form, "ROMANO GIUSEPPE", "Ereferente", "paziente");
                Pick(form, "ROMANO GIUSEPPE", "CellulareReferente", "care_giver");
                var romano = Row(form, "ROMANO GIUSEPPE");
                Assert.Equal("3285554443", FormHarness.Cell(romano, "CellulareReferente"));
                // Once both contacts are picked, the row is marked to send.
                Assert.Equal(true, romano.Cells["Invia"].Value);

                form.btnOk_Click(null, null);
                var inviato = Renrovia.Contatti["RMNGPP38H20L219B"];
                Assert.Equal(new[] { "giuseppe.romano@example.org", "assistito", "3285554443", "assistito", "BRNLNE70C41L219P" },
                    new[] { inviato.Email, inviato.ProprietarioEmail, inviato.Mobile, inviato.ProprietarioCellulare, inviato.CodiceFiscaleMedico });

                // Extracting again loads the id stored by the first send, so the second send
                // updates that contact: the version becomes 2 and the id stays the same.
                form.btnEstrai_Click(null, null);
                romano = Row(form, "ROMANO GIUSEPPE");
                Assert.Equal(inviato.Id, ((ContactsView)romano.DataBoundItem).Id);
                form.btnOk_Click(null, null);
                Assert.Equal(2, Renrovia.Contatti["RMNGPP38H20L219B"].Versione);
                Assert.Equal(inviato.Id, Renrovia.Contatti["RMNGPP38H20L219B"].Id);
            }
        }

        [Fact]
        public void A_refused_token_shows_the_error_on_the_row_and_keeps_the_stored_id()
        {
            FormHarness.StartServices();
            string settings = Utility.HostSettings.FilePath, wrong = Path.GetTempFileName();
            // Writes a copy of the settings with one key's value replaced by a wrong one.
            File.WriteAllLines(wrong, File.ReadAllLines(settings).Select(l => l.StartsWith("HgGQSM45OBvdOX=") ? "HgGQSM45OBvdOX=sbagliata" : l));
            using (var h = new FormHarness())
            {
                // A first send with the right settings creates the contact, so an id is stored.
                h.Open("DZ01", "ZosterVaccinati").btnOk_Click(null, null);
                string id = Renrovia.Contatti["FRRMRC75B12L219X"].Id;
                frmExtractor form;
                // The token's user and password are read when the plug-in starts.
                Environment.SetEnvironmentVariable("MILLE_SETTINGS", wrong);
                try { form = h.Open("DZ01", "ZosterVaccinati"); }
                finally { Environment.SetEnvironmentVariable("MILLE_SETTINGS", settings); File.Delete(wrong); }

                form.btnOk_Click(null, null);
                Assert.Contains("401", FormHarness.Cell(Row(form, "FERRARI MARCO"), "Errore"));
                form.btnEstrai_Click(null, null);
                var ferrari = (ContactsView)Row(form, "FERRARI MARCO").DataBoundItem;
                // After the refused update, extracting again shows the row still waiting to be
                // updated, with its id unchanged.
                Assert.Equal(new[] { "Da_aggiornare", id }, new[] { ferrari.Stato, ferrari.Id });
            }
        }

        /// <summary>
        /// Single fails unless exactly one row has this patient name.
        /// </summary>
        private static DataGridViewRow Row(frmExtractor form, string nome) => FormHarness.Rows(form).Single(r => FormHarness.Cell(r, "Paziente") == nome);

        /// <summary>Clicks the row's cell as the user would and picks, in the modal contact picker, the contact of that role.</summary>
        private static void Pick(frmExtractor form, string nome, string colonna, string ruolo)
        {
            // Picks the first list entry that starts with the role and a space. Setting
            // DialogResult closes the modal picker, and WhenOpen acts only on the first match.
            FormHarness.WhenOpen(f => f.Name == "ContactPicker", picker =>
            {
                var lista = (ListBox)picker.Controls["lstContatti"];
                lista.SelectedIndex = lista.Items.Cast<string>().ToList().FindIndex(i => i.StartsWith(ruolo + " "));
                picker.DialogResult = DialogResult.OK;
            });
            var cell = Row(form, nome).Cells[colonna];
            // Under Mono the click comes while the cell selected before (here the name) is still selected.
            form.dgvExtractedData.CurrentCell = Row(form, nome).Cells["Paziente"];
            // OnCellClick is protected, so it is called by reflection with the target cell's
            // column and row.
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.dgvExtractedData, new object[] { new DataGridViewCellEventArgs(cell.ColumnIndex, cell.RowIndex) });
        }
    }
}
