/*
 * Tests of the CampaniaHCV window, run through FormHarness as user DRHCV. They cover the listed
 * screening cards, narrowing the list to one patient, the receipt PDFs, a signature the gateway
 * refuses, and the sync queued on close. A receipt click is judged by the PDFs that appear in the
 * temp folder and by the messages the harness collects. The signature test opens its harness only
 * after MILLE_SETTINGS points at a settings copy naming another certificate, and restores the
 * variable afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MilleExtractor.Tests
{
    public class CampaniaHCVTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the services are started before every test
        /// in this class.
        /// </summary>
        public CampaniaHCVTests() => FormHarness.StartServices();

        /// <summary>
        /// Lists every PDF in the temp folder, including ones left by other programs or runs, so
        /// callers compare a listing taken before with one taken after.
        /// </summary>
        private static string[] Pdfs() => Directory.GetFiles(Path.GetTempPath(), "*.pdf");

        /// <summary>Clicks the "Ricevuta" cell of the card's row; gives back the PDFs it wrote.</summary>
        private static string[] ClickRicevuta(frmExtractor form, string idScheda)
        {
            var before = Pdfs();
            // Single throws unless exactly one row carries the given Id, so a missing or
            // duplicated card fails the test here.
            var row = FormHarness.Rows(form).Single(r => FormHarness.Cell(r, "Id") == idScheda);
            // GridCellClick is given only a column index, so the card's row is chosen beforehand
            // through the current cell.
            form.dgvExtractedData.CurrentCell = row.Cells["Ricevuta"];
            form.extractor.GridCellClick(row.Cells["Ricevuta"].ColumnIndex);
            return Pdfs().Except(before).ToArray();
        }

        [Fact]
        public void The_window_lists_the_doctors_screening_cards_with_the_patients_names()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DRHCV", "CampaniaHCV");
                Assert.Equal("Screening HCV", form.Text);

                var rows = FormHarness.Rows(form);
                // The leading space in the two names is part of the expected cell text; card 1003
                // has no Millewin patient, so it shows the placeholder instead of a name.
                Assert.Equal(new[] { " CAPUANO SALVATORE", " RUSSO CARMELA", "Non presente nell'anagrafica di Millewin" }, rows.Select(r => FormHarness.Cell(r, "Cognome Nome")));
                Assert.Equal(new[] { "1001", "1002", "1003" }, rows.Select(r => FormHarness.Cell(r, "Id")));
                Assert.Equal("Rinuncia allo screening", FormHarness.Cell(rows[1], "Stato"));
                // The expected label text ends with a space.
                Assert.Equal("Totale assistiti: 3 ", form.lblTotali.Text);
            }
        }

        [Fact]
        public void A_patient_given_at_the_start_narrows_the_list_to_his_card()
        {
            using (var h = new FormHarness())
            {
                // The third Open argument leaves only card 1002, the card that the first test
                // shows with the refusal state.
                var form = h.Open("DRHCV", "CampaniaHCV", "PHCV2");
                Assert.Equal(new[] { "1002" }, FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Id")));
            }
        }

        [Fact]
        public void The_receipt_of_an_enrolment_or_of_a_refusal_comes_back_as_a_pdf()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DRHCV", "CampaniaHCV");

                var arruolamento = ClickRicevuta(form, "1001");
                var rinuncia = ClickRicevuta(form, "1002");

                Assert.DoesNotContain(h.Messages, m => m.StartsWith("Ricevuta non disponibile"));
                // Reading the bytes as ASCII is enough here because the checked texts are PDF
                // literal strings, which appear in parentheses in the file.
                var pdf = Encoding.ASCII.GetString(File.ReadAllBytes(arruolamento.Single()));
                Assert.StartsWith("%PDF-", pdf);
                Assert.Contains("(Ricevuta di arruolamento allo screening HCV)", pdf);
                Assert.Contains("(Assistito: CPNSVT58D12F839A)", pdf);
                // The refusal card goes to the refusal endpoint (the enrolment one refuses it).
                Assert.Contains("(Ricevuta di rinuncia allo screening HCV)", Encoding.ASCII.GetString(File.ReadAllBytes(rinuncia.Single())));
            }
        }

        [Fact]
        public void A_signature_the_gateway_cannot_verify_is_refused_and_the_user_is_told()
        {
            // The gateway holds another doctor's certificate: the signature made with ours fails.
            string settings = Environment.GetEnvironmentVariable("MILLE_SETTINGS");
            // The copy holds the host settings plus one more line that sets
            // OBDANIA_public_certificate to altro_medico.cer in the test's base folder.
            string altre = Path.GetTempFileName();
            File.WriteAllText(altre, File.ReadAllText(Utility.HostSettings.FilePath) + Environment.NewLine
                + "OBDANIA_public_certificate=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "altro_medico.cer") + Environment.NewLine);
            // The variable is set before the harness is created, so the form opened below sees the
            // copied settings.
            Environment.SetEnvironmentVariable("MILLE_SETTINGS", altre);
            try
            {
                using (var h = new FormHarness())
                {
                    var form = h.Open("DRHCV", "CampaniaHCV");
                    // An empty result means the click wrote no new PDF.
                    Assert.Empty(ClickRicevuta(form, "1001"));
                    Assert.Contains("Ricevuta non disponibile: il servizio non ha restituito la ricevuta.", h.Messages);
                }
            }
            finally
            {
                // The saved value may be null, and SetEnvironmentVariable with null removes the
                // variable, so this step also covers a run that had no MILLE_SETTINGS.
                Environment.SetEnvironmentVariable("MILLE_SETTINGS", settings);
                File.Delete(altre);
            }
        }

        [Fact]
        public void Closing_the_window_queues_a_sync_of_the_doctors_data()
        {
            var db = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
            Func<long> syncs = () =>
            {
                using (var conn = new Npgsql.NpgsqlConnection(db.ConnectionString()))
                using (var cmd = new Npgsql.NpgsqlCommand("SELECT count(*) FROM sync_queue WHERE userid = 'DRHCV'", conn))
                {
                    conn.Open();
                    // PostgreSQL's count(*) is a bigint, which Npgsql returns as Int64, so the
                    // cast to long matches it.
                    return (long)cmd.ExecuteScalar();
                }
            };
            long before = syncs();
            using (var h = new FormHarness())
                h.Open("DRHCV", "CampaniaHCV").Close();
            // Exactly one more DRHCV row is expected: opening and closing the window once must add
            // one sync_queue entry, no more.
            Assert.Equal(before + 1, syncs());
        }
    }
}
