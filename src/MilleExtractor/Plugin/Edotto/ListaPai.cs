/*
 * A Windows Forms window that lists PAI records in a grid and switches between the whole list and
 * the records whose ElencoMediciResponsabili contains the practitioner's regional code. The
 * checkbox state alone decides which list is shown. Its CheckedChanged handler updates the title
 * and refills the grid. The constructor sets the initial checkbox state and then calls the handler
 * directly.
 */
using Eu.Teltaza.MilleCommons.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace MilleExtractor.Plugin.Edotto
{
    public partial class ListaPai : Form
    {
        /// <summary>
        /// Regional practitioner code matched against each PAI's ElencoMediciResponsabili to build
        /// the personal view.
        /// </summary>
        private string concessioneMedico;

        private List<PAI> paiDomiciliari;

        public ListaPai(List<PAI> domiciliari, string codiceRegionale, bool filtraSoloPersonali)
        {
            InitializeComponent();

            this.paiDomiciliari = domiciliari;
            concessioneMedico = codiceRegionale;

            // The handler is already wired by InitializeComponent, so setting Checked to true
            // fires it here; the designer default is unchecked, so ViewAllPai changes nothing and
            // fires no event.
            if (filtraSoloPersonali == true)
            {
                ViewPaiPersonali();
            }
            else
            {
                ViewAllPai();
            }

            // This direct call fills the grid in the unchecked case, where no event fired; in the
            // checked case the grid is filled a second time with the same rows.
            checkBoxSoloPersonali_CheckedChanged(null, null);
        }

        #region Utility

        /// <summary>
        /// Abilita la vista dei pai del distretto
        /// </summary>
        public void ViewAllPai()
        {
            checkBoxSoloPersonali.Checked = false;
        }

        /// <summary>
        /// Abilita la vista dei pai personali
        /// </summary>
        public void ViewPaiPersonali()
        {
            checkBoxSoloPersonali.Checked = true;
        }

        private void PopulateDatagrid(List<PAI> domiciliari)
        {
            // Clearing first keeps toggles from stacking rows; a null list leaves the grid empty.
            dataGridViewPAI.Rows.Clear();

            try
            {
                if (domiciliari == null)
                {
                    return;
                }

                foreach (PAI domiciliare in domiciliari)
                {
                    // Values are positional and must follow the designer's column order: codice
                    // fiscale, PAI id, cognome, nome, start date, end date.
                    dataGridViewPAI.Rows.Add(
                        domiciliare.CodiceFiscale,
                        domiciliare.IdPAI,
                        domiciliare.CognomeAssistito,
                        domiciliare.NomeAssistito,
                        domiciliare.DataInizioRiferimento,
                        domiciliare.DataFineRiferimento);
                } 
            }
            catch (Exception)
            {

            }
        }

        #endregion

        #region EventHandling

        private void checkBoxSoloPersonali_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (checkBoxSoloPersonali.Checked)
                {
                    labelTitolo.Text = "Visualizzazione: PAI personali";
                    PopulateDatagrid(GetPAIpersonali());
                }
                else
                {
                    labelTitolo.Text = "Visualizzazione: PAI del distretto";
                    PopulateDatagrid(paiDomiciliari);
                }
            }
            catch (Exception)
            {
                TopMostMessageBox.Show("Si è verificato un errore, riprovare in un secondo momento."  ,"Errore" ,MessageBoxButtons.OK, MessageBoxIcon.Error);
            }              

        }

        List<PAI> GetPAIpersonali()
        {
            try
            {
                // A null list, or a PAI whose ElencoMediciResponsabili is null, throws inside
                // FindAll; the catch then turns the whole personal view into an empty list.
                return paiDomiciliari.FindAll(p => p.ElencoMediciResponsabili.Contains(concessioneMedico));
            }
            catch (Exception)
            {
                return new List<PAI>();
            }           
        }


        #endregion

    }


}
