/*
 * Runs the extractor form for the TelbeliaImmunizations project as demo doctor DR41 against the
 * SistTelbelia library, whose registry is the JSON file named by Registry. The constructor and
 * Dispose share one cleanup, so every test starts and ends with no registry file, no vacpugl
 * attachment for P411 or P412, and no VT vaccinations. Tests press the form's buttons by calling
 * their handlers. They read the grid through the ImmunizationView objects bound to its rows and
 * read the registry back through Held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>Vaccinations of the demo doctor DR41 (stubs/db/demo_tim.sql) to the registry stand-in (SistTelbelia.dll).</summary>
    public class TelbeliaImmunizationsTests : IDisposable
    {
        /// <summary>
        /// The name is relative: Held reads it from the current folder, which FormHarness sets to
        /// the base folder, so Held needs a harness created first.
        /// </summary>
        private const string Registry = "SistTelbelia.vaccinazioni.json";

        // Each test starts, and leaves the demo data, with an empty registry, no sent-state
        // attachments and no vaccinations of its own.
        public TelbeliaImmunizationsTests() => Dispose();

        /// <summary>
        /// xUnit calls Dispose after each test because the class is IDisposable, and the
        /// constructor calls it too, so a test that fails midway still leaves nothing behind for
        /// the next.
        /// </summary>
        public void Dispose()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Registry));
            // The sent-state attachments vacpugl go, and the LIKE pattern removes the vaccinations
            // the tests add through AddVaccination, whose ids all start with VT.
            FormHarness.Sql("DELETE FROM cart_immagini WHERE rowid = 'vacpugl' AND codice IN ('P411', 'P412'); DELETE FROM vaccini WHERE id LIKE 'VT%'");
        }

        // A vaccination of ESPOSITO (P411) for the test, with the site given.
        private static void AddVaccination(string id, string sito) =>
            FormHarness.Sql($"INSERT INTO vaccini (id, codice, userid, medico_responsabile, codice_vaccino, nome, data_esecuzione, lotto, luogo, codice_codifa, sito_inoculo, via_somministrazione, fornito_da_asl) " +
                $"VALUES ('{id}', 'P411', 'DR41', 'DR41', '0005', 'FLUAD', date_trunc('month', current_date), 'T{id}', 'Territorio', '045632011', '{sito}', 'IM', true)");

        /// <summary>
        /// The grid is bound to ImmunizationView objects, so each row's DataBoundItem gives the
        /// view with its state and flags.
        /// </summary>
        private static List<ImmunizationView> Views(frmExtractor form) =>
            FormHarness.Rows(form).Select(r => (ImmunizationView)r.DataBoundItem).ToList();

        /// <summary>
        /// Entries flagged cancellata are dropped, so a deleted vaccination no longer counts as
        /// held.
        /// </summary>
        private static List<SistTelbelia.Vaccinazione> Held() =>
            JsonConvert.DeserializeObject<List<SistTelbelia.Vaccinazione>>(File.ReadAllText(Registry)).Where(v => !v.cancellata).ToList();

        private static void Click(frmExtractor form, int row, string column)
        {
            // GridCellClick works on the current cell's row, so the cell is made current before
            // the click is passed its column's index.
            form.dgvExtractedData.CurrentCell = form.dgvExtractedData.Rows[row].Cells[column];
            form.extractor.GridCellClick(form.dgvExtractedData.Columns[column].Index);
        }

        private static void ReadRegistry(frmExtractor form, string patient)
        {
            // With Estrai ticked, the search lists the registry's vaccinations of the patient in
            // idPatient instead of the local ones.
            form.chkEstrai.Checked = true;
            form.idPatient = new Beans.IdMwPatient(patient);
            form.btnEstrai_Click(null, null);
        }

        [Fact]
        public void Send_puts_the_doctors_vaccinations_in_the_registry_and_the_registry_list_shows_them_back()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR41", "TelbeliaImmunizations");
                form.btnEstrai_Click(null, null);
                Assert.Equal(4, Views(form).Count(v => v.Stato == "Da_inviare" && v.DaInviare));
                Assert.Equal("Totale Vaccini: 4", form.lblTotali.Text);

                form.btnOk_Click(null, null);
                Assert.All(Views(form), v => Assert.Equal(("Inviato", false), (v.Stato, v.DaInviare)));
                // Held re-reads the file on each call; Single fails unless exactly one held record
                // has this AIC code.
                var rsv = Held().Single(v => v.codiceAic == "050603012");
                Assert.Equal((true, "1", "12", "1"), (rsv.oscurato, rsv.gravidanza, rsv.condizioneRischio, rsv.territorio));
                var pcv = Held().Single(v => v.codiceAic == "049938011");
                // A subcutaneous route (SQ) goes as the registry's code 03, an intradermal one (ID) as 02.
                Assert.Equal(("LL2023PNEUMO01", "2027-06-30", "05", "03"), (pcv.numeroLotto, pcv.dataScadenza, pcv.categoriaRischio, pcv.viaSomministrazione));

                // A new search finds every row already sent, because the sent state is kept in the
                // patients' vacpugl attachments, whose loss the rejection test reproduces.
                form.btnEstrai_Click(null, null);
                Assert.All(Views(form), v => Assert.Equal("Inviato", v.Stato));

                form.chkEstrai.Checked = true;
                form.btnEstrai_Click(null, null);
                // With no patient selected, the registry list is refused with this message.
                Assert.Contains(h.Messages, m => m.StartsWith("Selezionare un assistito"));
                ReadRegistry(form, "P411");
                // Sorting makes the check independent of the order in which the registry returns
                // records.
                Assert.Equal(new[] { "AIC 044183017 Lotto U1234AB", "AIC 049938011 Lotto LL2023PNEUMO01" }, Views(form).Select(v => v.NomeVaccino).OrderBy(n => n));
                Assert.Equal("Malattie croniche - Nessuna condizione", Views(form)[0].Dato);
                // Stampa returns the printed list as HTML, which must hold the first row's
                // registry id.
                form.extractor.Stampa(out string html);
                Assert.Contains("<title>Elenco vaccinazioni</title>", html);
                Assert.Contains(Views(form)[0].Id, html);
            }
        }

        [Fact]
        public void A_deletion_reaches_the_registry_from_the_patients_attachment_and_from_the_Id_column()
        {
            AddVaccination("VT01", "LD");
            using (var h = new FormHarness())
            {
                // Every confirmation box is answered Yes, including the deletion asked from the Id
                // column.
                h.Answer = text => DialogResult.Yes;
                var form = h.Open("DR41", "TelbeliaImmunizations");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                // Id is the registry's id of the record, while Vaccino.Id is the local vaccination
                // id VT01.
                string id = Views(form).Single(v => v.Vaccino.Id == "VT01").Id;

                // The host deletes the vaccination and flags its entry in the patient's attachment.
                FormHarness.Sql("DELETE FROM vaccini WHERE id = 'VT01'");
                var allegati = new MilleBridge.Adapter.AllegatiAdapter(form._connectionParams);
                var allegato = allegati.GetAllegatoByID("P411", "vacpugl");
                var json = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo);
                // The attachment's JSON holds entries keyed by MwId; flagging VT01's entry with
                // ToBeDeleted is what the next search turns into a Da Eliminare row.
                json.Data.Single(d => d.MwId == "VT01").ToBeDeleted = true;
                allegato.Testo = JsonConvert.SerializeObject(json);
                allegati.Store(new List<Beans.Allegato> { allegato });
                form.btnEstrai_Click(null, null);
                Assert.Equal(id, Views(form).Single(v => v.Stato == "Da Eliminare").Id);
                form.btnOk_Click(null, null);
                Assert.DoesNotContain(Held(), v => v.idVaccinazione == id);
                form.btnEstrai_Click(null, null);
                Assert.DoesNotContain(Views(form), v => v.Stato == "Da Eliminare");

                ReadRegistry(form, "P412");
                // P412 has two records in the registry. Clicking the first row's Id asks for
                // confirmation with the registry id, which begins VAC, and turns the row
                // Eliminato.
                Assert.Equal(2, Views(form).Count);
                Click(form, 0, "Id");
                Assert.Contains(h.Messages, m => m.StartsWith("Eliminare la vaccinazione con ID VAC"));
                Assert.Equal("Eliminato", Views(form)[0].Stato);
                form.btnEstrai_Click(null, null);
                Assert.Single(Views(form));
            }
        }

        [Fact]
        public void The_vaccine_boxes_pick_the_groups_and_the_grid_clicks_show_the_detail_and_filter_on_the_patient()
        {
            using (var h = new FormHarness())
            {
                h.Answer = text => DialogResult.Yes;
                var form = h.Open("DR41", "TelbeliaImmunizations");
                Assert.True(form.chkRSV.Visible);
                // Boxes and codes pair by index; the zoster box has no demo vaccination, so its
                // expected code is null.
                var boxes = new[] { form.chkInfluenza, form.chkPneumo, form.chkCovid, form.chkZoster, form.chkRSV };
                var codes = new[] { "0005", "PCV", "CO01", null, "RSV0" };
                for (int i = 0; i < boxes.Length; i++)
                {
                    foreach (var b in boxes) b.Checked = b == boxes[i];
                    form.btnEstrai_Click(null, null);
                    // SingleOrDefault gives null on an empty grid and throws on more than one row,
                    // so each group must yield at most one demo vaccination.
                    Assert.Equal(codes[i], Views(form).SingleOrDefault()?.Vaccino.CodiceVaccino);
                }

                foreach (var b in boxes) b.Checked = true;
                form.btnEstrai_Click(null, null);
                int pcv = Views(form).FindIndex(v => v.Vaccino.CodiceVaccino == "PCV");
                Click(form, pcv, "Dettaglio");
                // The detail opens as a message box, which the harness records last; the PCV
                // vaccination's route shows as SOTTOCUTANEA.
                Assert.Contains("Via di somministrazione: SOTTOCUTANEA", h.Messages.Last());

                // Clicking a name selects that patient and narrows the grid to that patient's
                // rows.
                Click(form, Views(form).FindIndex(v => v.Nome == "RUSSO MARIA"), "Cognome Nome");
                Assert.Equal("P412", form.idPatient.IdStr);
                Assert.All(Views(form), v => Assert.Equal("RUSSO MARIA", v.Nome));
            }
        }

        [Fact]
        public void A_vaccination_changed_after_sending_is_sent_as_an_update_of_the_same_record()
        {
            AddVaccination("VT02", "RD");
            using (var h = new FormHarness())
            {
                var form = h.Open("DR41", "TelbeliaImmunizations");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                string id = Views(form).Single(v => v.Vaccino.Id == "VT02").Id;

                // Changing the site after sending turns the row into Da_aggiornare, and it becomes
                // the only row left to send.
                FormHarness.Sql("UPDATE vaccini SET sito_inoculo = 'LD' WHERE id = 'VT02'");
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { ("VT02", "Da_aggiornare") }, Views(form).Where(v => v.DaInviare).Select(v => (v.Vaccino.Id, v.Stato)));
                form.btnOk_Click(null, null);

                var held = Held().Single(v => v.idVaccinazione == id);
                // The registry keeps the record under the id of the first send, with the site now
                // held as 01.
                Assert.Equal(("01", "1"), (held.sitoInoculo, held.territorio));
                form.btnEstrai_Click(null, null);
                Assert.All(Views(form), v => Assert.Equal("Inviato", v.Stato));
            }
        }

        [Fact]
        public void A_rejection_stays_on_the_row_and_a_record_the_registry_already_holds_counts_as_sent()
        {
            AddVaccination("VT03", "XX");
            using (var h = new FormHarness())
            {
                var form = h.Open("DR41", "TelbeliaImmunizations");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                var rejected = Views(form).Single(v => v.Vaccino.Id == "VT03");
                // The rejection leaves the row in error and still to send, with the registry's
                // text prefixed by " - ".
                Assert.Equal((true, true, " - Sito di inoculo non valido"), (rejected.InErrore, rejected.DaInviare, rejected.Errore));

                form.btnEstrai_Click(null, null);
                Assert.Equal(("VT03", "Da_inviare", " - Sito di inoculo non valido"), Views(form).Where(v => v.DaInviare).Select(v => (v.Vaccino.Id, v.Stato, v.Errore)).Single());

                // The host's sent-state attachments are lost: a second send finds the records held.
                var ids = Views(form).Where(v => !v.DaInviare).Select(v => v.Id).OrderBy(i => i).ToList();
                // Losing the attachments makes every row look unsent; the second send must find
                // the held records and mark them Inviato under their old ids.
                FormHarness.Sql("DELETE FROM cart_immagini WHERE rowid = 'vacpugl' AND codice IN ('P411', 'P412')");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                Assert.Equal(ids, Views(form).Where(v => v.Stato == "Inviato").Select(v => v.Id).OrderBy(i => i));
                // The four held records are the demo's four: VT03 is still refused, and no record
                // was added twice.
                Assert.Equal(4, Held().Count);
            }
        }

        [Fact]
        public void A_row_that_fails_before_the_registry_call_is_shown_in_error()
        {
            // The lot's tail after 14 characters is not a yyMMdd expiry.
            AddVaccination("VT04", "RD");
            FormHarness.Sql("UPDATE vaccini SET lotto = 'LOTTO123456789XXXXXX' WHERE id = 'VT04'");
            using (var h = new FormHarness())
            {
                var form = h.Open("DR41", "TelbeliaImmunizations");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                var failed = Views(form).Single(v => v.Vaccino.Id == "VT04");
                Assert.True(failed.InErrore);
                Assert.NotEmpty(failed.Errore);
            }
        }
    }
}
