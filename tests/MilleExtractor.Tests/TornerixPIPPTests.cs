/*
 * Tests the TornerixPIPP plug-in. It extracts a doctor's services for the reporting month and
 * sends them as JSON to the regional service that StartServices runs in-process. The tests read
 * what that service received from TornerixPpip.Received, and check the outcome written on each
 * ppip row, on the grid and in an error file. They also cover the filtering by ASL and contract in
 * TornerixPPIPExtractor.LoadData, the default dates and the access check. xUnit builds a new
 * instance for each test, so the constructor clears the TPP0 rows' stato before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using MilleExtractor.DataExtractors;
using RegionalServices;
using Utility;
using Xunit;

namespace MilleExtractor.Tests
{
    public class TornerixPIPPTests
    {
        // The reporting month: the current one from the 5th, the previous one before.
        private static readonly DateTime Mese = new DateTime(DateTime.Today.AddDays(-4).Year, DateTime.Today.AddDays(-4).Month, 1);

        private static object Sql(string sql, string id) => FormHarness.Sql(sql, ("id", id));

        // Each test starts with the demo services not yet sent.
        public TornerixPIPPTests() => Sql("UPDATE ppip SET stato = NULL WHERE id LIKE @id", "TPP0%");

        /// <summary>
        /// The as cast gives null for DBNull, so a service never sent reads as null here.
        /// </summary>
        private static string Stato(string id) => Sql("SELECT stato FROM ppip WHERE id = @id", id) as string;

        private static List<string> Column(frmExtractor form, string column) => FormHarness.Rows(form).Select(r => FormHarness.Cell(r, column)).ToList();

        [Fact]
        public void Extract_then_send_posts_the_mapped_services_and_writes_the_outcome_on_each()
        {
            // The service must be running before the form sends anything.
            FormHarness.StartServices();
            using (var h = new FormHarness())
            {
                var form = h.Open("DRTX", "TornerixPIPP");
                Assert.Equal("Invio PPIP", form.Text);
                form.btnEstrai_Click(null, null);

                Assert.Equal(new[] { "COSTA ELENA Medicazione semplice", "FERRARI MARCO Elettrocardiogramma", "FERRARI MARCO Spirometria" },
                    FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Cognome Nome") + " " + FormHarness.Cell(r, "Prestazione")).OrderBy(s => s));
                // Stato was cleared in the constructor, so no row shows an earlier outcome.
                Assert.All(Column(form, "Dettaglio ultimo invio"), Assert.Empty);

                form.btnOk_Click(null, null);

                // A send with no errors raises no message box.
                Assert.Empty(h.Messages);
                // Received keeps every request. The last one from this doctor is taken, since
                // other tests post to the same service.
                var sent = TornerixPpip.Received.Last(r => (string)r.SelectToken("Intestazione.medico_inviante.codice_fiscale") == "GLLLRA70D50D612X");
                Assert.Equal(new[] { "PIPP01", "PIPP02", "PIPP03" }, sent.SelectTokens("ListaPrestazioni.Paziente[*].prestazioni_paziente[*].codice_mw_pip").Select(t => (string)t).OrderBy(c => c));
                // The local id is sent as its hex string through StringToHex.
                Assert.Contains("TPP01".StringToHex(), sent.SelectTokens("$..id_prestazione_mw").Select(t => (string)t));
                Assert.All(Column(form, "Dettaglio ultimo invio"), d => Assert.EndsWith("<OK>", d));
                Assert.All(new[] { "TPP01", "TPP02", "TPP03" }, id => Assert.EndsWith("<OK>", Stato(id)));
                // TPP04 is not extracted for this contract, so its stato stays NULL.
                Assert.Null(Stato("TPP04"));

                form.extractor.Stampa(out string html);
                Assert.Contains("<td>FERRARI MARCO</td><td>FRRMRC75E12D612T</td><td>Spirometria</td>", html);
            }
        }

        [Fact]
        public void A_refused_send_shows_the_error_keeps_it_in_a_file_and_writes_KO_on_the_service()
        {
            FormHarness.StartServices();
            using (var h = new FormHarness())
            {
                // Yes to the ranges outside the reporting month, No to opening the error file.
                h.Answer = text => text.StartsWith("Vuoi visualizzare") ? DialogResult.No : DialogResult.Yes;
                var form = h.Open("DRTX", "TornerixPIPP");
                // This range lies before the reporting month, so extracting asks first, and the
                // Yes answer lets it go on.
                form.dpDataDa.Value = Mese.AddMonths(-1);
                form.dpDataA.Value = Mese.AddDays(-1);
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "Elettrocardiogramma" }, Column(form, "Prestazione"));

                // The folder dialog for the error file: cancelled, so the file goes to the default folder.
                var timer = FormHarness.WhenOpen(f => f.GetType().Name == "DialogForm", dialog => dialog.DialogResult = DialogResult.Cancel, once: false);
                form.btnOk_Click(null, null);
                timer.Stop();

                Assert.Contains(h.Messages, m => m.StartsWith("Errore durante l'invio dei dati"));
                Assert.Equal(form.msgError, h.Messages.Last());
                string stato = Stato("TPP07");
                // On a refusal stato holds "<KO> LOG: " followed by the path of the error file.
                // The path is read after the 5 characters of "LOG: ".
                Assert.Contains("<KO> LOG: ", stato);
                Assert.Equal(stato, Column(form, "Dettaglio ultimo invio").Single());
                Assert.Equal("(VALIDAZIONE) Campo obbligatorio mancante: ListaPrestazioni.Paziente[0].prestazioni_paziente[0].codice_mw_tipo_pip",
                    File.ReadAllText(stato.Substring(stato.IndexOf("LOG: ") + 5)));
            }
        }

        [Fact]
        public void Only_the_doctors_own_services_mapped_for_his_ASL_and_contract_are_extracted()
        {
            // Builds a new extractor for a user with the given doctor, ASL and contract, over the
            // whole reporting month. It returns the sorted TPP ids of the first data list.
            string[] Loaded(string medico, string asl, TipoContratto contratto)
            {
                var extractor = new TornerixPPIPExtractor();
                extractor.LoadData(null, new PdsUser { IdMw = new IdMwUser(medico), CodiceAsl = asl, Contratto = contratto }, Mese, Mese.AddMonths(1).AddDays(-1));
                return ((List<PPIP>)extractor.GetData()[0]).Select(p => p.Id).Where(id => id.StartsWith("TPP")).OrderBy(id => id).ToArray();
            }

            Assert.Equal(new[] { "TPP01", "TPP02", "TPP03" }, Loaded("DRTX", "201", TipoContratto.MedicoMmg));
            // The pediatrician contract adds TPP04; ASL 202 maps a different set; an unknown ASL
            // gets nothing; and another doctor gets only his own service.
            Assert.Equal(new[] { "TPP01", "TPP02", "TPP03", "TPP04" }, Loaded("DRTX", "201", TipoContratto.Pediatra));
            Assert.Equal(new[] { "TPP01", "TPP05" }, Loaded("DRTX", "202", TipoContratto.MedicoMmg));
            Assert.Empty(Loaded("DRTX", "999", TipoContratto.MedicoMmg));
            Assert.Equal(new[] { "TPP06" }, Loaded("DR01", "201", TipoContratto.MMG));
        }

        [Fact]
        public void The_dates_default_to_the_reporting_month_and_another_range_asks_before_extracting()
        {
            using (var h = new FormHarness())
            {
                h.Answer = text => DialogResult.No;
                var form = h.Open("DRTX", "TornerixPIPP");
                // The pickers start on the first and last day of the reporting month, so the first
                // extraction asks nothing.
                Assert.Equal(Mese, form.dpDataDa.Value.Date);
                Assert.Equal(Mese.AddMonths(1).AddDays(-1), form.dpDataA.Value.Date);
                form.btnEstrai_Click(null, null);
                Assert.Empty(h.Messages);
                Assert.Equal(3, FormHarness.Rows(form).Count);

                form.dpDataDa.Value = Mese.AddDays(1);
                // A start that is not the reporting month raises the question, which is answered
                // No. The extraction does not run, so the grid keeps its 3 rows.
                form.btnEstrai_Click(null, null);
                Assert.StartsWith("Per visualizzare correttamente", h.Messages.Single());
                Assert.Equal(3, FormHarness.Rows(form).Count);
            }
        }

        [Fact]
        public void Only_a_doctor_with_the_project_and_a_contract_other_than_MMG_may_open_it()
        {
            // DR01 lacks the project; DRTM has it, with an MMG contract.
            foreach (var medico in new[] { "DR01", "DRTM" })
                using (var h = new FormHarness())
                {
                    // Both doctors are refused with the same message, and the form is never shown.
                    Assert.False(h.Open(medico, "TornerixPIPP").isActivable);
                    Assert.Equal("Funzionalità non disponibile: integrazione non abilitata", h.Messages.Single());
                }
        }
    }
}
