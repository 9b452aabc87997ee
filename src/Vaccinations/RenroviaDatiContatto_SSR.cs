/*
 * Loads the doctor's patients with their mobile number and email, shows one editable grid row per
 * patient, and sends the chosen values to a regional REST service with a bearer token. The
 * returned regional id is kept in a per-patient attachment. Init must run first, because it stores
 * the form and the user, builds the patient adapter and gets the token. SetGUI then builds the
 * columns and hooks the events. When the form is shown, extraction fills ContactList through
 * LoadContacts, and that list is bound to the grid. GridCellClick lets the user pick a relative's
 * contact. Send posts or updates each row marked DaInviare and writes the result back through
 * UpdateSavedAttachment. Stampa renders the same list as HTML.
 */
using Beans;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using MilleExtractor.Plugin.RenroviaDatiContattoSSR;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Utility.Tools;

namespace Vaccinations
{
    /// <summary>
    /// Allinea i dati di contatto paziente (telefonino e email) e dei familiari (padre, madre, tutori, caregiver) con l'anagrafe
    /// regionale (SSR = Sistema Sanitario Regionale).
    /// </summary>
    class VaccinationExtractor : IExtractor
    {
        //DEFINIZIONI GENERALI
        private IPatientAdapter<IPaziente> adPaz;                           // Adapter Paziente
        private Dictionary<string, DaoTools.Contact> COLLECTION_CALLED;     // Recapiti (cell)
        private Dictionary<string, DaoTools.Contact> COLLECTION_CALLED_MAIL; // Recapiti (email)
        private frmExtractor form;                                          //form richiamante
        private ContactBatch contactBatch;                                  // gestore ricerca contatti
        private IUser currentUser;                                          //Utente Autenticato
        /// <summary>
        /// This list is the one bound to form.bindingSource. Edits made in the grid change these
        /// same objects, and Send and Stampa read them. ExtractAndShowData replaces it with a newly
        /// sorted list, so other code must always read it through this field.
        /// </summary>
        private List<ContactsView> ContactList;                             // contatti mostrati nella maschera principale
        private IMillewin G7;                                               //Millewin
        /// <summary>
        /// Created and first fetched in Init. If that fails, the exception is swallowed and the
        /// field can stay null. Each later SendContactToRegion call then throws, and Send records
        /// that as the row's error.
        /// </summary>
        private TokenJwt _pToken;                                           // token keycloak

        private bool IsBusy;

        public static Dictionary<string, string> labelTranslations;

        /// <summary>
        /// Creates the empty collections so that ContactList is never null before the first
        /// extraction. G7 is only instantiated here; the Connetti call happens in Init.
        /// </summary>
        public VaccinationExtractor()
        {
            COLLECTION_CALLED = new Dictionary<string, DaoTools.Contact>();
            COLLECTION_CALLED_MAIL = new Dictionary<string, DaoTools.Contact>();
            ContactList = new List<ContactsView>();
            G7 = new DAO.Millewin.Millewin();
        }

        static VaccinationExtractor()
        {
            labelTranslations = new Dictionary<string, string>();
        }

        /// <summary>
        /// Must be called before SetGUI or any extraction, because every later method reads form,
        /// currentUser, adPaz or _pToken. Token settings are read for region "SSR" under
        /// "datiContatto". When a setting is empty, a fixed default is used instead.
        /// </summary>
        public void Init(IUser usr, frmExtractor Frm)
        {
            currentUser = usr;
            form = Frm;

            adPaz = new PazienteAdapter(form.ConnectionParams);

            try
            {
                string keycloakBaseUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SSR", "keycloak.baseUrl", "datiContatto");
                string keycloakClientId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SSR", "keycloak.clientId", "datiContatto");

                if (string.IsNullOrEmpty(keycloakBaseUrl)) keycloakBaseUrl = "https://auth.example/";
                if (string.IsNullOrEmpty(keycloakClientId)) keycloakClientId = "CLIENT_ID_PLACEHOLDER";

                _pToken = new TokenJwt(keycloakBaseUrl, keycloakClientId);
                // The token is fetched once here. SendContactToRegion calls Get() again for every
                // request.
                _pToken.Get();
            }
            catch (Exception) { };

            // This call is outside the try block, so a connection failure here propagates to the
            // caller of Init. A token failure above does not.
            G7.Connetti("millewin6", string.Empty, currentUser.Username, currentUser.Password, null);
        }

        /// <summary>
        /// Runs on the finalizer thread when the instance is collected. Form_FormClosed also calls
        /// Disconnetti, so this call can come after an earlier disconnect.
        /// </summary>
        ~VaccinationExtractor()
        {
            G7.Disconnetti();
        }

        /// <summary>
        /// Each DataPropertyName must match a ContactsView property. The Name values are also keys
        /// used elsewhere: GridCellClick compares "email" and "cellulare" in lower case, and writes
        /// the cells "ProprietarioEmail", "ProprietarioCellulare" and "DaInviare" by name. Renaming
        /// any of these breaks those lookups. Event handlers are added on every call, so this
        /// should run once per form.
        /// </summary>
        public void SetGUI()
        {
            // The status image column has an empty Name, so no code can look it up by name.
            form.dataGridView1.Columns.Add(new DataGridViewImageColumn
            {
                DataPropertyName = "StatoImg",
                Name = "",
                Width = 50
            });

            form.dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Nome",
                Name = global::MilleExtractor.Properties.Resources.Pazienti1,
                Width = 160
            });

