/*
 * Exercises the TelbeliaEdotto plug-in for one doctor. The tests cover extracting and sending the
 * services (ppip rows) of the previous month, marking them as reported from the row menu, the
 * status and vaccine filters, home accesses on a PAI and the PAI lists, and the transcoding of
 * local codes. Each form test calls Reset before opening the form, so it does not depend on what
 * earlier tests sent. Outcomes are read back from ppip.stato through FormHarness.Sql, and what
 * reached the regional system is read back through PaiStore.Load.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MilleExtractor.Plugin.Edotto;
using SistTelbelia;
using Utility;
using Xunit;

namespace MilleExtractor.Tests
{
    public class TelbeliaEdottoTests
    {
        /// <summary>
        /// The first day of the month before the current one: on any day of a month it gives the
        /// first of the previous month.
        /// </summary>
        static readonly DateTime Mese = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);

        // The demo doctor's services back to their demo state, and a new regional store.
        static void Reset()
        {
            // The CASE has no ELSE, so every other row of this doctor gets NULL (not sent), and
            // only two ids keep a fixed earlier outcome.
            Sql("UPDATE ppip SET stato = CASE id WHEN 'TED04' THEN '10-01-25 10:00:00<OK>' WHEN 'TED07' THEN '10-01-25 10:00:00<KO>Servizio non disponibile' END WHERE esecutore = 'DRED'");
            // File.Delete does nothing when the file is absent, so Reset works on a first run too.
            File.Delete(PaiStore.Path);
        }

        /// <summary>
        /// Convert.ToString turns both null and DBNull into "", so a stato that was never set reads
        /// as an empty string here.
        /// </summary>
        static string Sql(string sql, string id = null) => Convert.ToString(FormHarness.Sql(sql, ("id", id)));

        static string Stato(string id) => Sql("SELECT stato FROM ppip WHERE id = @id", id);

        /// <summary>
        /// Each row becomes "name service xquantity", in grid order. Callers compare arrays in that
        /// order.
        /// </summary>
        static string[] Righe(frmExtractor form) =>
            FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Cognome Nome") + " " + FormHarness.Cell(r, "Prestazione") + " x" + FormHarness.Cell(r, "Q.tà")).ToArray();

        /// <summary>
        /// Makes the first cell of the single row with this service current. Single fails unless
        /// exactly one row has it.
        /// </summary>
        static void Seleziona(frmExtractor form, string prestazione) =>
            form.dgvExtractedData.CurrentCell = FormHarness.Rows(form).Single(r => FormHarness.Cell(r, "Prestazione") == prestazione).Cells[0];

        [Fact]
        public void The_previous_months_PPIP_are_extracted_grouped_and_sent_to_the_regional_system()
        {
            Reset();
            using (var h = new FormHarness())
            {
                var form = h.Open("DRED", "TelbeliaEdotto");
                Assert.Equal("Estrazioni EDOTTO", form.Text);

                form.btnEstrai_Click(null, null);
                // COLOMBO's service of the day before the month (TED09) is not listed.
                Assert.Equal(new[] { "RUSSO MARCO ECG IN STUDIO x1", "RUSSO MARCO VACCINAZIONE ANTIPNEUMOCOCCICA x1", "RUSSO MARCO PRIMA MEDICAZIONE x2",
                    "ESPOSITO ANNA SUCCESSIVE MEDICAZIONI x1", "ESPOSITO ANNA TAMPONE FARINGEO x1" }, Righe(form));

                // The row with x2 is two services grouped into one row.
                form.btnSend.PerformClick();

                var inviate = PaiStore.Load().Prestazioni.Select(p => $"{p.Codice} {p.Quantita} {p.Data:dd/MM} {p.CodiceFiscale}").ToArray();
                Assert.Equal(new[] { $"016 1 {Mese.AddDays(4):dd/MM} RSSMRC55B10A662Q", $"008 2 {Mese.AddDays(2):dd/MM} RSSMRC55B10A662Q", $"009 1 {Mese.AddDays(9):dd/MM} SPSNNA40A41A662B" }, inviate);
                // TED07 had a KO outcome and now reads OK, so a failed service is sent again.
                // TED04 keeps its stored text, so a service already sent with success is left
                // alone.
                Assert.All(new[] { "TED01", "TED02", "TED03", "TED07" }, id => Assert.EndsWith("<OK>", Stato(id)));
                // A service with no regional code goes as "000", which the region refuses.
                Assert.EndsWith("<KO>Codice prestazione non valido: 000", Stato("TED08"));
                Assert.Equal("10-01-25 10:00:00<OK>", Stato("TED04"));
            }
        }

        [Fact]
        public void The_row_menu_marks_one_then_all_services_of_a_row_as_reported()
        {
            Reset();
            using (var h = new FormHarness())
            {
                var form = h.Open("DRED", "TelbeliaEdotto");
                form.btnEstrai_Click(null, null);
                Seleziona(form, "VACCINAZIONE ANTIPNEUMOCOCCICA");

                // A right-click on another row opens the plug-in's menu for the clicked row.
                int riga = FormHarness.Rows(form).FindIndex(r => FormHarness.Cell(r, "Prestazione") == "PRIMA MEDICAZIONE");
                // OnCellMouseClick is protected, so it is called by reflection to simulate a right
                // click on column 0 of that row.
                typeof(DataGridView).GetMethod("OnCellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.dgvExtractedData,
                    new object[] { new DataGridViewCellMouseEventArgs(0, riga, 0, 0, new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)) });
                Assert.True(form.mnuGridRow.Visible);
                // The second menu item marks only one of the row's two grouped services. The first
                // item, used next, marks them all.
                form.mnuGridRow.Items[1].PerformClick();
                Assert.Equal(1, new[] { "TED01", "TED02" }.Count(id => Stato(id).EndsWith("<OK>")));

                form.mnuGridRow.Items[0].PerformClick();
                Assert.All(new[] { "TED01", "TED02" }, id => Assert.EndsWith("<OK>", Stato(id)));
                Assert.Equal("", Stato("TED03"));
            }
        }

        [Fact]
        public void The_status_filter_reads_the_reporting_outcome_and_the_vaccine_boxes_exclude_each_other()
        {
            Reset();
            using (var h = new FormHarness())
            {
                var form = h.Open("DRED", "TelbeliaEdotto");
                var stato = form.panelFiltri.Controls.OfType<ComboBox>().Single();
                // Selects a status entry, extracts again and returns the row count.
                int Conta(string voce)
                {
                    stato.SelectedItem = voce;
                    form.btnEstrai_Click(null, null);
                    return FormHarness.Rows(form).Count;
                }

                // Of the 5 rows, 3 are not sent and 2 are sent, split 1 with success and 1 with
                // error.
                Assert.Equal(new[] { 5, 3, 2, 1, 1 }, new[] { "Tutti", "Non inviati", "Inviati", "Inviati con successo", "Inviati con errore" }.Select(Conta));

                form.chkFiltroCustom1.Checked = true;
                Assert.Equal(4, Conta("Tutti"));
                // Checking the second vaccine box unchecks the first, so the two filters are never
                // on together.
                form.chkFiltroCustom2.Checked = true;
                Assert.False(form.chkFiltroCustom1.Checked);
                Conta("Tutti");
                Assert.Equal(new[] { "RUSSO MARCO VACCINAZIONE ANTIPNEUMOCOCCICA x1" }, Righe(form));
            }
        }

        [Fact]
        public void A_home_access_goes_on_the_doctors_PAI_and_shows_in_the_PAI_detail_and_list()
        {
            Reset();
            using (var h = new FormHarness())
            {
                var form = h.Open("DRED", "TelbeliaEdotto");
                form.pnlVaccini.Controls.OfType<RadioButton>().Single(r => r.Text == "Accessi Domiciliari").Checked = true;
                form.btnEstrai_Click(null, null);

                // Only the patient whose PAI names this doctor can be sent.
                var rows = FormHarness.Rows(form);
                // Da Inviare is a boolean cell. The second row has no PAI, so its PAI cell is
                // blank and it cannot be sent.
                Assert.Equal(new[] { "ESPOSITO ANNA 7001 True", "COLOMBO ELENA  False" }, rows.Select(r => $"{FormHarness.Cell(r, "Cognome Nome")} {FormHarness.Cell(r, "PAI")} {r.Cells["Da Inviare"].Value}"));

                int pai = form.dgvExtractedData.Columns["PAI"].Index;
                form.dgvExtractedData.CurrentCell = rows[0].Cells[pai];
                // Clicking the PAI cell before and after the send raises the PAI detail as message
                // boxes. With no other box in between, they are Messages[0] and Messages[1].
                form.extractor.GridCellClick(pai);
                form.btnSend.PerformClick();
                form.extractor.GridCellClick(pai);

                Assert.Contains("Numero accessi: 0", h.Messages[0]);
                Assert.Contains("Identificativo Intervento: INT7001-MMG", h.Messages[1]);
                Assert.Contains("Numero accessi: 1", h.Messages[1]);
                var accesso = PaiStore.Load().Accessi.Single();
                // Mese.AddDays(7).AddHours(9.5) is the eighth day of the month at 09:30.
                Assert.Equal((Mese.AddDays(7).AddHours(9.5), "Controllo parametri", "105,108"), (accesso.Data, accesso.Nota, string.Join(",", accesso.Prestazioni)));
                Assert.EndsWith("<OK>", Stato("TED05"));
                Assert.Equal("", Stato("TED06"));

                // "Elenco Pai": the district's PAIs, then the doctor's own.
                string[] elenco = null;
                // The timer runs until both lists have opened (once: false). Each list records
                // grid column 1 and then closes.
                var timer = FormHarness.WhenOpen(f => f is ListaPai, lista =>
                {
                    elenco = ((DataGridView)lista.Controls.Find("dataGridViewPAI", true)[0]).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[1].Value)).ToArray();
                    lista.Close();
                }, once: false);
                // The first menu item lists the district's PAIs; the second lists only this
                // doctor's.
                form.Menu.MenuItems[0].MenuItems[0].PerformClick();
                Assert.Equal(new[] { "7001", "7002", "7003" }, elenco);
                form.Menu.MenuItems[0].MenuItems[1].PerformClick();
                timer.Stop();
                Assert.Equal(new[] { "7001" }, elenco);
            }
        }

        [Fact]
        public void Local_codes_map_to_the_regional_PPIP_codes_and_unknown_ones_to_none()
        {
            // MwToPpipMMG returns a nullable enum; the cast compares its underlying number.
            Assert.Equal(8, (int)TranscodeEdotto.MwToPpipMMG("0000001"));
            Assert.Equal(53, (int)TranscodeEdotto.MwToPpipMMG("0000254"));
            Assert.All(new[] { "0000011", "0000018", "0000314" }, c => Assert.Equal(TranscodeEdotto.PpipMMG.VACCINAZIONI_NON_OBBLIGATORIE, TranscodeEdotto.MwToPpipMMG(c)));
            Assert.Null(TranscodeEdotto.MwToPpipMMG("0000024"));
            // A code that is not in its seven-digit form is unknown too, so it also maps to null.
            Assert.Null(TranscodeEdotto.MwToPpipMMG("1"));
        }
    }
}
