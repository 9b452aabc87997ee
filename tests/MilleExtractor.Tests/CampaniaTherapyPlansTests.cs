/*
 * Tests of the CampaniaRanolazina and CampaniaAusiliDiabetici windows, opened as DR02. They check
 * the list in the three modes chosen by radioButton1, 2 and 3, the plan PDF written by the PDF
 * cell, and renewals through the Rinnovo cell. A renewal needs two answers set up before the
 * click: the input box is answered through WhenOpen, and the confirmation is answered through
 * h.Answer. Each test opens its own harness, and list checks read the Protocollo column in the
 * order shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MilleExtractor.Tests
{
    /// <summary>
    /// CampaniaRanolazina and CampaniaAusiliDiabetici against the SORESA stand-in (its plans:
    /// stubs/RegionalServices/soresa_piani.json); the certificate is laid by stubs/certs/soresa.sh.
    /// </summary>
    public class CampaniaTherapyPlansTests
    {
        public CampaniaTherapyPlansTests() => FormHarness.StartServices();

        /// <summary>
        /// Returns the Protocollo cell of each row, top to bottom, so the assertions also check the
        /// order.
        /// </summary>
        private static string[] Protocolli(frmExtractor form) => FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Protocollo")).ToArray();

        private static string[] Lista(frmExtractor form, RadioButton modo)
        {
            // Checking the radio button only picks the mode; the extraction handler is then called
            // directly, with null sender and arguments, to rebuild the list.
            modo.Checked = true;
            form.btnEstrai_Click(null, null);
            return Protocolli(form);
        }

        /// <summary>Answers the next input box with the value, as the user would.</summary>
        private static void RispondiInputBox(string valore) =>
            FormHarness.WhenOpen(f => f.Controls.Find("txtValore", false).Length > 0, box =>
            {
                // Find is called with searchAllChildren false, so txtValore and btnOk must be
                // direct children of the box.
                box.Controls.Find("txtValore", false)[0].Text = valore;
                ((Button)box.Controls.Find("btnOk", false)[0]).PerformClick();
            });

        private static void Rinnova(frmExtractor form, string giorni)
        {
            // The answer is registered before the click because the input box opens during
            // GridCellClick.
            RispondiInputBox(giorni);
            // Always renews the first listed row.
            form.dgvExtractedData.CurrentCell = FormHarness.Rows(form)[0].Cells["Rinnovo"];
            form.extractor.GridCellClick(form.dgvExtractedData.Columns["Rinnovo"].Index);
        }

        [Fact]
        public void Both_windows_list_the_patients_plans_of_the_doctor_in_the_three_modes()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR02", "CampaniaRanolazina", "P003");
                Assert.Equal("Piani terapeutici Ranolazina", form.Text);
                // Shown lists the latest plan.
                Assert.Equal(new[] { "150RAN2026000031" }, Protocolli(form));
                var row = FormHarness.Rows(form)[0];
                Assert.Equal("GIALLI PAOLO", row.Cells["Cognome Nome"].FormattedValue);
                Assert.Equal("GLLPLA50M10F205Q", row.Cells["Codice Fiscale"].FormattedValue);
                // Both sides use ToShortDateString, so the check holds under any current culture.
                Assert.Equal(new DateTime(2027, 1, 7).ToShortDateString(), FormHarness.Cell(row, "Data Scadenza"));
                // Not the plan another doctor made for the same patient.
                Assert.Equal(new[] { "150RAN2026000031", "150RAN2025000245", "150RAN2025000101" }, Lista(form, form.radioButton2));
                Assert.Equal("Totale piani: 3 ", form.lblTotali.Text);
                // With this range, radioButton3 keeps only 150RAN2025000245 of the three.
                form.dpDataDa.Value = new DateTime(2025, 8, 1);
                form.dpDataA.Value = new DateTime(2025, 12, 31);
                Assert.Equal(new[] { "150RAN2025000245" }, Lista(form, form.radioButton3));
                // The date pickers are shown in the range mode.
                Assert.True(form.dpDataDa.Visible);
                form.Close();

                form = h.Open("DR02", "CampaniaAusiliDiabetici", "P003");
                Assert.Equal("Piani terapeutici Presidi diabetici", form.Text);
                Assert.Equal(new[] { "150DIA2026000398" }, Protocolli(form));
                // Newest expiry first, by date.
                Assert.Equal(new[] { "150DIA2026000398", "150DIA2026000012", "150DIA2025000077" }, Lista(form, form.radioButton2));
                // The Rinnovo column is hidden in the full-list mode and visible again once
                // radioButton1 is back, as checked below.
                Assert.False(form.dgvExtractedData.Columns["Rinnovo"].Visible);
                // With the March to May 2026 range, only 150DIA2026000012 remains of the three
                // diabetes plans.
                form.dpDataDa.Value = new DateTime(2026, 3, 1);
                form.dpDataA.Value = new DateTime(2026, 5, 31);
                Assert.Equal(new[] { "150DIA2026000012" }, Lista(form, form.radioButton3));
                Assert.Equal(new[] { "150DIA2026000398" }, Lista(form, form.radioButton1));
                Assert.True(form.dgvExtractedData.Columns["Rinnovo"].Visible);
            }
        }

        [Fact]
        public void The_PDF_cell_opens_the_plan_PDF_of_each_service()
        {
            // Each project gets its own harness and window, and P003's latest plan for that
            // project is expected in the PDF.
            foreach (var (project, protocollo) in new[] { ("CampaniaRanolazina", "150RAN2026000031"), ("CampaniaAusiliDiabetici", "150DIA2026000398") })
            {
                using (var h = new FormHarness())
                {
                    var form = h.Open("DR02", project, "P003");
                    var prima = Directory.GetFiles(Path.GetTempPath(), "*.pdf");
                    form.dgvExtractedData.CurrentCell = FormHarness.Rows(form)[0].Cells["PDF"];
                    form.extractor.GridCellClick(form.dgvExtractedData.Columns["PDF"].Index);

                    // Single requires exactly one new PDF from the click; the file is read as text
                    // to find the plan number and the patient's fiscal code.
                    string pdf = File.ReadAllText(Directory.GetFiles(Path.GetTempPath(), "*.pdf").Except(prima).Single());
                    Assert.StartsWith("%PDF", pdf);
                    Assert.Contains("Piano terapeutico n. " + protocollo, pdf);
                    Assert.Contains("Assistito: GLLPLA50M10F205Q", pdf);
                }
            }
        }

        [Fact]
        public void A_renewal_of_the_latest_plan_reaches_the_service_and_shows_in_the_list()
        {
            using (var h = new FormHarness())
            {
                // The harness answers message boxes through this callback: Yes to the confirmation
                // question and OK to anything else.
                h.Answer = text => text.Contains("Vuoi procedere") ? DialogResult.Yes : DialogResult.OK;
                var form = h.Open("DR02", "CampaniaAusiliDiabetici", "PS01");
                Assert.Equal(new[] { "150DIA2026000555" }, Protocolli(form));

                // Answers the input box with a renewal of 90 days.
                Rinnova(form, "90");

                Assert.Contains(h.Messages, m => m.Contains("Piano Terapeutico n° 150DIA2026000555 per la durata di 90 giorni"));
                Assert.Contains("Rinnovo del piano terapeutico avvenuto con successo", h.Messages);
                // After the renewal, the shown list holds a single row, and its protocol differs
                // from the renewed one.
                var nuovo = FormHarness.Rows(form).Single();
                Assert.NotEqual("150DIA2026000555", FormHarness.Cell(nuovo, "Protocollo"));
                // The new plan starts on the later of 1 March 2027 and today. For a run before
                // that date it starts on 01/03/2027, and a 90-day plan counted inclusively ends 89
                // days later, on 29/05/2027.
                var inizio = new[] { new DateTime(2027, 3, 1), DateTime.Today }.Max();
                Assert.Equal(inizio.ToShortDateString(), FormHarness.Cell(nuovo, "Data Apertura"));
                Assert.Equal(inizio.AddDays(89).ToShortDateString(), FormHarness.Cell(nuovo, "Data Scadenza"));
                // The full list now holds the old plan and the new one.
                Assert.Equal(2, Lista(form, form.radioButton2).Length);
            }
        }

        [Fact]
        public void A_renewal_the_service_refuses_shows_its_reason_and_changes_no_plan()
        {
            using (var h = new FormHarness())
            {
                h.Answer = text => text.Contains("Vuoi procedere") ? DialogResult.Yes : DialogResult.OK;
                var form = h.Open("DR02", "CampaniaAusiliDiabetici", "P003");

                // The service refuses 45 days because the duration must be a multiple of 30.
                Rinnova(form, "45");
                Assert.Contains(h.Messages, m => m.Contains("multiplo di 30 giorni: 45"));

                ((ListaProtocolli)FormHarness.Rows(form)[0].DataBoundItem).numProtocollo = "150DIA2026999999";
                // The bound item's protocol was changed above to one the service does not hold, so
                // a valid 30-day renewal is refused as not found.
                Rinnova(form, "30");
                Assert.Contains(h.Messages, m => m.Contains("Piano terapeutico non trovato"));

                Assert.DoesNotContain("Rinnovo del piano terapeutico avvenuto con successo", h.Messages);
                // After both refusals, the full list still holds the same three plans in the same
                // order.
                Assert.Equal(new[] { "150DIA2026000398", "150DIA2026000012", "150DIA2025000077" }, Lista(form, form.radioButton2));
            }
        }
    }
}
