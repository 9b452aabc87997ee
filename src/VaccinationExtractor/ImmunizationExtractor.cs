/*
 * Acts as the extractor behind a vaccination-export form: it lists a doctor's vaccinations, sends
 * pending ones to a remote service, and records the result for each patient. Init stores the user
 * and form, checks that the user has an active project, loads the remote service by reflection and
 * connects the millewin session. SetGUI, which needs the form from Init, then builds the grid and
 * hooks the form events. ExtractAndShowData rebuilds the shared immunizations list that the grid
 * is bound to, either from a date-range search or, in single-patient mode, from the remote
 * service. Send works through the pending rows and, for each one, writes a JSON reference into an
 * attachment on the patient, which later extractions read back to decide what counts as already
 * sent.
 */
using Beans;
using Beans.Interface;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using MilleExtractor;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace VaccinationExtractor
{
    /// <summary>
    /// Every method shares this instance's state: the service object created by reflection, the
    /// bound form, the current user and the immunizations list behind the grid. The constructor
    /// must run before Init, which uses the millewin connection it creates.
    /// </summary>
    internal class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Created by LoadService during Init; every remote call (fetch, send, delete, update)
        /// reaches it through InvokeMethod by method name, so it is null until Init has loaded it.
        /// </summary>
        private object service;

        /// <summary>
        /// Set in Init and used by nearly every other member for grid, buttons, date pickers and
        /// the connection parameters, so none of them may run before Init.
        /// </summary>
        private frmExtractor form;

        /// <summary>
        /// Replaced with a new search object on every date-range extraction; LoadVaccinations reads
        /// the results straight from it.
        /// </summary>
        private PatientSearchContracts.IPatientSearchService patientSearch;

        /// <summary>
        /// The logged-in doctor given to Init; its fiscal code and id are passed to remote calls
        /// and database lookups, and its credentials are used for Connetti.
        /// </summary>
        private IUser user;

        /// <summary>
        /// The list the grid shows through form.source; the constructor creates it, so it is never
        /// null, and each extraction clears it, refills it and replaces it with a sorted copy that
        /// is bound again.
        /// </summary>
        private List<ImmunizationView> immunizations;

        /// <summary>
        /// Created in the constructor, connected in Init and disconnected both in OnFormClosed and
        /// in the finalizer, so Disconnetti can run twice on one instance.
        /// </summary>
        private IMillewin millewin;

        /// <summary>
        /// Set once in the constructor; Send writes it into a vaccine that has no administration
        /// route only for the length of the remote call, then clears it again.
        /// </summary>
        private string defaultAdministrationRoute;

        private string defaultInjectionSite;

        /// <summary>
        /// Maps a vaccine's risk-category code to a category/subcategory pair; built in the
        /// constructor and read only by ResolveRiskCategories.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> riskCategories;

        /// <summary>
        /// True while Send is looping over rows, so that closing the form in the middle of a send
        /// shows its own warning instead of the pending-rows one.
        /// </summary>
        private bool isSending;

        /// <summary>
        /// Static table filled once by the static constructor; UpdateVaccination indexes it by the
        /// vaccine's site, and a site that is not a key throws KeyNotFoundException inside that
        /// method's try block, which marks the row as failed.
        /// </summary>
        public static Dictionary<string, string> InjectionSiteCodes;

        /// <summary>
        /// Static counterpart of InjectionSiteCodes for administration routes; UpdateVaccination
        /// indexes it the same way, and a missing key marks the row as failed in the same way.
        /// </summary>
        public static Dictionary<string, string> AdministrationRouteCodes;

        /// <summary>
        /// Maps the choice made in the site dialog to the value stored as defaultInjectionSite;
        /// PostSend indexes it, and a missing key is swallowed by PostSend's catch.
        /// </summary>
        public static Dictionary<string, string> InjectionSiteNames;

        /// <summary>
        /// The project check runs before anything is loaded or connected, so a user without that
        /// project gets an exception and the service is never created. LoadService failures are
        /// rethrown, which also stops Init before Connetti.
        /// </summary>
        public void Init(IUser currentUser, frmExtractor extractorForm)
        {
            user = currentUser;
            form = extractorForm;
            // Exact-match Contains on the list of the user's active projects, checked against one
            // fixed project code.
            if (!millewin.GetListaProgettiAttivi(currentUser.CodiceFiscale).Contains(StringTable.StringDecoder.sSH5BmdGME(481679145 ^ 481669317)))
            {
                throw new Exception(StringTable.StringDecoder.sSH5BmdGME(2064891189 ^ 2064897325));
            }
            try
            {
                LoadService();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // The connection uses the user's own name and password, an empty second argument and
            // null database parameters, so it has to run after the user has been stored.
            millewin.Connetti(StringTable.StringDecoder.sSH5BmdGME(-1855790174 ^ -1458881001 ^ 946466641), string.Empty, currentUser.Username, currentUser.Password, (Utility.DBConnectionParams)null);
        }

        /// <summary>
        /// Runs on the garbage collector's thread at an unpredictable time, and disconnects again
        /// even when OnFormClosed already did.
        /// </summary>
        ~ImmunizationExtractor()
        {
            millewin.Disconnetti();
        }

        /// <summary>
        /// Loads an assembly from a fixed path, takes one named type from it and creates it with
        /// its public parameterless constructor. If the type is not found, GetType returns null and
        /// CreateInstance throws, and the exception is rethrown to Init.
        /// </summary>
        private void LoadService()
        {
            try
            {
                Type type = Assembly.LoadFrom(StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621178110)).GetType(StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250135905));
                service = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Late-bound call to a public instance method chosen by name and by how the arguments
        /// match; an exception raised inside the target reaches the caller wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static object InvokeMethod(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, target, args);
        }

        /// <summary>
        /// The same late binding for a public static method. Here it is only ever called on
        /// typeof(string) with one argument, and callers cast the result to bool.
        /// </summary>
        private static object InvokeStaticMethod(Type type, string name, params object[] args)
        {
            return type.InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static, null, null, args);
        }

        /// <summary>
        /// Adds eleven columns in a fixed order. The DataPropertyName values must match
        /// ImmunizationView properties for binding. GridCellClick compares the lower-cased column
        /// Name values with fixed texts, so renaming a column changes what a click on it does.
        /// </summary>
        public void SetGUI()
        {
            // The first image column has an empty Name, so no click rule in GridCellClick can
            // match it.
            DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-123347733)) ^ 123342961),
                Name = "",
                Width = 50
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(-860472782 << 5 ^ -1765313224),
                Name = StringTable.StringDecoder.sSH5BmdGME(-1532300214 ^ -1532311592),
                Width = 70
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588154901),
                Name = StringTable.StringDecoder.sSH5BmdGME(-1280683036 ^ -1280685768),
                Width = 160
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(1749130929 ^ 1749134619),
                Name = StringTable.StringDecoder.sSH5BmdGME(-864258460 ^ -864260746),
                Width = 120
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621164474),
                Name = StringTable.StringDecoder.sSH5BmdGME(unchecked(1215191230 + -1184792210) ^ 30403022),
                Width = 430
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Kept in the grid but hidden, so its bound value stays available without being shown.
            dataGridViewColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(840567472 ^ 840579396),
                Name = StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204990425),
                Width = 200,
                Visible = false
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewImageColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(1837546323 >> 4 ^ 114843559),
                Name = StringTable.StringDecoder.sSH5BmdGME(-1505157378 ^ -1505154324),
                Width = 50
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(242701505 ^ 242711587),
                Name = StringTable.StringDecoder.sSH5BmdGME(unchecked(-961691069 + -1784935224) ^ 1548347369),
                Width = 70
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588153277),
                Name = StringTable.StringDecoder.sSH5BmdGME(1262389225 ^ 1262398943),
                Width = 120
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Read-only, so the user cannot tick the box; its value comes only from the bound row.
            dataGridViewColumn = new DataGridViewCheckBoxColumn
            {
                DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(-1986797557 ^ -1986800605),
                Name = StringTable.StringDecoder.sSH5BmdGME(-1802346730 ^ -1802343640),
                Width = 70,
                ReadOnly = true
            };
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Built without an initializer so that DefaultCellStyle can be set first; this column
            // draws its text in red.
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DefaultCellStyle.ForeColor = Color.Red;
            dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.sSH5BmdGME(619226315 >> 2 ^ 154803556);
            dataGridViewColumn.Name = StringTable.StringDecoder.sSH5BmdGME(-1824531837 >> 3 ^ -228077818);
            dataGridViewColumn.Width = 450;
            form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Attached on every call, so calling SetGUI twice would run the handlers twice and add
            // the columns again.
            form.dgvExtractedData.CellDoubleClick += OnGridCellDoubleClick;
            form.FormClosed += OnFormClosed;
            // The default range runs from the start of the current vaccination campaign to now;
            // ExtractAndShowData later strips the time from both ends.
            form.dpDataDa.Value = GetCampaignStartDate();
            form.dpDataA.Value = DateTime.Now;
            form.Text = StringTable.StringDecoder.sSH5BmdGME(-347106751 ^ -347080015);
            // This extractor has no use for the vaccine-type filters, so they are both unchecked
            // and hidden, and so is their label.
            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;
            form.lblVaccino.Visible = false;
            // Wrapping together with auto-sized rows lets long vaccine descriptions and error
            // texts show in full.
            form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = StringTable.StringDecoder.sSH5BmdGME(-1398151926 << 4 ^ -895595414);
            // Shown is hooked last so that the first extraction runs only after the grid and date
            // range are set up.
            form.Shown += OnFormShown;
        }

        /// <summary>
        /// Returns 1 September of the current campaign year: a day in October of year Y gives 1
        /// September of Y, a day in March of Y gives 1 September of Y-1, and 1 September itself
        /// already counts as the new campaign because its month is 9.
        /// </summary>
        private DateTime GetCampaignStartDate()
        {
            return new DateTime((DateTime.Now.Month > 8) ? DateTime.Now.Year : (DateTime.Now.Year - 1), 9, 1);
        }

        /// <summary>
        /// When the form first appears, it runs an extraction through the form's own button handler
        /// and then, if any row is pending and not in error, starts the send the same way. A null
        /// list or no match gives a count of 0, so nothing is sent.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            form.btnEstrai_Click(null, null);
            List<ImmunizationView> list = immunizations;
            if ((((list != null) ? list.FindAll((ImmunizationView v) => v.DaInviare && !v.InErrore) : null)?.Count ?? 0) > 0)
            {
                form.btnOk_Click(null, null);
            }
        }

        /// <summary>
        /// Sending and pending are separate cases: the pending-rows warning only appears when no
        /// send is running. The connection is closed in every case.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (isSending)
            {
                TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-426536550 ^ -426531580), StringTable.StringDecoder.sSH5BmdGME(-1317211446 << 4 ^ 399459720), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (immunizations.FindAll((ImmunizationView v) => v.DaInviare)?.Count > 0)
            {
                TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588136125), StringTable.StringDecoder.sSH5BmdGME(-1816930743 << 5 ^ 1987747848), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            if (millewin != null)
            {
                millewin.Disconnetti();
            }
        }

        /// <summary>
        /// Only acts when a process whose name contains a fixed text is running and the click is on
        /// a data row; header clicks report a RowIndex of -1.
        /// </summary>
        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning(StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250125019)) && millewin != null && e.RowIndex >= 0)
            {
                SelectPatient();
            }
        }

        /// <summary>
        /// Works on the row of the first selected cell, so a selection has to exist. The patient is
        /// looked up by fiscal code the first time and stored on the row, so later clicks skip the
        /// lookup.
        /// </summary>
        private void OpenPatientInMillewin()
        {
            int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            if (immunizationView.Paziente == null)
            {
                IPaziente paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(form._connectionParams)).GetPatientFromCF(user.IdMw.IdStr, immunizationView.CodiceFiscale);
                immunizationView.Paziente = paziente;
            }
            string text = immunizationView.Paziente.IdMw.IdStr;
            // A patient without an id cannot be opened, so the method stops before minimizing the
            // form or calling the connection.
            if (string.IsNullOrWhiteSpace(text))
            {
                Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-860472782 << 5 ^ -1765315216) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295412503), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            // The form is minimized before the patient is switched, so the other application's
            // window can come to the front.
            form.WindowState = FormWindowState.Minimized;
            // SetCurrentPatient returns an int status: 0 and -1 each show their own message, and
            // any other value is treated as success with no message.
            int num = millewin.SetCurrentPatient(new IdMwPatient(text), StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079072402));
            if (num == 0)
            {
                TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-2042873746 ^ -2042884258) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.sSH5BmdGME(unchecked(1069545214 + 908612375) ^ 1978170765), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (num == -1)
            {
                TopMostMessageBox.Show(unchecked(StringTable.StringDecoder.sSH5BmdGME(-(-166958380) ^ 166961692) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.sSH5BmdGME(1157305729 - 1025439778 ^ 131868097)), form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Checks every running process with a lower-cased substring match: a name of "abc" matches
        /// a process called "XabcD". It returns on the first hit.
        /// </summary>
        internal static bool IsProcessRunning(string name)
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower().Contains(name.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The chkEstrai box picks the mode. Unchecked means date-range mode, which fills rows from
        /// a local search plus deletions still waiting in JSON attachments. Checked means
        /// single-patient mode, which fills rows from the remote service. Both modes end with the
        /// same sort and the same totals.
        /// </summary>
        public void ExtractAndShowData(DateTime? from, DateTime? to, bool refresh = true)
        {
            if (!form.chkEstrai.Checked)
            {
                // Both dates must have values, or Value throws. The time of day is dropped, so the
                // range covers whole days.
                DateTime fromDate = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day);
                DateTime toDate = new DateTime(to.Value.Year, to.Value.Month, to.Value.Day);
                patientSearch = new VaccinationExtraction.VaccinationExtractor2();
                // The search is driven by form.idPatient, which SelectPatient changes when the
                // user picks a patient from the grid.
                patientSearch.SearchPatients(form.idPatient, user, fromDate, toDate);
                LoadVaccinations(patientSearch);
                using (MilleDbStorage milleDbStorage = new MilleDbStorage(form._connectionParams))
                {
                    // Each returned string is used below both as the key for GetAllegatoByID and
                    // as a patient id for GetPatientFromId, so the list holds patient ids for this
                    // user.
                    List<string> allegatiVaccinazioni = milleDbStorage.GetAllegatiVaccinazioni(user.IdMw.IdStr, StringTable.StringDecoder.sSH5BmdGME(~1248035517 ^ -1248061446));
                    foreach (string item in allegatiVaccinazioni)
                    {
                        JsonReference jsonReference = null;
                        Allegato allegatoByID = ((IAllegatiAdapter<Allegato>)new AllegatiAdapter(form._connectionParams)).GetAllegatoByID(item, StringTable.StringDecoder.sSH5BmdGME(-1874732297 << 3 ^ -2112963328), 0, TipoAllegato.cartacea);
                        if (allegatoByID != null)
                        {
                            // The error handler marks every JSON error as handled, so a damaged
                            // attachment gives a partly filled object, or null, instead of an
                            // exception.
                            jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                            {
                                Error = (sender, args) => args.ErrorContext.Handled = true
                            });
                        }
                        // Picks only entries flagged for deletion that still carry a remote id,
                        // meaning the remote record is still waiting to be removed.
                        foreach (JsonImmunization item2 in jsonReference.Data.FindAll((JsonImmunization d) => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)))
                        {
                            IPaziente patientFromId = form.GetPatientAdapter().GetPatientFromId(item);
                            // These rows have no Vaccino, today's date as their date and state
                            // Da_eliminare. They count as pending in the totals and in the
                            // close-time warning, but Send's filter skips them.
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = form.imageList1.Images[3],
                                DataVaccino = DateTime.Now.ToShortDateString(),
                                Dettaglio = null,
                                Nome = patientFromId.Cognome + StringTable.StringDecoder.sSH5BmdGME(-1940078821 ^ -1940083281) + patientFromId.Nome,
                                CodiceFiscale = patientFromId.CodiceFiscale,
                                NomeVaccino = item2.ImmuDescription,
                                Id = item2.ImmunizationId,
                                Stato = StringTable.StringDecoder.sSH5BmdGME(unchecked(-847341173 - 583313857) ^ -1430661554),
                                DaInviare = true,
                                Elimina = form.imageList1.Images[14],
                                InErrore = false,
                                StatoVaccino = enStati.Da_eliminare,
                                Paziente = patientFromId
                            });
                        }
                    }
                }
            }
            else
            {
                // Clears the binding source and the list before refilling, and rebinds the grid so
                // it shows the new rows.
                form.source.Clear();
                form.source.ResumeBinding();
                immunizations.Clear();
                form.dgvExtractedData.DataSource = form.source;
                IPaziente patientFromId2 = form.GetPatientAdapter().GetPatientFromId(form.idPatient.IdStr);
                // Asks the remote service for the patient's vaccination record, passing the
                // patient's fiscal code, the user's fiscal code twice and an empty string.
                object product = InvokeMethod(service, StringTable.StringDecoder.sSH5BmdGME(505384959 ^ 1366390611 ^ 1332658444), patientFromId2.CodiceFiscale, user.CodiceFiscale, user.CodiceFiscale, "");
                // The raw reply goes through a static string check; it is parsed only when that
                // check returns false.
                if (!(bool)InvokeStaticMethod(typeof(string), StringTable.StringDecoder.sSH5BmdGME(972996206 << 3 ^ -805975362), product))
                {
                    // NullValueHandling.Ignore leaves any property that is null in the JSON at its
                    // default value.
                    DatiVaccinaliExportCalsavio datiVaccinaliExportCalsavio = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>((string)product, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    foreach (DatiVaccinaliCalsavio datiVaccinali in datiVaccinaliExportCalsavio.DatiVaccinali)
                    {
                        // Each entry has its own try, so a faulty entry (for example one whose
                        // Vaccinazioni is empty, where [0] throws) is dropped without stopping the
                        // rest.
                        try
                        {
                            // DoEvents keeps the form responsive during a long list, but it also
                            // lets other UI events run in the middle of this loop.
                            System.Windows.Forms.Application.DoEvents();
                            bool daInviare = false;
                            // Rows from the remote record are shown as already sent and not
                            // pending. Their Id is the remote association id, which the delete
                            // column later uses; Vaccino and Paziente are left unset.
                            immunizations.Add(new ImmunizationView
                            {
                                StatoImg = form.imageList1.Images[1],
                                DataVaccino = datiVaccinali.DataEffettuazione,
                                Dettaglio = form.imageList1.Images[4],
                                Nome = patientFromId2.Cognome + StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295406297) + patientFromId2.Nome,
                                CodiceFiscale = patientFromId2.CodiceFiscale,
                                NomeVaccino = datiVaccinali.Vaccinazioni?[0]?.DescrizioneVaccinazione + StringTable.StringDecoder.sSH5BmdGME(-200188827 ^ -200186249) + datiVaccinali.DescrizioneNomeCommerciale + StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079075750) + datiVaccinali.CodiceLotto,
                                Dato = "",
                                Id = datiVaccinali.IdAssociazione,
                                Stato = StringTable.StringDecoder.sSH5BmdGME(unchecked(1215191230 + -1184792210) ^ 30400514),
                                DaInviare = false,
                                Elimina = form.imageList1.Images[14],
                                InErrore = daInviare
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // Sort order: rows in error first, then Da_aggiornare rows, then pending rows, then by
            // fiscal code, then by date. Booleans are sorted descending so true comes first, and a
            // date that does not parse becomes DateTime.MaxValue, placing it after that patient's
            // dated rows.
            immunizations = immunizations.OrderByDescending((ImmunizationView v) => v.InErrore).ThenByDescending((ImmunizationView v) => v.StatoVaccino == enStati.Da_aggiornare).ThenByDescending((ImmunizationView v) => v.DaInviare).ThenBy((ImmunizationView x) => x.CodiceFiscale).ThenBy((ImmunizationView x) => (!DateTime.TryParse(x.DataVaccino, out var result)) ? DateTime.MaxValue : result)
                .ToList();
            // The sorted list is a new instance, so it has to be bound again here; the old
            // instance is what LoadVaccinations cleared.
            form.source.DataSource = immunizations;
            form.btnSend.Enabled = immunizations.Count > 0;
            // The format text gets three values: the total, the rows not pending and the rows
            // pending.
            form.lblTotali.Text = string.Format(StringTable.StringDecoder.sSH5BmdGME(unchecked(1215191230 + -1184792210) ^ 30400620), immunizations.Count().ToString(), immunizations.Count((ImmunizationView v) => !v.DaInviare), immunizations.Count((ImmunizationView v) => v.DaInviare));
            form.btnStampa.Enabled = immunizations.Count > 0;
        }

        /// <summary>
        /// Rebuilds the list from the search results. Only objects that are List&lt;Vaccino&gt; are
        /// read and everything else is skipped. For each vaccine it looks up the patient, reads the
        /// vaccine's value string for two risk categories, and checks the patient's JSON attachment
        /// to decide whether the vaccine was already sent.
        /// </summary>
        private void LoadVaccinations(PatientSearchContracts.IPatientSearchService search)
        {
            form.source.Clear();
            form.source.ResumeBinding();
            immunizations.Clear();
            form.dgvExtractedData.DataSource = form.source;
            foreach (object item in search.GetPatientsAsObjects())
            {
                if (!(item is List<Vaccino>))
                {
                    continue;
                }
                foreach (Vaccino temp in (List<Vaccino>)item)
                {
                    // A failure for one vaccine, such as a missing DataEsecuzione making .Value
                    // throw, drops only that row.
                    try
                    {
                        string empty = string.Empty;
                        string empty2 = string.Empty;
                        IPaziente paziente = form.GetPatientAdapter().GetPatientFromId(temp.IdPazienteMw.IdStr);
                        string text = GetVaccineValue(temp);
                        try
                        {
                            if (text.Length >= 2)
                            {
                                // Takes the three characters after the first, padded and then
                                // trimmed: "X12A45B" gives "12A", and "XY" gives "Y  " and then
                                // "Y".
                                string info = text.Substring(1).PadRight(3).Substring(0, 3).TrimEnd();
                                // Each call opens and disposes its own database storage, so a
                                // vaccine with both slices costs two connections here.
                                empty = GetRiskCategory(temp.CodiceVaccino, info);
                            }
                            if (text.Length >= 5)
                            {
                                // The second code starts at index 4: "X12A45B" gives "45B", and a
                                // value of exactly five characters such as "ABCDE" gives "E".
                                string info2 = text.Substring(4).PadRight(3).Substring(0, 3).TrimEnd();
                                empty2 = GetRiskCategory(temp.CodiceVaccino, info2);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        JsonReference jsonReference = null;
                        // Each patient has one attachment, read by a fixed id, paper type and page
                        // 0; StoreImmunizationReference writes the same attachment.
                        Allegato allegatoByID = ((IAllegatiAdapter<Allegato>)new AllegatiAdapter(form._connectionParams)).GetAllegatoByID(paziente.IdMw.IdStr, StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-166958380)) ^ 166985620), 0, TipoAllegato.cartacea);
                        if (allegatoByID != null)
                        {
                            jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                            {
                                Error = (sender, args) => args.ErrorContext.Handled = true
                            });
                        }
                        // When several stored entries share this local id, the last one wins.
                        // Entries that StoreImmunizationReference renamed after a deletion no
                        // longer match.
                        JsonImmunization stored = jsonReference?.Data?.LastOrDefault((JsonImmunization d) => d.MwId == temp.Id);
                        // A vaccine counts as sent if either the stored entry has a remote id or
                        // the local record has an external id.
                        bool alreadySent = !string.IsNullOrEmpty(stored?.ImmunizationId) || !string.IsNullOrEmpty(temp.IdEsterno);
                        enStati stato = alreadySent ? enStati.Inviato : enStati.Da_inviare;
                        // stato only ever takes Inviato or Da_inviare just above, so DaInviare
                        // here equals !alreadySent.
                        bool flag3 = !alreadySent || stato == enStati.Da_aggiornare;
                        string text2 = stored?.Error;
                        string text3 = stato.ToString();
                        // For rows already sent, the stored error is cleared unless the local
                        // external id equals one fixed marker value; pending rows keep their
                        // stored error.
                        if (!flag3)
                        {
                            if (!StringTable.StringDecoder.sSH5BmdGME(-634432085 ^ -634437791).Equals(temp.IdEsterno))
                            {
                                text2 = string.Empty;
                            }
                        }
                        immunizations.Add(new ImmunizationView
                        {
                            StatoImg = (stato == enStati.Da_inviare) ? form.imageList1.Images[0] : form.imageList1.Images[1],
                            DataVaccino = temp.DataEsecuzione.Value.ToShortDateString(),
                            Dettaglio = form.imageList1.Images[4],
                            Nome = string.Concat(paziente.Cognome, StringTable.StringDecoder.sSH5BmdGME(867266993 ^ 867263237), paziente.Nome),
                            CodiceFiscale = paziente.CodiceFiscale,
                            NomeVaccino = string.Concat(temp.Nome, StringTable.StringDecoder.sSH5BmdGME(2035174542 ^ 2035185308), temp.Descrizione, StringTable.StringDecoder.sSH5BmdGME(505384959 ^ 1366390611 ^ 1332658864), temp.Lotto),
                            Dato = string.Concat(empty2, StringTable.StringDecoder.sSH5BmdGME(1837546323 >> 4 ^ 114839975), empty),
                            Id = temp.IdEsterno,
                            Stato = text3,
                            DaInviare = flag3,
                            Elimina = form.imageList1.Images[14],
                            InErrore = false,
                            Errore = (text2 ?? "").EndsWith(StringTable.StringDecoder.sSH5BmdGME(691070832 ^ 691071430)) ? text2.Substring(0, text2.Length - 2) : text2,
                            StatoVaccino = stato,
                            Vaccino = temp,
                            Paziente = paziente
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns one of two fixed codes, depending on whether the user's contract type is
        /// DocenteMedicina.
        /// </summary>
        private string GetContractCode()
        {
            return (user.Contratto == Eu.Dedalus.MilleCommons.Beans.TipoContratto.DocenteMedicina) ? StringTable.StringDecoder.sSH5BmdGME(-1532300214 ^ -1532309858) : StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183201567);
        }

        /// <summary>
        /// Each call opens its own storage and disposes it. The lookup uses the vaccine code, the
        /// code cut from the vaccine's value string and one fixed third argument.
        /// </summary>
        private string GetRiskCategory(string codiceVaccino, string info)
        {
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(form._connectionParams))
            {
                return milleDbStorage.GetCategoriaRischioVaccino(codiceVaccino, info, StringTable.StringDecoder.sSH5BmdGME(~-732874631 ^ 732867966));
            }
        }

        /// <summary>
        /// Reads the vaccine's entries in a virtual chart table by its local id and returns the
        /// value of the first one, or "" when there are none; the callers slice this string for
        /// risk-category codes.
        /// </summary>
        public string GetVaccineValue(Vaccino vaccino)
        {
            MilleDbStorage milleDbStorage = new MilleDbStorage(form._connectionParams);
            List<cart_virtual> valoreFromId = new CartVirtualAdapter(form._connectionParams).GetValoreFromId(milleDbStorage, StringTable.StringDecoder.sSH5BmdGME(~-732874631 ^ 732867716), StringTable.StringDecoder.sSH5BmdGME(unchecked(1441962354 - -751065430) ^ -2101962276), "", vaccino.Id, "");
            if (valoreFromId.Count > 0)
            {
                return valoreFromId[0].valore;
            }
            return "";
        }

        /// <summary>
        /// Whole years based on day of year: birth on the 70th day of year Y and a date on the 61st
        /// day of Y+60 gives 60, minus 1 because 61 is less than 70, so 59. The same day of year
        /// counts as the birthday, so no year is taken off.
        /// </summary>
        private static int GetAge(DateTime birthDate, DateTime date)
        {
            int num = 0;
            num = date.Year - birthDate.Year;
            if (date.DayOfYear < birthDate.DayOfYear)
            {
                num--;
            }
            return num;
        }

        /// <summary>
        /// Returns true when at least one row failed or threw, so the result means "finished with
        /// errors". The list is refreshed first, and a refresh failure is swallowed, so the send
        /// goes on with whatever rows remain.
        /// </summary>
        public bool Send()
        {
            try
            {
                // The pickers' values include a time of day; ExtractAndShowData removes it.
                ExtractAndShowData(form.dpDataDa.Value, form.dpDataA.Value);
            }
            catch (Exception)
            {
            }
            bool result = false;
            isSending = true;
            // FindAll takes a snapshot, so rows that change state during the loop neither join nor
            // leave this pass. Rows flagged for deletion have no local vaccination: not sent here.
            foreach (ImmunizationView item in immunizations.FindAll((ImmunizationView v) => v.DaInviare && v.Vaccino != null))
            {
                try
                {
                    // Lets the form repaint between rows, which also lets events such as a close
                    // request run while isSending is true.
                    System.Windows.Forms.Application.DoEvents();
                    Vaccino vaccino = null;
                    string immuSiteCodicePIP = string.Empty;
                    string immuViaCodicePIP = string.Empty;
                    string text = string.Empty;
                    string text2 = string.Empty;
                    string text3 = string.Empty;
                    string text4 = string.Empty;
                    IPaziente iPaziente = null;
                    Tuple<string, string> dosi = new Tuple<string, string>("", StringTable.StringDecoder.sSH5BmdGME(867266993 ^ 867257115));
                    bool flag = false;
                    // Always false here, so StoreImmunizationReference only renames an entry for
                    // this row when that entry is already flagged ToBeDeleted.
                    bool generateNewID = false;
                    if (item.Vaccino != null)
                    {
                        vaccino = item.Vaccino;
                        text4 = GetVaccineValue(vaccino);
                        try
                        {
                            // The same category slicing as in LoadVaccinations; any failure leaves
                            // both codes empty and the send goes ahead.
                            if (text4.Length >= 2)
                            {
                                string info = text4.Substring(1).PadRight(3).Substring(0, 3).TrimEnd();
                                immuSiteCodicePIP = GetRiskCategory(vaccino.CodiceVaccino, info);
                            }
                            if (text4.Length >= 5)
                            {
                                string info2 = text4.Substring(4).PadRight(3).Substring(0, 3).TrimEnd();
                                immuViaCodicePIP = GetRiskCategory(vaccino.CodiceVaccino, info2);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        text2 = vaccino.Lotto;
                        if (!string.IsNullOrEmpty(text2))
                        {
                            // A lot text longer than 14 characters holds the lot number in its
                            // first 14 characters and an expiry after them: a 20-character value
                            // gives the trimmed first 14 as the lot and the trimmed last 6 as the
                            // expiry text.
                            if (vaccino.Lotto.Length > 14)
                            {
                                text2 = vaccino.Lotto?.Substring(0, 14).Trim();
                                text3 = vaccino.Lotto?.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(text3))
                                {
                                    // ParseExact throws when the expiry text does not fit the
                                    // fixed format. The row's catch then sets the result to true
                                    // and skips both the send and the reference store for that
                                    // row.
                                    text3 = DateTime.ParseExact(text3, StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079086478), CultureInfo.InvariantCulture).ToString(StringTable.StringDecoder.sSH5BmdGME(1546645586 ^ 1546642466));
                                }
                            }
                            else
                            {
                                text2 = vaccino.Lotto;
                            }
                        }
                        iPaziente = form.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // Only for female patients is the dose field filled, with the first
                        // character of the vaccine value trimmed. For everyone else it stays
                        // empty.
                        if (iPaziente.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.Femminile)
                        {
                            text = text4;
                            if (text.Length >= 1)
                            {
                                text = text.Substring(0, 1).Trim();
                            }
                        }
                    }
                    // flag5 is always false and is passed as SendVaccination's generateNewID
                    // argument.
                    bool flag5 = false;
                    bool flag6 = false;
                    bool flag7 = false;
                    // A missing site or route gets the default only while the row is sent; the
                    // flags record which fields were filled so they can be emptied again
                    // afterwards.
                    if (string.IsNullOrEmpty(vaccino.SitoInoculo))
                    {
                        flag6 = true;
                        vaccino.SitoInoculo = defaultInjectionSite;
                    }
                    if (string.IsNullOrEmpty(vaccino.ViaDiSomministrazione))
                    {
                        flag7 = true;
                        vaccino.ViaDiSomministrazione = defaultAdministrationRoute;
                    }
                    // Only rows still in state Da_inviare are sent; any other state leaves flag
                    // false, and the row counts as failed below.
                    if (item.StatoVaccino == enStati.Da_inviare)
                    {
                        flag = SendVaccination(item, vaccino, immuSiteCodicePIP, immuViaCodicePIP, text2, text3, iPaziente, flag5, text);
                    }
                    if (item.InErrore || !flag)
                    {
                        result = true;
                    }
                    // Both fields are emptied again before StoreImmunizationReference, so the
                    // stored check data holds the empty values rather than the defaults.
                    if (flag7)
                    {
                        vaccino.ViaDiSomministrazione = string.Empty;
                    }
                    if (flag6)
                    {
                        vaccino.SitoInoculo = string.Empty;
                    }
                    // Runs for every row that got this far, sent or failed, so the attachment also
                    // keeps the failure's error text.
                    StoreImmunizationReference(item, vaccino, dosi, generateNewID, text2);
                }
                catch (Exception)
                {
                    result = true;
                }
                // Reads an optional pause, in milliseconds, to wait between rows. Convert.ToInt16
                // needs an integer no larger than 32767, and this code runs outside the row's try
                // block.
                string value = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringTable.StringDecoder.sSH5BmdGME(-1874732297 << 3 ^ -2112955890), StringTable.StringDecoder.sSH5BmdGME(1546645586 ^ 1546629142));
                if (!string.IsNullOrEmpty(value))
                {
                    Thread.Sleep(Convert.ToInt16(value));
                }
            }
            // Reached after the loop, since every row's failure is caught inside it.
            isSending = false;
            return result;
        }

        /// <summary>
        /// Fills category and subcategory from the riskCategories table. For one fixed code it
        /// overrides the category by the patient's age at vaccination: 60 gives one subcategory, 61
        /// to 64 give another, and other ages keep the table values. Both results are then mapped
        /// through GetRiskCategory with an empty vaccine code. Any exception, such as a null code
        /// key or a missing date, leaves the values as they were at that point.
        /// </summary>
        private void ResolveRiskCategories(Vaccino vaccino, ref string category, ref string subCategory, IPaziente paziente)
        {
            try
            {
                if (riskCategories.ContainsKey(vaccino.CodiceCatRischio))
                {
                    category = riskCategories[vaccino.CodiceCatRischio].Item1;
                    subCategory = riskCategories[vaccino.CodiceCatRischio].Item2;
                }
                if (vaccino.CodiceCatRischio == StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870232570))
                {
                    // GetAge is computed again for each test; with the 60-to-64 range checked
                    // first, an age of 65 or more leaves the table values in place.
                    if (GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60 && GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65)
                    {
                        category = StringTable.StringDecoder.sSH5BmdGME(663155729 ^ 663139473);
                        if (GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60)
                        {
                            subCategory = StringTable.StringDecoder.sSH5BmdGME(~-1073011920 ^ 1072995397);
                        }
                        if (GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60)
                        {
                            subCategory = StringTable.StringDecoder.sSH5BmdGME(-1990394552 ^ -1990410788);
                        }
                    }
                }
                category = GetRiskCategory("", category);
                subCategory = GetRiskCategory("", subCategory);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the patient's JSON attachment, or starts a new one, then either appends an entry
        /// for this vaccine or updates every entry already matching its local id, and finally
        /// writes the whole attachment back. The dosi argument is not read.
        /// </summary>
        private void StoreImmunizationReference(ImmunizationView view, Vaccino vaccino, Tuple<string, string> dosi, bool generateNewID, string lotNumber)
        {
            JsonReference jsonReference = null;
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(form._connectionParams);
            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(view.Paziente.IdMw.IdStr, StringTable.StringDecoder.sSH5BmdGME(unchecked(1157305729 - 1025439778) ^ 131889127), 0, TipoAllegato.cartacea);
            if (allegatoByID != null)
            {
                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                {
                    Error = (sender, args) => args.ErrorContext.Handled = true
                });
            }
            // Both a missing attachment and text that deserializes to null start a new, empty
            // reference.
            if (jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            string text = string.Empty;
            string text2 = string.Empty;
            string empty = string.Empty;
            try
            {
                string text3 = GetVaccineValue(vaccino);
                if (text3.Length >= 2)
                {
                    string info = text3.Substring(1).PadRight(3).Substring(0, 3).TrimEnd();
                    text = GetRiskCategory(vaccino.CodiceVaccino, info);
                }
                if (text3.Length >= 5)
                {
                    string info2 = text3.Substring(4).PadRight(3).Substring(0, 3).TrimEnd();
                    text2 = GetRiskCategory(vaccino.CodiceVaccino, info2);
                }
                // The place marker is set only for vaccines given in an RSA; other places, or no
                // place, give "".
                empty = ((vaccino.Luogo.GetValueOrDefault() == LuogoEsecuzioneVaccino.InRSA) ? StringTable.StringDecoder.sSH5BmdGME(-1704840163 << 3 ^ -753803146) : "");
            }
            catch (Exception)
            {
            }
            // The first store for a vaccine creates its entry with the row's current Id and error
            // text, so a failed first send still leaves an entry with an empty remote id.
            if (jsonReference.Data.FindAll((JsonImmunization d) => d.MwId == vaccino.Id).Count == 0)
            {
                jsonReference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format(StringTable.StringDecoder.sSH5BmdGME(1899132466 ^ 1899116182), vaccino.Gravidanza, empty, vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, text, text2, lotNumber, vaccino.LottoScadenza, vaccino.CodiceCodifa, vaccino.PregressoCovid, vaccino.TamponeCovid),
                    ImmunizationId = view.Id,
                    ImmuDescription = vaccino.Nome + StringTable.StringDecoder.sSH5BmdGME(-1267131714 >> 4 ^ -79189063) + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = view.Errore
                });
            }
            else
            {
                foreach (JsonImmunization item in jsonReference.Data.FindAll((JsonImmunization d) => d.MwId == vaccino.Id))
                {
                    try
                    {
                        // The error is always overwritten, but a remote id is filled in only when
                        // the entry has none yet, so the first id recorded is kept.
                        item.Error = view.Errore;
                        if (string.IsNullOrEmpty(item.ImmunizationId))
                        {
                            item.ImmunizationId = view.Id;
                        }
                        item.MwId = vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }
                    // A row in error stops here, so its stored check data stays as it was.
                    if (view.InErrore)
                    {
                        continue;
                    }
                    // On a deletion (ToBeDeleted set, or generateNewID from the grid's delete) the
                    // entry is marked Deleted, its remote id is cleared and a suffix is added to
                    // its MwId. From then on it no longer matches the vaccine's id, so the next
                    // store adds a fresh entry and LoadVaccinations treats the vaccine as pending
                    // again.
                    if (item.ToBeDeleted | generateNewID)
                    {
                        item.ToBeDeleted = false;
                        item.Deleted = true;
                        item.ImmunizationId = "";
                        item.MwId = item.MwId + StringTable.StringDecoder.sSH5BmdGME(-979569004 << 4 ^ 1506748480);
                        continue;
                    }
                    // For a sent or pending row that is not being deleted, the check data is
                    // rebuilt from the vaccine's current fields.
                    item.ImmuCheckData = string.Format(StringTable.StringDecoder.sSH5BmdGME(-78601357 << 1 ^ -157219262), vaccino.Gravidanza, empty, vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, text, text2, lotNumber, vaccino.LottoScadenza, vaccino.CodiceCodifa, vaccino.PregressoCovid, vaccino.TamponeCovid);
                }
            }
            // Writes back a single attachment with the same fixed id, page and paper type that the
            // readers use, so the patient keeps one reference document; both timestamps are set to
            // now.
            allegatiAdapter.Store(new List<Allegato> { new Allegato
            {
                IdPazienteMw = view.Paziente.IdMw,
                IdMedico = user.IdMw,
                Id = StringTable.StringDecoder.sSH5BmdGME(-1398151926 << 4 ^ -895600104),
                Testo = JsonConvert.SerializeObject(jsonReference),
                DataInserimento = DateTime.Now,
                DataAggiornamento = DateTime.Now,
                Tipo = TipoAllegato.cartacea,
                Pagina = 0,
                Riferimento = StringTable.StringDecoder.sSH5BmdGME(1375196670 >> 6 ^ 21491963)
            } }, false);
        }

        /// <summary>
        /// Sends one vaccination through the service and turns the reply into the row's state.
        /// Success goes through SetInformazioniVaccino, which stores the returned id; failure marks
        /// the row in error and keeps it pending. The lot_exp and generateNewID arguments are not
        /// read here.
        /// </summary>
        private bool SendVaccination(ImmunizationView view, Vaccino vaccino, string immuSiteCodicePIP, string immuViaCodicePIP, string lot_number, string lot_exp, IPaziente paziente, bool generateNewID, string immuDoseReq)
        {
            IUser medico = null;
            try
            {
                // Uses the responsible doctor when one is set, otherwise the prescribing doctor.
                // If the lookup fails, medico stays null, and the next call then throws inside its
                // own try.
                medico = ((IUserAdapter<IUser>)new UserAdapter(form._connectionParams)).GetUserFromId((vaccino.IdMedicoResponsabile ?? vaccino.IdMedico).IdStr);
            }
            catch (Exception)
            {
            }
            object jsonResponse = null;
            try
            {
                // The expiry is taken from vaccino.LottoScadenza and formatted here, not from the
                // text Send split out of the lot; the dose value is the one Send filled only for
                // female patients.
                jsonResponse = InvokeMethod(service, StringTable.StringDecoder.sSH5BmdGME(unchecked(175841855 + 799092055) ^ 974917164), paziente.CodiceFiscale, medico.IdMw.IdStr, paziente.IDTitolare.IdStr, vaccino.CodiceCodifa, vaccino.DataEsecuzione?.ToString(StringTable.StringDecoder.sSH5BmdGME(unchecked(-58988910 - -927524810) ^ 868525360)), vaccino.CodiceIstatLuogoVaccinazione, vaccino.FornitoDaAsl.GetValueOrDefault() ? StringTable.StringDecoder.sSH5BmdGME(2064891189 ^ 2064907691) : StringTable.StringDecoder.sSH5BmdGME(1718180230 ^ 1718163570), immuDoseReq, StringTable.StringDecoder.sSH5BmdGME(unchecked(-2112601524 + -590888610) ^ 1591493428), vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, immuSiteCodicePIP, immuViaCodicePIP, lot_number, vaccino.LottoScadenza?.ToString(StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295396097)), (vaccino.PregressoCovid == StringTable.StringDecoder.sSH5BmdGME(-1874732297 << 3 ^ -2112973232)) ? StringTable.StringDecoder.sSH5BmdGME(772927796 << 6 ^ -2072245010) : vaccino.PregressoCovid, vaccino.TamponeCovid);
            }
            catch (Exception ex)
            {
                // Any failure of the call, including a null doctor, becomes a reply string made of
                // a fixed prefix and the exception message, so it takes the error path below.
                jsonResponse = StringTable.StringDecoder.sSH5BmdGME(737830890 ^ 737807470) + ex.Message;
            }
            string text = string.Empty;
            // When a method on the reply, given one fixed text, returns true, another method on it
            // pulls out a text, which is stripped of two fixed substrings. The reply is then
            // replaced by a fixed text, and the pulled-out text is carried on as the row's
            // message.
            if ((bool)InvokeMethod(jsonResponse, StringTable.StringDecoder.sSH5BmdGME(663155729 ^ 663134089), StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1063730568)) ^ 1063736868)))
            {
                text = (string)InvokeMethod(jsonResponse, StringTable.StringDecoder.sSH5BmdGME(unchecked(-(1153796770)) ^ -1153820398), StringTable.StringDecoder.sSH5BmdGME(1521902716 ^ 1521886598), "");
                text = text.Replace(StringTable.StringDecoder.sSH5BmdGME(~-732874631 ^ 732867544), string.Empty);
                text = text.Replace(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1913579393 - 2055556253) ^ 325822328), string.Empty);
                jsonResponse = StringTable.StringDecoder.sSH5BmdGME(unchecked(2024179548 - 1349190210) ^ 675016656);
            }
            // Success needs the static string check on the reply to return false and the reply not
            // to contain a fixed error marker; the reply itself then becomes the remote id.
            if (!(bool)InvokeStaticMethod(typeof(string), StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250123265), jsonResponse) && !((string)jsonResponse).Contains(StringTable.StringDecoder.sSH5BmdGME(524277083 ^ 524260513)))
            {
                return SetInformazioniVaccino(view, vaccino, (string)jsonResponse, text);
            }
            // The error text is the reply with a fixed marker removed, and it is only shown with a
            // prefix when something is left.
            text = ((string)jsonResponse)?.Replace(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1831562251 + 1195953342) ^ -635625143), "");
            view.Errore = "";
            if (!string.IsNullOrEmpty(text))
            {
                view.Errore = StringTable.StringDecoder.sSH5BmdGME(-1176808982 ^ -1176802312) + text;
            }
            view.InErrore = true;
            view.StatoImg = form.imageList1.Images[2];
            view.DaInviare = true;
            return false;
        }

        /// <summary>
        /// Saves the extra vaccination data locally, including the remote id, then sets the row to
        /// Inviato with image 1, not pending and not in error. It returns true unless the adapter
        /// throws.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino, string info = "")
        {
            IVaccinoAdapter<Vaccino> iVaccinoAdapter = new VaccinoAdapter(form._connectionParams);
            // The intent is the first reason up to its first '|': "A|B" gives "A", and an empty
            // reason list gives "".
            string intentOfVaccination = ((vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "");
            iVaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.sSH5BmdGME(-1368542156 ^ -1368525654) : StringTable.StringDecoder.sSH5BmdGME(-166624653 ^ -166607993), vaccino.PercorsoVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.sSH5BmdGME(1749130929 ^ 1749147183) : StringTable.StringDecoder.sSH5BmdGME(-25150798 << 5 ^ -804841548), idVaccino, intentOfVaccination, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = form.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = info;
            return true;
        }

        /// <summary>
        /// Builds an HTML report of the current rows into htmlPage and returns a name made of a
        /// fixed prefix and a timestamp. Any failure gives empty strings, and the finally block
        /// restores the cursor on every path.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                // An empty list shows a message and returns empty strings before any HTML is
                // built.
                if (immunizations.Count == 0)
                {
                    TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-915300359 >> 1 ^ -457667136), StringTable.StringDecoder.sSH5BmdGME(-910943865 ^ -910926849), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    string text = StringTable.StringDecoder.sSH5BmdGME(-626001613 ^ -626017347);
                    List<string> list = new List<string>();
                    string text2 = StringTable.StringDecoder.sSH5BmdGME(-1360666824 ^ -1360684826) + user.Cognome + StringTable.StringDecoder.sSH5BmdGME(unchecked(-1102362926 + 374596532) ^ -727762894) + user.Nome + StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870234602) + form.dpDataDa.Value.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(-626001613 ^ -626019945) + form.dpDataA.Value.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-166958380)) ^ 166976924) + DateTime.Now.ToShortDateString() + StringTable.StringDecoder.sSH5BmdGME(972996206 << 3 ^ -805979224);
                    foreach (ImmunizationView immunization in immunizations)
                    {
                        bool daInviare = immunization.DaInviare;
                        // Each row becomes one HTML fragment; a pending row shows a fixed
                        // placeholder where a sent row shows its remote Id.
                        list.Add(StringTable.StringDecoder.sSH5BmdGME(-962358807 << 6 ^ -1461439836) + (daInviare ? StringTable.StringDecoder.sSH5BmdGME(unchecked(1821594240 - -1477897538) ^ -995488790) : immunization.Id) + StringTable.StringDecoder.sSH5BmdGME(~1043896393 ^ -1043910834) + immunization.Nome + StringTable.StringDecoder.sSH5BmdGME(-1866504221 ^ -1866518757) + immunization.CodiceFiscale + StringTable.StringDecoder.sSH5BmdGME(unchecked(2024179548 - 1349190210) ^ 675007970) + immunization.NomeVaccino + StringTable.StringDecoder.sSH5BmdGME(-1494859724 ^ -1494873798));
                    }
                    if (list.Count == 0)
                    {
                        TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588143031), StringTable.StringDecoder.sSH5BmdGME(-426536550 ^ -426519582), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }
                    string text3 = StringTable.StringDecoder.sSH5BmdGME(unchecked(1441962354 - -751065430) ^ -2101953554) + immunizations.Count.ToString() + StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183205871);
                    // The fragments are sorted as whole strings, so rows are ordered by the text
                    // that starts each fragment (the placeholder or Id), not by the grid's order.
                    string text4 = list.OrderBy((string o) => o).Aggregate((string a, string b) => a + b);
                    htmlPage = StringTable.StringDecoder.sSH5BmdGME(840567472 ^ 840581202) + text + StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870234830) + text2 + StringTable.StringDecoder.sSH5BmdGME(unchecked(-2112601524 + -590888610) ^ 1591494694) + text4 + StringTable.StringDecoder.sSH5BmdGME(-502491934 << 3 ^ 275049440) + text3 + StringTable.StringDecoder.sSH5BmdGME(-1505157378 ^ -1505143814);
                }
                catch (Exception ex)
                {
                    // The rethrow goes to the outer catch, which empties htmlPage and returns "".
                    throw ex;
                }
                return StringTable.StringDecoder.sSH5BmdGME(2035174542 ^ 2035155370) + DateTime.Now.ToString(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1102362926 + 374596532) ^ -727750716));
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
        /// Asks the service to delete the remote record by the row's Id, also passing the patient's
        /// and user's fiscal codes. Only a boxed true counts as success; a thrown exception marks
        /// the row in error, and any other reply returns false without changing the row.
        /// </summary>
        private bool DeleteVaccination(ImmunizationView view)
        {
            object obj = null;
            try
            {
                obj = InvokeMethod(service, StringTable.StringDecoder.sSH5BmdGME(-1986797557 ^ -1986810517), "", "", view.Id, view.CodiceFiscale, user.CodiceFiscale);
            }
            catch (Exception ex)
            {
                view.StatoImg = form.imageList1.Images[2];
                view.Errore = ex.Message;
                view.InErrore = true;
            }
            if (obj is bool && (bool)obj)
            {
                // On success the row becomes Eliminato and is no longer pending or in error.
                view.StatoVaccino = enStati.Eliminato;
                view.DaInviare = false;
                view.InErrore = false;
                view.Errore = "";
                view.Stato = view.StatoVaccino.ToString();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a change for an already-sent vaccination, identified by the row's Id, and uses the
        /// same success and failure rules as SendVaccination. On success no info text is passed, so
        /// the row's error becomes "".
        /// </summary>
        private bool UpdateVaccination(ImmunizationView v, Vaccino vaccino, string immuSiteCodicePIP, string immuViaCodicePIP, string lot_number, string lot_exp, IPaziente paziente, bool generateNewID, string immuDoseReq)
        {
            object obj = null;
            string empty = string.Empty;
            // For one fixed PregressoCovid value, the swab date is parsed and reformatted. If
            // TryParseExact fails, result stays DateTime.MinValue and that value is formatted
            // anyway.
            if (vaccino.PregressoCovid == StringTable.StringDecoder.sSH5BmdGME(1096039166 ^ 1096055392))
            {
                DateTime.TryParseExact(vaccino.TamponeCovid, StringTable.StringDecoder.sSH5BmdGME(-1791800850 ^ -1791795810), CultureInfo.InvariantCulture, DateTimeStyles.None, out var result);
                empty = result.ToString(StringTable.StringDecoder.sSH5BmdGME(unchecked(-2112601524 + -590888610) ^ 1591493286));
            }
            // The operator code comes from a nation resource; without one it falls back to the
            // user's fiscal code, or "".
            string text = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(StringTable.StringDecoder.sSH5BmdGME(615259211 << 2 ^ -1833927526), StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621178720));
            if (string.IsNullOrEmpty(text))
            {
                text = user.CodiceFiscale ?? "";
            }
            try
            {
                // The site and route lookups sit inside this try, so an unknown key is recorded as
                // the row's error rather than thrown to the caller.
                obj = InvokeMethod(service, StringTable.StringDecoder.sSH5BmdGME(unchecked(1157305729 - 1025439778) ^ 131879115), v.Id, immuSiteCodicePIP?.Replace(StringTable.StringDecoder.sSH5BmdGME(-78601357 << 1 ^ -157189150), ""), immuViaCodicePIP?.Replace(StringTable.StringDecoder.sSH5BmdGME(2064891189 ^ 2064875583), ""), (vaccino.PregressoCovid == StringTable.StringDecoder.sSH5BmdGME(-1494859724 ^ -1494875684)) ? StringTable.StringDecoder.sSH5BmdGME(-295485321 ^ -295501415) : vaccino.PregressoCovid, lot_number, (vaccino.Luogo.GetValueOrDefault() == LuogoEsecuzioneVaccino.InRSA) ? StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295386355) : "", InjectionSiteCodes[vaccino.SitoInoculo], AdministrationRouteCodes[vaccino.ViaDiSomministrazione], immuDoseReq, empty, paziente.CodiceFiscale, vaccino.LottoScadenza.GetValueOrDefault(), text, vaccino.CodiceCodifa, form.username, form.password);
            }
            catch (Exception ex)
            {
                v.StatoImg = form.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }
            if (!(bool)InvokeStaticMethod(typeof(string), StringTable.StringDecoder.sSH5BmdGME(unchecked(-1831562251 + 1195953342) ^ -635610755), obj) && !((string)obj).Contains(StringTable.StringDecoder.sSH5BmdGME(599062585 ^ 599046595)))
            {
                return SetInformazioniVaccino(v, vaccino, (string)obj);
            }
            string text2 = ((string)obj)?.Replace(StringTable.StringDecoder.sSH5BmdGME(-763291634 ^ -763274764), "");
            v.Errore = "";
            if (!string.IsNullOrEmpty(text2))
            {
                v.Errore = StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204993995) + text2;
            }
            v.InErrore = true;
            v.StatoImg = form.imageList1.Images[2];
            v.DaInviare = true;
            return false;
        }

        /// <summary>
        /// Handles a click by the clicked column's lower-cased Name, against three fixed texts: one
        /// shows the detail, one deletes the remote record in single-patient mode, and one opens
        /// the patient.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588145219))
            {
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunizationView = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // Outside single-patient mode, rows with a local record take the detail from it, and
                // site and route are shown through the mapping helpers.
                if (!form.chkEstrai.Checked && immunizationView.Vaccino != null)
                {
                    TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(1096039166 ^ 1096054560) + immunizationView.Vaccino.Nome + StringTable.StringDecoder.sSH5BmdGME(-2141184157 ^ 213804502 ^ -1931593919) + immunizationView.Vaccino.CodiceCodifa + StringTable.StringDecoder.sSH5BmdGME(unchecked(-1102362926 + 374596532) ^ -727751552) + immunizationView.Dato.ToUpper() + StringTable.StringDecoder.sSH5BmdGME(1244546803 ^ 1244530851) + GetInjectionSite(immunizationView.Vaccino).Item2.ToUpper() + StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204997027) + GetAdministrationRoute(immunizationView.Vaccino).Item2.ToUpper() + StringTable.StringDecoder.sSH5BmdGME(~-1073011920 ^ 1073009273), StringTable.StringDecoder.sSH5BmdGME(-962358807 << 6 ^ -1461439244));
                }
                else
                {
                    TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-2042873746 ^ -2042858064) + immunizationView.NomeVaccino + StringTable.StringDecoder.sSH5BmdGME(-166624653 ^ -166622011) + (immunizationView.Dato ?? "").ToUpper() + StringTable.StringDecoder.sSH5BmdGME(-1816930743 << 5 ^ 1987757974), StringTable.StringDecoder.sSH5BmdGME(-1802346730 ^ -1802366558));
                }
            }
            // Deletion is only offered in single-patient mode, and only for rows with a remote Id.
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringTable.StringDecoder.sSH5BmdGME(-166624653 ^ -166605645) && form.chkEstrai.Checked)
            {
                int rowIndex2 = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView selected = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex2].DataBoundItem;
                if (string.IsNullOrEmpty(selected.Id))
                {
                    return;
                }
                if (TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(~1630092244 ^ -1630106909) + selected.Id + StringTable.StringDecoder.sSH5BmdGME(unchecked(175841855 + 799092055) ^ 974946250), StringTable.StringDecoder.sSH5BmdGME(~1043896393 ^ -1043912520), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // After a remote delete succeeds, the patient and the local vaccine are found
                    // if missing (the vaccine by a CodiceInvio equal to the remote Id), the JSON
                    // entry is retired and the local remote id is cleared.
                    if (DeleteVaccination(selected))
                    {
                        IVaccinoAdapter<Vaccino> iVaccinoAdapter = new VaccinoAdapter(form._connectionParams);
                        if (selected.Paziente == null)
                        {
                            IPaziente paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(form._connectionParams)).GetPatientFromCF(user.IdMw.IdStr, selected.CodiceFiscale);
                            selected.Paziente = paziente;
                        }
                        if (selected.Vaccino == null)
                        {
                            List<Vaccino> vaccinoByPatient = iVaccinoAdapter.GetVaccinoByPatient(selected.Paziente.IdMw.IdStr, null, TipoEstrazioneVaccino.Tutti);
                            if (vaccinoByPatient.FindAll((Vaccino v) => v.CodiceInvio == selected.Id).FirstOrDefault() != null)
                            {
                                selected.Vaccino = vaccinoByPatient.FindAll((Vaccino v) => v.CodiceInvio == selected.Id).FirstOrDefault();
                            }
                        }
                        if (selected.Vaccino != null)
                        {
                            // generateNewID true makes StoreImmunizationReference retire the
                            // matching entry, so the vaccine shows as pending again in the next
                            // date-range extraction.
                            StoreImmunizationReference(selected, selected.Vaccino, null, generateNewID: true, "");
                        }
                        try
                        {
                            string intentOfVaccination = ((selected.Vaccino?.MotivoVaccinazione?.Count > 0) ? selected.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "");
                            // Passes "" where SetInformazioniVaccino passes the remote id. When no
                            // local vaccine was found, selected.Vaccino is null here, and the
                            // catch swallows the resulting exception.
                            iVaccinoAdapter.SetInformazioniAggiuntiveVaccino(selected.Vaccino.IdPazienteMw.IdStr, selected.Vaccino.Id, selected.Vaccino.SitoInoculo, selected.Vaccino.ViaDiSomministrazione, selected.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.sSH5BmdGME(-1874732297 << 3 ^ -2112973018) : StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057444905), selected.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? StringTable.StringDecoder.sSH5BmdGME(1618904545 ^ 1618920831) : StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588142207), "", intentOfVaccination, selected.Vaccino.CodicePip, selected.Vaccino.CodiceIstatLuogoVaccinazione, selected.Vaccino.CodiceDistrettoLuogoVaccinazione, selected.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Refreshes after any Yes answer, so a failed delete also shows the row's new
                    // error state.
                    form.dgvExtractedData.Refresh();
                }
            }
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == StringTable.StringDecoder.sSH5BmdGME(-170894351 << 4 ^ 1560670250))
            {
                OpenPatientInMillewin();
            }
        }

        /// <summary>
        /// After confirmation, makes the row's patient the form's selected patient and runs the
        /// extraction again; the patient is looked up by fiscal code first if the row lacks it.
        /// </summary>
        private void SelectPatient()
        {
            int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            if (immunizationView.Paziente == null)
            {
                immunizationView.Paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(form._connectionParams)).GetPatientFromCF(user.IdMw.IdStr, immunizationView.CodiceFiscale);
            }
            if (unchecked(TopMostMessageBox.Show(StringTable.StringDecoder.sSH5BmdGME(-1653987059 ^ -1653991141) + immunizationView.Paziente.Cognome + StringTable.StringDecoder.sSH5BmdGME(615722173 + -361584909 ^ 254132484) + immunizationView.Paziente.Nome + StringTable.StringDecoder.sSH5BmdGME(771822605 >> 4 ^ 48242972), StringTable.StringDecoder.sSH5BmdGME(1260715047 + -1881866393 ^ -621163540), MessageBoxButtons.YesNo)) == DialogResult.Yes)
            {
                form.idPatient = immunizationView.Paziente.IdMw;
                form.radioButton2.Checked = true;
                form.radioButton2.Text = immunizationView.Paziente.Cognome + StringTable.StringDecoder.sSH5BmdGME(-1940078821 ^ -1940083281) + immunizationView.Paziente.Nome;
                // Runs through the form's button handler, so the date-range search now uses the
                // new form.idPatient.
                form.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Maps a stored route to a code and label pair. Six values are recognised: the last two
        /// checked share one pair, and anything else, including null, gets the default pair.
        /// </summary>
        private static Tuple<string, string> GetAdministrationRoute(Vaccino vaccino)
        {
            string viaDiSomministrazione = vaccino.ViaDiSomministrazione;
            if (!(viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057433007)))
            {
                if (!(viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(unchecked(-1913579393 - 2055556253) ^ 325843864)))
                {
                    if (!(viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(738611228 << 3 ^ 1613934690)))
                    {
                        if (!(viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183200079)))
                        {
                            if (viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(-338235742 ^ -338239952) || viaDiSomministrazione == StringTable.StringDecoder.sSH5BmdGME(unchecked(494862345 - -133011110) ^ 627877387))
                            {
                                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1308110602 ^ -1308106290), StringTable.StringDecoder.sSH5BmdGME(-1990394552 ^ -1990407160));
                            }
                            return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-634432085 ^ -634428135), StringTable.StringDecoder.sSH5BmdGME(-2097980681 ^ -2097976755));
                        }
                        return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183199975), StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1063730568)) ^ 1063718050));
                    }
                    return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-2141184157 ^ 213804502 ^ -1931589045), StringTable.StringDecoder.sSH5BmdGME(-498383592 ^ -498371554));
                }
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1317211446 << 4 ^ 399449210), StringTable.StringDecoder.sSH5BmdGME(438980980 ^ 438985110));
            }
            return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-763291634 ^ -763287364), StringTable.StringDecoder.sSH5BmdGME(-1280683036 ^ -1280679074));
        }

        /// <summary>
        /// Matches the injection site against seven values first, then the vaccine code against
        /// three, so a known site wins over the vaccine code. No match gives a pair of empty
        /// strings, which GridCellClick can still upper-case.
        /// </summary>
        private static Tuple<string, string> GetInjectionSite(Vaccino vaccino)
        {
            string sitoInoculo = vaccino.SitoInoculo;
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(1262389225 ^ 1262401215))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-371331785 ^ -371335803), StringTable.StringDecoder.sSH5BmdGME(-1360666824 ^ -1360662850));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(~1248035517 ^ -1248048100))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-72803957 << 3 ^ -582419290), StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1260913478)) ^ 1260925674));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(~-732874631 ^ 732886752))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(1441962354 - -751065430) ^ -2101951982), StringTable.StringDecoder.sSH5BmdGME(1537419340 ^ 1537415554));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(unchecked(615722173 + -361584909) ^ 254141150))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1791800850 ^ -1791788852), StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079073712));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250125497))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-2042873746 ^ -2042885802), StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204991875));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(-1791800850 ^ -1791788912))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(2064891189 ^ 2064879433), StringTable.StringDecoder.sSH5BmdGME(~1248035517 ^ -1248047932));
            }
            if (sitoInoculo == StringTable.StringDecoder.sSH5BmdGME(unchecked(1000031695 - 160050089) ^ 839985794))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295414505), StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-166958380)) ^ 166962346));
            }
            if (vaccino.CodiceVaccino == StringTable.StringDecoder.sSH5BmdGME(772927796 << 6 ^ -2072215668))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1505157378 ^ -1505153536), StringTable.StringDecoder.sSH5BmdGME(1244546803 ^ 1244559199));
            }
            if (vaccino.CodiceVaccino == StringTable.StringDecoder.sSH5BmdGME(1718180230 ^ 1718184722))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1308110602 ^ -1308106684), StringTable.StringDecoder.sSH5BmdGME(242701505 ^ 242705735));
            }
            if (vaccino.CodiceVaccino == StringTable.StringDecoder.sSH5BmdGME(1096039166 ^ 1096026210))
            {
                return new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(-847341173 - 583313857) ^ -1430659208), StringTable.StringDecoder.sSH5BmdGME(~-579014856 ^ 579019073));
            }
            return new Tuple<string, string>("", "");
        }

        /// <summary>
        /// This extractor always works in single-patient retrieve mode, whatever the form's
        /// checkbox says.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// After a send, if no default site is set yet, the site dialog is opened; a choice is
        /// mapped through InjectionSiteNames and the send is started again. Because the default is
        /// then set, the dialog does not come back for this instance. Any exception, such as an
        /// unknown choice, is swallowed.
        /// </summary>
        public void PostSend(bool withErrors)
        {
            try
            {
                // The user is asked for a site only when there is no default yet and some row's
                // error contains the marker text. A null Errore counts as no match.
                if (immunizations != null && immunizations.Count > 0 && string.IsNullOrEmpty(defaultInjectionSite) && immunizations.FindAll((ImmunizationView v) => (v.Errore ?? "").Contains(StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621201404))).Count > 0)
                {
                    // The form is brought forward and pending UI messages are handled before the
                    // modal dialog opens, so the dialog centres over a visible parent.
                    form.BringToFront();
                    form.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    frmInoculo frmInoculo = new frmInoculo();
                    frmInoculo.StartPosition = FormStartPosition.CenterParent;
                    frmInoculo.ShowDialog();
                    if (!string.IsNullOrEmpty(frmInoculo.sitoInoculo))
                    {
                        defaultInjectionSite = InjectionSiteNames[frmInoculo.sitoInoculo];
                        form.btnOk_Click(null, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the list and connection that Init relies on, sets the default route, leaves the
        /// default site empty and builds the risk-category table.
        /// </summary>
        public ImmunizationExtractor()
        {
            immunizations = new List<ImmunizationView>();
            millewin = new DAO.Millewin.Millewin();
            defaultAdministrationRoute = StringTable.StringDecoder.sSH5BmdGME(-962358807 << 6 ^ -1461433806);
            defaultInjectionSite = "";
            Dictionary<string, Tuple<string, string>> dictionary = new Dictionary<string, Tuple<string, string>>();
            // Dictionary.Add throws on a duplicate key, so a repeated code among these 33 entries
            // would make the constructor throw.
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(unchecked(1596223600 + -1886800297) ^ -290559599), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-502491934 << 3 ^ 275048336), StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079086810)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(137943714 ^ 137926082), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204995417), StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1063730568)) ^ 1063744232)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-979569004 << 4 ^ 1506747944), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(1596223600 + -1886800297) ^ -290560441), StringTable.StringDecoder.sSH5BmdGME(-1952088473 ^ -1952108267)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1521902716 ^ 1521888000), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-122588888)) ^ 122605144), StringTable.StringDecoder.sSH5BmdGME(-2051844639 ^ -1096664998 ^ 990978621)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(738611228 << 3 ^ 1613942640), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-2051844639 ^ -1096664998 ^ 990981435), StringTable.StringDecoder.sSH5BmdGME(-1855790174 ^ -1458881001 ^ 946442799)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(772927796 << 6 ^ -2072247644), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(771822605 >> 4 ^ 48255424), StringTable.StringDecoder.sSH5BmdGME(-922949875 ^ 1290735435 ^ -2079086616)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-910943865 ^ -910928321), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1816930743 << 5 ^ 1987742112), StringTable.StringDecoder.sSH5BmdGME(-2042873746 ^ -2042857556)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1837546323 >> 4 ^ 114828409), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870232336), StringTable.StringDecoder.sSH5BmdGME(840567472 ^ 840582502)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(137943714 ^ 137925954), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-166624653 ^ -166608141), StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870235750)));
            unchecked
            {
                dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(223502021 + -2008418906 ^ -1784931425), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-961691069 + -1784935224 ^ 1548324747), StringTable.StringDecoder.sSH5BmdGME(-1653987059 ^ -1653971213)));
            }
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(737830890 ^ 737818594), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-962358807 << 6 ^ -1461441966), StringTable.StringDecoder.sSH5BmdGME(-2051844639 ^ -1096664998 ^ 990978629)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250150355), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-510528081 ^ -626273262 ^ 993685915), StringTable.StringDecoder.sSH5BmdGME(-200188827 ^ -200207461)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(481679145 ^ 481658649), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-347106751 ^ -347094405), StringTable.StringDecoder.sSH5BmdGME(-864258460 ^ -864274022)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1837546323 >> 4 ^ 114834417), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(1157305729 - 1025439778) ^ 131878161), StringTable.StringDecoder.sSH5BmdGME(-78601357 << 1 ^ -157218536)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(789254158 ^ 789266518), unchecked(new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-961691069 + -1784935224 ^ 1548328809), StringTable.StringDecoder.sSH5BmdGME(-(-123347733) ^ 123366635))));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-510528081 ^ -626273262 ^ 993685969), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(738611228 << 3 ^ 1613942934), StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588145781)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-51088162 ^ -51108770), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(441413779 << 2 ^ 1765642950), StringTable.StringDecoder.sSH5BmdGME(-1704840163 << 3 ^ -753799402)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-1176808982 ^ -1176829570), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(771822605 >> 4 ^ 48251358), StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870235762)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1063730568)) ^ 1063742752), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1532300214 ^ -1532320520), StringTable.StringDecoder.sSH5BmdGME(-626001613 ^ -626018611)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(~-792897913 ^ 792918468), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057441275), StringTable.StringDecoder.sSH5BmdGME(-1824531837 >> 3 ^ -228084562)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-72803957 << 3 ^ -582443874), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(1244546803 ^ 1244534497), StringTable.StringDecoder.sSH5BmdGME(242701505 ^ 242686783)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-1176808982 ^ -1176829638), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(1546645586 ^ 1546625160), StringTable.StringDecoder.sSH5BmdGME(-318663267 ^ -318645661)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057441081), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588146533), StringTable.StringDecoder.sSH5BmdGME(1618904545 ^ 1618922015)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(738611228 << 3 ^ 1613942808), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-962358807 << 6 ^ -1461441926), StringTable.StringDecoder.sSH5BmdGME(-1183187909 ^ -1183206459)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204999387), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-72803957 << 3 ^ -582443692), StringTable.StringDecoder.sSH5BmdGME(~250129870 ^ -250143281)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1718180230 ^ 1718159504), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-170894351 << 4 ^ 1560669744), StringTable.StringDecoder.sSH5BmdGME(-510528081 ^ -626273262 ^ 993685059)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(~762126675 ^ -762146938), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(~-732874631 ^ 732862130), StringTable.StringDecoder.sSH5BmdGME(-426536550 ^ -426516892)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(unchecked(-847341173 - 583313857) ^ -1430667532), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1360666824 ^ -1360687504), StringTable.StringDecoder.sSH5BmdGME(-347106751 ^ -347087425)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-860472782 << 5 ^ -1765337326), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057441215), StringTable.StringDecoder.sSH5BmdGME(unchecked(2024179548 - 1349190210) ^ 675007204)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(619226315 >> 2 ^ 154826862), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-498383592 ^ -498395818), StringTable.StringDecoder.sSH5BmdGME(233852313 >> 2 ^ 58481816)));
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(-1308110602 ^ -1308130928), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(unchecked(1260715047 + -1881866393) ^ -621171970), StringTable.StringDecoder.sSH5BmdGME(-347106751 ^ -347087425)));
            unchecked
            {
                dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1069545214 + 908612375 ^ 1978145647), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-847341173 - 583313857 ^ -1430667698), StringTable.StringDecoder.sSH5BmdGME(-1831562251 + 1195953342 ^ -635621555)));
            }
            dictionary.Add(StringTable.StringDecoder.sSH5BmdGME(1521902716 ^ 1521890802), new Tuple<string, string>(StringTable.StringDecoder.sSH5BmdGME(-1155637380 ^ -1155653636), StringTable.StringDecoder.sSH5BmdGME(-1176808982 ^ -1176829838)));
            // The field gets the table only after every entry has been added.
            riskCategories = dictionary;
        }

        /// <summary>
        /// Runs once, before the class is first used; a duplicate key in any initializer would
        /// throw there and leave the type unusable.
        /// </summary>
        static ImmunizationExtractor()
        {
            // Seven site keys, each mapped to the code UpdateVaccination sends for it.
            InjectionSiteCodes = new Dictionary<string, string>
            {
                { StringTable.StringDecoder.sSH5BmdGME(-1874732297 << 3 ^ -2112952594), StringTable.StringDecoder.sSH5BmdGME(-510528081 ^ -626273262 ^ 993685535) },
                { StringTable.StringDecoder.sSH5BmdGME(unchecked(-(-1063730568)) ^ 1063718142), StringTable.StringDecoder.sSH5BmdGME(1262389225 ^ 1262409285) },
                { StringTable.StringDecoder.sSH5BmdGME(-1863515754 ^ -1863503632), StringTable.StringDecoder.sSH5BmdGME(-1940078821 ^ -1940066643) },
                { StringTable.StringDecoder.sSH5BmdGME(663155729 ^ 663143759), StringTable.StringDecoder.sSH5BmdGME(1749130929 ^ 1749143409) },
                { StringTable.StringDecoder.sSH5BmdGME(unchecked(1821594240 - -1477897538) ^ -995488068), StringTable.StringDecoder.sSH5BmdGME(-78601357 << 1 ^ -157214932) },
                { StringTable.StringDecoder.sSH5BmdGME(-1295402605 ^ -1295415043), StringTable.StringDecoder.sSH5BmdGME(-634432085 ^ -634452865) },
                { StringTable.StringDecoder.sSH5BmdGME(1972381117 ^ 1972376857), StringTable.StringDecoder.sSH5BmdGME(unchecked(-1831562251 + 1195953342) ^ -635613161) }
            };
            // Five route keys, each mapped to the code UpdateVaccination sends for it.
            AdministrationRouteCodes = new Dictionary<string, string>
            {
                { StringTable.StringDecoder.sSH5BmdGME(unchecked(-847341173 - 583313857) ^ -1430659152), StringTable.StringDecoder.sSH5BmdGME(-1204979161 ^ -1204991395) },
                { StringTable.StringDecoder.sSH5BmdGME(840567472 ^ 840579778), StringTable.StringDecoder.sSH5BmdGME(unchecked(1157305729 - 1025439778) ^ 131869997) },
                { StringTable.StringDecoder.sSH5BmdGME(1262389225 ^ 1262401379), StringTable.StringDecoder.sSH5BmdGME(~1043896393 ^ -1043909016) },
                { StringTable.StringDecoder.sSH5BmdGME(137943714 ^ 137947680), StringTable.StringDecoder.sSH5BmdGME(-1057428957 ^ -1057440827) },
                { StringTable.StringDecoder.sSH5BmdGME(772927796 << 6 ^ -2072216156), StringTable.StringDecoder.sSH5BmdGME(unchecked(-1014579212 + -1692229225) ^ 1588146277) }
            };
            // Seven dialog choices, each mapped to the site value stored as defaultInjectionSite.
            InjectionSiteNames = new Dictionary<string, string>
            {
                { StringTable.StringDecoder.sSH5BmdGME(-1791800850 ^ -1791788214), StringTable.StringDecoder.sSH5BmdGME(~762126675 ^ -762122246) },
                { StringTable.StringDecoder.sSH5BmdGME(514296085 ^ 514309029), StringTable.StringDecoder.sSH5BmdGME(unchecked(615722173 + -361584909) ^ 254141126) },
                { StringTable.StringDecoder.sSH5BmdGME(~1630092244 ^ -1630079343), StringTable.StringDecoder.sSH5BmdGME(840567472 ^ 840580054) },
                { StringTable.StringDecoder.sSH5BmdGME(-870248848 ^ -870237004), StringTable.StringDecoder.sSH5BmdGME(-915300359 >> 1 ^ -457638238) },
                { StringTable.StringDecoder.sSH5BmdGME(-1855790174 ^ -1458881001 ^ 946466661), StringTable.StringDecoder.sSH5BmdGME(unchecked(1000031695 - 160050089) ^ 839986008) },
                { StringTable.StringDecoder.sSH5BmdGME(unchecked(1000031695 - 160050089) ^ 839985404), StringTable.StringDecoder.sSH5BmdGME(-2141184157 ^ 213804502 ^ -1931588645) },
                { StringTable.StringDecoder.sSH5BmdGME(-1824531837 >> 3 ^ -228078604), StringTable.StringDecoder.sSH5BmdGME(-979569004 << 4 ^ 1506761188) }
            };
        }
    }
}