            form.dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "CodiceFiscale",
                Name = global::MilleExtractor.Properties.Resources.CF1,
                Width = 120
            });

            // Read-only, so the email can only change through the picker in GridCellClick. That
            // path also keeps the owner column and the DaInviare flag in step with the value.
            form.dataGridView1.Columns.Add(new DataGridViewLinkColumn
            {
                DataPropertyName = "email",
                Name = "Email",
                Width = 200,
                ReadOnly = true,
            });

            // The email and mobile owner columns hold role strings such as "assistito" or "madre".
            // Send maps these strings to the service's owner codes.
            form.dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "ProprietarioEmail",
                Name = "ProprietarioEmail",
                HeaderText = global::MilleExtractor.Properties.Resources.bruNELmGGgquNeteUuI,
                Width = 100
            });

            form.dataGridView1.Columns.Add(new DataGridViewLinkColumn
            {
                DataPropertyName = "cellulare",
                Name = "Cellulare",
                Width = 200,
                ReadOnly = true,
                Visible = true,
            });

            form.dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "ProprietarioCellulare",
                Name = "ProprietarioCellulare",
                HeaderText = global::MilleExtractor.Properties.Resources.bruNELmGGgquNeteUuI,
                Width = 100
            });

            form.dataGridView1.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Stato",
                Name = "Stato",
                Width = 70
            });

            form.dataGridView1.Columns.Add(new DataGridViewLinkColumn
            {
                DataPropertyName = "Id",
                Name = "Id",
                Width = 120
            });

            // DaInviare is the flag Send filters on. Ticking it by hand puts the row into the next
            // send.
            form.dataGridView1.Columns.Add(new DataGridViewCheckBoxColumn
            {
                DataPropertyName = "DaInviare",
                Name = "DaInviare",
                HeaderText = global::MilleExtractor.Properties.Resources.FontSelect,
                Width = 70
            });

            var errorColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = "Errore",
                Name = "Errore",
                Width = 450
            };
            // The red colour applies only to this column's cells, so the rest of the row keeps the
            // default style.
            errorColumn.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            form.dataGridView1.Columns.Add(errorColumn);

            // A double-click re-runs the extraction for that row's patient. The close handler
            // queues a sync and disconnects.
            form.dataGridView1.CellDoubleClick += DataGridView_CellDoubleClick;
            form.FormClosed += Form_FormClosed;

            // The date pickers and vaccine checkboxes belong to the shared extractor form and are
            // not used by this extractor, so they are hidden.
            form.dtpFrom.Visible = false;
            form.dtpTo.Visible = false;
            form.lDataDa.Visible = false;
            form.lblAl.Visible = false;
            form.lblVaccino.Visible = false;

            form.Text = global::MilleExtractor.Properties.Resources.AllineamentoContattiSSR;

            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;

            // Wrapping with auto-sized rows lets long error texts in the Errore column take
            // several lines instead of being cut off.
            form.dataGridView1.RowsDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            form.dataGridView1.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            form.msgError = global::MilleExtractor.Properties.Resources.bruNELmGGgquNeteUuI;
            form.chkOnlyOnline.Visible = false;

            form.lblTotali.Text = "";

            // Starts the first extraction automatically as soon as the form appears.
            form.Shown += Form_Shown;
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            // Passing null sender and args is enough here, because this extractor only needs the
            // click handler's side effects.
            form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// Chiude il form di Estrazione
        /// </summary>
        private void Form_FormClosed(Object sender, FormClosedEventArgs e)
        {
            // If sync is enabled for this doctor, a new sync request is queued when the window
            // closes, the same way Send does after sending.
            if (IsSyncEnabled())
            {
                using (var dao = new global::MilleBridge.QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }
            }

            if (G7 != null)
                G7.Disconnetti();
        }

        //CLICK SULLA CELLA PER SINGOLO PAZIENTE
        private void DataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // IsProcessRunning matches any process whose name contains "Millewin". A row index of
            // -1 means the header row was clicked, which does nothing.
            if (IsProcessRunning("Millewin") && G7 != null && e.RowIndex >= 0)
            {
                SelectPatientAndExtract();
            }
        }

        /// <summary>
        /// Finds the patient for the selected row and passes it to G7.SetCurrentPatient. If the row
        /// has no Paziente yet, the patient is looked up by fiscal code and stored on the row, so
        /// the next call skips the lookup.
        /// </summary>
        private void OpenPatientInMillewin()
        {
            int rowIndex = form.dataGridView1.SelectedCells[0].RowIndex;
            ContactsView contact = (ContactsView)form.dataGridView1.Rows[rowIndex].DataBoundItem;

            if (contact.Paziente == null)
            {
                IPatientAdapter<IPaziente> pazientiAdapter = new PazienteAdapter(form.ConnectionParams);
                var datipaziente = pazientiAdapter.GetPatientFromCF(currentUser.IdMw.IdStr, contact.CodiceFiscale);
                contact.Paziente = datipaziente;
            }

            string patientId = contact.Paziente.IdMw.IdStr;

            // A blank id means the fiscal-code lookup found no usable patient. An information
            // message is shown and G7 is not touched.
            if (string.IsNullOrWhiteSpace(patientId))
            {
                var message = global::MilleExtractor.Properties.Resources.DOX8OER7g0Y + Environment.NewLine + Environment.NewLine + global::MilleExtractor.Properties.Resources.bruNELmGGgquNeteUuI;
                TopMostMessageBox.Show(message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The form is minimised before the call so the other window can come to the front. It
            // is not restored on any of the return paths.
            form.WindowState = FormWindowState.Minimized;
            var setResult = G7.SetCurrentPatient(new IdMwPatient(patientId), "MilleExtractor");
            // A return value of 0 and a return value of -1 each show a different resource message.
            // Any other value counts as success and shows nothing.
            if (setResult == 0)
            {
                var message = global::MilleExtractor.Properties.Resources.WUm6amXVD90 + Environment.NewLine + Environment.NewLine + global::MilleExtractor.Properties.Resources.eCcM4IhQKhzOlW7vUuM;
                TopMostMessageBox.Show(message, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (setResult == -1)
            {
                var msg = global::MilleExtractor.Properties.Resources.yyVH7hNX1aU + Environment.NewLine + Environment.NewLine + global::MilleExtractor.Properties.Resources.eCcM4IhQKhzOlW7vUuM;
                TopMostMessageBox.Show(msg, form.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test over every running process. With
        /// "Millewin", a process named "millewin6" or "MillewinHelper" both give true. An empty
        /// name matches the first process listed.
        /// </summary>
        internal static bool IsProcessRunning(string processName)
        {
            foreach (var item in System.Diagnostics.Process.GetProcesses())
            {
                if (item.ProcessName.ToLower().Contains(processName.ToLower()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Estrae il contenuto dell'estrazione
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public void ExtractAndShowData(DateTime? from, DateTime? to)
        {
            // Only the branch where chkOnlyOnline is unchecked loads data. It needs both from and
            // to to have values, because .Value on a null DateTime? throws
            // InvalidOperationException.
            if (!form.chkOnlyOnline.Checked)
            {
                // Keeps only the date part, so a time of 14:30 becomes midnight of the same day
                // and the loader gets whole-day bounds.
                var dateFrom = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day);
                var dateTo = new DateTime(to.Value.Year, to.Value.Month, to.Value.Day);

                contactBatch = new ContactLoader();
                contactBatch.Load(form.SelectedPatientId, currentUser, dateFrom, dateTo);
                // LoadContacts clears the grid and ContactList, then adds one row per patient. The
                // rows from the queued commands below are added to that same list afterwards.
                LoadContacts(contactBatch);

                IPaziente cur;
                Allegato alg;
                JsonReference obj;

                using (var dao = new MilleBridge.MilleDbStorage(form.ConnectionParams))
                {
                    var sett = dao.ProviderFactory;
                    using (var cnn = form.CreateConnection(sett, form.ConnectionParams))
                    {
                        using (var sel = cnn.CreateCommand())
                        {
                            // Selects queued commands for region 'SSR' that belong to the current
                            // doctor and have Toberequeued = 1, oldest first. Each one names a
                            // patient whose VACCINAZIONI_SSR attachment may list immunizations
                            // marked for deletion.
                            sel.CommandText = "SELECT IdPaziente FROM CloudSync_Command where IdMedico=@idMedico AND Nazione = 'SSR' AND Toberequeued = 1 order by add_on";
                            var idMedico = sel.CreateParameter();
                            idMedico.ParameterName = "@idMedico";
                            idMedico.DbType = System.Data.DbType.Int64;
                            // The doctor id is converted to a 64-bit number. An IdStr that is not
                            // numeric throws FormatException here, and nothing in this method
                            // catches it.
                            idMedico.Value = Convert.ToInt64(currentUser.IdMw.IdStr);
                            sel.Parameters.Add(idMedico);

                            using (var rea = sel.ExecuteReader())
                            {
                                while (rea.Read())
                                {
                                    obj = null;
                                    alg = new AllegatiAdapter(form.ConnectionParams).GetAllegatoByID(rea[0].ToString(), "VACCINAZIONI_SSR", 0, TipoAllegato.RiferimentoInteressato);
                                    if (alg != null)
                                    {
                                        // Every deserialization error is marked handled. Malformed
                                        // JSON therefore gives a partial or null object instead of
                                        // an exception, and the check below skips it.
                                        obj = JsonConvert.DeserializeObject<JsonReference>(alg.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });
                                    }
                                    if (obj?.Data == null) continue;

                                    // One "Delete" row is added for each entry that has
                                    // ToBeDeleted set and a non-empty ImmunizationId. Entries
                                    // without an id are ignored.
                                    foreach (var itemReference in obj.Data.FindAll(d => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
                                    {
                                        // The patient is read again for each matching entry. Two
                                        // entries for the same patient give two rows that share
                                        // the same fiscal code.
                                        cur = form.GetPatientAdapter().GetPatientFromId(rea[0].ToString());

                                        ContactList.Add(new ContactsView
                                        {
                                            StatoImg = form.imageList1.Images[3],
                                            Dettaglio = null,
                                            Nome = cur.Cognome + " " + cur.Nome,
                                            CodiceFiscale = cur.CodiceFiscale,
                                            Id = itemReference.ImmunizationId,
                                            Stato = "Delete",
                                            DaInviare = true,
                                            Elimina = form.imageList1.Images[14],
                                            InErrore = false,
                                            Paziente = cur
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
                // With chkOnlyOnline checked, the grid and list are emptied and nothing is loaded.
                // After the sort below, the buttons are disabled because the count is zero.
                form.bindingSource.Clear();
                form.bindingSource.ResumeBinding();
                ContactList.Clear();
                form.dataGridView1.DataSource = form.bindingSource;
            }

            // OrderByDescending on a bool puts true first. Rows in error come first, then rows
            // still to update, then rows marked to send, then the rest by name. For example, an
            // error row named "Z" still comes before a clean row named "A".
            ContactList = ContactList.OrderByDescending(ord => ord.InErrore)
                .ThenByDescending(ord => ord.StatoContatto == enStati.Da_aggiornare)
                .ThenByDescending(ord => ord.DaInviare)
                .ThenBy(ord => ord.Nome).ToList();

            // ToList above built a new list, so the binding source is pointed at it. The field and
            // the grid now share that instance.
            form.bindingSource.DataSource = ContactList;
            form.btnSend.Enabled            = ContactList.Count > 0;
            // Rows are counted by whether they have a regional Id. For example, 10 rows with 7 Ids
            // give "vaccinati: 10, assistiti associati: [7], assistiti come da associare: [3]".
            form.lblTotali.Text             = String.Format(@"vaccinati: {0}, assistiti associati: [{1}], assistiti come da associare: [{2}]", ContactList.Count().ToString(), ContactList.Count(v => !string.IsNullOrEmpty(v.Id)), ContactList.Count(v => string.IsNullOrEmpty(v.Id)));
            form.btnStampa.Enabled = ContactList.Count > 0;
        }

        /// <summary>
        /// Builds one ContactsView per patient record in the batch, starting from the record's own
        /// values. If the patient was sent before, the values saved in the DATI_CONTATTO_SSR
        /// attachment take their place. Rows that would need a choice between several relatives are
        /// flagged for the user.
        /// </summary>
        private void LoadContacts(ContactBatch batch)
        {
            form.bindingSource.Clear();
            form.bindingSource.ResumeBinding();
            ContactList.Clear();
            form.dataGridView1.DataSource = form.bindingSource;

            foreach (var batchItem in batch.GetItems())
            {
                // Only items that are a List<PatientRecord> are read. Batch items of any other
                // type are skipped without notice.
                if (batchItem is List<PatientRecord>)
                {
                    foreach (var record in (List<PatientRecord>)batchItem)
                    {
                        try
                        {
                            // Records without a fiscal code are skipped, because the regional
                            // request is keyed on it.
                            if (String.IsNullOrEmpty(record.CodiceFiscale)) continue;

                            int imageIndex = 0;
                            bool hasError = false;

                            JsonGenericReference AttachmentContent = null;
                            // The attachment key is the patient id plus "DATI_CONTATTO_SSR", page
                            // 0. UpdateSavedAttachment writes under the same key, and this is how
                            // an earlier send is recognised.
                            Allegato alg = new AllegatiAdapter(form.ConnectionParams).GetAllegatoByID(record.GetIdMw().IdStr, "DATI_CONTATTO_SSR", 0, TipoAllegato.RiferimentoInteressato);
                            if (alg != null)
                            {
                                AttachmentContent = JsonConvert.DeserializeObject<JsonGenericReference>(alg.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });
                            }
                            // Only the first Data entry is read. UpdateSavedAttachment also only
                            // ever writes or updates Data[0].
                            JsonGeneric GenItem = AttachmentContent?.Data?.FirstOrDefault();

                            // A saved regional id (IdCustom) means the patient was sent before, so
                            // the row becomes an update. Without one, the row is a first send.
                            enStati state = String.IsNullOrEmpty(GenItem?.IdCustom) ? enStati.Da_inviare : enStati.Da_aggiornare;
                            // Because state is Da_aggiornare whenever IdCustom is set, the inner
                            // test is always false. toSend therefore starts true for every record.
                            // Trace: no id gives !(false) = true; with an id, state is
                            // Da_aggiornare, so it gives !(true && false) = true.
                            bool toSend = !(!string.IsNullOrEmpty(GenItem?.IdCustom) && state != enStati.Da_aggiornare);
                            // An error saved by a previous send is shown again, unless one of the
                            // checks below replaces it.
                            string errore = GenItem?.Error;
                            String Stato = state.ToString();

                            string Cellulare = record.Cellulare;
                            // Removes all whitespace, so "333 123 4567" becomes "3331234567". A
                            // null Cellulare makes Regex.Replace throw, and the catch at the end
                            // of the loop then drops the record without a row.
                            Cellulare = System.Text.RegularExpressions.Regex.Replace(Cellulare, @"\s", "");
                            string Email = record.Email;
                            // Both contacts are owned by the patient unless saved data says
                            // otherwise. These strings are the same role names used by the contact
                            // lists and by Send's switch.
                            string CellularePotereRiferimento = "assistito";
                            string EmailPotereRiferimento = "assistito";

                            // For a patient already sent, CustomData holds
                            // "mobile|email|mobileOwner|emailOwner", as written by
                            // UpdateSavedAttachment. Each part present replaces the record's
                            // value. For example, "x|y|madre|assistito" makes the mobile owner
                            // "madre". A string with only two parts keeps both default owners.
                            if (!String.IsNullOrEmpty(GenItem?.IdCustom))
                            {
                                if (!String.IsNullOrEmpty(GenItem?.CustomData))
                                {
                                    string[] tempData = GenItem?.CustomData.Split('|');
                                    Cellulare = tempData.Length >= 1 ? tempData[0] : Cellulare;
                                    Email = tempData.Length > 1 ? tempData[1] : Email;
                                    CellularePotereRiferimento = tempData.Length > 2 ? tempData[2] : CellularePotereRiferimento;
                                    EmailPotereRiferimento = tempData.Length > 3 ? tempData[3] : EmailPotereRiferimento;
                                }
                            }

                            // The three branches set a different resource message for: both values
                            // missing, only the email missing, and only the mobile missing. Each
                            // of them unticks the row and marks it in error. Only when both values
                            // are present does the saved error stay.
                            if (String.IsNullOrEmpty(Email) && String.IsNullOrEmpty(Cellulare))
                            {
                                errore = global::MilleExtractor.Properties.Resources.t105Cx4yKcE;
                                toSend = false;
                                hasError = true;
                            }
                            else if (String.IsNullOrEmpty(Email) && !String.IsNullOrEmpty(Cellulare))
                            {
                                errore = global::MilleExtractor.Properties.Resources.TyH1uciNA5TzkD34XdR;
                                toSend = false;
                                hasError = true;
                            }
                            else if (!String.IsNullOrEmpty(Email) && String.IsNullOrEmpty(Cellulare))
                            {
                                errore = global::MilleExtractor.Properties.Resources.tIiUPxL2QA;
                                toSend = false;
                                hasError = true;
                            }

                            // An empty mobile or email is shown as the jt01tXMwxMDasPeVudL
                            // resource text. Send and GridCellClick compare against that exact
                            // text to recognise a missing value. imageIndex is always 0, so a
                            // first send gets image 0 and an update gets image 1.
                            ContactsView view = new ContactsView
                            {
                                StatoImg = state == enStati.Da_inviare ? form.imageList1.Images[imageIndex] : form.imageList1.Images[1],
                                Dettaglio = form.imageList1.Images[4],
                                Nome = record.Cognome + " " + record.Nome,
                                CodiceFiscale = record.CodiceFiscale,
                                Id = GenItem?.IdCustom,
                                Stato = Stato,
                                DaInviare = toSend,
                                Elimina = form.imageList1.Images[14],
                                InErrore = hasError,
                                Errore = errore,
                                Cellulare = String.IsNullOrEmpty(Cellulare) ? global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL : Cellulare,
                                Email = String.IsNullOrEmpty(Email) ? global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL : Email,
                                ProprietarioCellulare = CellularePotereRiferimento,
                                ProprietarioEmail = EmailPotereRiferimento,
                                Padre = record.GetFather(),
                                Madre = record.GetMother(),
                                Tutore = record.GetTutor(),
                                Tutore2 = record.GetTutor2(),
                                CareGiver = record.GetCareGiver(),
                                PatientId = record.GetIdMw().IdEsa,
                                DataNascita = record.DataNascita
                            };

                            // Only for patients never sent. The test is: a minor with a linked
                            // father or mother, or any patient with a linked tutor, second tutor
                            // or caregiver. && binds tighter than ||, so the age limit applies
                            // only to the parent links.
                            if (String.IsNullOrEmpty(GenItem?.IdCustom))
                            {
                                if( (GetAge(record.DataNascita) < 18 && ( !String.IsNullOrEmpty(record.GetFather()?.IdEsa) || !String.IsNullOrEmpty(record.GetMother()?.IdEsa)
                                    ) ) ||  !String.IsNullOrEmpty(record.GetTutor()?.IdEsa) || !String.IsNullOrEmpty(record.GetTutor2()?.IdEsa) || !String.IsNullOrEmpty(record.GetCareGiver()?.IdEsa)
                                    )
                                {
                                    Dictionary<ContactAddressType, string> mailDictionaryAssistito = new Dictionary<ContactAddressType, string> { { ContactAddressType.email, record.Email } };
                                    var ContattiEmail = GetEmailContacts(adPaz, view, mailDictionaryAssistito);
                                    Dictionary<ContactAddressType, string> celluliareDictionaryAssistito = new Dictionary<ContactAddressType, string> { { ContactAddressType.phone, record.Cellulare } };
                                    var ContattiPhone = GetPhoneContacts(adPaz, view, celluliareDictionaryAssistito);

                                    // Each list always starts with the patient's own entry. A
                                    // single relative who has a value therefore gives a count of
                                    // 2. For example, a 10-year-old whose mother has a mobile gets
                                    // blank contacts, an error and no send, and a value must then
                                    // be picked in the grid.
                                    if (ContattiEmail.Count > 1 || ContattiPhone.Count > 1)
                                    {
                                        view.Email = global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL;
                                        view.Cellulare = global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL;
                                        view.Errore = global::MilleExtractor.Properties.Resources.p42I8g8uW6Dp0rUkRaE;
                                        view.ProprietarioCellulare = string.Empty;
                                        view.ProprietarioEmail = string.Empty;
                                        view.DaInviare = false;
                                        view.InErrore = true;
                                    }
                                }
                            }

                            // Reached only when nothing above threw. Any exception for a record is
                            // swallowed by the catch below, and that patient simply has no row.
                            ContactList.Add(view);
                        }
                        catch (Exception) { };
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole-year difference, minus one if to falls earlier in its year than from.
        /// For example, from day 200 to day 150 of a year five later gives 5 - 1 = 4.
        /// </summary>
        private static int YearsBetween(DateTime from, DateTime to)
        {
            int years = to.Year - from.Year;
            if (to.DayOfYear < from.DayOfYear)
                years--;
            return years;
        }

        /// <summary>
        /// Invio
        /// </summary>
        public bool Send()
        {
            // Becomes true as soon as any row is skipped, fails or gets no id back. A true return
            // therefore means at least one row needs attention, not that all succeeded.
            bool result = false;

            IsBusy = true;
            // Works on a snapshot of the rows marked DaInviare at the start. Errors and ids are
            // written back onto these same bound objects.
            foreach (var c in ContactList.FindAll(l => l.DaInviare))
            {
                try
                {
                    // Lets the form repaint and handle input between rows while this loop runs on
                    // the UI thread.
                    Application.DoEvents();
                    var idMw = c.Id;

                    // A row still showing the missing-value text for either contact is not sent.
                    if (c.Cellulare == global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL || c.Email == global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL)
                    {
                        c.InErrore = true;
                        // A mobile showing the jt01tXMwxMDasPeVudL text gets the same message
                        // LoadContacts uses when only the mobile is missing. Otherwise the email
                        // is the missing one, and the email-missing message is used.
                        c.Errore = c.Cellulare == global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL ? global::MilleExtractor.Properties.Resources.tIiUPxL2QA : global::MilleExtractor.Properties.Resources.TyH1uciNA5TzkD34XdR;
                        result = true;
                        continue;
                    }

                    // Maps the grid's role strings to the service's owner codes: "padre" and
                    // "madre" become GENITORE; "tutore", "tutore 2" and "caregiver" become TUTORE.
                    // Anything else, including "assistito" and an empty string, stays ASSISTITO. A
                    // null owner makes ToLower throw, and the outer catch records that on the row.
                    string proprietario = "ASSISTITO";
                    switch (c.ProprietarioCellulare.ToLower())
                    {
                        case "padre":
                        case "madre":
                            proprietario = "GENITORE";
                            break;
                        case "tutore":
                        case "tutore 2":
                        case "caregiver":
                            proprietario = "TUTORE";
                            break;
                    }

                    // Same mapping as for the mobile, applied separately. The email and the mobile
                    // can have different owners.
                    string proprietarioEmail = "ASSISTITO";
                    switch (c.ProprietarioEmail.ToLower())
                    {
                        case "padre":
                        case "madre":
                            proprietarioEmail = "GENITORE";
                            break;
                        case "tutore":
                        case "tutore 2":
                        case "caregiver":
                            proprietarioEmail = "TUTORE";
                            break;
                    }

                    switch (c.StatoContatto)
                    {
                        // A first send usually has no Id, so SendContactToRegion uses POST. If the
                        // service's error text contains "già presente", the call is repeated once
                        // with Id "0", which makes it a PUT. Any other error is rethrown to the
                        // row-level catch.
                        case enStati.Da_inviare:
                            {
                                try
                                {
                                    idMw = SendContactToRegion(idMw, c.CodiceFiscale, currentUser.CodiceFiscale, c.Email, c.Cellulare, proprietario, proprietarioEmail);
                                }
                                catch (Exception ex)
                                {
                                    if (ex.Message.Contains("già presente"))
                                        idMw = SendContactToRegion("0", c.CodiceFiscale, currentUser.CodiceFiscale, c.Email, c.Cellulare, proprietario, proprietarioEmail);
                                    else
                                        throw;
                                }
                                break;
                            }
                        case enStati.Da_aggiornare:
                            {
                                // An update sends with the saved regional Id, so the call is a
                                // PUT.
                                idMw = SendContactToRegion(idMw, c.CodiceFiscale, currentUser.CodiceFiscale, c.Email, c.Cellulare, proprietario, proprietarioEmail);
                                break;
                            }
                        // For these states nothing is sent and idMw keeps the row's Id. A row that
                        // already has an Id is then treated as a success below and its attachment
                        // is rewritten.
                        case enStati.Da_eliminare:
                            break;
                        case enStati.Inviato:
                            break;
                    }

                    // Success is defined only by getting a non-empty id. The error is cleared and
                    // the id and current values are saved. An empty id leaves the row unchanged
                    // and only sets result.
                    if (!String.IsNullOrEmpty(idMw))
                    {
                        c.InErrore = false;
                        c.Errore = "";
                        UpdateSavedAttachment(c, idMw);
                    }
                    else
                    {
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    c.InErrore = true;
                    c.Errore = ex.Message;
                    UpdateSavedAttachment(c, "");
                    result = true;
                }

                // Optional pause between rows, in milliseconds, read from a national resource key.
                // It is parsed with Convert.ToInt16, so text that is not a number or is above
                // 32767 throws here. This is outside the per-row try and ends Send.
                string attesa = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("SSR", global::MilleExtractor.Properties.Resources.dCTuep0weVs);
                if (!string.IsNullOrEmpty(attesa))
                {
                    Thread.Sleep((int)Convert.ToInt16(attesa));
                }
            }

            // Sent rows are followed by one sync request for the doctor, the same as when the form
            // closes.
            if (IsSyncEnabled())
            {
                using (var dao = new global::MilleBridge.QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }
            }

            IsBusy = false;

            return result;
        }

        /// <summary>
        /// Always returns the empty string, whatever value is passed.
        /// </summary>
        private string GetEmptyValue(string value)
        {
            return "";
        }

        /// <summary>
        /// The national setting "datiContatto.enableForNewSynch" is parsed as a bool. If it is
        /// missing or not a bool, false is used. The storage then decides, for this doctor id and
        /// that flag, whether sync is on.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (var adao = new MilleBridge.MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
            {
                bool enableNew;
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "datiContatto.enableForNewSynch"), out enableNew))
                {
                    enableNew = false;
                }
                return adao.IsSyncEnabled(currentUser.IdMw.IdStr, enableNew);
            }
        }

        public void PostSend(Boolean IsToBeChecked) { }

        /// <summary>
        /// Builds the contact request for one patient and sends it to "v1/contatti" under the
        /// configured regional base URL. It returns the id from the response, or throws with the
        /// service's detail text or a generic message. Id only chooses the HTTP method and is not
        /// part of the URL or the body.
        /// </summary>
        public string SendContactToRegion(string Id, string CFPaziente, string CFMedico, string Mail, string Cellulare, string TipoPModifica, string TipoModificaMail)
        {
            // ServicePointManager is process-wide, so this setting affects every later HTTP
            // connection in the process, not only this request.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            string regionalUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SSR", "ssr.baseUrl", "datiContatto");
            if (string.IsNullOrEmpty(regionalUrl)) regionalUrl = "https://ssr.example/";

            // The owner codes are nested objects, so they serialize as "proprietario_cellulare":
            // {"id": "GENITORE"} and the same shape for the email owner.
            ContattoRequest dati = new ContattoRequest
            {
                codice_fiscale = CFPaziente,
                codice_fiscale_medico = CFMedico,
                email = Mail,
                mobile = Cellulare,
                proprietario_cellulare = new ProprietarioCellulare { id = TipoPModifica },
                proprietario_email = new ProprietarioEmail { id = TipoModificaMail }
            };
            var options = new RestClientOptions(regionalUrl);
            var client = new RestClient(options);
            var request = new RestRequest();

            // No Id means create with POST. Any non-empty Id, including the "0" used by Send's
            // retry, means PUT to the same resource.
            if (string.IsNullOrEmpty(Id))
                request.Method = Method.Post;
            else
                request.Method = Method.Put;

            request.Resource = "v1/contatti";

            // Get() is called for every request, so each call uses whatever token the TokenJwt
            // instance returns at that moment.
            request.AddHeader("Authorization", "Bearer " + _pToken.Get());
            request.AddJsonBody(dati);

            // The full request, including both fiscal codes and the contact values, goes to the
            // debug log. The response is logged the same way below.
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(dati, Formatting.None), "request", "RenroviaDatiContatto_SSR", "SSR", false);

            var response = client.Execute(request);

            // If the call produced no content, result is null and the Contains call below throws.
            // Send records that as the row's error.
            string result = response.Content;

            ManagerProxy.getInstance().DebugLogManager.LogResponse(result, "response", "RenroviaDatiContatto_SSR", "", false);

            // The response is classified by substring. Any body containing "id": counts as
            // success, even if it also has a detail field. A body with "detail": becomes an
            // exception whose message is that detail, and Send checks that message for "già
            // presente". Any other body throws the generic message.
            if (result.Contains("\"id\":"))
            {
                ContattoResponse datiRes = JsonConvert.DeserializeObject<ContattoResponse>(result);
                return datiRes.id;
            }
            else if (result.Contains("\"detail\":"))
            {
                ContattoError datiRes = JsonConvert.DeserializeObject<ContattoError>(result);
                throw new Exception(datiRes.detail);
            }
            else
                throw new Exception("Risposta inattesa del servizio Renrovia SSR");
        }

        /// <summary>
        /// Reads, changes and writes back the DATI_CONTATTO_SSR attachment of one patient. The
        /// patient id is converted from the row's PatientId with IdMwPatient. Only Data[0] is kept
        /// up to date, which matches what LoadContacts reads.
        /// </summary>
        private void UpdateSavedAttachment(ContactsView src, String idMw)
        {
            JsonGenericReference AttachmentContent = null;
            IAllegatiAdapter<Allegato> adapter = new AllegatiAdapter(form.ConnectionParams);
            Allegato alg = adapter.GetAllegatoByID(new IdMwPatient(src.PatientId).IdStr, "DATI_CONTATTO_SSR", 0, TipoAllegato.RiferimentoInteressato);
            if (alg != null)
            {
                AttachmentContent = JsonConvert.DeserializeObject<JsonGenericReference>(alg.Testo, new JsonSerializerSettings { Error = (se, ev) => { ev.ErrorContext.Handled = true; } });
            }

            // There is no attachment yet, or its JSON could not be parsed, so a new empty document
            // is started.
            if (AttachmentContent == null)
            {
                AttachmentContent = new JsonGenericReference();
                AttachmentContent.Data = new List<JsonGeneric>();
            }

            // First save for this patient. IdCustom gets idMw even when it is empty, as on the
            // error path. LoadContacts then still treats the patient as never sent.
            if (AttachmentContent.Data.Count == 0)
            {
                var lgItem = new JsonGeneric();
                lgItem.Deleted = false;
                lgItem.IdCustom = idMw;
                lgItem.PatientId = new IdMwPatient(src.PatientId).IdStr;
                lgItem.ToBeDeleted = false;
                lgItem.Error = src.Errore;
                lgItem.CustomData = src.Cellulare + "|" + src.Email + "|" + src.ProprietarioCellulare + "|" + src.ProprietarioEmail;
                AttachmentContent.Data.Add(lgItem);
            }
            else
            {
                AttachmentContent.Data[0].Error = src.Errore;
                // An empty idMw keeps the existing regional id. A failed update therefore does not
                // make the patient look like a first send at the next load.
                if (!String.IsNullOrEmpty(idMw))
                {
                    AttachmentContent.Data[0].IdCustom = idMw;
                }
                AttachmentContent.Data[0].PatientId = new IdMwPatient(src.PatientId).IdStr;

                // The grid's current values and owners are saved pipe-separated, in the order
                // LoadContacts splits them: mobile, email, mobile owner, email owner.
                AttachmentContent.Data[0].CustomData = src.Cellulare + "|" + src.Email + "|" + src.ProprietarioCellulare + "|" + src.ProprietarioEmail;
            }

            List<Allegato> lAllegato = new List<Allegato>();
            // The whole document is stored again under the same key and page 0, with both
            // timestamps set to now.
            lAllegato.Add(new Allegato { IdPazienteMw = new IdMwPatient(src.PatientId), IdMedico = currentUser.IdMw, Id = "DATI_CONTATTO_SSR", Testo = JsonConvert.SerializeObject(AttachmentContent), DataInserimento = DateTime.Now, DataAggiornamento = DateTime.Now, Tipo = TipoAllegato.RiferimentoInteressato, Pagina = 0, Riferimento = "" });
            adapter.Store(lAllegato, false);
        }

        /// <summary>
        /// Stampa
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;

                if (ContactList.Count == 0)
                {
                    TopMostMessageBox.Show(global::MilleExtractor.Properties.Resources.uS3swkrARMjPDRBRWRs, global::MilleExtractor.Properties.Resources.IzF3EDv30, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    var title = global::MilleExtractor.Properties.Resources.rwr3KhsEXkTI5RqKmZ5;
                    var ls = new List<string>();
                    var user = @"Richiedente: " + currentUser.Cognome + @" " + currentUser.Nome + @" | Data: " + DateTime.Now.ToShortDateString() + " ";
                    foreach (var l in ContactList)
                    {
                        // Rows still marked to send show "*" instead of their Id, so the printout
                        // tells pending rows apart from confirmed ones.
                        var change = l.DaInviare;
                        ls.Add("<tr><td>" + (change ? "*" : l.Id) + "</td><td>" + l.Nome + "</td><td>" + l.CodiceFiscale +
                            "</td> <td>" + l.Cellulare + "</td> <td>" + l.Email +
                            "</td></tr>");
                    }

                    if (ls.Count == 0)
                    {
                        TopMostMessageBox.Show(global::MilleExtractor.Properties.Resources.hTdnyIh1svXEpOl3S46, global::MilleExtractor.Properties.Resources.IzF3EDv30, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }

                    var total = global::MilleExtractor.Properties.Resources.WFfFyVXuD9cxVTgXSIa + ContactList.Count.ToString() + "</p>";

                    // The sort uses the whole HTML row text. "*" sorts before digits and letters,
                    // so pending rows come first, followed by the others in the order of their Id
                    // text.
                    string writableLines = ls.OrderBy(ld => ld).Aggregate((o, a) => o + a);

                    htmlPage = "<html><head><title>" + title +
                               "</title></head><body><h4>";
                    htmlPage += user + "</h4>";
                    htmlPage += "<table cellspacing=\"0\" cellpadding=\"5\" style=\"FONT-SIZE: 10pt; FONT-FAMILY: Verdana,Helvetica,Arial\" border=\"1\">" +
                    "<tr><th>ID</th><th>Nome</th><th>Codice Fiscale</th><th>Cellulare</th><th>E-mail</th></tr>";
                    htmlPage += writableLines + "</table>";
                    htmlPage += total + "</body></html>";
                }
                catch (Exception e)
                {
                    throw e;
                }

                // The returned caption is a resource text followed by the time, formatted as
                // day-month-year hours:minutes:seconds.
                return global::MilleExtractor.Properties.Resources.FWGaKsy6KlmgkVft52Z + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            }
            catch (Exception)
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
        /// idx is the clicked column's index, and the column's Name decides what happens. For the
        /// email and mobile columns, the candidate contacts of the patient and relatives are built
        /// and passed to DaoTools.GetContactAddress. The chosen value and its owner are written
        /// back into the row.
        /// </summary>
        public void GridCellClick(int idx)
        {
            //EMAIL ------------------------------------------------------------------------
            if (form.dataGridView1.Columns[idx].Name.ToLower() == "email")
            {
                int e = form.dataGridView1.SelectedCells[0].RowIndex;
                ContactsView item = (ContactsView)form.dataGridView1.Rows[e].DataBoundItem;

                // The jt01tXMwxMDasPeVudL text counts as no email, so the patient's own entry
                // starts empty instead of holding that text.
                string currEmail = item.Email == global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL ? "" : item.Email;
                Dictionary<ContactAddressType, string> emailCont = new Dictionary<ContactAddressType, string>() { { ContactAddressType.email, currEmail } };
                var ContList = GetEmailContacts(adPaz, item, emailCont);
                int selectedIndex;
                string idmw;
                DaoTools.GetContactAddress(global::MilleExtractor.Properties.Resources.iBRaFh2Cfz1yteL4pGr, "email", "Contatti assistito", ContactAddressType.email, ContList, default(DaoTools.Silent), true, out selectedIndex, out idmw, "Scelta contatti", "Seleziona", "", 250);
                int count = ContList.Count - 1;
                // If the selected index is inside the list, that contact's email is used. If it is
                // 0 or more but past the end, the idmw output is used. If it is negative, the
                // result is empty and nothing changes. For example, with 3 contacts (count 2),
                // index 1 takes the second contact and index 3 takes idmw.
                string y = (selectedIndex >= 0 && selectedIndex <= count) ? ContList[selectedIndex].contactAddresses[ContactAddressType.email] : ((selectedIndex >= 0) ? idmw : string.Empty);

                if (!string.IsNullOrEmpty(y))
                {
                    // The value is written through the grid cell, which updates the bound
                    // ContactsView as well.
                    form.dataGridView1.SelectedCells[0].Value = y;

                    if (selectedIndex >= 0 && selectedIndex <= count)
                        form.dataGridView1.Rows[e].Cells["ProprietarioEmail"].Value = ContList[selectedIndex].role;
                    else
                        form.dataGridView1.Rows[e].Cells["ProprietarioEmail"].Value = "assistito";

                    // The row is only ticked for sending when the value really changed, so picking
                    // the same email again leaves DaInviare as it was.
                    if (currEmail != y)
                    {
                        form.dataGridView1.Rows[e].Cells["DaInviare"].Value = true;
                    }
                }
            }

            //CELL ------------------------------------------------------------------------
            if (form.dataGridView1.Columns[idx].Name.ToLower() == "cellulare")
            {
                int e = form.dataGridView1.SelectedCells[0].RowIndex;
                ContactsView item = (ContactsView)form.dataGridView1.Rows[e].DataBoundItem;

                // Same flow as the email branch, using phone entries and the mobile owner column.
                string currPhone = item.Cellulare == global::MilleExtractor.Properties.Resources.jt01tXMwxMDasPeVudL ? "" : item.Cellulare;
                Dictionary<ContactAddressType, string> phoneCont = new Dictionary<ContactAddressType, string>() { { ContactAddressType.phone, currPhone } };
                var ContList = GetPhoneContacts(adPaz, item, phoneCont);
                int selectedIndex;
                string idmw;

                DaoTools.GetContactAddress(global::MilleExtractor.Properties.Resources.iBRaFh2Cfz1yteL4pGr, "cellulare", "Contatti assistito", ContactAddressType.phone, ContList, default(DaoTools.Silent), true, out selectedIndex, out idmw, "Scelta contatti", "Seleziona", "", 250);
                int count = ContList.Count - 1;
                string y = (selectedIndex >= 0 && selectedIndex <= count) ? ContList[selectedIndex].contactAddresses[ContactAddressType.phone] : ((selectedIndex >= 0) ? idmw : string.Empty);

                if (!string.IsNullOrEmpty(y))
                {
                    form.dataGridView1.SelectedCells[0].Value = y;
                    if (selectedIndex >= 0 && selectedIndex <= count)
                        form.dataGridView1.Rows[e].Cells["ProprietarioCellulare"].Value = ContList[selectedIndex].role;
                    else
                        form.dataGridView1.Rows[e].Cells["ProprietarioCellulare"].Value = "assistito";
                    if (currPhone != y)
                    {
                        form.dataGridView1.Rows[e].Cells["DaInviare"].Value = true;
                    }
                }
            }

            // Applies only when chkOnlyOnline is checked and the clicked column is named "data".
            // The row is read as an ImmunizationView. Answering Yes only refreshes the grid.
            if (form.dataGridView1.Columns[idx].Name.ToLower() == "data" && form.chkOnlyOnline.Checked)
            {
                int e = form.dataGridView1.SelectedCells[0].RowIndex;
                ImmunizationView item = (ImmunizationView)form.dataGridView1.Rows[e].DataBoundItem;

                if (String.IsNullOrEmpty(item.Id))
                    return;

                if (TopMostMessageBox.Show(global::MilleExtractor.Properties.Resources.GlJnyptoN30xQIpNJnt + item.Id + global::MilleExtractor.Properties.Resources.qq4bYeN7NZgVqe9I9IX, global::MilleExtractor.Properties.Resources.TxExWSNpyiKKsNnsBwq, MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    form.dataGridView1.Refresh();
                }
            }
        }

        /// <summary>
        /// The list always starts with the patient. If the row's mobile is owned by a relative, the
        /// patient's entry uses the mobile from the patient record. Otherwise it uses the passed
        /// dictionary, which holds the current grid value. Each linked relative with a non-empty
        /// mobile follows, with a role string that Send's switch recognises.
        /// </summary>
        private static List<DaoTools.Contact> GetPhoneContacts(IPatientAdapter<IPaziente> oPazienti, ContactsView item, Dictionary<ContactAddressType, string> proprietarioDictionary)
        {
            var CollContatti = new List<DaoTools.Contact>();

            // PatientId holds the IdEsa form of the id, so it is converted back to IdStr for the
            // adapter lookup.
            var Assistito = oPazienti.GetPatientFromId(new IdMwPatient(item.PatientId).IdStr);
            CollContatti.Add(new DaoTools.Contact() { contactAddresses = !item.ProprietarioCellulare.Equals("assistito") ? new Dictionary<ContactAddressType, string>() { { ContactAddressType.phone, Assistito.Cellulare } } :
                proprietarioDictionary, fullName = item.Nome, idMw = item.PatientId, isUnderage = GetAge(item.DataNascita) < 18, role = "assistito" });

            //Padre
            if (!System.String.IsNullOrEmpty(item.Padre?.IdEsa))
            {
                // A relative counts as linked when IdEsa is set, but is looked up by IdStr. A
                // relative whose lookup returns null or who has no mobile is left out.
                IPaziente TmpP = oPazienti.GetPatientFromId(item.Padre?.IdStr);
                if (TmpP != null && !System.String.IsNullOrEmpty(TmpP.Cellulare))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.phone,
                            TmpP.Cellulare }
                        },
                        fullName = TmpP.Cognome + " " + TmpP.Nome,
                        idMw = TmpP.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            //Madre
            if (!System.String.IsNullOrEmpty(item.Madre?.IdEsa))
            {
                IPaziente TmpM = oPazienti.GetPatientFromId(item.Madre?.IdStr);
                if (TmpM != null && !System.String.IsNullOrEmpty(TmpM.Cellulare))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.phone,
                            TmpM.Cellulare }
                        },
                        fullName = TmpM.Cognome + " " + TmpM.Nome,
                        idMw = TmpM.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            //Tutore
            if (!System.String.IsNullOrEmpty(item.Tutore?.IdEsa))
            {
                IPaziente TmpT = oPazienti.GetPatientFromId(item.Tutore?.IdStr);
                if (TmpT != null && !System.String.IsNullOrEmpty(TmpT.Cellulare))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.phone,
                            TmpT.Cellulare }
                        },
                        fullName = TmpT.Cognome + " " + TmpT.Nome,
                        idMw = TmpT.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            //Tutore 2
            if (!System.String.IsNullOrEmpty(item.Tutore2?.IdEsa))
            {
                IPaziente TmpT2 = oPazienti.GetPatientFromId(item.Tutore2?.IdStr);
                if (TmpT2 != null && !System.String.IsNullOrEmpty(TmpT2.Cellulare))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.phone,
                            TmpT2.Cellulare }
                        },
                        fullName = TmpT2.Cognome + " " + TmpT2.Nome,
                        idMw = TmpT2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore 2"
                    });
                }
            }

            //Caregiver
            if (!System.String.IsNullOrEmpty(item.CareGiver?.IdEsa))
            {
                IPaziente TmpCaregiver = oPazienti.GetPatientFromId(item.CareGiver?.IdStr);
                if (TmpCaregiver != null && !System.String.IsNullOrEmpty(TmpCaregiver.Cellulare))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.phone,
                            TmpCaregiver.Cellulare }
                        },
                        fullName = TmpCaregiver.Cognome + " " + TmpCaregiver.Nome,
                        idMw = TmpCaregiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "caregiver"
                    });
                }
            }

            return CollContatti;
        }

        /// <summary>
        /// Mirrors GetPhoneContacts for email. The patient comes first, and linked relatives with a
        /// non-empty email follow with the same role strings. Relatives are never marked as
        /// underage.
        /// </summary>
        private static List<DaoTools.Contact> GetEmailContacts(IPatientAdapter<IPaziente> oPazienti, ContactsView item, Dictionary<ContactAddressType, string> proprietarioDictionary)
        {
            var CollContatti = new List<DaoTools.Contact>();

            var Assistito = oPazienti.GetPatientFromId(new IdMwPatient(item.PatientId).IdStr);
            // When a relative owns the email shown in the row, the patient's entry offers the
            // patient's own stored email instead of the grid value.
            CollContatti.Add(new DaoTools.Contact() { contactAddresses = !item.ProprietarioEmail.Equals("assistito") ? new Dictionary<ContactAddressType, string>() { { ContactAddressType.email, Assistito.Email } }
                : proprietarioDictionary, fullName = item.Nome, idMw = item.PatientId, isUnderage = GetAge(item.DataNascita) < 18, role = "assistito" });

            //Padre
            if (!System.String.IsNullOrEmpty(item.Padre?.IdEsa))
            {
                IPaziente TmpP = oPazienti.GetPatientFromId(item.Padre?.IdStr);
                if (TmpP != null && !System.String.IsNullOrEmpty(TmpP.Email))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.email,
                            TmpP.Email }
                        },
                        fullName = TmpP.Cognome + " " + TmpP.Nome,
                        idMw = TmpP.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            //Madre
            if (!System.String.IsNullOrEmpty(item.Madre?.IdEsa))
            {
                IPaziente TmpM = oPazienti.GetPatientFromId(item.Madre?.IdStr);
                if (TmpM != null && !System.String.IsNullOrEmpty(TmpM.Email))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.email,
                            TmpM.Email }
                        },
                        fullName = TmpM.Cognome + " " + TmpM.Nome,
                        idMw = TmpM.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            //Tutore
            if (!System.String.IsNullOrEmpty(item.Tutore?.IdEsa))
            {
                IPaziente TmpT = oPazienti.GetPatientFromId(item.Tutore?.IdStr);
                if (TmpT != null && !System.String.IsNullOrEmpty(TmpT.Email))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.email,
                            TmpT.Email }
                        },
                        fullName = TmpT.Cognome + " " + TmpT.Nome,
                        idMw = TmpT.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            //Tutore 2
            if (!System.String.IsNullOrEmpty(item.Tutore2?.IdEsa))
            {
                IPaziente TmpT2 = oPazienti.GetPatientFromId(item.Tutore2?.IdStr);
                if (TmpT2 != null && !System.String.IsNullOrEmpty(TmpT2.Email))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.email,
                            TmpT2.Email }
                        },
                        fullName = TmpT2.Cognome + " " + TmpT2.Nome,
                        idMw = TmpT2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore 2"
                    });
                }
            }

            //Caregiver
            if (!System.String.IsNullOrEmpty(item.CareGiver?.IdEsa))
            {
                IPaziente TmpCaregiver = oPazienti.GetPatientFromId(item.CareGiver?.IdStr);
                if (TmpCaregiver != null && !System.String.IsNullOrEmpty(TmpCaregiver.Email))
                {
                    CollContatti.Add(new DaoTools.Contact()
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>()
                        {
                            { ContactAddressType.email,
                            TmpCaregiver.Email }
                        },
                        fullName = TmpCaregiver.Cognome + " " + TmpCaregiver.Nome,
                        idMw = TmpCaregiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "caregiver"
                    });
                }
            }

            return CollContatti;
        }

        /// <summary>
        /// Subtracts the birth year from today's year, then subtracts one if this year's birthday
        /// is still ahead. For example, someone born on the 20th of the current month, when today
        /// is the 15th, is one year younger than the year difference.
        /// </summary>
        public static int GetAge(DateTime date)
        {
            DateTime today = DateTime.Today;
            DateTime birthdate = date;
            int result = today.Year - birthdate.Year;
            if (birthdate.Month > today.Month)
            {
                result--;
            }
            else if (birthdate.Month == today.Month && birthdate.Day > today.Day)
            {
                result--;
            }
            return result;
        }

        /// <summary>
        /// Seleziona il paziente della riga e ripete l'estrazione
        /// </summary>
        private void SelectPatientAndExtract()
        {
            int e = form.dataGridView1.SelectedCells[0].RowIndex;
            ContactsView ord = (ContactsView)form.dataGridView1.Rows[e].DataBoundItem;
            if (TopMostMessageBox.Show(global::MilleExtractor.Properties.Resources.yIdbjyA8FReKT2Jq4mt + ord.Nome + global::MilleExtractor.Properties.Resources.Su8wIWL9NgLGQiK8RhR, global::MilleExtractor.Properties.Resources.F8V2pNRwF, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                form.SelectedPatientId = new IdMwPatient(ord.PatientId);
                form.radioButton2.Checked = true;
                form.radioButton2.Text = ord.Nome == null ? "" : ord.Nome;
                form.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Maps the vaccine's administration code to a pair of resource texts. "E" and "D" share
        /// one pair, and any unknown code, including null, gets the default pair.
        /// </summary>
        private static Tuple<string, string> GetAdministrationRoute(Vaccino v)
        {
            switch (v.ViaDiSomministrazione)
            {
                case "I": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.dK27LDVSFr3O, global::MilleExtractor.Properties.Resources.p5E8qvkHZE);
                case "K": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.tHNxuvRSQkk, global::MilleExtractor.Properties.Resources.pzDekE10wT);
                case "P": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.muHEvs21KbJ5, global::MilleExtractor.Properties.Resources.OUN2R4wKJ4zXdOzw3Ru);
                case "E":
                case "D": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.sk9l5PNkPJG6f, global::MilleExtractor.Properties.Resources.UmKM10hJHpVHU);
                default: return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.fA2BDmYD7lzY8l, global::MilleExtractor.Properties.Resources.j6xq9OBEGQ);
            }
        }

        /// <summary>
        /// Maps the inoculation site code to a pair of resource texts. Some codes share a pair,
        /// such as "Sx" with "S" and "Tx" with "T". An unknown site falls back on the vaccine codes
        /// "25", "36" and "37". Anything else gives two empty strings.
        /// </summary>
        private static Tuple<string, string> GetInoculationSite(Vaccino v)
        {
            switch (v.SitoInoculo)
            {
                case "D": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.tHNxuvRSQkk, global::MilleExtractor.Properties.Resources.UmKM10hJHpVHU);
                case "Dx": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.eNWQuBJdxs, global::MilleExtractor.Properties.Resources.OkWGrJWzihBFmJpL84xi);
                case "Sx":
                case "S": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.fA2BDmYD7lzY8l, global::MilleExtractor.Properties.Resources.j6xq9OBEGQ);
                case "Gd": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.dK27LDVSFr3O, global::MilleExtractor.Properties.Resources.UastM0EMdW);
                case "Gs": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.WxRXJmZhXZ, global::MilleExtractor.Properties.Resources.ullWvNu4lF);
                case "Tx":
                case "T": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.sk9l5PNkPJG6f, global::MilleExtractor.Properties.Resources.OUN2R4wKJ4zXdOzw3Ru);
                case "Naso": return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.xRwAinerPwYYKDMyZnc, global::MilleExtractor.Properties.Resources.eLdyWwBgPQ9S);
                default:
                    {
                        if (v.CodiceVaccino == "25") return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.ZL0sQnWglyyvA, global::MilleExtractor.Properties.Resources.pzDekE10wT);
                        else if (v.CodiceVaccino == "36") return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.dOnQ7rEkvf, global::MilleExtractor.Properties.Resources.j6xq9OBEGQ);
                        else if (v.CodiceVaccino == "37") return new Tuple<string, string>(global::MilleExtractor.Properties.Resources.XZGDNgul5bZD, global::MilleExtractor.Properties.Resources.p5E8qvkHZE);
                        else return new Tuple<string, string>("", "");
                    }
            }
        }

        public enRetrieveType GetRetrieveType()
        {
            // This is a fixed answer, so the shared form always treats this extractor as working
            // on a single patient.
            return enRetrieveType.OnlySinglePAtient;
        }
    }
}

