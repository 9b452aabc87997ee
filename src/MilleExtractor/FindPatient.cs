/*
 * Patient search dialog: the user enters surname, name or fiscal code, the form queries the Mille
 * database through AdoQueueDao and fills the list view with the matches. When ExtractorConfig is
 * exactly a ZosterVaccinati, the results are read again through PazienteAdapter against
 * GlobalsPds.BackEnd and only patients with convention T00 are kept. Selecting a row stores its id
 * in SelectedID and its name in Nominativo and raises OnSelectPatient. A double-click closes the
 * form and keeps the selection, while the Annulla filtro button clears SelectedID before closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MilleBridge.Queue;
using MilleBridge.Adapter;
using Beans;
using Eu.Teltaza.MilleCommons.Beans;
using Millennium.PDS.Contract;
using Utility;

namespace MilleExtractor
{
    public partial class FindPatient : Form
    {
        /// <summary>
        /// Raised with a null sender and null args after each selection; handlers read SelectedID
        /// and Nominativo from the form.
        /// </summary>
        public event SelectedGridItemChangedEventHandler OnSelectPatient;
        public IExtractor ExtractorConfig { get; set; }
        public IdMwPatient SelectedID { get; set; }
        public string Nominativo { get; set; }
        private bool _closeAnyway = false;
        /// <summary>
        /// Built once per form instance from the Mille DSN connection string; every search reuses
        /// it to open a new AdoQueueDao.
        /// </summary>
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        public FindPatient()
        {
            InitializeComponent();
        }

        private void btn_find_Click(object sender, EventArgs e)
        {
            _FindPatients();
        }

        /// <summary>
        /// Replaces the list contents. Each row has the surname as its text, then name, fiscal code
        /// and sex as green subitems, and the patient's IdEsa as Tag, which
        /// lvwPazienti_SelectedIndexChanged turns back into an IdMwPatient.
        /// </summary>
        private void LoadPatients(List<Paziente> pazienti)
        {
            lvwPazienti.Items.Clear();
            this.Cursor = Cursors.WaitCursor;
            foreach (IPaziente p in pazienti)
            {
                ListViewItem item = new ListViewItem();
                item.Text = p.Cognome;
                item.Tag = p.IdMw.IdEsa;

                ListViewItem.ListViewSubItem subitem = new ListViewItem.ListViewSubItem(item, p.Nome, Color.Green, item.BackColor, item.Font);
                ListViewItem.ListViewSubItem subitem2 = new ListViewItem.ListViewSubItem(item, p.CodiceFiscale, Color.Green, item.BackColor, item.Font);
                // Any value other than Sesso.Maschio is shown as F.
                string sesso = p.Sesso == Sesso.Maschio ? "M" : "F";
                ListViewItem.ListViewSubItem subitem3 = new ListViewItem.ListViewSubItem(item, sesso, Color.Green, item.BackColor, item.Font);

                item.SubItems.Add(subitem);
                item.SubItems.Add(subitem2);
                item.SubItems.Add(subitem3);

                lvwPazienti.Items.Add(item);
            }
            // DoEvents lets the list repaint before the cursor goes back to default.
            Application.DoEvents();
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Needs at least one non-empty field, or it returns after a message; sex is passed as an
        /// empty string.
        /// </summary>
        private void _FindPatients()
        {
            //Check params
            if (string.IsNullOrEmpty(txt_cognome.Text) && string.IsNullOrEmpty(txt_nome.Text) && string.IsNullOrEmpty(txt_codiceFiscale.Text))
            {
                MessageBox.Show("Indicare almeno un criterio di ricerca!");
                return;
            }

            //Find patients
            List<Paziente> pazienti = new List<Paziente>();
            // The DAO is disposed right after the query, and the ZosterVaccinati step below opens
            // its own adapter.
            using (AdoQueueDao dberate = new AdoQueueDao(_connectionParams))
            {
                string cognome = txt_cognome.Text;
                string nome = txt_nome.Text;
                string codFisc = txt_codiceFiscale.Text;
                string sesso = string.Empty;

                pazienti = dberate.GetPazienti(cognome, nome, codFisc, sesso);
                
            }

            // If the second lookup throws, no patients are shown.
            try
            {
                // Exact type match, so subclasses of ZosterVaccinati do not get this filter.
                if (ExtractorConfig != null && ExtractorConfig.GetType() == typeof(ZosterVaccinati))
                {
                    using (PazienteAdapter portinaePazienti = new PazienteAdapter(GlobalsPds.BackEnd.CloneToDbConnectionParams()))
                    {
                        // Reads the found patients again by IdStr and casts each result to
                        // Paziente; a failed cast or lookup throws into the catch below, which
                        // leaves an empty list.
                        pazienti = portinaePazienti.GetPatientFromIdLst(pazienti.Select(item => item.IdMw.IdStr).ToList()).ConvertAll(p => (Paziente)p);
                    }
                    //Rimuove i pazienti esterni
                    pazienti = pazienti.FindAll(delegate(Paziente p) { return p.TipoConvenzione == Convenzione.T00; });
                }
            }
            catch (Exception)
            {
                //No patients in portignae
                pazienti = new List<Paziente>();
            }
            
            //Fill treeview
            LoadPatients(pazienti);
        }

        /// <summary>
        /// With MultiSelect off, at most one item is selected. When the selection is cleared,
        /// selectedId stays null and SelectedID keeps its previous value. A row "Rossi" with name
        /// "Mario" gives Nominativo "Rossi - Mario".
        /// </summary>
        private void lvwPazienti_SelectedIndexChanged(object sender, EventArgs e)
        {
            string selectedId = null;

            this.Cursor = Cursors.WaitCursor;
            foreach (ListViewItem item in ((ListView)sender).SelectedItems)
            {
                selectedId = item.Tag.ToString();
                Nominativo = item.Text;
                if (item.SubItems.Count > 1)
                {
                    Nominativo += " - ";
                    Nominativo += item.SubItems[1].Text;
                }
            }
            if (selectedId == null)
            {
                this.Cursor = Cursors.Default;
                return;
            }
            //Save selected
            SelectedID = new IdMwPatient(selectedId);
            //Call delegate delegate
            if (OnSelectPatient != null)
                OnSelectPatient(null, null);
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Enter in any of the three text boxes runs the same search as the Trova button.
        /// </summary>
        private void txt_cognome_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                _FindPatients();
            }
        }

        private void txt_nome_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                _FindPatients();
            }
        }

        private void txt_codiceFiscale_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                _FindPatients();
            }
        }

        private void rbt_sesso_maschio_CheckedChanged(object sender, EventArgs e)
        {
            _FindPatients();
        }

        private void rbt_sesso_femmina_CheckedChanged(object sender, EventArgs e)
        {
            _FindPatients();
        }



        /// <summary>
        /// Sets _closeAnyway before Close, so the flag is already true when FormClosing runs.
        /// </summary>
        public void CloseForm()
        {
            _closeAnyway = true;
            Close();
        }

        private void FindPatient_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void lvwPazienti_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Clears SelectedID before closing, so the form ends with no patient chosen.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            SelectedID = null;
            Close();
        }

        /// <summary>
        /// Closes without changing SelectedID; the click that came before the double-click has
        /// already stored the selection through SelectedIndexChanged.
        /// </summary>
        private void lvwPazienti_DoubleClick(object sender, EventArgs e)
        {
            Close();
        }
    }
}
