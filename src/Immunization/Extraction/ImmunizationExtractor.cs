/*
 * Runs an immunization extraction window on top of a host form and a Millewin connection. Init
 * keeps the user and form, tries to load a plugin class by reflection, then connects with the
 * user's credentials. SetGUI builds the grid columns, wires the form events and sets up the
 * window, and when the form is first shown the extraction runs at once, followed by confirmation
 * unless a row has an error. Closing the form reports an interrupted run or rows with errors,
 * queues a sync row when needed, and disconnects. The immunizations list and the isSending flag
 * are shared between the events.
 */
using Beans;
using Dedalus.Pds.APIClient.ApiModel;
using Eu.Dedalus.Log.Listener.Beans;
using Eu.Dedalus.MilleCommons.DAO;
using Eu.Dedalus.MilleCommons.FormCommons.DaoVaccinazioni;
using Eu.Dedalus.MilleCommons.RESTClient;
using Eu.Dedalus.MilleCommons.Utility;
using Eu.Dedalus.PDSWebAPIClient;
using Eu.Dedalus.Portal.Contract.Delegates;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using Millennium.Millewin.Contract;
using Millewin.Contract;
using Newtonsoft.Json;
using PatientSearchContracts;
using PDS.Contract;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Receives the instance created by reflection in LoadPluginAssembly, or stays null if
        /// loading fails.
        /// </summary>
        private object dynamicContext;
        private frmExtractor extractorForm;
        private IPatientSearchService extractorData;
        private Beans.IUser currentUser;
        /// <summary>
        /// Rows from the last extraction; OnShown and OnFormClosed both check the Errore text of
        /// these items.
        /// </summary>
        private List<ImmunizationView> immunizations;
        private IMillewin millewin;
        private string defaultAdministrationRoute;
        private string currentCode;
        private Dictionary<string, Tuple<string, string>> codeLookup;
        /// <summary>
        /// When true at close, the run is treated as stopped by the user rather than finished.
        /// </summary>
        private bool isSending;

        public static Dictionary<string, string> VaccineCodeMapOne;
        public static Dictionary<string, string> VaccineCodeMapTwo;
        public static Dictionary<string, string> VaccineCodeMapThree;

        /// <summary>
        /// The user must also implement IPdsUser, or the casts below throw. A failed plugin load
        /// does not stop Init, so the connection is still attempted.
        /// </summary>
        public void Init(Beans.IUser user, frmExtractor form)
        {
            currentUser = user;
            extractorForm = form;

            try
            {
                LoadPluginAssembly();
            }
            catch (Exception)
            {
            }
            // Connects to the local machine with the user's credentials and null connection
            // parameters.
            millewin.Connetti("127.0.0.1", string.Empty, ((IPdsUser)user).Username, ((IPdsUser)user).Password, (Utility.DBConnectionParams)null);
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object, so its timing is not fixed;
        /// OnFormClosed disconnects earlier when the window closes.
        /// </summary>
        ~ImmunizationExtractor()
        {
            millewin.Disconnetti();
        }
			
        private void LoadPluginAssembly()
        {
            try
            {
                // The path is relative, so it resolves against the process's current directory.
                var dll = Assembly.LoadFrom(@"MillewinClient.dll");
                var type = dll.GetType("MillewinClient.Millewin");
                dynamicContext = Activator.CreateInstance(type);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Must run after Init, because it needs extractorForm. Each column binds to an
        /// ImmunizationView property through DataPropertyName, and the header shown is Name.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn c0 = new DataGridViewImageColumn();
            c0.DataPropertyName = "imgAlert";
            c0.Name = "";
            c0.Width = 50;
            extractorForm.dgvExtractedData.Columns.Add(c0);

            DataGridViewColumn c1 = new DataGridViewTextBoxColumn();
            c1.DataPropertyName = "ScadenzaVaccino";
            c1.Name = "Data esecuzione";
            c1.Width = 70;
            extractorForm.dgvExtractedData.Columns.Add(c1);

            DataGridViewColumn c2 = new DataGridViewLinkColumn();
            c2.DataPropertyName = "Cognome";
            c2.Name = "Campagna";
            c2.Width = 160;
            extractorForm.dgvExtractedData.Columns.Add(c2);

            DataGridViewColumn c3 = new DataGridViewTextBoxColumn();
            c3.DataPropertyName = "Vaccinazioni";
            c3.Name = "Tipo vaccino";
            c3.Width = 120;
            extractorForm.dgvExtractedData.Columns.Add(c3);

            DataGridViewColumn c4 = new DataGridViewTextBoxColumn();
            c4.DataPropertyName = "Stato";
            c4.Name = "Dose";
            c4.Width = 430;
            extractorForm.dgvExtractedData.Columns.Add(c4);

            DataGridViewColumn c5 = new DataGridViewTextBoxColumn();
            c5.DataPropertyName = "vaccinationID";
            c5.Name = "ID Vaccinazione";
            c5.Width = 200;
            c5.Visible = false;
            extractorForm.dgvExtractedData.Columns.Add(c5);

            // Added before c6, so the loading-status column appears ahead of "Data aggiornamento";
            // screen order follows the order of Add calls, not the variable numbers.
            DataGridViewColumn c7 = new DataGridViewImageColumn();
            c7.DataPropertyName = "imgLoading";
            c7.Name = "Stato caricamento";
            c7.Width = 50;
            extractorForm.dgvExtractedData.Columns.Add(c7);

            DataGridViewColumn c6 = new DataGridViewTextBoxColumn();
            c6.DataPropertyName = "Data aggiornamento";
            c6.Name = "Data aggiornamento";
            c6.Width = 70;
            extractorForm.dgvExtractedData.Columns.Add(c6);

            DataGridViewColumn c8 = new DataGridViewLinkColumn();
            c8.DataPropertyName = "detail";
            c8.Name = "Dettaglio";
            c8.Width = 120;
            extractorForm.dgvExtractedData.Columns.Add(c8);

            DataGridViewColumn c9 = new DataGridViewCheckBoxColumn();
            c9.DataPropertyName = "ToBeProcessed";
            c9.Name = "Processare";
            c9.Width = 70;
            extractorForm.dgvExtractedData.Columns.Add(c9);

            DataGridViewColumn c10 = new DataGridViewTextBoxColumn();
            // Error text is drawn in red so failed rows stand out.
            c10.DefaultCellStyle.ForeColor = Color.Red;
            c10.DataPropertyName = "Errore";
            c10.Name = "Errori";
            c10.Width = 450;
            extractorForm.dgvExtractedData.Columns.Add(c10);

            extractorForm.dgvExtractedData.CellDoubleClick += OnCellDoubleClick;
            extractorForm.FormClosed += OnFormClosed;

            // The date range runs from the start computed by GetDefaultStartDate up to now.
            extractorForm.dpDataDa.Value = GetDefaultStartDate();
            extractorForm.dpDataA.Value = DateTime.Now;
            extractorForm.Text = "Generatore campagne antinfluenzali";
            extractorForm.chkZoster.Checked = false;
            extractorForm.chkCovid.Checked = false;
            // All vaccine-type checkboxes and their label are hidden, so the user cannot choose a
            // vaccine type here.
            extractorForm.chkZoster.Visible = false;
            extractorForm.chkCovid.Visible = false;
            extractorForm.chkInfluenza.Visible = false;
            extractorForm.chkPneumo.Visible = false;
            extractorForm.lblVaccino.Visible = false;
            extractorForm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            extractorForm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            extractorForm.msgError = "Esecuzione in corso della funzionalità..." + Environment.NewLine + Environment.NewLine + "Non chiudere la finestra fino al termine dell'esecuzione!";

            // Hooked last, so the automatic extraction starts only after the grid and the dates
            // are ready.
            extractorForm.Shown += OnShown;
        }

        private DateTime GetDefaultStartDate()
        {
            // Gives the first day of month 9 of the current season. With the current month at 10
            // the year stays the same; at month 3 it is the year before.
            return new DateTime(DateTime.Now.Month > 8 ? DateTime.Now.Year : DateTime.Now.Year - 1, 9, 1);
        }

        /// <summary>
        /// Runs the same handlers as the Extract and OK buttons, passing null sender and args.
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            extractorForm.btnEstrai_Click(null, null);

            // effettuare le inserimenti automatici solo se non ci sono
            bool isAnyDoseWithErrors = immunizations?.FindAll(x => !string.IsNullOrEmpty(x.Errore)).Count > 0;
            // If the extraction left immunizations null, the ?. makes the comparison false, so
            // confirmation still goes ahead.
            if (isAnyDoseWithErrors)
                return;

            extractorForm.btnOk_Click(null, null);
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Checked before the error check, so an interrupted run shows only the interruption
            // message.
            if (isSending)
            {
                TopMostMessageBox.Show("Operazione interrotta dall'utente", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (immunizations?.FindAll(x => !string.IsNullOrEmpty(x.Errore)).Count > 0)
            {
                // sono presenti errori
                TopMostMessageBox.Show("Operazione terminata con errori" + Environment.NewLine + Environment.NewLine + "Premere il pulsante Dettaglio per la segnalazione", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            if (IsSyncRequired())
            {
                // Opens a queue DAO with connection parameters read from the Mille DSN and adds
                // one sync row for the current user; the using block disposes it.
                using (QueueAdapter.SyncQueueDao dao = new QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }
            }

            if (millewin != null)
                millewin.Disconnetti();
        }

        /// <summary>
        /// Acts only if some process name contains "mille", a connection object exists and the
        /// click is on a data row; a header click gives RowIndex -1 and is ignored.
        /// </summary>
        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning("mille"))
            {
                if (millewin != null)
                {
                    if (e.RowIndex >= 0)
                    {
                        OpenPatientFromGrid();
                    }
                }
            }
        }

        private void OpenSelectedPatient()
        {
            // Takes the row of the first selected cell, not necessarily the cell that was clicked.
            int currentRow = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
            var item = (ImmunizationView)extractorForm.dgvExtractedData.Rows[currentRow].DataBoundItem;

            Beans.IPaziente pazienteItem;

            // Looks the patient up by fiscal code only once and keeps it on the row item, so later
            // opens of the same row skip the lookup.
            if (item.Paziente == null)
            {
                IPatientAdapter<Beans.IPaziente> adapter = new PazienteAdapter(extractorForm._connectionParams);
                pazienteItem = adapter.GetPatientFromCF(currentUser.IdMw.IdStr, item.CodiceFiscale);
                item.Paziente = pazienteItem;
            }

            string idStr = ((Beans.Interface.IPazienteBase)item.Paziente).IdMw.IdStr;
            if (string.IsNullOrWhiteSpace(idStr))
            {
                TopMostMessageBox.Show("Paziente non trovato" + Environment.NewLine + Environment.NewLine + "Impossibile proseguire", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The window is minimized before the patient switch, and stays minimized when the
            // switch succeeds.
            extractorForm.WindowState = FormWindowState.Minimized;
            int result = millewin.SetCurrentPatient((Beans.Interface.IIdMw)new IdMwPatient(idStr), "proxy.host.example:8080");
            // 0 means the patient was not found and -1 an unexpected error; any other value is
            // success, which shows no message.
            if (result == 0)
            {
                TopMostMessageBox.Show("Paziente non trovato" + Environment.NewLine + Environment.NewLine + "Impossibile proseguire", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            else if (result == -1)
            {
                TopMostMessageBox.Show("Errore imprevisto..." + Environment.NewLine + Environment.NewLine + "Impossibile proseguire", extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        /// <summary>
        /// Matches case-insensitively on part of the name, so "mille" matches any process whose
        /// name contains it, and stops at the first match.
        /// </summary>
        internal static Boolean IsProcessRunning(string processName)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.ToLower().Contains(processName.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