namespace MilleExtractor.Plugin.RenroviaDatiContattoSSR
{
    public partial class ContattoRequest
    {
        /// <summary>
        /// The property names are the JSON field names sent to the service. Required.Default allows
        /// missing values, and null values are still written out as null.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string codice_fiscale { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string codice_fiscale_medico { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string email { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string mobile { get; set; }

        [JsonProperty(Required = Required.Default)]
        public ProprietarioCellulare proprietario_cellulare { get; set; }

        [JsonProperty(Required = Required.Default)]
        public ProprietarioEmail proprietario_email { get; set; }

    }

    public partial class ContattoResponse
    {
        /// <summary>
        /// Only id is read by SendContactToRegion. The other fields are filled by deserialization
        /// but not used in the code shown.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string id { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string codice_fiscale { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string email { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string mobile { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string proprietario_cellulare { get; set; }

        [JsonProperty(Required = Required.Default)]
        public string proprietario_email { get; set; }

    }

    public partial class ContattoError
    {
        /// <summary>
        /// SendContactToRegion throws this text as the exception message, and Send checks it for
        /// "già presente".
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string detail { get; set; }
    }

    public partial class ProprietarioCellulare
    {
        /// <summary>
        /// Holds the owner code (ASSISTITO, GENITORE or TUTORE) chosen in Send, nested under
        /// proprietario_cellulare.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string id { get; set; }
    }

    public partial class ProprietarioEmail
    {
        /// <summary>
        /// Same shape as ProprietarioCellulare, but nested under proprietario_email.
        /// </summary>
        [JsonProperty(Required = Required.Default)]
        public string id { get; set; }
    }
}
