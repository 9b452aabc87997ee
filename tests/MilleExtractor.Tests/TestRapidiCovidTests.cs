/*
 * xUnit tests that drive the rapid COVID test form through FormHarness against the demo database.
 * Each test opens the form for a doctor id and a plugin, calls btnEstrai_Click to extract and
 * btnOk_Click to send, then reads back the grid, the JSON registries the libraries write, the
 * covid19 attachment rows, the stored reports and the Sinfonia stub. The constructor resets that
 * shared state, and xUnit builds a new instance for every test, so each test starts as if nothing
 * had been sent. The local helpers turn files, SQL and grid rows into values the assertions can
 * compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Beans;
using MilleBridge.Adapter;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json.Linq;
using Utility;
using Xunit;

namespace MilleExtractor.Tests
{
    public class TestRapidiCovidTests
    {
        /// <summary>
        /// Shared connection parameters, used only by the adapters that read reports and users
        /// directly.
        /// </summary>
        private static readonly DBConnectionParams Db = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>The demo's rapid tests as before any send: no covid19 entries or reports, credentials free, registries empty.</summary>
        public TestRapidiCovidTests()
        {
            // Undoes earlier runs: drops the TRP patients' covid19 attachments, unlocks the TRD
            // credentials locked by the expired-password test, and removes the patient and test
            // the Campania test inserts.
            FormHarness.Sql("DELETE FROM cart_immagini WHERE codice LIKE 'TRP%'; UPDATE credenziali_servizi SET bloccata = false WHERE userid LIKE 'TRD%'; " +
                "DELETE FROM cart_accert WHERE id = 'TRA9'; DELETE FROM nos_002 WHERE codice = 'TRP6'; DELETE FROM pazienti WHERE codice = 'TRP6'");
            // With the store files gone, Registro returns an empty array until a send writes them
            // again.
            foreach (var f in new[] { "LazioCom.store.json", "LACN.store.json" })
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f));
            // The received list is cleared inside a lock on the list itself.
            lock (RegionalServices.Sinfonia.Ricevuti) RegionalServices.Sinfonia.Ricevuti.Clear();
        }

        /// <summary>
        /// Reads the Tests array of the library's store file in the output folder, or an empty
        /// array when no send has written that file yet.
        /// </summary>
        private static JArray Registro(string libreria)
        {
            string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, libreria + ".store.json");
            return File.Exists(f) ? (JArray)JObject.Parse(File.ReadAllText(f))["Tests"] : new JArray();
        }

        /// <summary>
        /// Parses the JSON text of the patient's attachment row whose rowid is 'covid19'; its Data
        /// array holds one entry per test sent.
        /// </summary>
        private static JObject Covid19(string paziente) => JObject.Parse((string)FormHarness.Sql("SELECT testo FROM cart_immagini WHERE codice = @c AND rowid = 'covid19'", ("c", paziente)));

        /// <summary>
        /// Maps each grid row of the named patient from its Stato to the chosen column, e.g.
        /// {"Inviato": protocol} after a send; ToDictionary throws if that patient has two rows
        /// with the same state.
        /// </summary>
        private static Dictionary<string, string> Riga(frmExtractor form, string nome, string colonna) =>
            FormHarness.Rows(form).Where(r => FormHarness.Cell(r, "Cognome Nome") == nome).ToDictionary(r => FormHarness.Cell(r, "Stato"), r => FormHarness.Cell(r, colonna));

        [Fact]
        public void Lazio_sends_the_extracted_tests_and_keeps_protocol_and_report()
        {
            using (var h = new FormHarness())
            {
                // TRD1 sends through the LazioCom registry.
                var form = h.Open("TRD1", "TestRapidiCovidPlugin");
                Assert.Equal("Invio Test Rapidi per Emergenza COVID-19", form.Text);
                // Opening the form shows at least one message that starts with ATTENZIONE.
                Assert.Contains(h.Messages, m => m.StartsWith("ATTENZIONE"));
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "COLOMBO MARCO", "RICCI ELENA" }, FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Cognome Nome")));
                Assert.Equal("393335551234", FormHarness.Cell(FormHarness.Rows(form)[0], "Telefono"));

                form.btnOk_Click(null, null);

                var registro = Registro("LazioCom");
                Assert.Equal(2, registro.Count);
                var colombo = registro.Single(t => (string)t["CfAssistito"] == "CLMMRC82A01H501X");
                string protocollo = (string)colombo["Protocollo"];
                // Comparing the whole dictionary also proves that Colombo has no row left in any
                // state other than Inviato.
                Assert.Equal(new Dictionary<string, string> { ["Inviato"] = protocollo }, Riga(form, "COLOMBO MARCO", "Protocollo"));
                // Line 1 of the normal value gives the code, line 2 the date and time of the result; without them, "0000" and the record's.
                Assert.Equal(new[] { "P", "0000101", DateTime.Today.ToString("yyyy/MM/dd") + " 09:45" }, new[] { colombo["Risultato"], colombo["Codice"], colombo["DataOraEsito"] }.Select(v => (string)v));
                var ricci = registro.Single(t => (string)t["CfAssistito"] == "RCCLNE90B41H501Y");
                Assert.Equal(new[] { "N", "0000", DateTime.Today.ToString("yyyy/MM/dd") + " 10:00" }, new[] { ricci["Risultato"], ricci["Codice"], ricci["DataOraEsito"] }.Select(v => (string)v));

                // The covid19 entry ties the registry protocol (Id) to the test id (MwId).
                var voce = Covid19("TRP1")["Data"].Single();
                Assert.Equal(new[] { protocollo, "TRA1" }, new[] { (string)voce["Id"], (string)voce["MwId"] });
                var referto = new AllegatiAdapter(Db).GetAllegatiByIDAccertamento("TRP1", "TRA1").Single();
                // The stored report for that test is a file that starts with the PDF header.
                Assert.StartsWith("%PDF", File.ReadAllText(referto.FullPathName));

                // Extracted again, the state comes from the covid19 attachment.
                form.btnEstrai_Click(null, null);
                Assert.Equal(protocollo, Riga(form, "COLOMBO MARCO", "Protocollo")["Inviato"]);
                // The printout puts protocol, name and fiscal code in adjacent table cells.
                form.extractor.Stampa(out string html);
                Assert.Contains(protocollo + "</td><td>COLOMBO MARCO</td><td>CLMMRC82A01H501X", html);
            }
        }

        [Fact]
        public void COVID_DEL_removes_the_report_and_the_next_send_cancels_the_test_in_the_registry()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("TRD1", "TestRapidiCovidPlugin");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);
                string protocollo = Riga(form, "COLOMBO MARCO", "Protocollo")["Inviato"];

                // The event file sits five folders above the test output folder, under
                // stubs/events.
                string evento = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/events/covid_del_trc.xml");
                // The COVID_DEL notification is handled without the form, as an incoming event
                // with an empty third argument.
                new Notifications().Notification("COVID_DEL", File.ReadAllText(evento), "");

                Assert.Empty(new AllegatiAdapter(Db).GetAllegatiByIDAccertamento("TRP1", "TRA1"));
                // The event only flags the entry; the registry is not touched until the next send.
                Assert.True((bool)Covid19("TRP1")["Data"].Single()["ToBeDeleted"]);
                form.btnEstrai_Click(null, null);
                Assert.Equal(protocollo, Riga(form, "COLOMBO MARCO", "Protocollo")["Da Eliminare"]);

                form.btnOk_Click(null, null);

                // After the send the row moves from Da Eliminare to Eliminato with the same
                // protocol.
                Assert.Equal(protocollo, Riga(form, "COLOMBO MARCO", "Protocollo")["Eliminato"]);
                Assert.True((bool)Registro("LazioCom").Single(t => (string)t["Protocollo"] == protocollo)["Cancellato"]);
                var voce = Covid19("TRP1")["Data"].Single();
                // The send clears ToBeDeleted and sets Deleted, so the entry stays in the
                // attachment.
                Assert.Equal(new[] { false, true }, new[] { (bool)voce["ToBeDeleted"], (bool)voce["Deleted"] });
            }
        }

        [Fact]
        public void An_expired_password_stops_the_send_and_locks_the_stored_credentials()
        {
            using (var h = new FormHarness())
            {
                // TRD3's stored password has expired.
                var form = h.Open("TRD3", "TestRapidiCovidPlugin");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);

                // The failure is shown on the row still in the Da_inviare state, with the server's
                // reason.
                Assert.Equal("Errore di connessione al server (Password scaduta il 30/06/2020)", Riga(form, "MARINO SALVO", "Errore")["Da_inviare"]);
                // The sogei credentials row is locked by the failed send.
                Assert.Equal(true, FormHarness.Sql("SELECT bloccata FROM credenziali_servizi WHERE userid = 'TRD3' AND servizio = 'sogei'"));
                // Nothing reached the LACN registry.
                Assert.Empty(Registro("LACN"));
                // The library is told to stop: a second send does not reach the registry.
                form.btnOk_Click(null, null);
                // The second attempt fails with a lock message rather than the expiry message.
                Assert.Contains("Utenza bloccata", Riga(form, "MARINO SALVO", "Errore")["Da_inviare"]);
            }
        }

        [Fact]
        public void Rapid_tests_are_7135_in_Lazio_and_7143_too_elsewhere_less_those_of_code_9999999()
        {
            // Extracts one doctor's tests for today only, with a null first argument, and returns
            // their ids from the first list GetData yields.
            string[] Ids(string medico)
            {
                var x = new CovidTestExtractor();
                x.LoadData(null, new UserAdapter(Db).GetUserFromId(medico), DateTime.Today, DateTime.Today);
                return ((List<Accertamento>)x.GetData()[0]).Select(a => a.Id).ToArray();
            }
            // TRD1 and TRD2 give different sets of tests from the same day.
            Assert.Equal(new[] { "TRA1", "TRA2", "TRA5" }, Ids("TRD1"));
            Assert.Equal(new[] { "TRA6", "TRA7" }, Ids("TRD2"));
            // GetLine counts lines from 1 and returns an empty string when the text has fewer
            // lines.
            Assert.Equal(new[] { "b", "" }, new[] { CovidTestExtractor.GetLine("a\r\nb", 2), CovidTestExtractor.GetLine("a", 2) });
        }

        [Fact]
        public void Campania_posts_each_sent_test_to_Sinfonia_with_its_campaign_code_and_keeps_a_refusal()
        {
            // Starts the stub services, Sinfonia included, that the Campania send posts to.
            FormHarness.StartServices();
            // Turns a campaign code into the oid of its tamponi_rapidi attribute, the value
            // Sinfonia receives as tipologiaTest.
            long Tipologia(string codice) => Convert.ToInt64(FormHarness.Sql("SELECT oid FROM tbl_attributi WHERE tabella = 'tamponi_rapidi' AND valore = @v", ("v", codice)));
            // Another program has already given Sinfonia Anna De Luca's test.
            RegionalServices.Sinfonia.Ricevuti.Add(JObject.FromObject(new { cfAssistito = "DLCNNA88D45F839W", dataEsecuzioneTestSierologico = DateTime.Today.ToString("yyyy/MM/dd"), tipologiaTest = Tipologia("0000151") }));
            // Lucia Russo's test names no campaign: its one line has no "-".
            FormHarness.Sql("INSERT INTO pazienti (codice, nome, cognome, codice_fiscale, nascita, sesso, comune_nascita, telefono) VALUES ('TRP6', 'LUCIA', 'RUSSO', 'RSSLCU80A41F839X', '1980-01-01', 'F', 'NAPOLI', '081555999'); " +
                "INSERT INTO nos_002 (codice, pa_medi, pa_tel, email, tel_cell) VALUES ('TRP6', 'TRD2', '081555999', NULL, '3395559999'); " +
                "INSERT INTO cart_accert (id, codice, userid, codice_accertamento, data_registrazione, valore_normale, risultato_fuori_norma) VALUES ('TRA9', 'TRP6', 'TRD2', '7135', current_date + time '11:30', 'ASL NAPOLI 1', '2')");
            using (var h = new FormHarness())
            {
                // The Campania plugin sends each test to both Sinfonia and the LACN registry.
                var form = h.Open("TRD2", "TestRapidiCovidCampaniaPlugin");
                form.btnEstrai_Click(null, null);
                form.btnOk_Click(null, null);

                var ricevuto = RegionalServices.Sinfonia.Ricevuti.Single(t => (string)t["cfAssistito"] == "RMNGNR75C10F839Z");
                // Romano's test reaches Sinfonia with the oid of campaign 0000150.
                Assert.Equal(Tipologia("0000150"), (long)ricevuto["tipologiaTest"]);
                Assert.Equal(new[] { "201", "N", "SPSCRI68C10F839Y", DateTime.Today.ToString("yyyy/MM/dd") }, new[] { "aslOperatore", "risultato", "cfMedicoTitolare", "dataEsitazioneTest" }.Select(k => (string)ricevuto[k]));
                Assert.Equal((string)ricevuto["protocollo"], Riga(form, "ROMANO GENNARO", "Prot. Sinfonia")["Inviato"]);
                // The same row carries two protocols: Sinfonia's and the one the LACN registry
                // assigned.
                Assert.Equal((string)Registro("LACN").Single(t => (string)t["CfAssistito"] == "RMNGNR75C10F839Z")["Protocollo"], Riga(form, "ROMANO GENNARO", "Protocollo MEF")["Inviato"]);
                // De Luca's test was already at Sinfonia, so the refusal is kept as the error of a
                // row that is still marked Inviato.
                Assert.Equal("Tampone inviato a Sinfonia da altro software", Riga(form, "DE LUCA ANNA", "Errore")["Inviato"]);
                Assert.Equal("Non inviabile a Sinfonia", Riga(form, "RUSSO LUCIA", "Errore")["Inviato"]);
                // A test with no campaign is never posted to Sinfonia.
                Assert.DoesNotContain(RegionalServices.Sinfonia.Ricevuti, t => (string)t["cfAssistito"] == "RSSLCU80A41F839X");

                form.btnEstrai_Click(null, null);
                // After extracting again, De Luca has a single row and it still shows the refusal,
                // read back from stored state.
                Assert.Equal("Tampone inviato a Sinfonia da altro software", Riga(form, "DE LUCA ANNA", "Errore").Values.Single());
                Assert.Equal((string)ricevuto["protocollo"], Riga(form, "ROMANO GENNARO", "Prot. Sinfonia").Values.Single());
            }
        }
    }
}
