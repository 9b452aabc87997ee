using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Millennium.Millewin.Contract;
using Utility;

namespace MilleExtractor
{
    /// <summary>
    /// Form principale: ospita il plug-in (IExtractor) scelto dal progetto e ne richiama
    /// estrazione, invio e stampa.
    /// </summary>
    public partial class frmExtractor : Form
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(frmExtractor));

        private const string TESTO_TUTTI = "Tutti i pazienti";
        private const string TESTO_SINGOLO = "Singolo paziente";

        public bool isActivable;
        public string msgError = "";
        public DBConnectionParams _connectionParams;
        public IIdMw idPatient;
        public IPatientAdapter<IPaziente> patientAdapter;
        public IUser practitioner;
        public string username;
        public string password;
        public IExtractor extractor;

        // False quando il plug-in usa i tre radio button come proprie opzioni.
        private bool sceltaPaziente = true;
        // Conta gli invii, per riconoscere quello rifatto da PostSend.
        private int invii;

        public frmExtractor(string userId, string username, string password, string project, string patientId, string parameters)
        {
            InitializeComponent();
            // Valori di default: i plug-in li sovrascrivono.
            dpDataDa.Value = DateTime.Today.AddMonths(-1);
            dpDataA.Value = DateTime.Today;
            // I plug-in cambiano source.DataSource (liste o DataTable): la griglia si ricollega
            // perché le colonne trovino le proprietà della nuova origine.
            source.DataSourceChanged += (s, e) =>
            {
                if (dgvExtractedData.DataSource == source)
                {
                    dgvExtractedData.DataSource = null;
                    dgvExtractedData.DataSource = source;
                }
            };
            try
            {
                _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
                practitioner = new UserAdapter(_connectionParams).GetUserFromId(userId);
                if (practitioner == null)
                    throw new Exception("Utente non trovato: " + userId);
                patientAdapter = new PazienteAdapter(_connectionParams);
                idPatient = string.IsNullOrEmpty(patientId) ? null : new IdMwPatient(patientId);
                this.username = username;
                this.password = password;

                extractor = CreaPlugin(project);
                if (extractor == null)
                {
                    TopMostMessageBox.Show("Progetto non riconosciuto: " + project, "MilleExtractor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                extractor.Init(practitioner, this);
                extractor.SetGUI();
                ApplyRetrieveType(extractor.GetRetrieveType());
                isActivable = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                TopMostMessageBox.Show(ex.Message, "MilleExtractor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Il nome del progetto è il nome della classe del plug-in.
        /// </summary>
        private IExtractor CreaPlugin(string project)
        {
            switch (project)
            {
                case "TelbeliaImmunizations": return new TelbeliaImmunizations();
                case "TelbeliaEdotto": return new TelbeliaEdotto();
                case "JalvebexImmunizations": return new JalvebexImmunizations();
                case "ZosterVaccinati": return new ZosterVaccinati();
                case "CampaniaHCV": return new CampaniaHCV();
                case "CampaniaRanolazina": return new CampaniaRanolazina();
                case "CampaniaAusiliDiabetici": return new CampaniaAusiliDiabetici();
                case "TornerixPIPP": return new TornerixPIPP();
                case "TestRapidiCovidPlugin": return new TestRapidiCovidPlugin(practitioner.CodiceRegione);
                case "TestRapidiCovidCampaniaPlugin": return new TestRapidiCovidCampaniaPlugin(practitioner.CodiceRegione);
                case "MilleFSE_SATPS": return new MilleFSE_SATPS();
                default: return null;
            }
        }

        /// <summary>
        /// Mostra le opzioni "tutti i pazienti" / "singolo paziente" secondo il plug-in.
        /// </summary>
        private void ApplyRetrieveType(enRetrieveType tipo)
        {
            // Se il plug-in ha rinominato le opzioni (es. Ultimo/Tutti/Periodo) sono sue: restano come sono.
            // (Visible non si può leggere qui: il form non è ancora visibile.)
            sceltaPaziente = radioButton1.Text == TESTO_TUTTI && radioButton2.Text == TESTO_SINGOLO;
            if (!sceltaPaziente)
            {
                btnPaziente.Visible = false;
                return;
            }

            bool tutti = tipo == enRetrieveType.SingleAndAll || tipo == enRetrieveType.OnlyAllPatients;
            bool singolo = tipo == enRetrieveType.SingleAndAll || tipo == enRetrieveType.OnlySinglePAtient;
            radioButton1.Visible = tutti;
            radioButton2.Visible = singolo;
            btnPaziente.Visible = singolo;

            if (tipo == enRetrieveType.OnlyAllPatients)
            {
                radioButton1.Checked = true;
                idPatient = null;
            }
            else if (singolo && (idPatient != null || !tutti))
            {
                radioButton2.Checked = true;
            }

            // Paziente passato all'avvio: ne mostra il nome.
            if (singolo && idPatient != null)
            {
                IPaziente p = patientAdapter.GetPatientFromId(idPatient.IdStr);
                if (p != null)
                    radioButton2.Text = p.Cognome + " " + p.Nome;
            }
        }

        public void btnEstrai_Click(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                extractor.ExtractAndShowData(dpDataDa.Value, dpDataA.Value, true);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Invio (anche da btnSend). Rientrante: PostSend può richiamarlo.
        /// </summary>
        public void btnOk_Click(object sender, EventArgs e)
        {
            int invio = ++invii;
            bool errors = extractor.Send();
            extractor.PostSend(errors);
            // Se PostSend ha rifatto l'invio, l'esito l'ha già mostrato quello.
            if (invio == invii && errors && !string.IsNullOrEmpty(msgError))
                MessageBox.Show(msgError, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            dgvExtractedData.Refresh();
        }

        private void btnStampa_Click(object sender, EventArgs e)
        {
            string name = extractor.Stampa(out string html);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(html))
                return;
            // Il nome può contenere caratteri non validi (es. una data con '/').
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            string path = Path.Combine(Path.GetTempPath(), name.Replace(':', '_') + ".html");
            File.WriteAllText(path, html, Encoding.UTF8);
            try
            {
                Process.Start(path);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                MessageBox.Show("Stampa salvata in " + path, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void dgvExtractedData_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            // Mono solleva CellClick anche col tasto destro (che qui apre il menu della riga) e prima di
            // selezionare la cella cliccata, che i plug-in leggono da SelectedCells[0].
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && MouseButtons != MouseButtons.Right)
            {
                dgvExtractedData.CurrentCell = dgvExtractedData[e.ColumnIndex, e.RowIndex];
                extractor.GridCellClick(e.ColumnIndex);
            }
        }

        private void dgvExtractedData_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Mono non solleva RowContextMenuStripNeeded: il form lo chiede alla griglia e apre il menu della riga.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0)
                return;
            var menu = new DataGridViewRowContextMenuStripNeededEventArgs(e.RowIndex);
            typeof(DataGridView).GetMethod("OnRowContextMenuStripNeeded", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dgvExtractedData, new object[] { menu });
            if (menu.ContextMenuStrip != null && menu.ContextMenuStrip.Items.Count > 0)
                menu.ContextMenuStrip.Show(Cursor.Position);
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            if (sceltaPaziente && radioButton1.Checked)
                idPatient = null;
        }

        private void radioButton2_Click(object sender, EventArgs e)
        {
            // "Singolo paziente" senza paziente: lo fa scegliere.
            if (sceltaPaziente && idPatient == null)
                btnPaziente_Click(sender, e);
        }

        /// <summary>
        /// Scelta del singolo paziente con FindPatient; "Annulla filtro" torna a tutti.
        /// </summary>
        private void btnPaziente_Click(object sender, EventArgs e)
        {
            using (FindPatient find = new FindPatient())
            {
                find.ExtractorConfig = extractor;
                find.ShowDialog(this);
                idPatient = find.SelectedID;
                if (idPatient != null)
                {
                    radioButton2.Text = find.Nominativo;
                    radioButton2.Checked = true;
                }
                else
                {
                    radioButton2.Text = TESTO_SINGOLO;
                    if (radioButton1.Visible)
                        radioButton1.Checked = true;
                }
            }
        }

        public DbConnection CreateConnection(DbProviderFactory factory, DBConnectionParams p)
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = p.ConnectionString();
            connection.Open();
            return connection;
        }

        public void AddColumn(string dataPropertyName, string name, int width)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = dataPropertyName;
            col.Name = name;
            col.HeaderText = name;
            col.Width = width;
            dgvExtractedData.Columns.Add(col);
        }

        /// <summary>
        /// Apre la cartella del paziente in Millewin (mode di default "13").
        /// </summary>
        public void ApriPazienteInMillewin(IMillewin millewin, string idPaziente, string mode)
        {
            if (string.IsNullOrWhiteSpace(idPaziente))
            {
                TopMostMessageBox.Show("Assistito non presente in Millewin." + Environment.NewLine + Environment.NewLine + "Non è possibile accedere alla cartella clinica del paziente.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Ridotto a icona, così la cartella viene in primo piano.
            WindowState = FormWindowState.Minimized;
            int ret = millewin.SetCurrentPatient(new IdMwPatient(idPaziente), mode ?? "13");
            if (ret == 0)
            {
                TopMostMessageBox.Show("Accesso non consentito alla cartella del paziente." + Environment.NewLine + Environment.NewLine + "Ci sono finestre aperte in Millewin: per non perdere il lavoro in corso, non è consentito l'accesso alla cartella dell'assistito.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ret == -1)
            {
                TopMostMessageBox.Show("Accesso non consentito alla cartella del paziente." + Environment.NewLine + Environment.NewLine + "Funzione riservata ai medici.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Come ApriPazienteInMillewin, cercando il paziente per codice fiscale tra quelli del medico.
        /// </summary>
        public void ApriPazienteInMillewinByCf(IMillewin millewin, string codiceFiscale, string mode)
        {
            IPaziente p = string.IsNullOrEmpty(codiceFiscale) ? null : patientAdapter.GetPatientFromCF(practitioner.IdMw.IdStr, codiceFiscale);
            ApriPazienteInMillewin(millewin, p?.IdMw?.IdStr, mode);
        }
    }
}
