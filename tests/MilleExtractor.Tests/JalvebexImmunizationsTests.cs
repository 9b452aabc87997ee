/*
 * Runs the main extractor form for the JalvebexImmunizations project as demo doctor DR04 and
 * checks what it sends to the vaccination registry. Each test rebuilds the demo rows of patients
 * P401 and P402, empties the registry file, then opens the form while a timer answers the
 * injection-site dialog frmInoculo. Results are read back from the grid, the vaccini and
 * cart_immagini tables and the registry's JSON file. Database and file are shared, so the tests
 * rely on running one at a time, as FormHarness's assembly attribute sets.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MilleExtractor.Tests
{
    public class JalvebexImmunizationsTests
    {
        /// <summary>Each test starts from the demo data of the job (DR04's vaccinations) and an empty registry.</summary>
        public JalvebexImmunizationsTests()
        {
            // File.Delete does not throw when the file is absent, so the registry starts empty
            // whether or not an earlier test wrote it.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jalvebex.FSE.registro.json"));
            // The path climbs five folders from the test binaries to the demo script.
            string demo = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/db/demo_jal.sql"));
            // Attachments, virtual fields, vaccinations and nos_002 rows go before the patients
            // and users they belong to, and vaccini_rischio is emptied. The demo script is
            // appended, so one command both removes and re-inserts the job's data.
            FormHarness.Sql("DELETE FROM cart_immagini WHERE codice IN ('P401','P402'); DELETE FROM cart_virtual WHERE codice IN ('P401','P402'); " +
                "DELETE FROM vaccini WHERE codice IN ('P401','P402'); DELETE FROM nos_002 WHERE codice IN ('P401','P402'); DELETE FROM pazienti WHERE codice IN ('P401','P402'); " +
                "DELETE FROM progetti_attivi WHERE userid IN ('DR04','DR05'); DELETE FROM utenti WHERE id IN ('DR04','DR05'); DELETE FROM vaccini_rischio; " + demo);
        }

        /// <summary>Opens the window; the injection site asked in frmInoculo is answered with the given one (null: cancelled).</summary>
        private static frmExtractor Open(FormHarness h, string sito, Action asked = null)
        {
            // With once left true, the timer stops at the first frmInoculo it finds, so a single
            // Open answers at most one site dialog. A null site still fills the combo with DELS
            // but presses btnAnnulla.
            var timer = FormHarness.WhenOpen(f => f is frmInoculo, inoculo =>
            {
                asked?.Invoke();
                ((ComboBox)inoculo.Controls.Find("cmbSito", true)[0]).SelectedValue = sito ?? "DELS";
                ((Button)inoculo.Controls.Find(sito == null ? "btnAnnulla" : "btnOk", true)[0]).PerformClick();
            });
            // frmInoculo opens modally during Open; its message loop keeps the timer ticking, so
            // the site is chosen while Open waits.
            var form = h.Open("DR04", "JalvebexImmunizations");
            // If no site dialog appeared, the timer is still running; stopping it keeps it from
            // answering a dialog of a later Open.
            timer.Stop();
            return form;
        }

        /// <summary>The registry's list for one patient, as the form shows it with "Estrai" ticked.</summary>
        private static void ListaRegistro(frmExtractor form, string idPaziente)
        {
            form.chkEstrai.Checked = true;
            form.idPatient = new IdMwPatient(idPaziente);
            form.btnEstrai_Click(null, null);
        }

        [Fact]
        public void Opening_the_window_sends_the_vaccinations_and_resends_the_one_without_site_with_the_site_asked()
        {
            // Sara Melis's vaccination has a pregnancy flag, as Marco Piras's (the first character of vaccine_ext).
            FormHarness.Sql("INSERT INTO cart_virtual (codice, rowid, virtual_id, virtual_sub_id, item_id, valore) VALUES ('P402', 'V402', 'vaccino', 'vaccino_ext', 'V402', 'S')");
            using (var h = new FormHarness())
            {
                int asked = 0;
                var form = Open(h, "DELD", () => asked++);
                Assert.True(form.isActivable);
                Assert.Equal("Invio vaccinazioni (OnVAC)", form.Text);
                // Only one of the two vaccinations lacks a site, so the dialog comes up exactly
                // once.
                Assert.Equal(1, asked);

                var rows = FormHarness.Rows(form);
                Assert.Equal(new[] { "Inviato", "Inviato" }, rows.Select(r => FormHarness.Cell(r, "Stato")));
                Assert.All(rows, r => Assert.StartsWith("JLV", FormHarness.Cell(r, "Id")));
                // count(*) yields a PostgreSQL bigint, which ExecuteScalar boxes as long, so the
                // expected value must be 2L; an int 2 would not be equal.
                Assert.Equal(2L, FormHarness.Sql("SELECT count(*) FROM vaccini WHERE codice IN ('P401','P402') AND id_esterno LIKE 'JLV%'"));
                // The dialog's answer DELD is stored in the vaccination as RD.
                Assert.Equal("RD", FormHarness.Sql("SELECT sito_inoculo FROM vaccini WHERE id = 'V402'"));
                Assert.Contains("\"ImmunizationId\":\"JLV", (string)FormHarness.Sql("SELECT testo FROM cart_immagini WHERE codice = 'P402' AND rowid = 'vacsici'"));
                // The flag goes to the registry for the woman only.
                var gravidanza = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Jalvebex.FSE.registro.json")))
                    .ToDictionary(v => (string)v["CodiceFiscalePaziente"], v => (string)v["Gravidanza"]);
                // The keys are the patients' fiscal codes; the flag comes back as S for P402's
                // patient and empty for the other.
                Assert.Equal(("S", ""), (gravidanza["MLSSRA48S60B354C"], gravidanza["PRSMRC55L12B354T"]));

                ListaRegistro(form, "P402");
                var registro = FormHarness.Rows(form).Single();
                Assert.Equal("MELIS SARA", FormHarness.Cell(registro, "Cognome Nome"));
                Assert.Contains("Lotto PV7710", FormHarness.Cell(registro, "Vaccino"));
            }
        }

        [Fact]
        public void Without_a_site_chosen_the_vaccination_stays_to_send_with_the_registrys_error()
        {
            using (var h = new FormHarness())
            {
                var form = Open(h, null);

                var melis = FormHarness.Rows(form).Single(r => FormHarness.Cell(r, "Cognome Nome") == "MELIS SARA");
                Assert.Equal("Da_inviare", FormHarness.Cell(melis, "Stato"));
                Assert.Contains("CodiceSitoInoculazione obbligatorio", FormHarness.Cell(melis, "Errore"));
                // ExecuteScalar boxes the SQL boolean, so it is compared with true as an object; a
                // null id_esterno means no registry id was kept.
                Assert.Equal(true, FormHarness.Sql("SELECT id_esterno IS NULL FROM vaccini WHERE id = 'V402'"));
                Assert.Contains(h.Messages, m => m.StartsWith("ATTENZIONE: si sono verificati degli errori"));
            }
        }

        [Fact]
        public void A_vaccination_of_the_registry_list_is_deleted_only_after_confirmation()
        {
            using (var h = new FormHarness())
            {
                var form = Open(h, "DELD");
                ListaRegistro(form, "P401");
                int colId = form.dgvExtractedData.Columns["Id"].Index;
                form.dgvExtractedData.CurrentCell = form.dgvExtractedData.Rows[0].Cells[colId];

                // The confirmation box gets No, so the row stays Inviato; the same click answered
                // Yes then deletes it.
                h.Answer = text => DialogResult.No;
                form.extractor.GridCellClick(colId);
                Assert.Equal("Inviato", FormHarness.Cell(FormHarness.Rows(form)[0], "Stato"));

                h.Answer = text => DialogResult.Yes;
                form.extractor.GridCellClick(colId);
                Assert.Equal("Eliminato", FormHarness.Cell(FormHarness.Rows(form)[0], "Stato"));
                form.btnEstrai_Click(null, null);
                Assert.Empty(FormHarness.Rows(form));
            }
        }

        [Fact]
        public void The_ELIMINA_VACCINO_event_flags_the_sent_vaccination_and_the_next_opening_offers_its_deletion_and_still_asks_the_site()
        {
            using (var h = new FormHarness())
            {
                // Cancelling the site leaves V402 unsent, while V401 is sent and gets its
                // id_esterno; the window is closed before the event arrives.
                Open(h, null).Close();
                string id = (string)FormHarness.Sql("SELECT id_esterno FROM vaccini WHERE id = 'V401'");

                string evento = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/events/elimina_vaccino_jal.xml"));
                // The event's XML is handed to Notifications, which flags V401's sent vaccination
                // for deletion, as the next Open's grid shows.
                new Notifications().Notification("ELIMINA_VACCINO", evento, string.Empty);

                h.Messages.Clear();
                int asked = 0;
                var form = Open(h, "COS", () => asked++);
                var elimina = FormHarness.Rows(form).Single(r => FormHarness.Cell(r, "Stato") == "Da Eliminare");
                Assert.Equal(id, FormHarness.Cell(elimina, "Id"));
                Assert.Equal("PIRAS MARCO", FormHarness.Cell(elimina, "Cognome Nome"));
                // V402 was left unsent, so the site is asked again, and the answer COS is stored
                // as LT.
                Assert.Equal(1, asked);
                Assert.Equal("LT", FormHarness.Sql("SELECT sito_inoculo FROM vaccini WHERE id = 'V402'"));
                Assert.DoesNotContain(h.Messages, m => m.StartsWith("ATTENZIONE: si sono verificati degli errori"));
            }
        }

        [Fact]
        public void A_doctor_without_the_integration_project_is_told_so_and_gets_no_window()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR05", "JalvebexImmunizations");
                Assert.False(form.isActivable);
                Assert.Contains(h.Messages, m => m.Contains("integrazione non abilitata"));
            }
        }
    }
}
