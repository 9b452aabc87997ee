/*
 * Builds a grid of a doctor's patients with their mobile and email contacts, lets the user swap
 * either address for a relative's, and sends the rows marked for sending to a REST endpoint. Init
 * sets up the patient adapter, a bearer token and a session, and SetGUI adds the grid columns and
 * starts an extraction as soon as the form is shown. ExtractAndShowData runs an extractor, and
 * CaricaPazienti turns each patient plus its saved JSON attachment into a ContactsView row in the
 * shared Lista, which the form's binding source displays. Send pushes each marked row through
 * InviaContatto, and SalvaAllegato writes the outcome back to the attachment, so the next
 * extraction starts from the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace MilleExtractor
{
    using System.Data.Common;
    using Beans;
    using System.Xml;
    using Millennium.Millewin.Contract;
    using DAO.Millewin;
    using System.Threading;
    using static DAO.Millewin.DaoTools;
    using Utility;
    using MilleBridge.Adapter;
    using MilleBridge.Adapter.Interface;
    using System.Net;
    using Newtonsoft.Json;
    using RestSharp;
    using MilleBridge;
    using Eu.Teltaza.MilleCommons.Utility;
    using Newtonsoft.Json.Serialization;
    using System.Text.RegularExpressions;
    using System.Data;

    /// <summary>
    /// Implements IExtractor for one form and one user. Init must run before SetGUI,
    /// ExtractAndShowData or Send, because those read frm, utente, pazienteAdapter and token, which
    /// only Init assigns.
    /// </summary>
    class ZosterVaccinati : IExtractor
    {
        /// <summary>
        /// Built in Init from the form's connection parameters. ContattiEmail and ContattiCellulare
        /// use it to load the patient and each linked relative.
        /// </summary>
        IPatientAdapter<IPaziente> pazienteAdapter;
        Dictionary<string, Contact> contattiEmail = new Dictionary<string, Contact>();
        Dictionary<string, Contact> contattiCellulare = new Dictionary<string, Contact>();
        frmExtractor frm;
        MilleExtractor.DataExtractors.IMillewinExtractor estrattore;

        IUser utente;
        /// <summary>
        /// Rows shown in the grid. CaricaPazienti and ExtractAndShowData fill it, and the sort in
        /// ExtractAndShowData replaces it with a new list that becomes the binding source's data.
        /// Send, Stampa and GridCellClick then work on those rows.
        /// </summary>
        private List<ContactsView> Lista = new List<ContactsView>();

        /// <summary>
        /// Session object created with the instance. Init connects it with the user's credentials,
        /// FrmVaccinati_FormClosed and the finalizer disconnect it, and Apri_scheda opens patient
        /// records through it.
        /// </summary>
        Millennium.Millewin.Contract.IMillewin iMw = new DAO.Millewin.Millewin();

        /// <summary>
        /// Source of the bearer token that InviaContatto puts on every request.
        /// </summary>
        TokenJwt token;

        /// <summary>
        /// True while Send works through its rows: it is set at the start of Send and cleared after
        /// the sync step.
        /// </summary>
        bool inInvio;

        /// <summary>
        /// Maps fixed identifier keys to patient-data field names. It is public and static, so
        /// every instance shares the same dictionary.
        /// </summary>
        public static Dictionary<string, string> CampiAnagrafica = new Dictionary<string, string>
        {
            { "ab28ef69-9865-411c-b921-1f6b4c654cf3", "uuid_paziente" },
            { "0e4933e6-5a39-428a-89ce-f006f694d027", "api_version_code" },
            { "d5d34ecd-8516-43e3-88c2-9efde39a4cfa", "cns" },
            { "0c720b82-bd71-4862-990d-729e8cf62663", "codice_fiscale" },
            { "9e47d38f-85fa-4bab-b0b9-e300c9d2a682", "sex" },
            { "526353d3-acbc-447d-8b8c-6f2518d00ec5", "nome" },
            { "c2d53fe5-f5d6-438b-b695-15e6e39f20b8", "cognome" }
        };

        /// <summary>
        /// Stores the user and the form first, because SetGUI, the extraction and the send path all
        /// read them.
        /// </summary>
        public void Init(IUser user, frmExtractor ex)
        {
            utente = user;
            frm = ex;
            pazienteAdapter = new PazienteAdapter(frm._connectionParams);

            // Any failure while building or fetching the token is swallowed. If the constructor
            // throws, token stays null, every later InviaContatto call then throws on token.Get(),
            // and Send records that as the row's error.
            try
            {
                // The token credentials come from configuration lookups; a null or empty result
                // falls back to the fixed values below.
                var tUsr = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("j5vcCF44VTS5", "AA1VVF41oBdTHK", "2YJbVyI3oKCC") as string;
                var tPsw = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("B6ca7JEqAMjyES", "HgGQSM45OBvdOX", "CkGIWx7UnoHH0") as string;

                if (string.IsNullOrEmpty(tUsr))
                    tUsr = "<TOKEN_USER>";
                if (string.IsNullOrEmpty(tPsw))
                    tPsw = "<TOKEN_PASSWORD>";

                token = new TokenJwt(tUsr, tPsw);
                // Fetched once here; InviaContatto calls Get again for each request.
                token.Get();
            }
            catch (Exception ex1)
            { 

            }

            // Runs after the token block, so a token failure does not stop the session from
            // connecting.
            iMw.Connetti("", "", user.Username, user.Password,null);
            
        }

        /// <summary>
        /// The finalizer runs on the garbage collector's finalizer thread at no fixed time, so this
        /// disconnect is not ordered with the one in FrmVaccinati_FormClosed.
        /// </summary>
        ~ZosterVaccinati()
        {
            iMw.Disconnetti();
        }

        /// <summary>
        /// Adds the grid columns, hides the filters this extractor does not use, and wires the form
        /// events.
        /// </summary>
        public void SetGUI()
        {
            // Each DataPropertyName must match a ContactsView property, because the grid binds
            // through frm.source. GridCellClick finds columns by Name, so renaming Ereferente,
            // CellulareReferente, EreferenteEsaId, CareGiverEsaId or Invia breaks the picker.
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = "StatoImg";
            column.Name = "";            
            column.Width = 50;            
            frm.dgvExtractedData.Columns.Add(column);


            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Nome";
            column.Name = "Paziente";
            column.Width = 160;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "CodiceFiscale";
            column.Name = "Cod.Fiscale";
            column.Width = 120;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "CareGiver";
            column.Name = "CareGiver";
            column.Width = 200;
            column.ReadOnly = true;
            frm.dgvExtractedData.Columns.Add(column);

            // Shows ProprietarioCellulare, the owner role of the mobile: paziente, padre, madre,
            // tutore, tutore2, care_giver or a default text. Send maps this value to the owner id
            // it sends.
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "ProprietarioCellulare";
            column.Name = "CareGiverEsaId";
            column.HeaderText = "Caregiver Id";
            column.Width = 100;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Email";
            column.Name = "Ereferente";
            column.Width = 200;
            column.ReadOnly = true;
            column.Visible = true;
            frm.dgvExtractedData.Columns.Add(column);

            // Same as the column above, for ProprietarioEmail, the owner role of the email.
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "ProprietarioEmail";
            column.Name = "EreferenteEsaId";
            column.HeaderText = "Ereferente Id";
            column.Width = 100;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "DataNascita";
            column.Name = "DataNascita";
            column.Width = 70;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Cellulare";
            column.Name = "CellulareReferente";
            column.Width = 120;
            frm.dgvExtractedData.Columns.Add(column);

            // Checkbox bound to DaInviare. Send processes only rows where it is true, and
            // GridCellClick ticks it when a different address is picked.
            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = "DaInviare";
            column.Name = "Invia";
            column.HeaderText = "Invia";
            column.Width = 70;
            frm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();

            column.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            column.DataPropertyName = "Errore";
            column.Name = "Errore";
            column.Width = 450;
            frm.dgvExtractedData.Columns.Add(column);


            // A double-click on a data row can narrow the extraction to that patient. Closing the
            // form queues a sync and disconnects the session.
            frm.dgvExtractedData.CellDoubleClick += Cell_Double_Click;
            frm.FormClosed += FrmVaccinati_FormClosed;

            // The date pickers, their labels and the vaccine checkboxes are hidden, so the user
            // sets no filter on this form.
            frm.dpDataDa.Visible = false;
            frm.dpDataA.Visible = false;
            frm.lblDataDa.Visible = false;

            frm.lblDataA.Visible = false;

            frm.lblVaccino.Visible = false;

            frm.Text = "Vaccinazioni Ciclo EPV";

            frm.chkZoster.Checked = false;
            frm.chkCovid.Checked = false;

            frm.chkZoster.Visible = false;
            frm.chkCovid.Visible = false;
            frm.chkInfluenza.Visible = false;
            frm.chkPneumo.Visible = false;

            // Wrapping plus automatic row height lets long texts in the 450-wide Errore column
            // spread over several lines.
            frm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            frm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            frm.msgError = "Errori";

            frm.chkEstrai.Visible = false;

            frm.lblTotali.Text = "Pazienti da elaborare";

            // Hooking Shown starts the first extraction as soon as the form appears, with no
            // button press.
            frm.Shown += FrmExtractor_Shown;

        }
        /// <summary>
        /// Calls the form's extract button handler directly, with null sender and arguments.
        /// </summary>
        private void FrmExtractor_Shown(object sender, EventArgs e)
        {
            frm.btnEstrai_Click(null, null);
        }


        /// <summary>
        /// Queues a sync row for the user when VerificaSync allows it, then disconnects. Send ends
        /// with the same queueing step.
        /// </summary>
        void FrmVaccinati_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (VerificaSync())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao sync = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    sync.AddRowForNewSync(utente.IdMw);
                }
            }

            if (iMw != null)
                iMw.Disconnetti();
        }
        /// <summary>
        /// Acts only when a process whose name contains the given text is running, the session
        /// exists, and the click is on a data row. A header click has RowIndex -1.
        /// </summary>
        private void Cell_Double_Click(object sender, DataGridViewCellEventArgs e)
        {
            if (HaCentralino("mw3group") && iMw!=null && e.RowIndex >= 0)
            {
                SelezionaPaziente();
            }
        }

        /// <summary>
        /// Opens the selected row's patient record. On first use the patient is loaded by tax code
        /// and cached on the row, so later calls reuse it.
        /// </summary>
        void Apri_scheda()
        {
            int index = frm.dgvExtractedData.SelectedCells[0].RowIndex;
            var obj = frm.dgvExtractedData.Rows[index].DataBoundItem as ContactsView;
            if (obj.Paziente == null)
                obj.Paziente = ((IPatientAdapter<IPaziente>)new MilleBridge.Adapter.PazienteAdapter(frm._connectionParams)).GetPatientFromCF(utente.IdMw.IdStr, obj.CodiceFiscale);
            string id = obj.Paziente.IdMw.IdStr;

            if (String.IsNullOrWhiteSpace(id))
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Selezionare un contatto" + System.Environment.NewLine + System.Environment.NewLine + "Contatto non trovato.", frm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The form is minimized before the open attempt and stays minimized on the error paths
            // below.
            frm.WindowState = FormWindowState.Minimized;
            // A return of 0 means the record is already open and -1 means the open failed; each
            // gets its own message. Any other value is treated as success.
            int i = iMw.SetCurrentPatient(new IdMwPatient(id), "");

            if (i == 0)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Selezionare un contatto" + System.Environment.NewLine + System.Environment.NewLine + "Scheda paziente già aperta.", frm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            else if (i == -1)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Selezionare un contatto" + System.Environment.NewLine + System.Environment.NewLine + "Errore apertura cartella.", frm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        /// <summary>
        /// Case-insensitive substring match over every running process name, returning on the first
        /// hit. For example, "ab" matches a process named "XaBy". Each call scans the full process
        /// list.
        /// </summary>
        internal static bool HaCentralino(string name)
        {
            var processi = Process.GetProcesses();
            foreach (Process processo in processi)
            {
                if (processo.ProcessName.ToLower().Contains(name.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// When chkEstrai is unchecked, dtDa and dtA must both have a value, because .Value
        /// throws on null. Only the date part is kept, so the range runs from midnight to midnight.
        /// </summary>
        public void ExtractAndShowData(DateTime? dtDa, DateTime? dtA, bool b = true)
        {
            // Date-range branch: load the contacts for the range, build their rows, then add rows
            // for deletions recorded on the user's patients.
            if (!frm.chkEstrai.Checked)
            {
                DateTime dt = new DateTime(dtDa.Value.Year, dtDa.Value.Month, dtDa.Value.Day);
                DateTime dt2 = new DateTime(dtA.Value.Year, dtA.Value.Month, dtA.Value.Day);

                // A new extractor is created on each call. LoadData must run before CaricaPazienti
                // reads GetData from it.
                estrattore = new MilleExtractor.DataExtractors.RenroviaContattiExtractor();
                this.estrattore.LoadData(frm.idPatient, utente, dt, dt2);
                CaricaPazienti(estrattore);

                using (MilleDbStorage my = new MilleDbStorage(frm._connectionParams))
                {
                    DbProviderFactory factory = my.ProviderFactory;

                    using (DbConnection conn = frm.CreateConnection(factory, frm._connectionParams))
                    {
                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            // Lists every patient whose last doctor is the current user and who
                            // has a tax code. Single quotes in the id are doubled so they stay
                            // inside the SQL literal, so O'X becomes O''X.
                            cmd.CommandText = "select uuid_assistito_cittadino from pd_assistito_cittadino where ultimo_medico='" + (utente.IdMw.IdStr ?? "").Replace("'", "''") + "' and coalesce(codice_fiscale,'')<>''";
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    JsonReference data = null;
                                    // Reads each patient's attachment under a different key from
                                    // the one CaricaPazienti and SalvaAllegato use. If there is no
                                    // attachment, data stays null and the patient is skipped.
                                    var allegato = ((IAllegatiAdapter<Allegato>)new MilleBridge.Adapter.AllegatiAdapter(frm._connectionParams)).GetAllegatoByID(reader[0].ToString(), "A37rUbB7cT", 0, TipoAllegato.SEGNALAZIONE_PAZIENTE);
                                    if (allegato != null)
                                    {
                                        // The Error handler marks every deserialization error as
                                        // handled, so malformed JSON gives a partial object or
                                        // null instead of an exception.
                                        data = JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings
                                        {
                                            Error = delegate (object se, ErrorEventArgs ev)
                                            {
                                                ev.ErrorContext.Handled = true;
                                            }

                                        });
                                    }

                                    if (data == null || data.Data == null)
                                        continue;

                                    // Adds one row for each entry flagged ToBeDeleted that has an
                                    // ImmunizationId, and reloads the patient for every such
                                    // entry. These rows start with DaInviare true and Id set to
                                    // the immunization id.
                                    foreach (var vac in data.Data.FindAll(d => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
                                    {
                                        var paz = frm.patientAdapter.GetPatientFromId(reader[0].ToString());
                                        Lista.Add(new ContactsView
                                        {
                                            StatoImg = frm.imageList1.Images[3],
                                            Dettaglio = null,
                                            Nome = paz.Cognome + " " + paz.Nome,
                                            CodiceFiscale = paz.CodiceFiscale,
                                            Id = vac.ImmunizationId,
                                            Stato = "IN ERRORE",
                                            DaInviare = true,
                                            Elimina = frm.imageList1.Images[14],
                                            InErrore = false,
                                            Paziente = paz
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Single-patient branch: clears the source and the list the same way
                // CaricaPazienti does before rebinding.
                frm.source.Clear();
                frm.source.ResumeBinding();
                Lista.Clear();
                frm.dgvExtractedData.DataSource = frm.source;


                // frm.idPatient holds the patient chosen on the form, for example by
                // SelezionaPaziente.
                var paz = frm.patientAdapter.GetPatientFromId(frm.idPatient.IdStr);

                var dati = "";


                if (!String.IsNullOrEmpty(dati))
                {
                    foreach (var dv in Newtonsoft.Json.JsonConvert.DeserializeObject<DatiVaccinaliExport>(dati, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore

                    }).DatiVaccinali)
                    {
                        try
                        {
                            Application.DoEvents();

                            var errore = false;


                            Lista.Add(new ContactsView
                            {
                                StatoImg = frm.imageList1.Images[1],
                                Dettaglio = frm.imageList1.Images[4],
                                Nome = paz.Cognome + " " + paz.Nome,
                                CodiceFiscale = paz.CodiceFiscale,
                                Id = dv.IdAssociazione,
                                Stato = "DA ELIMINARE",
                                DaInviare = false,
                                Elimina = frm.imageList1.Images[14],
                                InErrore = errore
                            });

                        }
                        catch (Exception ex)
                        {

                        }
                    }

                }
            }


            // Rows in error come first, then rows to update, then rows marked to send, then the
            // rest by name. For example, an error row named Z sorts before a clean row named A.
            Lista = Lista.OrderByDescending(x => x.InErrore).
                ThenByDescending(x => x.StatoContatto == enStati.Da_aggiornare).
                ThenByDescending(x => x.DaInviare).
                ThenBy(x => x.Nome).ToList();

            // ToList built a new list, so the binding source is pointed at it here, and this
            // assignment refreshes the grid.
            frm.source.DataSource = Lista;

            // Send and print are enabled only when there is at least one row.
            frm.btnSend.Enabled = Lista.Count > 0;

            // The two bracketed counts split the rows on whether Id is empty, so they always add
            // up to the total.
            frm.lblTotali.Text = "Pazienti: " + Lista.Count().ToString() + " (Da inviare: " + Lista.Count(l=> !string.IsNullOrEmpty(l.Id)) + " Da eliminare: " + Lista.Count(l => string.IsNullOrEmpty(l.Id))+  ")";
            frm.btnStampa.Enabled = Lista.Count > 0;
        }

        /// <summary>
        /// Rebuilds the grid from the extraction results. Only List&lt;MilleExtractor.app.Contatti&gt;
        /// results are used. An exception on one patient is swallowed, so that patient is dropped
        /// and the loop goes on.
        /// </summary>
        private void CaricaPazienti(MilleExtractor.DataExtractors.IMillewinExtractor estrazione)
        {
            int index = 0;

            // Clearing the source and the list before rebinding keeps repeated extractions from
            // adding to earlier rows. ResumeBinding turns change notifications back on if they
            // were suspended.
            frm.source.Clear();
            frm.source.ResumeBinding();
            Lista.Clear();

            frm.dgvExtractedData.DataSource = frm.source;

            foreach (var risultato in estrazione.GetData())
            {
                if (risultato is List<MilleExtractor.app.Contatti> l)
                {
                    foreach (var p in l)
                    {
                        try
                        {

                            // A patient without a tax code gets no row.
                            if (String.IsNullOrEmpty(p.CodiceFiscale))
                            {
                                continue;
                            }

                            var inc = 0;

                            var err = false;

                            JsonGenericReference data = null;
                            // The stored state for this patient: a JSON attachment under the same
                            // key that SalvaAllegato writes. Only its first entry is read.
                            var allegato = ((IAllegatiAdapter<Allegato>)new MilleBridge.Adapter.AllegatiAdapter(frm._connectionParams)).GetAllegatoByID(p.IdMw.IdStr, "f4QOgGedlU", 0, TipoAllegato.SEGNALAZIONE_PAZIENTE);
                            if (allegato != null)
                            {
                                data = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings
                                {
                                    Error = delegate (object se, ErrorEventArgs ev)
                                    {
                                        ev.ErrorContext.Handled = true;
                                    }

                                });
                            }


                            // d is null when there is no attachment, no Data or an empty list.
                            // Every later use goes through ?., so that case reads as a contact
                            // with nothing stored.
                            var d = data?.Data?.FirstOrDefault();
                            // A stored IdCustom makes the state Da_aggiornare, and no IdCustom
                            // makes it Da_inviare. The row's Id carries IdCustom, so InviaContatto
                            // later POSTs when it is empty and PUTs when it is set.
                            var _stato = string.IsNullOrEmpty(d?.IdCustom) ? enStati.Da_inviare : enStati.Da_aggiornare;
                            // dv is true in both cases: an empty IdCustom fails the first test,
                            // and a non-empty one makes _stato Da_aggiornare, which fails the
                            // second. Only the contact checks below can set it to false.
                            var dv = !string.IsNullOrEmpty(d?.IdCustom) && _stato != enStati.Da_aggiornare ? false : true;
                            var err2 = d?.Error;
                            var vvv = _stato.ToString();

                            // The local email ends up in the row's Cellulare, and cellulare in the
                            // row's Email. The phone is stripped of everything but ASCII letters
                            // and digits, so "+12 345-67 89" becomes "123456789". A null phone
                            // makes Regex.Replace throw, and the catch below drops the patient.
                            var email = p.Cellulare;
                            email = Regex.Replace(email, @"[^0-9a-zA-Z]+", "");
                            var cellulare = p.Email;
                            // These defaults fill the two owner columns when nothing is stored.
                            // Send maps both texts to the fallback owner id, regionale.
                            var batt = "Non previsto";
                            var cell = "Non valorizzato";
                            // A stored entry overrides the record. CustomData is the pipe-joined
                            // Cellulare|Email|ProprietarioCellulare|ProprietarioEmail that
                            // SalvaAllegato wrote, so "p|e|madre|paziente" restores those four
                            // values in order. Missing trailing fields keep their defaults.
                            if (!string.IsNullOrEmpty(d?.IdCustom))
                            {
                                if (!string.IsNullOrEmpty(d?.CustomData))
                                {
                                    var custom = d?.CustomData.Split('|');

                                    email = custom.Length >= 1 ? custom[0] : email;
                                    cellulare = custom.Length > 1 ? custom[1] : cellulare;
                                    cell = custom.Length > 2 ? custom[2] : cell;
                                    batt = custom.Length > 3 ? custom[3] : batt;
                                }
                            }

                            // Together these three checks flag every row where either value is
                            // empty: the row is not sent, InErrore is set and Errore gets a text.
                            // Only rows with both values pass.
                            if (String.IsNullOrEmpty(cellulare) && string.IsNullOrEmpty(email))
                            {
                                err2 = "Non è stato trovato alcun Email nella scheda paziente.";
                                dv = false;
                                err = true;
                            }

                            if (String.IsNullOrEmpty(cellulare) && !string.IsNullOrEmpty(email))
                            {
                                err2 = "Non è stato trovato alcun Email nella scheda paziente.";
                                dv = false;
                                err = true;
                            }

                            if (!String.IsNullOrEmpty(cellulare) && string.IsNullOrEmpty(email))
                            {
                                err2 = "Non è stato trovato almeno un Cellulare nella scheda paziente";
                                dv = false;
                                err = true;
                            }

                            // StatoImg uses image 0 for Da_inviare and image 1 otherwise. Missing
                            // values are shown as [NON PRESENTE], and Send and GridCellClick both
                            // test for that text.
                            ContactsView newRigaPaziente = new ContactsView
                            {
                                StatoImg = _stato == enStati.Da_inviare ? frm.imageList1.Images[inc] : frm.imageList1.Images[1],
                                Dettaglio = frm.imageList1.Images[4],
                                Nome = p.Cognome + " " + p.Nome,
                                CodiceFiscale = p.CodiceFiscale,
                                Id = d?.IdCustom,
                                Stato = vvv,
                                DaInviare = dv,
                                Elimina = frm.imageList1.Images[14],
                                InErrore = err,
                                Errore = err2,
                                Cellulare = String.IsNullOrEmpty(email) ? "[NON PRESENTE]" : email,
                                Email = String.IsNullOrEmpty(cellulare) ? "[NON PRESENTE]" : cellulare,
                                ProprietarioCellulare = cell,
                                ProprietarioEmail = batt,
                                Padre = p.Padre,
                                Madre = p.Madre,
                                Tutore = p.Tutore,
                                Tutore2 = p.Tutore2,
                                CareGiver = p.CareGiver,
                                PatientId = p.IdMw.IdEsa,
                                DataNascita = p.DataNascita
                            };

                            // Only for rows without a stored id. Both picker lists are built to
                            // see whether a relative offers another address.
                            if (string.IsNullOrEmpty(d?.IdCustom))
                            {
                                // By operator precedence this reads (under 18 and a linked parent)
                                // or (any linked guardian or caregiver). An adult with a caregiver
                                // qualifies, but an adult with only a parent does not.
                                if (CalcolaEta(p.DataNascita) < 18 && (!string.IsNullOrEmpty(p.Padre?.IdEsa) || !string.IsNullOrEmpty(p.Madre?.IdEsa)) || (!string.IsNullOrEmpty(p.Tutore?.IdEsa) || !string.IsNullOrEmpty(p.Tutore2?.IdEsa) || !string.IsNullOrEmpty(p.CareGiver?.IdEsa)))
                                {
                                    var cts = new Dictionary<ContactAddressType, string> {
                                                                  { ContactAddressType.EMAIL, p.Email }};

                                    var c = ContattiEmail(pazienteAdapter, newRigaPaziente, cts);

                                    var cts2 = new Dictionary<ContactAddressType, string> {
                                                { ContactAddressType.MOBILE_PHONE, p.Cellulare }};

                                    var c2 = ContattiCellulare(pazienteAdapter, newRigaPaziente, cts2);

                                    // Each list starts with the patient, so a count above 1 means
                                    // at least one linked relative has an address. The row is then
                                    // held until the user picks one in GridCellClick, because Send
                                    // skips the Selezionare manualmente text.
                                    if (c.Count > 1 || c2.Count > 1)
                                    {
                                        newRigaPaziente.Email = "Selezionare manualmente";
                                        newRigaPaziente.Cellulare = "Selezionare manualmente";
                                        newRigaPaziente.Errore = "Selezionare manualmente";
                                        newRigaPaziente.ProprietarioCellulare = string.Empty;
                                        newRigaPaziente.ProprietarioEmail = string.Empty;
                                        newRigaPaziente.DaInviare = false;
                                        newRigaPaziente.InErrore = true;
                                    }
                                }
                            }

                            Lista.Add(newRigaPaziente);
                            index++;
                        }
                        catch (Exception ex)
                        {

                        }

                    }
                }
            }
        }
        /// <summary>
        /// Whole years between two dates: the year difference, minus one when dtTo's day of year is
        /// earlier than dtFrom's. From day 200 of one year to day 150 five years later gives 4.
        /// </summary>
        private static int DifferenzaAnni(DateTime dtFrom, DateTime dtTo)
        {
            int result = 0;

            result = dtTo.Year - dtFrom.Year;

            if (dtTo.DayOfYear < dtFrom.DayOfYear)
                result--;

            return result;
        }
        /// <summary>
        /// Returns true if any row was skipped, failed or came back without an id, and false when
        /// every processed row got an id.
        /// </summary>
        public bool Send()
        {
            bool accorpato = false;
            inInvio = true;

            // FindAll takes a copy of the marked rows, so the loop is not affected by later
            // changes to Lista.
            foreach (ContactsView item in Lista.FindAll(l=>l.DaInviare))
            {
                try
                {
                    // DoEvents lets the form repaint and handle other UI events between rows while
                    // the loop runs.
                    Application.DoEvents();
                    var idEsa = item.Id;

                    // A row still showing a missing or unpicked contact is not sent.
                    var mancanti = new[] { "[NON PRESENTE]", "Selezionare manualmente" };
                    if (mancanti.Contains(item.Cellulare) || mancanti.Contains(item.Email))
                    {
                        item.InErrore = true;
                        // The message depends on which field holds the placeholder, with Cellulare
                        // checked first. accorpato records that the run skipped a row.
                        item.Errore = mancanti.Contains(item.Cellulare) ? "Non è stato trovato almeno un Cellulare nella scheda paziente" : "Non è stato trovato alcun Email nella scheda paziente.";
                        accorpato = true;
                        continue;
                    }

                    // Maps owner roles to service ids: padre and madre become generico; tutore,
                    // tutore2, paziente, assistito and care_giver become assistito; any other
                    // text, including the Non valorizzato and Non previsto defaults, stays
                    // regionale. A null owner makes ToLower throw, and the catch marks the row.
                    var proprietCellulare = "regionale";
                    switch (item.ProprietarioCellulare.ToLower())
                    {
                        case "padre":
                        case "madre":
                            proprietCellulare = "generico";
                            break;
                        case "tutore":
                        case "tutore2":
                        case "paziente":
                        case "assistito":
                        case "care_giver":
                            proprietCellulare = "assistito";
                            break;
                    }

                    var proprietEmail = "regionale";
                    switch (item.ProprietarioEmail.ToLower())
                    {
                        case "padre":
                        case "madre":
                            proprietEmail = "generico";
                            break;
                        case "tutore":
                        case "tutore2":
                        case "paziente":
                        case "assistito":
                        case "care_giver":
                            proprietEmail = "assistito";
                            break;
                    }



                    // Da_inviare sends with the row's Id and, when the error message contains
                    // UNIQUE, retries once with an empty id, which is a POST; other errors reach
                    // the row's catch. Da_aggiornare sends with the stored id. Every other state
                    // sends nothing and keeps the row's Id.
                    switch (item.StatoContatto)
                    {
                        case global::MilleExtractor.enStati.Da_inviare:
                            {
                                try
                                {
                                    idEsa = InviaContatto(idEsa, item.CodiceFiscale, utente.CodiceFiscale, item.Email, item.Cellulare, proprietEmail, proprietCellulare);
                                }
                                catch (Exception exc)
                                {
                                    if (exc.Message.Contains("UNIQUE"))
                                        idEsa = InviaContatto("", item.CodiceFiscale, utente.CodiceFiscale, item.Email, item.Cellulare, proprietEmail, proprietCellulare);
                                    else
                                        throw exc;
                                }
                            }
                            break;
                        case global::MilleExtractor.enStati.Da_aggiornare:
                            {
                                idEsa = InviaContatto(idEsa, item.CodiceFiscale, utente.CodiceFiscale, item.Email, item.Cellulare, proprietEmail, proprietCellulare);
                            }
                            break;
                        case global::MilleExtractor.enStati.Da_eliminare:
                            break;
                        case global::MilleExtractor.enStati.Inviato:
                            break;
                        default:
                            break;
                    }

                    // A non-empty id clears the row's error and saves the id with the current
                    // addresses. An empty id only counts as a failure, and nothing is saved.
                    if (!string.IsNullOrEmpty(idEsa))
                    {
                        item.InErrore = false;
                        item.Errore = "";
                        SalvaAllegato(item, idEsa, false);
                    }
                    else
                        accorpato = true;
                }
                catch (Exception ex)
                {
                    // The failure is recorded on the row and saved with an empty id, which
                    // SalvaAllegato treats as keeping the previously stored IdCustom.
                    item.InErrore = true;
                    item.Errore = ex.Message;
                    SalvaAllegato(item, "", false);
                    accorpato = true;
                }


                // Optional pause between rows, read from configuration as milliseconds.
                // Convert.ToInt16 caps it at 32767 and throws on non-numeric text; this code is
                // outside the row's try.
                var waitingTime = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("ez4vCTAGcXt", "Wx8AXe8dkf2S");
                if (!string.IsNullOrEmpty(waitingTime))
                {
                    Thread.Sleep(Convert.ToInt16(waitingTime));
                }

            }

            // After all rows are done, a sync row is queued for the user when VerificaSync allows
            // it.
            if (VerificaSync())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao sync = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    sync.AddRowForNewSync(utente.IdMw);
                }
            }

            inInvio = false;

            return accorpato;
        }

        private string VerificaContatto(string valore)
        {
            return "";
        }

        /// <summary>
        /// The configuration flag defaults to false when it is missing or not a boolean.
        /// Boolean.TryParse ignores case, so "TRUE" gives true and "yes" gives false. The storage
        /// then answers for this user given that flag.
        /// </summary>
        private bool VerificaSync()
        {

            using (MilleBridge.MilleDbStorage mys = new MilleBridge.MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!Boolean.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "rIEc7BvfHgEv5"), out bool res))
                    res = false;
                return mys.IsSyncEnabled(utente.IdMw.IdStr, res);
            }
        }

        /// <summary>
        /// Sends one contact record and returns the id the service assigns. An empty id means
        /// create (POST) and any other id means update (PUT), both on the same resource. Any
        /// response without uuid_contatto throws, and Send records the message as the row error.
        /// </summary>
        public string InviaContatto(string id, string assistito, string medico, string email, string Cellulare, string proprietarioEmail, string proprietarioCellulare)
        {
            // This setting applies to the whole process and is reapplied before every request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Base address from configuration, with a fixed local default when it is unset.
            var url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("hRxDZe3LesqRDvQjM4hU", "uJOSN510pCTnSULF9HsX", "the_url");
            if (string.IsNullOrEmpty(url))
            {
                url = "http://localhost:8080";
            }
            var request = new Plugin.RenroviaDatiContattoSSR.ContattoRequest
            {
                codice_fiscale = assistito,
                codice_fiscale_medico = medico,
                email = email,
                mobile = Cellulare,
                proprietario_cellulare = new Plugin.RenroviaDatiContattoSSR.ProprietarioCellulare
                {
                    id = proprietarioCellulare
                },
                proprietario_email = new Plugin.RenroviaDatiContattoSSR.ProprietarioEmail
                {
                    id = proprietarioEmail
                },
            };

            // A new client is made on every call, and the request resource is relative to url.
            var client = new RestClient(new RestClientOptions(url));
            var req = new RestRequest();

            if (string.IsNullOrEmpty(id))
                req.Method = Method.Post;
            else
                req.Method = Method.Put;

            req.Resource = "api/importazioneDatiContatto";

            req.AddHeader("Authorization", "Bearer " + token.Get());
            req.AddJsonBody(request);

            // The request and response bodies are written to the debug log around the call.
            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.None), "POST", "application/json", "Renrovia/Jalvebex", false);

            var response = client.Execute(req);

            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "application/json", "POST", "Renrovia/Jalvebex", false);

            // The response is judged by substring. uuid_contatto means success, and the id is read
            // from the parsed body. per_prop_ss_reg marks a service error whose detail becomes the
            // exception message. Anything else, including an empty body, gives a generic error.
            if (response.Content.Contains("uuid_contatto"))
            {
                return JsonConvert.DeserializeObject<Plugin.RenroviaDatiContattoSSR.ContattoResponse>(response.Content).id;
            }
            else
            {
                if (response.Content.Contains("per_prop_ss_reg"))
                {
                    throw new Exception(JsonConvert.DeserializeObject<Plugin.RenroviaDatiContattoSSR.ContattoError>(response.Content).detail);
                }
                else
                {
                    throw new Exception("Non è stata ricevuta una risposta corretta.");
                }
            }
        }
        /// <summary>
        /// Writes the row's send outcome into the patient's JSON attachment, which CaricaPazienti
        /// reads back on the next extraction. Only the first Data entry is kept up to date, and an
        /// empty idEsa leaves an existing IdCustom unchanged.
        /// </summary>
        private void SalvaAllegato(ContactsView id, string idEsa, bool accorpato)
        {
            JsonGenericReference data = null;
            MilleBridge.Adapter.Interface.IAllegatiAdapter<Allegato> iAdapterA = new MilleBridge.Adapter.AllegatiAdapter(frm._connectionParams);
            var allegato = iAdapterA.GetAllegatoByID(new IdMwPatient(id.PatientId).IdStr, "f4QOgGedlU", 0, TipoAllegato.SEGNALAZIONE_PAZIENTE);
            if (allegato != null)
            {
                data = JsonConvert.DeserializeObject<JsonGenericReference>(allegato.Testo, new JsonSerializerSettings
                {
                    Error = delegate (object se, ErrorEventArgs ev)
                    {
                        ev.ErrorContext.Handled = true;
                    }

                });
            }

            // With no attachment or unreadable JSON, a fresh document with an empty entry list is
            // started.
            if (data == null)
            {
                data = new JsonGenericReference();
                data.Data = new List<JsonGeneric>();
            }

            if (data.Data.Count == 0)
            {
                // On the first save IdCustom is idEsa, even when it is empty.
                data.Data.Add(new JsonGeneric
                {
                    Deleted = false,
                    IdCustom = idEsa,
                    PatientId = new IdMwPatient(id.PatientId).IdStr,
                    ToBeDeleted = false,
                    Error = id.Errore,
                    CustomData = id.Cellulare + "|" + id.Email + "|" + id.ProprietarioCellulare + "|" + id.ProprietarioEmail
                });
            }
            else
            {
                data.Data[0].Error = id.Errore;
                if (!string.IsNullOrEmpty(idEsa))
                    data.Data[0].IdCustom = idEsa;
                data.Data[0].PatientId = new IdMwPatient(id.PatientId).IdStr;
                // The pipe order here must match the split in CaricaPazienti. A '|' inside any of
                // the four values would shift the fields when they are read back.
                data.Data[0].CustomData = id.Cellulare + "|" + id.Email + "|" + id.ProprietarioCellulare + "|" + id.ProprietarioEmail;
            }

            // The whole document is written back under the same key and page 0, with both
            // timestamps set to now.
            List<Allegato> allegatoPaziente = new List<Allegato>
            {
                new Allegato
                {
                    IdPazienteMw = new IdMwPatient(id.PatientId),
                    IdMedico = utente.IdMw,
                    Id = "f4QOgGedlU",
                    Testo = JsonConvert.SerializeObject(data),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.SEGNALAZIONE_PAZIENTE,
                    Pagina = 0,
                    Riferimento = "Limite Vaccinale"
                }
            };

            iAdapterA.Store(allegatoPaziente, false);
        }
        /// <summary>
        /// Builds an HTML table of all rows into htmlPage and returns a title with the current
        /// time. On an empty list or any exception both come back empty, and finally resets the
        /// cursor on every path.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {

                Cursor.Current = Cursors.WaitCursor;

                htmlPage = string.Empty;

                if (Lista.Count == 0)
                {
                    TopMostMessageBox.Show("Non sono presenti dati da stampare.", "Stampa pazienti", MessageBoxButtons.OK, MessageBoxIcon.Warning);

                    htmlPage = string.Empty;

                    return "";
                }


                try
                {
                    string header = "<thead><tr><th width='50%' style='border-bottom: 1px solid black'></th>" +
                                    "<th width='50%' style='border-bottom: 1px solid black'></th>" +
                                    "</tr></thead>" +
                                    "<tfoot><tr><td width='50%'></td><td width='50%'></td></thead>";

                    List<string> righe = new List<string>();

                    string dottore = utente.Cognome + " " + utente.Nome + " - " + DateTime.Now.ToShortDateString() + " (&copy; Millewin)";

                    foreach (var x in Lista)
                    {
                        // The first cell shows Nuovo for rows marked to send, and the row's Id
                        // otherwise.
                        var datiInvio = x.DaInviare;
                        righe.Add("<tr>" +
                                "<td style='border-left: 1px solid black; border-right: 1px solid black;' nowrap width='43%' align='left'>" + (datiInvio ? "Nuovo" : x.Id) + "</td>" +
                                "<td style='border-left: 1px solid black; border-right: 1px solid black;' nowrap width='23%' align='left'>" + x.Nome + "</td>" +
                                "<td style='border-left: 1px solid black; border-right: 1px solid black;' nowrap width='9%' align='left'>" + x.CodiceFiscale + "</td>" +
                                "<td style='border-left: 1px solid black; border-right: 1px solid black;' nowrap width='9%' align='left'>" + x.Cellulare + "</td>" +
                                "<td style='border-left: 1px solid black; border-right: 1px solid black;' nowrap width='9%' align='left'>" + x.Email + "</td>" +
                                "</tr>");
                    }

                    if (righe.Count == 0)
                    {
                        TopMostMessageBox.Show("Non sono presenti dati da stampare.", "Stampa pazienti", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }


                    string controller = "Pazienti: " + Lista.Count.ToString();
                    // All row strings share the same opening markup, so sorting whole strings
                    // orders them by the first cell's text. Aggregate joins them and would throw
                    // on an empty list, which the check above rules out.
                    string bodyTable = righe.OrderBy(r => r).Aggregate((a, b) => a + b);
                    htmlPage = "<html><div align='center' style='background-color: White; width: 100%;  height: 100%;'>" +
                                "<table width='100%' align='center' border='1' style='background-color:White'>" + header +
                                "<caption>" + dottore + "</caption>" +
                                "<tbody>" + bodyTable + "</tbody>" +
                                "</table>" +
                                "<br/><h4><b>Totale:</b>" + controller + "</h4>" +
                                "</div></html>";
                }
                catch (Exception exc)
                {
                    
                    throw exc;
                }

                return "Stampa Millwin - " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception exc)
            {
                htmlPage = "";

                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Handles clicks on the two address link columns: it offers the patient and linked
        /// relatives as choices and writes the pick into the row.
        /// </summary>
        public void GridCellClick(int colIndex)
        {
            #region Stato
            if (frm.dgvExtractedData.Columns[colIndex].Name.ToLower() == "ereferente")
            {
                int index = frm.dgvExtractedData.SelectedCells[0].RowIndex;
                var selectedRow = frm.dgvExtractedData.Rows[index].DataBoundItem as ContactsView;
                // The placeholder is turned into an empty string so it is not offered as an
                // address.
                var email = selectedRow.Email == "[NON PRESENTE]" ? "" : selectedRow.Email;

                var cts = new Dictionary<ContactAddressType, string> {
                                                                  { ContactAddressType.EMAIL, email }};

                var c = ContattiEmail(pazienteAdapter, selectedRow, cts);

                var idSel = 0; var messaggioErrore = ""; var output = "";
                // idSel is used below as an index into c, and messaggioErrore as a fallback text.
                DAO.Millewin.DaoTools.GetContactAddress("*CONTATTI*", "SELEZIONA CONTATTO E-MAIL", "", ContactAddressType.EMAIL, c, Silent.Nothing, true, out idSel, out messaggioErrore, "", "", "", 250);

                var max = c.Count - 1;
                // An index inside c takes that contact's email, a non-negative index outside c
                // takes messaggioErrore, and a negative one takes output, which is empty, so
                // nothing is written. With the patient and a mother in c, idSel 1 picks the
                // mother's email and the role madre.
                var retval = 0 <= idSel && idSel <= max ? c[idSel].contactAddresses[ContactAddressType.EMAIL] : idSel >= 0 ? messaggioErrore : output;

                if (!String.IsNullOrEmpty(retval))
                {
                    frm.dgvExtractedData.SelectedCells[0].Value = retval;
                    if (0 <= idSel && idSel <= max)
                    {
                        frm.dgvExtractedData.Rows[index].Cells["EreferenteEsaId"].Value = c[idSel].role;
                    }
                    else
                    {
                        frm.dgvExtractedData.Rows[index].Cells["EreferenteEsaId"].Value = string.Empty;
                    }

                    // A changed address ticks Invia, so Send includes the row.
                    if (email != retval)
                    {
                        frm.dgvExtractedData.Rows[index].Cells["Invia"].Value = true;
                    }
                }
            }
            if (frm.dgvExtractedData.Columns[colIndex].Name.ToLower() == "cellularereferente")
            {
                int index = frm.dgvExtractedData.SelectedCells[0].RowIndex;
                var selectedRow = frm.dgvExtractedData.Rows[index].DataBoundItem as ContactsView;

                var cell = selectedRow.Cellulare == "[NON PRESENTE]" ? "" : selectedRow.Cellulare;

                var cellp = new Dictionary<ContactAddressType, string> {
                                                                  { ContactAddressType.MOBILE_PHONE, cell }};

                var cPhone = ContattiCellulare(pazienteAdapter, selectedRow, cellp);

                var idSel = 0; var messaggioErrore = ""; var output = "";
                DAO.Millewin.DaoTools.GetContactAddress("*CONTATTI*", "SELEZIONA CONTATTO CELLULARE", "", ContactAddressType.MOBILE_PHONE, cPhone, Silent.Nothing, true, out idSel, out messaggioErrore, "", "", "", 250);

                var max = cPhone.Count - 1;
                var cellRetval = 0 <= idSel && idSel <= max ? cPhone[idSel].contactAddresses[ContactAddressType.MOBILE_PHONE] : idSel >= 0 ? messaggioErrore : output;

                if (!String.IsNullOrEmpty(cellRetval))
                {
                    frm.dgvExtractedData.SelectedCells[0].Value = cellRetval;
                    if (0 <= idSel && idSel <= max)
                    {
                        frm.dgvExtractedData.Rows[index].Cells["CareGiverEsaId"].Value = cPhone[idSel].role;
                    }
                    else
                    {
                        // Without a chosen contact, the owner falls back to the same default text
                        // CaricaPazienti uses.
                        frm.dgvExtractedData.Rows[index].Cells["CareGiverEsaId"].Value = "Non valorizzato";
                    }

                    if (cell != cellRetval)
                    {
                        frm.dgvExtractedData.Rows[index].Cells["Invia"].Value = true;
                    }
                }
            }
            #endregion
            #region Delete
            // Acts only while chkEstrai is checked. A row with an empty Id is ignored, and
            // confirming only refreshes the grid.
            if (frm.dgvExtractedData.Columns[colIndex].Name.ToLower() == "elimina" && frm.chkEstrai.Checked)
            {
                int index = frm.dgvExtractedData.SelectedCells[0].RowIndex;
                var iv = frm.dgvExtractedData.Rows[index].DataBoundItem as ImmunizationView;
                if (String.IsNullOrEmpty(iv.Id))
                    return;

                var res = Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Sicuro di voler cancellare la vaccinazione: " + iv.Id + "?", "Limite vaccinali", MessageBoxButtons.YesNo);

                if (res == DialogResult.Yes)
                {
                    frm.dgvExtractedData.Refresh();
                }
            }
            #endregion
        }

        /// <summary>
        /// Builds the mobile picker list: the patient first, then padre, madre, tutore, tutore2 and
        /// care_giver in that order. The position in this list is the index GridCellClick reads
        /// back, and role is the text Send maps to an owner id.
        /// </summary>
        private static List<Contact> ContattiCellulare(IPatientAdapter<IPaziente> adapter, ContactsView riga, Dictionary<ContactAddressType, string> indirizzi)
        {
            var contatti = new List<Contact>();
            var paziente = adapter.GetPatientFromId(new IdMwPatient(riga.PatientId).IdStr);

            // The patient's own entry uses the record's mobile unless the row's owner is exactly
            // "custom" (case-sensitive), in which case the passed addresses are used. The entry is
            // added even when the number is empty, and isUnderage means under 18 by CalcolaEta.
            contatti.Add(new Contact
            {
                contactAddresses = !riga.ProprietarioCellulare.Equals("custom")
                    ? new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, paziente.Cellulare } }
                    : indirizzi,
                fullName = riga.Nome,
                idMw = riga.PatientId,
                isUnderage = CalcolaEta(riga.DataNascita) < 18,
                role = "paziente"
            });

            // A relative is included only when it is linked with an IdEsa, its lookup by IdStr
            // returns a patient, and its mobile is non-empty.
            if (!string.IsNullOrEmpty(riga.Padre?.IdEsa))
            {
                var padre = adapter.GetPatientFromId(riga.Padre?.IdStr);
                if (padre != null && !string.IsNullOrEmpty(padre.Cellulare))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, padre.Cellulare } },
                        fullName = padre.Cognome + " " + padre.Nome,
                        idMw = padre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Madre?.IdEsa))
            {
                var madre = adapter.GetPatientFromId(riga.Madre?.IdStr);
                if (madre != null && !string.IsNullOrEmpty(madre.Cellulare))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, madre.Cellulare } },
                        fullName = madre.Cognome + " " + madre.Nome,
                        idMw = madre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Tutore?.IdEsa))
            {
                var tutore = adapter.GetPatientFromId(riga.Tutore?.IdStr);
                if (tutore != null && !string.IsNullOrEmpty(tutore.Cellulare))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, tutore.Cellulare } },
                        fullName = tutore.Cognome + " " + tutore.Nome,
                        idMw = tutore.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Tutore2?.IdEsa))
            {
                var tutore2 = adapter.GetPatientFromId(riga.Tutore2?.IdStr);
                if (tutore2 != null && !string.IsNullOrEmpty(tutore2.Cellulare))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, tutore2.Cellulare } },
                        fullName = tutore2.Cognome + " " + tutore2.Nome,
                        idMw = tutore2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.CareGiver?.IdEsa))
            {
                var careGiver = adapter.GetPatientFromId(riga.CareGiver?.IdStr);
                if (careGiver != null && !string.IsNullOrEmpty(careGiver.Cellulare))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.MOBILE_PHONE, careGiver.Cellulare } },
                        fullName = careGiver.Cognome + " " + careGiver.Nome,
                        idMw = careGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "care_giver"
                    });
                }
            }

            return contatti;
        }

        /// <summary>
        /// Same as ContattiCellulare but for email addresses, with the "custom" test on
        /// ProprietarioEmail.
        /// </summary>
        private static List<Contact> ContattiEmail(IPatientAdapter<IPaziente> adapter, ContactsView riga, Dictionary<ContactAddressType, string> indirizzi)
        {
            var contatti = new List<Contact>();
            var paziente = adapter.GetPatientFromId(new IdMwPatient(riga.PatientId).IdStr);

            contatti.Add(new Contact
            {
                contactAddresses = !riga.ProprietarioEmail.Equals("custom")
                    ? new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, paziente.Email } }
                    : indirizzi,
                fullName = riga.Nome,
                idMw = riga.PatientId,
                isUnderage = CalcolaEta(riga.DataNascita) < 18,
                role = "paziente"
            });

            if (!string.IsNullOrEmpty(riga.Padre?.IdEsa))
            {
                var padre = adapter.GetPatientFromId(riga.Padre?.IdStr);
                if (padre != null && !string.IsNullOrEmpty(padre.Email))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, padre.Email } },
                        fullName = padre.Cognome + " " + padre.Nome,
                        idMw = padre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Madre?.IdEsa))
            {
                var madre = adapter.GetPatientFromId(riga.Madre?.IdStr);
                if (madre != null && !string.IsNullOrEmpty(madre.Email))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, madre.Email } },
                        fullName = madre.Cognome + " " + madre.Nome,
                        idMw = madre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Tutore?.IdEsa))
            {
                var tutore = adapter.GetPatientFromId(riga.Tutore?.IdStr);
                if (tutore != null && !string.IsNullOrEmpty(tutore.Email))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, tutore.Email } },
                        fullName = tutore.Cognome + " " + tutore.Nome,
                        idMw = tutore.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.Tutore2?.IdEsa))
            {
                var tutore2 = adapter.GetPatientFromId(riga.Tutore2?.IdStr);
                if (tutore2 != null && !string.IsNullOrEmpty(tutore2.Email))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, tutore2.Email } },
                        fullName = tutore2.Cognome + " " + tutore2.Nome,
                        idMw = tutore2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2"
                    });
                }
            }

            if (!string.IsNullOrEmpty(riga.CareGiver?.IdEsa))
            {
                var careGiver = adapter.GetPatientFromId(riga.CareGiver?.IdStr);
                if (careGiver != null && !string.IsNullOrEmpty(careGiver.Email))
                {
                    contatti.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.EMAIL, careGiver.Email } },
                        fullName = careGiver.Cognome + " " + careGiver.Nome,
                        idMw = careGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "care_giver"
                    });
                }
            }

            return contatti;
        }

        /// <summary>
        /// Age in whole years at today's date: the year difference, minus one if this year's
        /// birthday has not yet come by month, then by day. Someone born on day 29 of month 2 gets
        /// one less than the year difference on day 28 of month 2 and the full difference from day
        /// 1 of month 3.
        /// </summary>
        public static int CalcolaEta(DateTime dataNascita)
        {
            DateTime oggi = DateTime.Today;
            int eta = oggi.Year - dataNascita.Year;

            if (dataNascita.Month > oggi.Month)
                eta--;
            else if (dataNascita.Month == oggi.Month && dataNascita.Day > oggi.Day)
                eta--;

            return eta;
        }

        /// <summary>
        /// After the user confirms, narrows the extraction to the row's patient by setting
        /// frm.idPatient and the patient radio button, then relaunches it through the form's button
        /// handler.
        /// </summary>
        private void SelezionaPaziente()
        {
            int index = frm.dgvExtractedData.SelectedCells[0].RowIndex;
            var obj = frm.dgvExtractedData.Rows[index].DataBoundItem as ContactsView;

            if (Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Elaborare solo il paziente " + obj.Nome + "?", "Selezione paziente", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                frm.idPatient = new IdMwPatient(obj.PatientId);
                frm.radioButton2.Checked = true;
                frm.radioButton2.Text = obj.Nome ?? "";
                frm.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Maps the route code to a (code, description) pair. IM and IM - natica share one pair,
        /// and an unknown route gives (null, null).
        /// </summary>
        private static Tuple<String, String> ViaSomministrazione(Vaccino v)
        {
            switch (v.ViaDiSomministrazione)
            {
                case "ID":
                    return new Tuple<String, String>("516321000000103", "Intradermica");
                case "IM - natica":
                case "IM":
                    return new Tuple<String, String>("26637005", "Intramuscolare");
                case "IM - deltoide-muscolo risorto":
                    return new Tuple<String, String>("78421000", "Intramuscolare, Deltoide");
                case "SC":
                    return new Tuple<String, String>("25319000", "sottocute");
                default:
                    return new Tuple<String, String>(null, null);
            }
        }
        /// <summary>
        /// Maps the site code to a (code, description) pair, where GD and GS share a code but have
        /// different descriptions. An unknown site falls back on the vaccine code, and when that is
        /// also unknown the pair is two empty strings rather than nulls.
        /// </summary>
        private static Tuple<String, String> SitoInoculo(Vaccino v)
        {
            switch (v.SitoInoculo)
            {
                case "BD":
                    return new Tuple<String, String>("368209003", "Braccio destro");
                case "BS":
                    return new Tuple<String, String>("368208006", "Braccio sinistro");
                case "GD":
                    return new Tuple<String, String>("11207009", "Muscolo deltoideo destro");
                case "GS":
                    return new Tuple<String, String>("11207009", "Muscolo deltoideo sinistro");
                default:
                    {
                        switch (v.CodiceVaccino)
                        {
                            case "COVID-19_PFIZER-BIONTECH":
                                return new Tuple<String, String>("11207009", "Muscolo deltoideo");
                            case "COVID-19_MODERNA":
                                return new Tuple<String, String>("368209003", "Braccio destro");
                            case "SARS-CoV-2_VACCINE_ADJUVANTED_ORAL_FORMULATION_VLP_":
                                return new Tuple<String, String>("368209003", "Braccio destro");
                            case "COVID-19_SPIKEVAX_(ELASOMERANO)_-_STRUTTURA_A_ULNA_(NUOVA)":
                                return new Tuple<String, String>("368209003", "Braccio destro");
                            case "COVID-19_SPIKEVAX_(ELASOMERANO)_-_STRUTTURA_A_TIBIA_(NUOVA)":
                                return new Tuple<String, String>("11207009", "Muscolo deltoideo");
                            default:
                                return new Tuple<String, String>("", "");
                        }
                    }
            }
        }

        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool accorpap)
        {
        }
    }
}
