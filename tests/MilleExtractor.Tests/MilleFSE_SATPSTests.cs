/*
 * Drives the MilleFSE_SATPS extractor form through FormHarness and checks its grid against the
 * seeded database. The tests cover the default extraction, the refusal of an unknown project, how
 * the ends of the date range are counted, and narrowing the list by a patient picked in
 * FindPatient and then by the state check boxes. Each test builds its own harness in a using
 * block, so message boxes are answered and every open form is disposed at the end. btnEstrai_Click
 * is called directly with null sender and arguments.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MilleExtractor.Tests
{
    public class MilleFSE_SATPSTests
    {
        [Fact]
        public void The_form_shows_the_doctors_patient_summaries_of_the_last_month()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR01", "MilleFSE_SATPS");
                Assert.True(form.isActivable);
                // The title shows that the project name loaded the Patient Summary plug-in.
                Assert.Equal("Stato Invii Patient Summary", form.Text);

                form.btnEstrai_Click(null, null);

                var rows = FormHarness.Rows(form);
                // Names are sorted before the comparison, so the grid's row order does not matter.
                Assert.Equal(new[] { "BIANCHI LUCA", "NERI GIULIA" }, rows.Select(r => FormHarness.Cell(r, "Cognome Nome")).OrderBy(n => n));
                var neri = rows.Single(r => FormHarness.Cell(r, "Cognome Nome") == "NERI GIULIA");
                Assert.Equal("INVIO FALLITO", FormHarness.Cell(neri, "Stato"));
                Assert.Equal("Errore di validazione del documento", FormHarness.Cell(neri, "Errore"));
                Assert.Equal("NREGLI85C45H501K", FormHarness.Cell(neri, "Codice Fiscale"));
                Assert.Equal("Totale Patient Summary: 2", form.lblTotali.Text);
            }
        }

        [Fact]
        public void An_unknown_project_is_told_to_the_user_and_opens_no_window()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR01", "NonEsiste");
                // A form that is not activable is never shown by Open. The message box raised in
                // the constructor is answered OK by the harness, and it must name the project.
                Assert.False(form.isActivable);
                Assert.Contains(h.Messages, m => m.Contains("NonEsiste"));
            }
        }

        [Fact]
        public void The_query_takes_whole_days_from_the_first_to_the_last_date()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR01", "MilleFSE_SATPS");
                var extractor = form.extractor;

                extractor.ExtractAndShowData(DateTime.Today.AddDays(-40), DateTime.Today.AddDays(-1));
                Assert.Equal(3, FormHarness.Rows(form).Count);

                // Moving each end of the range in by one day drops two of the three rows. So a row
                // on a boundary day counts only while its day is inside the range.
                extractor.ExtractAndShowData(DateTime.Today.AddDays(-39), DateTime.Today.AddDays(-2));
                Assert.Single(FormHarness.Rows(form));
            }
        }

        [Fact]
        public void The_patient_picked_with_FindPatient_narrows_the_list_and_the_state_boxes_filter_it()
        {
            using (var h = new FormHarness())
            {
                var form = h.Open("DR01", "MilleFSE_SATPS");
                // The search dialog is modal: fill it, pick the first patient found, close it.
                FormHarness.WhenOpen(f => f is FindPatient, find =>
                {
                    // WhenOpen runs once by default: this callback fills the surname, searches,
                    // and expects exactly one patient found.
                    find.Controls.Find("txt_cognome", true)[0].Text = "bianchi";
                    ((Button)find.Controls.Find("btn_find", true)[0]).PerformClick();
                    var list = (ListView)find.Controls.Find("lvwPazienti", true)[0];
                    Assert.Single(list.Items);
                    list.Items[0].Selected = true;
                    find.Close();
                });
                ((Button)form.Controls.Find("btnPaziente", true)[0]).PerformClick();

                // The picked patient is kept on the form, and its surname and name are shown on
                // the radio button.
                Assert.Equal("P001", form.idPatient.IdStr);
                Assert.Equal("BIANCHI - LUCA", form.radioButton2.Text);
                form.btnEstrai_Click(null, null);
                Assert.Equal(new[] { "BIANCHI LUCA" }, FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Cognome Nome")));

                // With the patient cleared, unchecking the failed state alone must leave one row,
                // the one that is not in that state.
                form.idPatient = null;
                var fallito = form.groupBox2.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<CheckBox>().Single(c => c.Text == "INVIO FALLITO");
                fallito.Checked = false;
                Assert.Equal(new[] { "BIANCHI LUCA" }, FormHarness.Rows(form).Select(r => FormHarness.Cell(r, "Cognome Nome")));
            }
        }
    }
}
