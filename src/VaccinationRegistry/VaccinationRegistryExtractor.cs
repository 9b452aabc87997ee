/*
 * Builds and drives a vaccination list on the extractor form. Init checks that the user's fiscal
 * code has a required active project, creates a service client by reflection and opens the
 * millewin session. SetGUI then lays out the grid and hooks the form events. ExtractAndShowData
 * fills the shared immunizations list, bound to the grid through form.source, either from local
 * vaccinations in a date range or from the remote service for one patient. Send passes pending
 * rows to SendVaccination and records each outcome in a per-patient JSON attachment, which
 * LoadVaccinations reads back to set row state. Every service call goes through InvokeByName,
 * which picks a public method by name and by the runtime types of the arguments.
 */
using EyHlL2mmEvdph9DSBi2;
using Beans;
using Beans.Interface;
using Eu.Teltaza.MilleCommons.Utility;
using GkSIiTomQslNNlpBoPd;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using MilleExtractor;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using PYJLdDm8KH3tYqpZPfW;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace VaccinationRegistry
{
    /// <summary>
    /// Keeps one extraction session per instance. The constructor prepares the empty row list, the
    /// connection object and the lookup tables, and the other members work on the form passed to
    /// Init. Rows are ImmunizationView objects. Their flags DaInviare and InErrore and their
    /// StatoVaccino decide what Send, PostSend and the grid handlers do with them.
    /// </summary>
    internal class VaccinationRegistryExtractor : IExtractor
    {
        /// <summary>
        /// Stores the user and the form before any check, so both are set even when Init throws.
        /// The project check runs first, then the service client is created, and only then is the
        /// connection opened with the user's credentials. A failure in either earlier step leaves
        /// the connection unopened. Members that use the form, the user or the service client need
        /// Init to have run.
        /// </summary>
        public void Init(IUser currentUser, frmExtractor extractorForm)
        {
            this.user = currentUser;
            this.form = extractorForm;
            // Membership is an exact Contains on the collection returned for the user's fiscal
            // code. When the required project is missing, Init stops with a plain Exception that
            // carries a constant message.
            bool flag = this.millewin.GetListaProgettiAttivi(currentUser.CodiceFiscale).Contains(((ServiceCodes.UtDosxFQ0N(-1169129828 ^ -1169155116))));
            if (!flag)
            {
                throw new Exception(((ServiceCodes.UtDosxFQ0N(unchecked(1880467785 - 1961910835) ^ -81452446))));
            }
            try
            {
                this.LoadServiceClient();
            }
            catch (Exception ex)
            {
                // Rethrows the loading failure, so Init ends without a service client and without
                // a connection. Every later CallService would otherwise reach CallMember with a
                // null target.
                throw ex;
            }
            // Opens the session with an empty second argument and a null last argument.
            // OnFormClosed and the finalizer both call Disconnetti on this same object.
            this.millewin.Connetti(((ServiceCodes.UtDosxFQ0N(2142512426 << 4 ^ -79536060))), string.Empty, currentUser.Username, currentUser.Password, null);
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the instance, which can be long after the form
        /// has closed. If the form was closed, OnFormClosed has already called Disconnetti, so the
        /// connection object can receive the call twice.
        /// </summary>
        ~VaccinationRegistryExtractor()
        {
            this.millewin.Disconnetti();
        }

        /// <summary>
        /// Loads an assembly from a constant path with Assembly.LoadFrom, finds a type in it by
        /// name and creates it with its public parameterless constructor. If the type is not found,
        /// GetType returns null and Activator.CreateInstance throws ArgumentNullException, which
        /// reaches Init. The object is kept only as object and its methods are reached by name, so
        /// a changed signature shows up only at run time, as MissingMethodException.
        /// </summary>
        private void LoadServiceClient()
        {
            try
            {
                Type type = Assembly.LoadFrom((ServiceCodes.UtDosxFQ0N(509733121 ^ -1132326301 ^ -1562141046))).GetType((ServiceCodes.UtDosxFQ0N(-1437366317 ^ -1437343271)));
                this.serviceClient = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Calls a public instance method of the service client by name. The number and runtime
        /// types of args must fit one overload exactly, because InvokeByName applies no
        /// conversions.
        /// </summary>
        private object CallService(string name, params object[] args)
        {
            return VaccinationRegistryExtractor.CallMember(this.serviceClient, name, args);
        }

        /// <summary>
        /// Searches only public, non-generic instance methods of the target's runtime type. A null
        /// target fails at GetType with NullReferenceException before any search. SendVaccination
        /// also uses this on a service reply, so the target is not always the service client.
        /// </summary>
        private static object CallMember(object target, string name, params object[] args)
        {
            return VaccinationRegistryExtractor.InvokeByName(target, target.GetType(), name, Type.EmptyTypes, args);
        }

        /// <summary>
        /// Same search over public static methods, with typeArguments closing a generic method
        /// before matching. ExtractAndShowData uses it to call a one-type-parameter JsonConvert
        /// method with one type argument.
        /// </summary>
        private static object InvokeStatic(Type type, string name, Type[] typeArguments, params object[] args)
        {
            return VaccinationRegistryExtractor.InvokeByName(null, type, name, typeArguments, args);
        }

        /// <summary>
        /// Returns the result of the first public method that matches the name, the number of
        /// generic type parameters, the parameter count and the runtime type of each argument.
        /// Optional parameters are not filled in, and a params array must be passed as one array
        /// argument. When several overloads fit, the first one returned by GetMethods wins, and
        /// reflection does not guarantee that order.
        /// </summary>
        private static object InvokeByName(object target, Type type, string name, Type[] typeArguments, object[] args)
        {
            // A null target selects static methods and any other target selects instance methods;
            // the two kinds are never searched together.
            BindingFlags flags = BindingFlags.Public | ((target == null) ? BindingFlags.Static : BindingFlags.Instance);
            foreach (MethodInfo method in type.GetMethods(flags))
            {
                // Generic arity must match exactly. With Type.EmptyTypes only non-generic methods
                // pass, and with one type argument only methods that declare one type parameter
                // pass.
                if (method.Name != name || method.GetGenericArguments().Length != typeArguments.Length)
                {
                    continue;
                }
                // MakeGenericMethod throws ArgumentException when the type argument breaks a
                // constraint of the candidate. That exception is not caught here and ends the
                // search.
                MethodInfo candidate = (typeArguments.Length > 0) ? method.MakeGenericMethod(typeArguments) : method;
                ParameterInfo[] parameters = candidate.GetParameters();
                // The parameter count must equal the argument count, so a method with default
                // values needs every argument supplied explicitly.
                if (parameters.Length != args.Length)
                {
                    continue;
                }
                bool fits = true;
                for (int i = 0; i < args.Length && fits; i++)
                {
                    Type parameterType = parameters[i].ParameterType;
                    // A null argument fits any reference type or Nullable<T> parameter, but no
                    // plain value type. A non-null argument must be an instance of the parameter
                    // type. Example: a boxed int fits int or object but not long, and null fits
                    // string or DateTime? but not DateTime. The loop stops at the first argument
                    // that does not fit.
                    fits = (args[i] == null) ? (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) != null) : parameterType.IsInstanceOfType(args[i]);
                }
                if (!fits)
                {
                    continue;
                }
                try
                {
                    // Only the invocation itself is inside this try; a failure while matching or
                    // closing a method escapes directly.
                    return candidate.Invoke(target, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    // Rethrows the inner exception with its original stack trace, so callers catch
                    // the exception type raised by the called method instead of
                    // TargetInvocationException.
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    // Never reached, because Throw always throws. The statement only lets the
                    // catch block end without a return.
                    throw;
                }
            }
            // Raised when no public method fits, for example after an argument type changes and no
            // overload accepts the new type.
            throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Adds eleven columns to the grid and binds each one by DataPropertyName to a property of
        /// the row objects, then hooks the grid and form events and sets the pickers and the title.
        /// It needs the form stored by Init. Calling it twice adds the columns and the handlers
        /// twice. GridCellClick picks its action by comparing the lowercased column Name with
        /// constant texts, so renaming a column here can silently switch off a click action.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(527565363 ^ 527577431)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(-1006585096 ^ -1006597876)));
            dataGridViewColumn.Width = 50;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(2028582026 >> 4 ^ 126789680)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(665105018 ^ 665092584)));
            dataGridViewColumn.Width = 70;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490043883)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(1952752404 << 1 ^ -389456652)));
            dataGridViewColumn.Width = 160;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-1424923011 << 3 ^ 1485504578)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(1027512613 ^ 1027506743)));
            dataGridViewColumn.Width = 120;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(unchecked(-(-1584489500)) ^ 1584486356)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(unchecked(-(1848234475)) ^ -1848238601)));
            dataGridViewColumn.Width = 430;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            // This hidden column binds to the property named by the same text that serves as the
            // first column's Name.
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-1006585096 ^ -1006597876)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(850210760 << 5 ^ 1436929280)));
            dataGridViewColumn.Width = 200;
            dataGridViewColumn.Visible = false;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewImageColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(1533962760 ^ 1533959706)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(-691620838 << 2 ^ 1528489082)));
            dataGridViewColumn.Width = 50;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-8919738 ^ -8925788)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(-149249194 << 3 ^ -1193987502)));
            dataGridViewColumn.Width = 70;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewLinkColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-1193233412 ^ -1193240118)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490037315)));
            dataGridViewColumn.Width = 120;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // The check box column is read-only, so its cells show the bound flag but the user
            // cannot change it in the grid.
            dataGridViewColumn = new DataGridViewCheckBoxColumn();
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-171415538 << 2 ^ -685665264)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(-1424923011 << 3 ^ 1485506518)));
            dataGridViewColumn.Width = 70;
            dataGridViewColumn.ReadOnly = true;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            dataGridViewColumn = new DataGridViewTextBoxColumn();
            // The last, widest column is drawn in red.
            dataGridViewColumn.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            dataGridViewColumn.DataPropertyName = ((ServiceCodes.UtDosxFQ0N(-1193233412 ^ -1193244758)));
            dataGridViewColumn.Name = ((ServiceCodes.UtDosxFQ0N(2142512426 << 4 ^ -79534346)));
            dataGridViewColumn.Width = 450;
            this.form.dgvExtractedData.Columns.Add(dataGridViewColumn);
            // Double clicks go to OnGridCellDoubleClick and closing goes to OnFormClosed. Single
            // clicks are handled by the public GridCellClick, which takes only a column index.
            this.form.dgvExtractedData.CellDoubleClick += this.OnGridCellDoubleClick;
            this.form.FormClosed += this.OnFormClosed;
            // The pickers start at the season start from GetSeasonStart and end at the current
            // time.
            this.form.dpDataDa.Value = this.GetSeasonStart();
            this.form.dpDataA.Value = DateTime.Now;
            this.form.Text = ((ServiceCodes.UtDosxFQ0N(-8919738 ^ -8944886)));
            // The vaccine-type check boxes are unchecked and hidden together with their label, so
            // this extractor offers no type filter.
            this.form.chkZoster.Checked = false;
            this.form.chkCovid.Checked = false;
            this.form.chkZoster.Visible = false;
            this.form.chkCovid.Visible = false;
            this.form.chkInfluenza.Visible = false;
            this.form.chkPneumo.Visible = false;
            this.form.lblVaccino.Visible = false;
            // Cells wrap and rows grow to fit, so long vaccine and error texts show in full.
            this.form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            this.form.msgError = ((ServiceCodes.UtDosxFQ0N(319087903 >> 4 ^ 19944091)));
            // Shown is hooked last. OnFormShown starts an extraction, and possibly a send, as soon
            // as the form appears.
            this.form.Shown += this.OnFormShown;
        }

        /// <summary>
        /// Returns 1 September of the current season. In months 9 to 12 that is in the current
        /// year, and in months 1 to 8 in the previous year. Example: in month 3 of year Y the
        /// result is 1 September of Y-1, and in month 9 of year Y it is 1 September of Y.
        /// </summary>
        private DateTime GetSeasonStart()
        {
            return new DateTime((DateTime.Now.Month > 8) ? DateTime.Now.Year : DateTime.Now.Year - 1, 9, 1);
        }

        /// <summary>
        /// Runs an extraction as soon as the form is shown, with null sender and arguments. It then
        /// presses OK when at least one row is pending and not in error. Rows that are pending but
        /// already flagged InErrore do not start a send by themselves.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            this.form.btnEstrai_Click(null, null);
            List<ImmunizationView> list = this.immunizations;
            if (list != null)
            {
                bool flag = list.FindAll((ImmunizationView l) => l.DaInviare && !l.InErrore).Count > 0;
                if (flag)
                {
                    this.form.btnOk_Click(null, null);
                }
            }
        }

        /// <summary>
        /// FormClosed runs after the form has closed, so both messages only inform. One is shown
        /// when a send is still running, otherwise the other when rows are still pending, deletion
        /// rows included. The connection is then closed in either case.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.isSending)
            {
                TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(1262166478 >> 3 ^ 157765799))), ((ServiceCodes.UtDosxFQ0N(-1583961467 ^ -1583952895))), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (this.immunizations.FindAll((ImmunizationView l) => l.DaInviare).Count > 0)
            {
                TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(-1408363862 ^ -1408338888))), ((ServiceCodes.UtDosxFQ0N(1027512613 ^ 1027538849))), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            if (this.millewin != null)
            {
                this.millewin.Disconnetti();
            }
        }

        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // The patient selection opens only when three things hold: a running process name
            // contains a constant text, a connection object exists, and the click is on a data
            // row. The header row has RowIndex -1.
            bool flag = VaccinationRegistryExtractor.IsProcessRunning(((ServiceCodes.UtDosxFQ0N(-1617548475 ^ -1617552303)))) && this.millewin != null && e.RowIndex >= 0;
            if (flag)
            {
                this.ConfirmPatientSelection();
            }
        }

        /// <summary>
        /// Opens the selected row's patient through the connection. The row comes from the first
        /// selected cell, not from the cell that was clicked. A row without a loaded patient is
        /// looked up by fiscal code under the current doctor, and the result is cached on the row
        /// for later clicks.
        /// </summary>
        private void OpenPatientInMillewin()
        {
            int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            bool flag = immunizationView.Paziente == null;
            if (flag)
            {
                immunizationView.Paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(this.form._connectionParams)).GetPatientFromCF(this.user.IdMw.IdStr, immunizationView.CodiceFiscale);
            }
            string idStr = immunizationView.Paziente.IdMw.IdStr;
            // An empty id means no usable local patient id. A message is shown and nothing is
            // opened.
            bool flag2 = string.IsNullOrWhiteSpace(idStr);
            if (flag2)
            {
                TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(1784860798 << 2 ^ -1450480952))) + Environment.NewLine + Environment.NewLine + ((ServiceCodes.UtDosxFQ0N(unchecked(-(1848234475)) ^ -1848244881))), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                // The form is minimized before the switch and is not restored afterwards, even
                // when an error message follows.
                this.form.WindowState = FormWindowState.Minimized;
                // A result of 0 and a result of -1 each show their own message; any other result
                // shows nothing.
                int num = this.millewin.SetCurrentPatient(new IdMwPatient(idStr), ((ServiceCodes.UtDosxFQ0N(706432976 ^ 706443512))));
                bool flag3 = num == 0;
                if (flag3)
                {
                    TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(1573301716 ^ 1573296868))) + Environment.NewLine + Environment.NewLine + ((ServiceCodes.UtDosxFQ0N(-1152509743 ^ 604268082 ^ -1622521477))), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    bool flag4 = num == -1;
                    if (flag4)
                    {
                        TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(-1398294907 >> 3 ^ -174800416))) + Environment.NewLine + Environment.NewLine + ((ServiceCodes.UtDosxFQ0N(-1583961467 ^ -1583967717))), this.form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match against every running process name. Example: the search
        /// text "edit" matches a process named "TextEditor". An empty search text matches the first
        /// process listed. ToLower uses the current culture.
        /// </summary>
        internal static bool IsProcessRunning(string processName)
        {
            foreach (Process process in Process.GetProcesses())
            {
                bool flag = process.ProcessName.ToLower().Contains(processName.ToLower());
                if (flag)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the row list in one of two modes, chosen by chkEstrai. Unchecked gives the
        /// local date-range mode: local vaccinations between the two dates for form.idPatient, plus
        /// deletion rows read from stored attachments. Checked gives the remote record of the
        /// patient in form.idPatient, fetched through the service. Either way the list is then
        /// sorted, rebound to the grid and counted in the totals label.
        /// </summary>
        public void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo, bool reload = true)
        {
            // An unchecked chkEstrai selects the local date-range mode. Both dates must then have
            // values, or .Value throws InvalidOperationException.
            bool flag = !this.form.chkEstrai.Checked;
            if (flag)
            {
                DateTime value = dateFrom.Value;
                int year = value.Year;
                value = dateFrom.Value;
                int month = value.Month;
                value = dateFrom.Value;
                // Both dates are rebuilt from year, month and day only, which drops the time of
                // day. Example: a dateTo taken at 15:30 becomes midnight of the same day, and
                // dateFrom likewise starts at midnight.
                DateTime dateTime = new DateTime(year, month, value.Day);
                value = dateTo.Value;
                int year2 = value.Year;
                value = dateTo.Value;
                int month2 = value.Month;
                value = dateTo.Value;
                DateTime dateTime2 = new DateTime(year2, month2, value.Day);
                // A new collector is created for each extraction and kept in the collector field.
                // LoadVaccinations turns its data into rows.
                this.collector = new VaccinationCollector();
                this.collector.LoadData(this.form.idPatient, this.user, dateTime, dateTime2);
                this.LoadVaccinations(this.collector);
                using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.form._connectionParams))
                {
                    // Each returned string is used below both as the patient id for the attachment
                    // lookup and as the id passed to GetPatientFromId.
                    List<string> allegatiVaccinazioni = milleDbStorage.GetAllegatiVaccinazioni(this.user.IdMw.IdStr, ((ServiceCodes.UtDosxFQ0N(540274411 ^ 1864887646 ^ 1326738337))));
                    foreach (string text in allegatiVaccinazioni)
                    {
                        JsonReference jsonReference = null;
                        IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
                        Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(text, ((ServiceCodes.UtDosxFQ0N(-1906193525 ^ -1906203745))), 0, TipoAllegato.VaccinazioneEseguita);
                        bool flag2 = allegatoByID != null;
                        if (flag2)
                        {
                            // The error handler marks every deserialization error as handled.
                            // Malformed text therefore yields a partly filled object or null
                            // instead of an exception, and a null result skips that patient.
                            jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                            {
                                Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                {
                                    ev.ErrorContext.Handled = true;
                                }
                            });
                        }
                        if (jsonReference == null)
                        {
                            continue;
                        }
                        // Only entries flagged ToBeDeleted that still carry an ImmunizationId
                        // become rows. StoreImmunizationAttachment clears that flag and that id
                        // once it records a deletion, so processed entries drop out here.
                        IEnumerable<JsonImmunization> enumerable = jsonReference.Data.FindAll((JsonImmunization d) => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId));
                        foreach (JsonImmunization jsonImmunization in enumerable)
                        {
                            // The patient is loaded again for each entry, always with the same id.
                            IPaziente patientFromId = this.form.GetPatientAdapter().GetPatientFromId(text);
                            // A deletion row has no Vaccino, today's date, StatoVaccino
                            // Da_eliminare and DaInviare true. Send skips it because it needs a
                            // Vaccino, but OnFormShown and OnFormClosed still count it as pending.
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = this.form.imageList1.Images[3],
                                DataVaccino = DateTime.Now.ToShortDateString(),
                                Dettaglio = null,
                                Nome = patientFromId.Cognome + ((ServiceCodes.UtDosxFQ0N(-360059438 >> 2 ^ -90019392))) + patientFromId.Nome,
                                CodiceFiscale = patientFromId.CodiceFiscale,
                                NomeVaccino = jsonImmunization.ImmuDescription,
                                Id = jsonImmunization.ImmunizationId,
                                Stato = ((ServiceCodes.UtDosxFQ0N(-435130277 ^ -435140129))),
                                DaInviare = true,
                                Elimina = this.form.imageList1.Images[14],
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
                // Remote mode clears the binding source and the list, then reattaches the grid, so
                // rows from an earlier extraction never mix with the new reply.
                this.form.source.Clear();
                this.form.source.ResumeBinding();
                this.immunizations.Clear();
                this.form.dgvExtractedData.DataSource = this.form.source;
                IPaziente patientFromId2 = this.form.GetPatientAdapter().GetPatientFromId(this.form.idPatient.IdStr);
                // The service receives four string arguments: the patient's fiscal code, the
                // user's fiscal code twice and an empty string. The chosen overload must therefore
                // take four parameters that accept strings.
                object variable = this.CallService(ServiceCodes.UtDosxFQ0N(-64955294 ^ -64952894), patientFromId2.CodiceFiscale, this.user.CodiceFiscale, this.user.CodiceFiscale, "");
                // A static bool method of string, found by name, tests the reply. Only when it
                // returns false is the reply deserialized; otherwise the list stays empty.
                bool flag3 = !(bool)VaccinationRegistryExtractor.InvokeStatic(typeof(string), ServiceCodes.UtDosxFQ0N(323416042 << 6 ^ -776223922), Type.EmptyTypes, variable);
                if (flag3)
                {
                    // Deserializes through a JsonConvert method with one type argument. The two
                    // arguments, the reply and a JsonSerializerSettings, select the overload with
                    // those two parameter types. Null values in the reply are skipped instead of
                    // being assigned.
                    DatiVaccinaliExportCalsavio datiVaccinaliExportCalsavio = (DatiVaccinaliExportCalsavio)VaccinationRegistryExtractor.InvokeStatic(typeof(JsonConvert), ServiceCodes.UtDosxFQ0N(2032551109 ^ 2032565545), new Type[] { typeof(DatiVaccinaliExportCalsavio) }, variable, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    // Each remote record becomes one row marked as already sent, with DaInviare
                    // and InErrore both false, so Send never sends these rows. An exception on one
                    // record is swallowed and only that record is left out.
                    foreach (DatiVaccinaliCalsavio datiVaccinaliCalsavio in datiVaccinaliExportCalsavio.DatiVaccinali)
                    {
                        try
                        {
                            // DoEvents lets the form repaint and handle input between records. It
                            // also lets other event handlers run in the middle of this loop.
                            Application.DoEvents();
                            bool flag4 = false;
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = this.form.imageList1.Images[1],
                                DataVaccino = datiVaccinaliCalsavio.DataEffettuazione,
                                Dettaglio = this.form.imageList1.Images[4],
                                Nome = patientFromId2.Cognome + ((ServiceCodes.UtDosxFQ0N(~-1617638746 ^ 1617635309))) + patientFromId2.Nome,
                                CodiceFiscale = patientFromId2.CodiceFiscale,
                                NomeVaccino = datiVaccinaliCalsavio.Vaccinazioni?[0]?.DescrizioneVaccinazione + ((ServiceCodes.UtDosxFQ0N(323416042 << 6 ^ -776224622))) + datiVaccinaliCalsavio.DescrizioneNomeCommerciale + ((ServiceCodes.UtDosxFQ0N(323416042 << 6 ^ -776224612))) + datiVaccinaliCalsavio.CodiceLotto,
                                Dato = "",
                                Id = datiVaccinaliCalsavio.IdAssociazione,
                                Stato = ((ServiceCodes.UtDosxFQ0N(9224521 ^ 9239399))),
                                DaInviare = false,
                                Elimina = this.form.imageList1.Images[14],
                                InErrore = flag4
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // Sort order: rows in error first, then rows to update, then pending rows, then by
            // fiscal code, then by date, with unreadable dates last. Under descending, true sorts
            // before false. Example: an error row of patient B comes before a pending row of
            // patient A. The sort builds a new list, so the binding source is pointed at it again
            // below.
            this.immunizations = (from ord in this.immunizations
                                  orderby ord.InErrore descending, ord.StatoVaccino == enStati.Da_aggiornare descending, ord.DaInviare descending, ord.CodiceFiscale, VaccinationRegistryExtractor.ParseVaccineDate(ord)
                                  select ord).ToList<ImmunizationView>();
            this.form.source.DataSource = this.immunizations;
            // Send and print are enabled whenever any row exists, even when none is pending.
            this.form.btnSend.Enabled = (this.immunizations.Count > 0);
            // The three format arguments are, in order, the total row count, the count of rows not
            // pending and the count of pending rows.
            this.form.lblTotali.Text = string.Format(((ServiceCodes.UtDosxFQ0N(-922664903 ^ -922649991))), this.immunizations.Count().ToString(), this.immunizations.Count((ImmunizationView v) => !v.DaInviare), this.immunizations.Count((ImmunizationView v) => v.DaInviare));
            this.form.btnStampa.Enabled = (this.immunizations.Count > 0);
        }

        /// <summary>
        /// Parses the row's date text with the current culture, the same culture ToShortDateString
        /// used to write it. Text that does not parse gives DateTime.MaxValue, which sorts the row
        /// last among rows with the same fiscal code.
        /// </summary>
        private static DateTime ParseVaccineDate(ImmunizationView ord)
        {
            DateTime result;
            if (!DateTime.TryParse(ord.DataVaccino, out result))
            {
                return DateTime.MaxValue;
            }
            return result;
        }

        /// <summary>
        /// Turns the collector's data into rows. Only items that are List&lt;Vaccino&gt; are read;
        /// any other item is ignored. For each vaccination it loads the patient, two risk
        /// descriptions cut from the stored cart value and the patient's attachment entry, then
        /// derives the row state. An exception on one vaccination is swallowed and only that
        /// vaccination is left out.
        /// </summary>
        private void LoadVaccinations(RecordCollectorBase c)
        {
            // Resets the source, the list and the grid binding, so the list holds only this
            // extraction's rows.
            this.form.source.Clear();
            this.form.source.ResumeBinding();
            this.immunizations.Clear();
            this.form.dgvExtractedData.DataSource = this.form.source;
            foreach (object obj in c.GetData())
            {
                bool flag = !(obj is List<Vaccino>);
                if (!flag)
                {
                    foreach (Vaccino vaccino in ((List<Vaccino>)obj))
                    {
                        try
                        {
                            // num selects the status image for Inviato rows. It stays 0, so those
                            // rows use the first image of the list.
                            int num = 0;
                            string idStr = vaccino.IdPazienteMw.IdStr;
                            IPaziente paziente = this.form.GetPatientAdapter().GetPatientFromId(idStr);
                            string empty2 = this.GetVaccineCartValue(vaccino);
                            string text = string.Empty;
                            string text2 = string.Empty;
                            // Both descriptions share one catch. A failure in the first lookup
                            // also skips the second, and both then stay empty.
                            try
                            {
                                bool flag2 = empty2.Length >= 2;
                                if (flag2)
                                {
                                    // Positions 1 to 3 of the cart value give the first risk code,
                                    // and positions 4 to 6 give the second. Padding keeps short
                                    // values from throwing. Example: "XAB CD" gives "AB" and "CD".
                                    // "XA" gives "A" and no second code, because its length is
                                    // under 5. Position 0 is not read here; Send uses it for
                                    // female patients.
                                    string text3 = empty2.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    text = this.GetRiskDescription(vaccino.CodiceVaccino, text3, ((ServiceCodes.UtDosxFQ0N(unchecked(878758615 + 470766753) ^ 1349547870))));
                                }
                                bool flag4 = empty2.Length >= 5;
                                if (flag4)
                                {
                                    string text9 = empty2.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    text2 = this.GetRiskDescription(vaccino.CodiceVaccino, text9, ((ServiceCodes.UtDosxFQ0N(9224521 ^ 9218427))));
                                }
                            }
                            catch (Exception)
                            {
                            }
                            bool flag8 = false;
                            JsonReference jsonReference = null;
                            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
                            // The attachment is read once per vaccination, so a patient with
                            // several vaccinations is read several times.
                            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(paziente.IdMw.IdStr, ((ServiceCodes.UtDosxFQ0N(~1071291410 ^ -1071313927))), 0, TipoAllegato.VaccinazioneEseguita);
                            bool flag11 = allegatoByID != null;
                            if (flag11)
                            {
                                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                                {
                                    Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                                    {
                                        ev.ErrorContext.Handled = true;
                                    }
                                });
                            }

                            // LastOrDefault takes the latest entry stored for this vaccination's
                            // id. An entry whose MwId received the deletion suffix no longer
                            // matches.
                            JsonImmunization jsonImmunization = ((jsonReference != null) ? jsonReference.Data : null)?.LastOrDefault((JsonImmunization d) => d.MwId == vaccino.Id);
                            // State rule: when neither the attachment entry nor the vaccination
                            // has a remote id, the row is Inviato; otherwise it is Da_aggiornare.
                            // Since flag12 is true exactly when the state is Da_aggiornare,
                            // DaInviare ends up true only for Inviato rows. Example: an empty
                            // IdEsterno and no entry give Inviato with DaInviare true, while a set
                            // IdEsterno gives Da_aggiornare with DaInviare false.
                            enStati stato = ((string.IsNullOrEmpty(jsonImmunization?.ImmunizationId)) && (string.IsNullOrEmpty(vaccino.IdEsterno))) ? enStati.Inviato : enStati.Da_aggiornare;
                            bool flag12 = (!string.IsNullOrEmpty(jsonImmunization?.ImmunizationId)) || (!string.IsNullOrEmpty(vaccino.IdEsterno));
                            bool flag13 = !(flag12 && stato == enStati.Da_aggiornare);
                            string text10 = jsonImmunization?.Error;
                            string text11 = stato.ToString();
                            bool flag14 = !flag13;
                            // For rows with a remote id, the stored error is kept only when
                            // IdEsterno equals a constant marker; any other value clears it.
                            if (flag14)
                            {
                                flag8 = false;
                                // A null vaccino.IdEsterno counts as different from the marker.
                                bool flag15 = !string.Equals(vaccino.IdEsterno, ((ServiceCodes.UtDosxFQ0N(-1006585096 ^ -1006579004))));
                                if (flag15)
                                {
                                    text10 = string.Empty;
                                }
                            }
                            // InErrore is always false for rows built here; only SendVaccination,
                            // SendVaccinationRecord or DeleteVaccination set it later. A
                            // vaccination without DataEsecuzione throws on .Value, and the catch
                            // leaves that row out. When the stored error ends with a constant
                            // suffix, its last two characters are dropped, and a null error
                            // becomes empty.
                            this.immunizations.Add(new ImmunizationView
                            {
                                StatoImg = ((stato == enStati.Inviato) ? this.form.imageList1.Images[num] : this.form.imageList1.Images[1]),
                                DataVaccino = vaccino.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = this.form.imageList1.Images[4],
                                Nome = paziente.Cognome + ((ServiceCodes.UtDosxFQ0N(1319365021 << 3 ^ 1964990044))) + paziente.Nome,
                                CodiceFiscale = paziente.CodiceFiscale,
                                NomeVaccino = vaccino.Nome + ((ServiceCodes.UtDosxFQ0N(unchecked(-1524803906 - 1237451291) ^ 1532718769))) + vaccino.Descrizione + ((ServiceCodes.UtDosxFQ0N(-922664903 ^ -922650075))) + vaccino.Lotto,
                                Dato = text2 + ((ServiceCodes.UtDosxFQ0N(523723033 ^ 523721483))) + text,
                                Id = vaccino.IdEsterno,
                                Stato = text11,
                                DaInviare = flag13,
                                Elimina = this.form.imageList1.Images[14],
                                InErrore = flag8,
                                Errore = ((text10?.EndsWith((ServiceCodes.UtDosxFQ0N(1674962546 >> 5 ^ 52339077))) == true) ? text10.Substring(0, text10.Length - 2) : (text10 ?? string.Empty)),
                                StatoVaccino = stato,
                                Vaccino = vaccino,
                                Paziente = paziente
                            });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns one constant code for one contract type and another constant code for every
        /// other type.
        /// </summary>
        private string GetContractCode()
        {
            bool flag = this.user.Contratto == Eu.Teltaza.MilleCommons.Beans.TipoContratto.MedicoCaritasDiocesana;
            string result;
            if (flag)
            {
                result = ((ServiceCodes.UtDosxFQ0N(850210760 << 5 ^ 1436926932)));
            }
            else
            {
                result = ((ServiceCodes.UtDosxFQ0N(859665710 ^ 859656180)));
            }
            return result;
        }

        /// <summary>
        /// Opens a storage connection for each lookup and disposes of it when done. A caller that
        /// loops therefore opens one connection per call. The vaccine code, the risk code, a
        /// constant text and the risk type are passed on as given; GetRiskCategories passes an
        /// empty vaccine code.
        /// </summary>
        private string GetRiskDescription(string vaccineCode, string riskCode, string riskType)
        {
            string rischioVaccino;
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(this.form._connectionParams))
            {
                rischioVaccino = milleDbStorage.GetRischioVaccino(vaccineCode, riskCode, ((ServiceCodes.UtDosxFQ0N(1331071091 ^ 421796382 ^ 1450375687))), riskType);
            }
            return rischioVaccino;
        }

        /// <summary>
        /// Returns the valore of the first cart row stored for this vaccination's Id, or an empty
        /// string when there is no row. Every caller checks the length before cutting codes out of
        /// the value, so an empty value gives no risk descriptions.
        /// </summary>
        public string GetVaccineCartValue(Vaccino vaccino)
        {
            MilleDbStorage milleDbStorage = new MilleDbStorage(this.form._connectionParams);
            // GetValoreFromId receives the storage instance, two constant texts, two empty strings
            // and the vaccination Id.
            List<cart_virtual> valoreFromId = new CartVirtualAdapter(this.form._connectionParams).GetValoreFromId(milleDbStorage, ((ServiceCodes.UtDosxFQ0N(478830071 << 2 ^ 1915297704))), ((ServiceCodes.UtDosxFQ0N(871304247 ^ 871326897))), "", vaccino.Id, "");
            bool flag = valoreFromId.Count > 0;
            string result;
            if (flag)
            {
                result = valoreFromId[0].valore;
            }
            else
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Counts whole years between the two dates: the year difference, minus one when the day of
        /// year of date comes before that of birthDate. Example: for a birth on day 200 of year Y,
        /// day 150 of year Y+60 gives 59, and day 200 or later of that year gives 60.
        /// </summary>
        private static int GetAge(DateTime birthDate, DateTime date)
        {
            int num = 0;
            num = date.Year - birthDate.Year;
            bool flag = date.DayOfYear < birthDate.DayOfYear;
            if (flag)
            {
                num--;
            }
            return num;
        }

        /// <summary>
        /// Sends every pending local vaccination. It returns true when at least one row failed, was
        /// skipped or threw, and false when every attempted row was sent. It first re-extracts with
        /// the current picker dates and swallows any failure, so on success the rows reflect the
        /// current data. isSending stays true for the whole loop so that OnFormClosed can warn.
        /// </summary>
        public bool Send()
        {
            try
            {
                this.ExtractAndShowData(new DateTime?(this.form.dpDataDa.Value), new DateTime?(this.form.dpDataA.Value), true);
            }
            catch (Exception)
            {
            }
            bool result = false;
            this.isSending = true;
            // FindAll takes a snapshot, so status changes made while sending do not add or remove
            // rows from this loop. Rows to delete have no local vaccination: not sent here.
            foreach (ImmunizationView immunizationView in this.immunizations.FindAll((ImmunizationView l) => l.DaInviare && l.Vaccino != null))
            {
                try
                {
                    Application.DoEvents();
                    Vaccino vaccino = null;
                    string empty = string.Empty;
                    string empty2 = string.Empty;
                    string empty3 = string.Empty;
                    string empty4 = string.Empty;
                    string empty5 = string.Empty;
                    string empty6 = string.Empty;
                    IPaziente ipaziente = null;
                    // The tuple is passed on unchanged to StoreImmunizationAttachment.
                    Tuple<string, string> tuple = new Tuple<string, string>("", (ServiceCodes.UtDosxFQ0N(-1169129828 ^ -1169144778)));
                    bool flag = immunizationView.Vaccino != null;
                    if (flag)
                    {
                        vaccino = immunizationView.Vaccino;
                        // Same cart parsing as in LoadVaccinations: positions 1 to 3 feed the
                        // first description and positions 4 to 6 the second. A failed lookup
                        // leaves the description empty.
                        empty6 = this.GetVaccineCartValue(vaccino);
                        try
                        {
                            bool flag2 = empty6.Length >= 2;
                            if (flag2)
                            {
                                string text = empty6.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                empty = this.GetRiskDescription(vaccino.CodiceVaccino, text, ((ServiceCodes.UtDosxFQ0N(-540847496 ^ -540853666))));
                            }
                            bool flag5 = empty6.Length >= 5;
                            if (flag5)
                            {
                                string text5 = empty6.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                empty2 = this.GetRiskDescription(vaccino.CodiceVaccino, text5, ((ServiceCodes.UtDosxFQ0N(2022709816 ^ 2022732298))));
                            }
                        }
                        catch (Exception)
                        {
                        }
                        // Lot split: a Lotto of up to 14 characters is the lot as it is. A longer
                        // one gives its first 14 characters, trimmed, as the lot, and the rest,
                        // trimmed, as an expiry text. That text is parsed with one constant format
                        // and rewritten in another. Example: a 20-character Lotto gives a
                        // 14-character lot and a 6-character expiry text. A text that does not
                        // match the format makes ParseExact throw, and the row counts as failed.
                        empty4 = vaccino.Lotto;
                        bool flag7 = !string.IsNullOrEmpty(empty4);
                        if (flag7)
                        {
                            bool flag8 = vaccino.Lotto.Length > 14;
                            if (flag8)
                            {
                                empty4 = vaccino.Lotto.Substring(0, 14).Trim();
                                empty5 = vaccino.Lotto.Substring(14).Trim();
                                bool flag9 = !string.IsNullOrEmpty(empty5);
                                if (flag9)
                                {
                                    empty5 = DateTime.ParseExact(empty5, ((ServiceCodes.UtDosxFQ0N(-1055410126 ^ -1055393786))), CultureInfo.InvariantCulture).ToString(((ServiceCodes.UtDosxFQ0N(-1959562321 ^ -1959565345))));
                                }
                            }
                            else
                            {
                                empty4 = vaccino.Lotto;
                            }
                        }
                        // The patient is loaded again from the vaccination's own patient id rather
                        // than taken from the row.
                        ipaziente = this.form.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // Only for female patients does the first character of the cart value
                        // become the meseGravidanza argument; for other patients it stays empty.
                        // Example: the cart value "3AB" gives "3".
                        bool flag10 = ipaziente.Sesso == Eu.Teltaza.MilleCommons.Beans.Sesso.Femmina;
                        if (flag10)
                        {
                            empty3 = empty6;
                            bool flag11 = empty3.Length >= 1;
                            if (flag11)
                            {
                                empty3 = empty3.Substring(0, 1).Trim();
                            }
                        }
                    }
                    // flag12 records a successful send and flag13 is the toDelete argument, which
                    // stays false. flag14 and flag15 remember whether a default site or a default
                    // route was filled in.
                    bool flag12 = false;
                    bool flag13 = false;
                    bool flag14 = false;
                    bool flag15 = false;
                    // vaccino is null when the row has no local vaccination. This line then
                    // throws, and the row counts as failed.
                    bool flag16 = string.IsNullOrEmpty(vaccino.SitoInoculo);
                    if (flag16)
                    {
                        flag14 = true;
                        // A missing site or route is filled from defaultSite or defaultRoute for
                        // the send. defaultSite stays empty until PostSend sets it from the user's
                        // choice, so before that the site remains empty.
                        vaccino.SitoInoculo = this.defaultSite;
                    }
                    bool flag17 = string.IsNullOrEmpty(vaccino.ViaDiSomministrazione);
                    if (flag17)
                    {
                        flag15 = true;
                        vaccino.ViaDiSomministrazione = this.defaultRoute;
                    }
                    // Only rows still in Inviato state are sent. Rows that are Da_aggiornare skip
                    // the call, but they still count as failed because flag12 stays false.
                    bool flag18 = immunizationView.StatoVaccino == enStati.Inviato;
                    if (flag18)
                    {
                        flag12 = this.SendVaccination(immunizationView, vaccino, empty, empty2, empty4, empty5, ipaziente, flag13, empty3);
                    }
                    // A row counts as failed when it is in error after the attempt or was not
                    // sent. A single failure makes the whole result true.
                    bool flag19 = immunizationView.InErrore || !flag12;
                    if (flag19)
                    {
                        result = true;
                    }
                    // The defaults are removed from the in-memory vaccination before the
                    // attachment is written, so ImmuCheckData records an empty site or route.
                    // During a successful send, SetInformazioniVaccino has already stored the
                    // defaulted values locally.
                    bool flag20 = flag15;
                    if (flag20)
                    {
                        vaccino.ViaDiSomministrazione = string.Empty;
                    }
                    bool flag21 = flag14;
                    if (flag21)
                    {
                        vaccino.SitoInoculo = string.Empty;
                    }
                    // The attachment is written for every row that gets this far, sent or not, so
                    // its stored error follows the row's Errore.
                    this.StoreImmunizationAttachment(immunizationView, vaccino, tuple, false, empty4);
                }
                catch (Exception)
                {
                    result = true;
                }
                // A pause in milliseconds is read from a configured resource after each row,
                // whether the row succeeded or not. The value must fit Int16, so the longest pause
                // is 32767 ms.
                string text7 = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(((ServiceCodes.UtDosxFQ0N(-1424923011 << 3 ^ 1485520478))), ((ServiceCodes.UtDosxFQ0N(1976937412 ^ 1976953728))));
                bool flag22 = !string.IsNullOrEmpty(text7);
                if (flag22)
                {
                    Thread.Sleep((int)Convert.ToInt16(text7));
                }
            }
            this.isSending = false;
            return result;
        }

        /// <summary>
        /// Fills category and subCategory from riskCategories by CodiceCatRischio, applies an age
        /// rule for one code, then replaces both values with their descriptions. Any exception,
        /// such as a null code in ContainsKey or a missing birth date, is swallowed and leaves the
        /// values as they were at that moment.
        /// </summary>
        private void GetRiskCategories(Vaccino vaccino, ref string category, ref string subCategory, IPaziente paziente)
        {
            try
            {
                bool flag = this.riskCategories.ContainsKey(vaccino.CodiceCatRischio);
                if (flag)
                {
                    category = this.riskCategories[vaccino.CodiceCatRischio].Item1;
                    subCategory = this.riskCategories[vaccino.CodiceCatRischio].Item2;
                }
                // For this code the age at vaccination decides. Ages 60 to 64 set a constant
                // category, with one subcategory for exactly 60 and another for 61 to 64. Under 60
                // and from 65 up, the dictionary values stay. Example: born on day 10 of year Y
                // and vaccinated on day 5 of year Y+61 gives age 60 and the first subcategory.
                bool flag2 = vaccino.CodiceCatRischio == ((ServiceCodes.UtDosxFQ0N(-1398294907 >> 3 ^ -174803290)));
                if (flag2)
                {
                    bool flag3 = VaccinationRegistryExtractor.GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60;
                    if (flag3)
                    {
                        bool flag4 = VaccinationRegistryExtractor.GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65;
                        if (flag4)
                        {
                            category = ((ServiceCodes.UtDosxFQ0N(1674962546 >> 5 ^ 52359091)));
                            bool flag5 = VaccinationRegistryExtractor.GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60;
                            if (flag5)
                            {
                                subCategory = ((ServiceCodes.UtDosxFQ0N(unchecked(-(884396379)) ^ -884380113)));
                            }
                            bool flag6 = VaccinationRegistryExtractor.GetAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60;
                            if (flag6)
                            {
                                subCategory = ((ServiceCodes.UtDosxFQ0N(979072337 ^ 979056069)));
                            }
                        }
                    }
                }
                // Both values are passed through GetRiskDescription with an empty vaccine code,
                // each with its own constant type text.
                category = this.GetRiskDescription("", category, ((ServiceCodes.UtDosxFQ0N(-1152509743 ^ 604268082 ^ -1622534459))));
                subCategory = this.GetRiskDescription("", subCategory, ((ServiceCodes.UtDosxFQ0N(-550577976 ^ -550588166))));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the per-patient JSON attachment in step with one vaccination; v.Paziente must
        /// already be loaded. It reads the existing attachment or starts an empty one. It then adds
        /// an entry for vaccino.Id when none exists, or otherwise updates every entry with that id.
        /// The whole attachment is then stored back as one Allegato.
        /// </summary>
        private void StoreImmunizationAttachment(ImmunizationView v, Vaccino vaccino, Tuple<string, string> gravNax, bool toDelete, string lotto)
        {
            IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(this.form._connectionParams);
            Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(v.Paziente.IdMw.IdStr, ((ServiceCodes.UtDosxFQ0N(-1408363862 ^ -1408337218))), 0, TipoAllegato.VaccinazioneEseguita);
            JsonReference jsonReference = null;
            bool flag = allegatoByID != null;
            if (flag)
            {
                jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
                {
                    Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                    {
                        ev.ErrorContext.Handled = true;
                    }
                });
            }
            bool flag2 = jsonReference == null;
            if (flag2)
            {
                // A missing or unreadable attachment starts a new reference with an empty Data
                // list. When stored, that list replaces whatever text the attachment held before.
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }
            string empty = string.Empty;
            string empty2 = string.Empty;
            string empty3 = string.Empty;
            try
            {
                string text = this.GetVaccineCartValue(vaccino);
                bool flag3 = text.Length >= 2;
                if (flag3)
                {
                    string text2 = text.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    empty = this.GetRiskDescription(vaccino.CodiceVaccino, text2, ((ServiceCodes.UtDosxFQ0N(unchecked(-(975231797)) ^ -975221523))));
                }
                bool flag5 = text.Length >= 5;
                if (flag5)
                {
                    string text6 = text.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    empty2 = this.GetRiskDescription(vaccino.CodiceVaccino, text6, ((ServiceCodes.UtDosxFQ0N(-64955294 ^ -64965552))));
                }
                // Only a vaccination whose Luogo is Gravidanza gets a constant pregnancy text. A
                // null Luogo counts as the enum's default value.
                bool flag9 = vaccino.Luogo.GetValueOrDefault() == LuogoEsecuzioneVaccino.Gravidanza;
                string str;
                if (flag9)
                {
                    str = ((ServiceCodes.UtDosxFQ0N(unchecked(1079348468 - 1851883220) ^ -772518210)));
                }
                else
                {
                    str = "";
                }
                empty3 = str;
            }
            catch (Exception)
            {
            }
            // A new entry's ImmuCheckData joins eleven values with a constant format. For a
            // deletion the remote id is left empty and MwId gets a constant suffix, so
            // LoadVaccinations no longer matches the entry to the vaccination.
            bool flag10 = jsonReference.Data.FindAll((JsonImmunization d) => d.MwId == vaccino.Id).Count == 0;
            if (flag10)
            {
                jsonReference.Data.Add(new JsonImmunization
                {
                    Deleted = toDelete,
                    ImmuCheckData = string.Format(((ServiceCodes.UtDosxFQ0N(unchecked(-302298982 - 1044973545) ^ -1347289067))), new object[]
                    {
                        vaccino.Gravidanza,
                        empty3,
                        vaccino.ViaDiSomministrazione,
                        vaccino.SitoInoculo,
                        empty,
                        empty2,
                        lotto,
                        vaccino.LottoScadenza,
                        vaccino.CodiceCodifa,
                        vaccino.PregressoCovid,
                        vaccino.TamponeCovid
                    }),
                    ImmunizationId = toDelete ? "" : v.Id,
                    ImmuDescription = vaccino.Nome + ((ServiceCodes.UtDosxFQ0N(1674962546 >> 5 ^ 52335905))) + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = toDelete ? vaccino.Id + ((ServiceCodes.UtDosxFQ0N(unchecked(-(-540862023)) ^ 540845895))) : vaccino.Id,
                    ToBeDeleted = false,
                    Error = v.Errore
                });
            }
            else
            {
                // For existing entries, the error always follows the row. The remote id is written
                // only when the entry has none yet, so an earlier id is never overwritten.
                foreach (JsonImmunization jsonImmunization in jsonReference.Data.FindAll((JsonImmunization d) => d.MwId == vaccino.Id))
                {
                    try
                    {
                        jsonImmunization.Error = v.Errore;
                        bool flag11 = string.IsNullOrEmpty(jsonImmunization.ImmunizationId);
                        if (flag11)
                        {
                            jsonImmunization.ImmunizationId = v.Id;
                        }
                        jsonImmunization.MwId = vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }
                    // Deletion marks and check data change only when the row is not in error. An
                    // entry flagged ToBeDeleted, or a requested deletion, becomes Deleted with an
                    // empty remote id and a suffixed MwId. Otherwise ImmuCheckData is rebuilt from
                    // the current values.
                    bool flag12 = !v.InErrore;
                    if (flag12)
                    {
                        bool flag13 = jsonImmunization.ToBeDeleted | toDelete;
                        if (flag13)
                        {
                            jsonImmunization.ToBeDeleted = false;
                            jsonImmunization.Deleted = true;
                            jsonImmunization.ImmunizationId = "";
                            jsonImmunization.MwId += ((ServiceCodes.UtDosxFQ0N(unchecked(-(-540862023)) ^ 540845895)));
                        }
                        else
                        {
                            jsonImmunization.ImmuCheckData = string.Format(((ServiceCodes.UtDosxFQ0N(unchecked(-(518911335)) ^ -518895043))), new object[]
                            {
                                vaccino.Gravidanza,
                                empty3,
                                vaccino.ViaDiSomministrazione,
                                vaccino.SitoInoculo,
                                empty,
                                empty2,
                                lotto,
                                vaccino.LottoScadenza,
                                vaccino.CodiceCodifa,
                                vaccino.PregressoCovid,
                                vaccino.TamponeCovid
                            });
                        }
                    }
                }
            }
            List<Allegato> list = new List<Allegato>();
            // The attachment is written with a constant Id and Riferimento, linked to the patient
            // and the current doctor. Its insertion and update times are both set to now.
            list.Add(new Allegato
            {
                IdPazienteMw = v.Paziente.IdMw,
                IdMedico = this.user.IdMw,
                Id = ((ServiceCodes.UtDosxFQ0N(-977376048 ^ -977402684))),
                Testo = JsonConvert.SerializeObject(jsonReference),
                DataInserimento = new DateTime?(DateTime.Now),
                DataAggiornamento = new DateTime?(DateTime.Now),
                Tipo = new TipoAllegato?(TipoAllegato.VaccinazioneEseguita),
                Pagina = 0,
                Riferimento = ((ServiceCodes.UtDosxFQ0N(1027512613 ^ 1027520137)))
            });
            // Store receives a one-element list, with false passed as its second argument.
            allegatiAdapter.Store(list, false);
        }

        /// <summary>
        /// Sends one vaccination to the remote service and updates the row from the reply. The
        /// responsible doctor, or the vaccinating doctor when none is set, supplies the sender id.
        /// A successful reply goes to SetInformazioniVaccino and the method returns true. Any other
        /// outcome leaves the row pending and in error, and returns false.
        /// </summary>
        private bool SendVaccination(ImmunizationView v, Vaccino vaccino, string gravidanzaStr, string nascitaStr, string lotto, string dataScadenza, IPaziente paziente, bool toDelete, string meseGravidanza)
        {
            IUser userFromId = null;
            try
            {
                IIdMw idMw = vaccino.IdMedicoResponsabile;
                bool flag = idMw == null;
                if (flag)
                {
                    idMw = vaccino.IdMedico;
                }
                // If the doctor lookup fails, userFromId stays null. The service call below then
                // throws on userFromId.IdMw, and its catch turns that into an error reply.
                userFromId = ((IUserAdapter<IUser>)new UserAdapter(this.form._connectionParams)).GetUserFromId(idMw.IdStr);
            }
            catch (Exception)
            {
            }
            object variable = null;
            try
            {
                // Arguments are passed by position, so their count and types must match one
                // overload of the service method exactly. Dates are formatted with constant
                // formats. A missing DataEsecuzione or LottoScadenza becomes a null argument,
                // which fits only a reference-type parameter. FornitoDaAsl and one PregressoCovid
                // value are turned into constant texts.
                variable = this.CallService(ServiceCodes.UtDosxFQ0N(-171415538 << 2 ^ -685645438), paziente.CodiceFiscale, userFromId.IdMw.IdStr, paziente.IDTitolare.IdStr, vaccino.CodiceCodifa, vaccino.DataEsecuzione?.ToString((ServiceCodes.UtDosxFQ0N(1784860798 << 2 ^ -1450497754))), vaccino.CodiceIstatLuogoVaccinazione, vaccino.FornitoDaAsl.GetValueOrDefault() ? ((ServiceCodes.UtDosxFQ0N(-1668414569 ^ -1668398327))) : ((ServiceCodes.UtDosxFQ0N(527565363 ^ 527582151))), meseGravidanza, ((ServiceCodes.UtDosxFQ0N(~-1617638746 ^ 1617655239))), vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, gravidanzaStr, nascitaStr, lotto, vaccino.LottoScadenza?.ToString((ServiceCodes.UtDosxFQ0N(unchecked(-302298982 - 1044973545) ^ -1347278737))), (vaccino.PregressoCovid == ((ServiceCodes.UtDosxFQ0N(-1970181796 << 6 ^ -1537599768)))) ? ((ServiceCodes.UtDosxFQ0N(~-1617638746 ^ 1617654967))) : vaccino.PregressoCovid, vaccino.TamponeCovid);
            }
            catch (Exception ex)
            {
                // A call failure becomes a reply made of a constant prefix and the exception
                // message, so it follows the same failure path as an error reply.
                variable = ((ServiceCodes.UtDosxFQ0N(-1006585096 ^ -1006579186))) + ex.Message;
            }
            string text2 = string.Empty;
            // The reply is tested by one of its own instance methods, found by name and given one
            // constant string. When the test passes, a two-argument method cuts an information
            // text from the reply, and two constant pieces are removed from that text. The reply
            // is then replaced by a constant string, which serves as the id below. A null reply
            // throws here, and Send counts the row as failed.
            bool flag5 = (bool)VaccinationRegistryExtractor.CallMember(variable, ServiceCodes.UtDosxFQ0N(unchecked(1880467785 - 1961910835) ^ -81449444), ((ServiceCodes.UtDosxFQ0N(~-1617638746 ^ 1617648711))));
            if (flag5)
            {
                text2 = (string)VaccinationRegistryExtractor.CallMember(variable, ServiceCodes.UtDosxFQ0N(unchecked(-770068764 + 702405028) ^ -67641034), ((ServiceCodes.UtDosxFQ0N(-1133690222 ^ -1133706392))), "");
                text2 = text2.Replace(((ServiceCodes.UtDosxFQ0N(-1437366317 ^ -1437340157))), string.Empty);
                text2 = text2.Replace(((ServiceCodes.UtDosxFQ0N(-1169129828 ^ -1169156976))), string.Empty);
                variable = ((ServiceCodes.UtDosxFQ0N(1331071091 ^ 421796382 ^ 1450375761)));
            }
            // Success needs the static string test to return false and the reply not to contain a
            // constant marker. The reply is then the remote id saved on the row.
            bool flag6 = !(bool)VaccinationRegistryExtractor.InvokeStatic(typeof(string), ServiceCodes.UtDosxFQ0N(-80843332 ^ -80849806), Type.EmptyTypes, variable) && !((string)variable).Contains(((ServiceCodes.UtDosxFQ0N(1251327920 >> 2 ^ 312815126))));
            if (flag6)
            {
                return this.SetInformazioniVaccino(v, vaccino, (string)variable, text2);
            }
            // Failure path: a constant piece is removed from the reply, and any remaining text is
            // shown after a constant prefix as the row's error. An empty remainder leaves the
            // error empty. The row keeps DaInviare true, so it is offered again.
            string text3 = ((string)variable)?.Replace(((ServiceCodes.UtDosxFQ0N(~-1565462823 ^ 1565479132))), "");
            v.Errore = "";
            bool flag8 = !string.IsNullOrEmpty(text3);
            if (flag8)
            {
                v.Errore = ((ServiceCodes.UtDosxFQ0N(1490343074 ^ 1490349744))) + text3;
            }
            v.InErrore = true;
            v.StatoImg = this.form.imageList1.Images[2];
            v.DaInviare = true;
            return false;
        }

        /// <summary>
        /// Saves the remote id and additional details on the local vaccination, then marks the row
        /// as sent. DaInviare and InErrore become false, the state becomes Inviato, the status
        /// image becomes image 1 and info becomes the error text. The reason saved is the part
        /// before the first '|' of the first MotivoVaccinazione entry. Example: "A12|detail" gives
        /// "A12", and an empty list gives an empty string.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino, string idVaccino, string info = "")
        {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.form._connectionParams);
            string motivo = (vaccino.MotivoVaccinazione.Count > 0) ? vaccino.MotivoVaccinazione[0].Split(new char[]
            {
                '|'
            })[0] : "";
            // CampagnaVaccinale and PercorsoVaccinale are each saved as one of two constant texts,
            // and a null value counts as false.
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? ((ServiceCodes.UtDosxFQ0N(1216889143 >> 1 ^ 608460805))) : ((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91357202))), vaccino.PercorsoVaccinale.GetValueOrDefault() ? ((ServiceCodes.UtDosxFQ0N(-435130277 ^ -435146555))) : ((ServiceCodes.UtDosxFQ0N(979072337 ^ 979055781))), idVaccino, motivo, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = this.form.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = info;
            return true;
        }

        /// <summary>
        /// Builds an HTML summary of all rows in htmlPage and returns a text made of a constant
        /// prefix and the current time. With no rows it shows a message and returns empty strings,
        /// and any exception also yields empty strings. The finally block resets the wait cursor on
        /// every path.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            string result;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = "";
                bool flag = this.immunizations.Count == 0;
                if (flag)
                {
                    TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(1130737533 ^ 1130753345))), ((ServiceCodes.UtDosxFQ0N(1674962546 >> 5 ^ 52358475))), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = "";
                    result = "";
                }
                else
                {
                    try
                    {
                        string text = ((ServiceCodes.UtDosxFQ0N(1804683191 ^ 1804666169)));
                        List<string> list = new List<string>();
                        // The header holds the doctor's surname and name, the selected date range
                        // and today's date.
                        string text2 = ((ServiceCodes.UtDosxFQ0N(-977376048 ^ -977392882))) + this.user.Cognome + ((ServiceCodes.UtDosxFQ0N(unchecked(-(104718829)) ^ -104723289))) + this.user.Nome + ((ServiceCodes.UtDosxFQ0N(527565363 ^ 527583829))) + this.form.dpDataDa.Value.ToShortDateString() + ((ServiceCodes.UtDosxFQ0N(-2019001731 ^ -2019020071))) + this.form.dpDataA.Value.ToShortDateString() + ((ServiceCodes.UtDosxFQ0N(-1408363862 ^ -1408345574))) + DateTime.Now.ToShortDateString() + ((ServiceCodes.UtDosxFQ0N(unchecked(-(884396379)) ^ -884382083)));
                        foreach (ImmunizationView immunizationView in this.immunizations)
                        {
                            string empty3;
                            // Pending rows show a constant text in place of a remote id.
                            bool flag2 = immunizationView.DaInviare;
                            if (flag2)
                            {
                                empty3 = ((ServiceCodes.UtDosxFQ0N(-1948240376 >> 6 ^ -30427920)));
                            }
                            else
                            {
                                empty3 = immunizationView.Id;
                            }
                            list.Add(((ServiceCodes.UtDosxFQ0N(unchecked(-(210418118)) ^ -210432290))) + empty3 + ((ServiceCodes.UtDosxFQ0N(1784860798 << 2 ^ -1450505984))) + immunizationView.Nome + ((ServiceCodes.UtDosxFQ0N(523723033 ^ 523708897))) + immunizationView.CodiceFiscale + ((ServiceCodes.UtDosxFQ0N(unchecked(-735593265 - 1878617679) ^ 1680737912))) + immunizationView.NomeVaccino + ((ServiceCodes.UtDosxFQ0N(-1169129828 ^ -1169148014))));
                        }
                        bool flag3 = list.Count == 0;
                        if (flag3)
                        {
                            TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(-2078278474 ^ -2078294390))), ((ServiceCodes.UtDosxFQ0N(-1970181796 << 6 ^ -1537600136))), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return "";
                        }
                        // The footer shows the total row count, pending rows included.
                        string text3 = ((ServiceCodes.UtDosxFQ0N(1225575466 ^ 1225557260))) + this.immunizations.Count.ToString() + ((ServiceCodes.UtDosxFQ0N(unchecked(-1158970353 - 824296319) ^ -1983280454)));
                        // Rows are sorted as whole strings, so their order follows the leading id
                        // text and not the grid order. Aggregate joins them and would throw on an
                        // empty list, which the count check above rules out.
                        string text4 = list.OrderBy((string o) => o).Aggregate((string a, string b) => a + b);
                        htmlPage = ((ServiceCodes.UtDosxFQ0N(1251327920 >> 2 ^ 312812814))) + text + ((ServiceCodes.UtDosxFQ0N(793505956 ^ 793492454))) + text2 + ((ServiceCodes.UtDosxFQ0N(unchecked(-(-1169737945)) ^ 1169720149))) + text4 + ((ServiceCodes.UtDosxFQ0N(-1151608765 >> 5 ^ -36007374))) + text3 + ((ServiceCodes.UtDosxFQ0N(959394246 ^ 959413442)));
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    // The returned text joins a constant prefix with the current time written in a
                    // constant format.
                    result = ((ServiceCodes.UtDosxFQ0N(-1906193525 ^ -1906211153))) + DateTime.Now.ToString(((ServiceCodes.UtDosxFQ0N(2022709816 ^ 2022725498))));
                }
            }
            catch (Exception)
            {
                htmlPage = "";
                result = "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            return result;
        }

        /// <summary>
        /// Asks the service to delete the row's remote record. It passes two empty strings, the
        /// remote id, the patient's fiscal code and the user's fiscal code. Only a reply that is a
        /// boxed true counts as success and moves the row to Eliminato. A false or non-bool reply
        /// returns false without touching the row, while a call failure marks the row in error.
        /// </summary>
        private bool DeleteVaccination(ImmunizationView v)
        {
            object variable = null;
            try
            {
                variable = this.CallService(ServiceCodes.UtDosxFQ0N(1784860798 << 2 ^ -1450505064), "", "", v.Id, v.CodiceFiscale, this.user.CodiceFiscale);
            }
            catch (Exception ex)
            {
                v.StatoImg = this.form.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }
            bool flag = variable is bool && (bool)variable;
            bool result;
            if (flag)
            {
                v.StatoVaccino = enStati.Eliminato;
                v.DaInviare = false;
                v.InErrore = false;
                v.Errore = "";
                v.Stato = v.StatoVaccino.ToString();
                result = true;
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sends one vaccination through a different service method. It passes the remote id, both
        /// risk descriptions, the lot, translated site and route codes, the sender and the form's
        /// credentials. The reply is handled like in SendVaccination, but without an information
        /// text.
        /// </summary>
        private bool SendVaccinationRecord(ImmunizationView v, Vaccino vaccino, string gravidanzaStr, string nascitaStr, string lotto, string dataScadenza, IPaziente paziente, bool toDelete, string meseGravidanza)
        {
            object variable = null;
            string text = string.Empty;
            // When PregressoCovid equals a constant value, TamponeCovid is parsed with one
            // constant format and written in another. If parsing fails, TryParseExact leaves
            // DateTime.MinValue, and that value is formatted instead.
            bool flag = vaccino.PregressoCovid == ((ServiceCodes.UtDosxFQ0N(-881183566 ^ -881167316)));
            if (flag)
            {
                DateTime dateTime;
                DateTime.TryParseExact(vaccino.TamponeCovid, ((ServiceCodes.UtDosxFQ0N(1533737595 ^ 1533734411))), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
                text = dateTime.ToString(((ServiceCodes.UtDosxFQ0N(-540847496 ^ -540863628))));
            }
            // The sender's fiscal code comes from a configured resource. It falls back to the
            // user's fiscal code, then to an empty string.
            string codiceFiscale = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation(((ServiceCodes.UtDosxFQ0N(-689980948 ^ 299466856 ^ -955894734))), ((ServiceCodes.UtDosxFQ0N(527565363 ^ 527592083))));
            bool flag2 = string.IsNullOrEmpty(codiceFiscale);
            if (flag2)
            {
                codiceFiscale = (this.user.CodiceFiscale ?? "");
            }
            try
            {
                // SiteCodes and RouteCodes translate the site and the route. An unknown value
                // throws KeyNotFoundException and a null one throws ArgumentNullException, and the
                // catch below records either as a row error. LottoScadenza.GetValueOrDefault
                // passes a boxed DateTime, which fits only a DateTime or object parameter.
                variable = this.CallService(ServiceCodes.UtDosxFQ0N(unchecked(1880467785 - 1961910835) ^ -81458558), v.Id, gravidanzaStr?.Replace(((ServiceCodes.UtDosxFQ0N(-651087421 >> 4 ^ -40686056))), ""), nascitaStr?.Replace(((ServiceCodes.UtDosxFQ0N(~1071291410 ^ -1071292697))), ""), (vaccino.PregressoCovid == ((ServiceCodes.UtDosxFQ0N(647833541 ^ 647849517)))) ? ((ServiceCodes.UtDosxFQ0N(~-2002597931 ^ 2002614724))) : vaccino.PregressoCovid, lotto, (vaccino.Luogo.GetValueOrDefault() == LuogoEsecuzioneVaccino.Gravidanza) ? ((ServiceCodes.UtDosxFQ0N(unchecked(878758615 + 470766753) ^ 1349541862))) : "", VaccinationRegistryExtractor.SiteCodes[vaccino.SitoInoculo], VaccinationRegistryExtractor.RouteCodes[vaccino.ViaDiSomministrazione], meseGravidanza, text, paziente.CodiceFiscale, vaccino.LottoScadenza.GetValueOrDefault(), codiceFiscale, vaccino.CodiceCodifa, this.form.username, this.form.password);
            }
            catch (Exception ex)
            {
                v.StatoImg = this.form.imageList1.Images[2];
                v.Errore = ex.Message;
                v.InErrore = true;
            }
            // Same success test as in SendVaccination: the static string test must return false
            // and the reply must not contain a constant marker.
            bool flag3 = !(bool)VaccinationRegistryExtractor.InvokeStatic(typeof(string), ServiceCodes.UtDosxFQ0N(-1668414569 ^ -1668400551), Type.EmptyTypes, variable) && !((string)variable).Contains(((ServiceCodes.UtDosxFQ0N(~347016940 ^ -347033367))));
            if (flag3)
            {
                return this.SetInformazioniVaccino(v, vaccino, (string)variable);
            }
            string text2 = ((string)variable)?.Replace(((ServiceCodes.UtDosxFQ0N(unchecked(-(-1169737945)) ^ 1169721635))), "");
            v.Errore = "";
            bool flag6 = !string.IsNullOrEmpty(text2);
            if (flag6)
            {
                v.Errore = ((ServiceCodes.UtDosxFQ0N(unchecked(-1213669213 + -154169401) ^ -1367848328))) + text2;
            }
            v.InErrore = true;
            v.StatoImg = this.form.imageList1.Images[2];
            v.DaInviare = true;
            return false;
        }

        /// <summary>
        /// Acts on the currently selected row when the given column is clicked. Three separate
        /// checks compare the lowercased column Name with constant texts. One shows details, one
        /// deletes the remote record (remote mode only) and one opens the patient. The row comes
        /// from the first selected cell, so the selection must already be on the intended row.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            bool flag = this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ((ServiceCodes.UtDosxFQ0N(1262166478 >> 3 ^ 157755889)));
            if (flag)
            {
                int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                bool flag2 = !this.form.chkEstrai.Checked;
                if (flag2)
                {
                    // In date-range mode only a row with a local vaccination has details. A
                    // deletion row has Vaccino null and shows nothing.
                    bool hasVaccino = immunizationView.Vaccino != null;
                    if (hasVaccino)
                    {
                        // Site and route appear as their descriptions (Item2) in upper case.
                        TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(2028582026 >> 4 ^ 126801558))) + immunizationView.Vaccino.Nome + ((ServiceCodes.UtDosxFQ0N(183849832 ^ 183836316))) + immunizationView.Vaccino.CodiceCodifa + ((ServiceCodes.UtDosxFQ0N(-144123952 ^ -144139818))) + immunizationView.Dato.ToUpper() + ((ServiceCodes.UtDosxFQ0N(unchecked(857035440 - -1174509889) ^ 2031527329))) + VaccinationRegistryExtractor.GetSiteDescription(immunizationView.Vaccino).Item2.ToUpper() + ((ServiceCodes.UtDosxFQ0N(unchecked(-(975231797)) ^ -975213903))) + VaccinationRegistryExtractor.GetRouteDescription(immunizationView.Vaccino).Item2.ToUpper() + ((ServiceCodes.UtDosxFQ0N(unchecked(-302298982 - 1044973545) ^ -1347269113))), ((ServiceCodes.UtDosxFQ0N(unchecked(1880467785 - 1961910835) ^ -81458782))));
                    }
                }
                else
                {
                    // In remote mode no local vaccination is loaded, so the details come from the
                    // row's vaccine text and Dato.
                    TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(647833541 ^ 647850523))) + immunizationView.NomeVaccino + ((ServiceCodes.UtDosxFQ0N(665105018 ^ 665107660))) + immunizationView.Dato.ToUpper() + ((ServiceCodes.UtDosxFQ0N(-988154510 >> 2 ^ -247041046))), ((ServiceCodes.UtDosxFQ0N(unchecked(-1947161776 + 1528206816) ^ -418967676))));
                }
            }
            bool flag3 = this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ((ServiceCodes.UtDosxFQ0N(758347092 ^ 758332308))) && this.form.chkEstrai.Checked;
            if (flag3)
            {
                int rowIndex2 = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunizationView2 = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex2].DataBoundItem;
                // A row without a remote id cannot be deleted, so the click is ignored.
                bool flag4 = string.IsNullOrEmpty(immunizationView2.Id);
                if (!flag4)
                {
                    bool flag5 = TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(682668839 << 6 ^ 741115656))) + immunizationView2.Id + ((ServiceCodes.UtDosxFQ0N(unchecked(-(-540862023)) ^ 540857883))), ((ServiceCodes.UtDosxFQ0N(-360059438 >> 2 ^ -90033030))), MessageBoxButtons.YesNo) == DialogResult.Yes;
                    if (flag5)
                    {
                        // After a successful remote deletion the local side is brought in line.
                        // The patient and the local vaccination are loaded if missing, the
                        // attachment records the deletion, and the vaccination's details are saved
                        // with an empty remote id.
                        bool flag6 = this.DeleteVaccination(immunizationView2);
                        if (flag6)
                        {
                            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(this.form._connectionParams);
                            bool flag7 = immunizationView2.Paziente == null;
                            if (flag7)
                            {
                                IPaziente paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(this.form._connectionParams)).GetPatientFromCF(this.user.IdMw.IdStr, immunizationView2.CodiceFiscale);
                                immunizationView2.Paziente = paziente;
                            }
                            bool flag8 = immunizationView2.Vaccino == null;
                            if (flag8)
                            {
                                // The local vaccination is the first campaign vaccination of the
                                // patient whose CodiceInvio equals the row's remote id. If none
                                // matches, the attachment step is skipped.
                                List<Vaccino> list = vaccinoAdapter.GetVaccinoByPatient(immunizationView2.Paziente.IdMw.IdStr, null, TipoEstrazioneVaccino.SoloCampagna).FindAll((Vaccino v) => v.CodiceInvio == immunizationView2.Id);
                                bool flag9 = list.FirstOrDefault<Vaccino>() != null;
                                if (flag9)
                                {
                                    immunizationView2.Vaccino = list.FirstOrDefault<Vaccino>();
                                }
                            }
                            bool flag10 = immunizationView2.Vaccino != null;
                            if (flag10)
                            {
                                this.StoreImmunizationAttachment(immunizationView2, immunizationView2.Vaccino, null, true, "");
                            }
                            try
                            {
                                // If the vaccination is still missing, the next access throws and
                                // the catch skips the local update.
                                string text = (((immunizationView2.Vaccino?.MotivoVaccinazione?.Count > 0) ? immunizationView2.Vaccino.MotivoVaccinazione[0].Split(new char[]
                                {
                                    '|'
                                })[0] : ""));
                                vaccinoAdapter.SetInformazioniAggiuntiveVaccino(immunizationView2.Vaccino.IdPazienteMw.IdStr, immunizationView2.Vaccino.Id, immunizationView2.Vaccino.SitoInoculo, immunizationView2.Vaccino.ViaDiSomministrazione, immunizationView2.Vaccino.CampagnaVaccinale.GetValueOrDefault() ? ((ServiceCodes.UtDosxFQ0N(9224521 ^ 9208279))) : ((ServiceCodes.UtDosxFQ0N(2022709816 ^ 2022726604))), immunizationView2.Vaccino.PercorsoVaccinale.GetValueOrDefault() ? ((ServiceCodes.UtDosxFQ0N(unchecked(-(-1584489500)) ^ 1584473218))) : ((ServiceCodes.UtDosxFQ0N(747418827 << 4 ^ -926216892))), "", text, immunizationView2.Vaccino.CodicePip, immunizationView2.Vaccino.CodiceIstatLuogoVaccinazione, immunizationView2.Vaccino.CodiceDistrettoLuogoVaccinazione, immunizationView2.Vaccino.Oscurato.GetValueOrDefault());
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // The grid is refreshed whether or not the deletion worked, so an error
                        // set by DeleteVaccination shows at once.
                        this.form.dgvExtractedData.Refresh();
                    }
                }
            }
            bool flag11 = this.form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ((ServiceCodes.UtDosxFQ0N(-922664903 ^ -922677501)));
            if (flag11)
            {
                // The third column opens the selected row's patient through the connection.
                this.OpenPatientInMillewin();
            }
        }

        /// <summary>
        /// Asks for confirmation, then switches to single-patient mode for the row's patient and
        /// re-extracts. A row without a loaded patient is looked up by fiscal code under the
        /// current doctor.
        /// </summary>
        private void ConfirmPatientSelection()
        {
            int rowIndex = this.form.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView immunizationView = (ImmunizationView)this.form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            bool flagNoPatient = immunizationView.Paziente == null;
            if (flagNoPatient)
            {
                immunizationView.Paziente = ((IPatientAdapter<IPaziente>)new PazienteAdapter(this.form._connectionParams)).GetPatientFromCF(this.user.IdMw.IdStr, immunizationView.CodiceFiscale);
            }
            bool flag = TopMostMessageBox.Show(((ServiceCodes.UtDosxFQ0N(1130737533 ^ 1130733419))) + immunizationView.Paziente.Cognome + ((ServiceCodes.UtDosxFQ0N(-881183566 ^ -881187322))) + immunizationView.Paziente.Nome + ((ServiceCodes.UtDosxFQ0N(unchecked(878758615 + 470766753) ^ 1349529380))), ((ServiceCodes.UtDosxFQ0N(-881183566 ^ -881195824))), MessageBoxButtons.YesNo) == DialogResult.Yes;
            if (flag)
            {
                // form.idPatient is assigned before the extraction runs, because
                // ExtractAndShowData reads it in both modes. radioButton2 is checked and labelled
                // with the patient's surname and name.
                this.form.idPatient = immunizationView.Paziente.IdMw;
                this.form.radioButton2.Checked = true;
                this.form.radioButton2.Text = immunizationView.Paziente.Cognome + ((ServiceCodes.UtDosxFQ0N(523723033 ^ 523727789))) + immunizationView.Paziente.Nome;
                this.form.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Maps ViaDiSomministrazione to a pair of code and description by exact comparison against
        /// six constant values. Two of these give the same pair. Any other value, null included,
        /// gets a fallback pair. GridCellClick shows Item2.
        /// </summary>
        private static Tuple<string, string> GetRouteDescription(Vaccino vaccino)
        {
            string viaDiSomministrazione = vaccino.ViaDiSomministrazione;
            bool flag = !(viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(unchecked(-1947161776 + 1528206816) ^ -418942654))));
            Tuple<string, string> result;
            if (flag)
            {
                bool flag2 = !(viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(509733121 ^ -1132326301 ^ -1562129640))));
                if (flag2)
                {
                    bool flag3 = !(viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(91193960 ^ 91206378))));
                    if (flag3)
                    {
                        bool flag4 = !(viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91386224))));
                        if (flag4)
                        {
                            bool flag5 = !(viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(-2087119554 ^ -2087115348))));
                            if (flag5)
                            {
                                bool flag6 = viaDiSomministrazione == ((ServiceCodes.UtDosxFQ0N(-80843332 ^ -80847592)));
                                if (flag6)
                                {
                                    result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1144625115 ^ -1144628963)), (ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490044213)));
                                }
                                else
                                {
                                    result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(1976937412 ^ 1976933238)), (ServiceCodes.UtDosxFQ0N(-1055410126 ^ -1055422328)));
                                }
                            }
                            else
                            {
                                result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1144625115 ^ -1144628963)), (ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490044213)));
                            }
                        }
                        else
                        {
                            result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-1158970353 - 824296319) ^ -1983254094)), (ServiceCodes.UtDosxFQ0N(-1408363862 ^ -1408359552)));
                        }
                    }
                    else
                    {
                        result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1970181796 << 6 ^ -1537579010)), (ServiceCodes.UtDosxFQ0N(-445885486 >> 5 ^ -13937768)));
                    }
                }
                else
                {
                    result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1398294907 >> 3 ^ -174799350)), (ServiceCodes.UtDosxFQ0N(-755755614 ^ -755751616)));
                }
            }
            else
            {
                result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(859665710 ^ 859653532)), (ServiceCodes.UtDosxFQ0N(unchecked(-(210418118)) ^ -210405760)));
            }
            return result;
        }

        /// <summary>
        /// Maps SitoInoculo to a pair of code and description. A matching site always wins.
        /// Otherwise three vaccine codes give constant pairs, and anything else gives two empty
        /// strings. Example: a null site matches no site value, so the vaccine code decides.
        /// </summary>
        private static Tuple<string, string> GetSiteDescription(Vaccino vaccino)
        {
            string sitoInoculo = vaccino.SitoInoculo;
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(1565536596 ^ 1565523970))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(~-1565462823 ^ 1565467028)), (ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490044403)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(-144123952 ^ -144120178))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1151608765 >> 5 ^ -35983812)), (ServiceCodes.UtDosxFQ0N(~-360843648 ^ 360855763)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(unchecked(-179876686 - -1510411440) ^ 1330538500))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(871304247 ^ 871316717)), (ServiceCodes.UtDosxFQ0N(unchecked(857035440 - -1174509889) ^ 2031540799)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(-1151608765 >> 5 ^ -35983444))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(527565363 ^ 527577873)), (ServiceCodes.UtDosxFQ0N(unchecked(-885831271 - -82052771) ^ -803773910)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(-1144625115 ^ -1144628909))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-770068764 + 702405028) ^ -67651152)), (ServiceCodes.UtDosxFQ0N(-1668414569 ^ -1668402739)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(642655435 ^ 642651573))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1204619177 ^ -1204630997)), (ServiceCodes.UtDosxFQ0N(-1151608765 >> 5 ^ -35983548)));
            }
            if (sitoInoculo == ((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91386178))))
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-64955294 ^ -64950554)), (ServiceCodes.UtDosxFQ0N(-691620838 << 2 ^ 1528488430)));
            }
            bool flag10 = vaccino.CodiceVaccino == ((ServiceCodes.UtDosxFQ0N(-1668414569 ^ -1668402917)));
            if (flag10)
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(509733121 ^ -1132326301 ^ -1562129508)), (ServiceCodes.UtDosxFQ0N(-2087119554 ^ -2087115630)));
            }
            bool flag11 = vaccino.CodiceVaccino == ((ServiceCodes.UtDosxFQ0N(-1152509743 ^ 604268082 ^ -1622520713)));
            if (flag11)
            {
                return new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-1165299380 + 1903043613) ^ 737748443)), (ServiceCodes.UtDosxFQ0N(unchecked(-1232092516 - 1497297901) ^ 1565589289)));
            }
            bool flag12 = vaccino.CodiceVaccino == ((ServiceCodes.UtDosxFQ0N(-144123952 ^ -144120500)));
            Tuple<string, string> result;
            if (flag12)
            {
                result = new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(1225575466 ^ 1225587864)), (ServiceCodes.UtDosxFQ0N(-64955294 ^ -64950812)));
            }
            else
            {
                result = new Tuple<string, string>("", "");
            }
            return result;
        }

        public enRetrieveType GetRetrieveType()
        {
            // This extractor always reports single-patient retrieval.
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// After a send, asks the user for an injection site when no default site is set and some
        /// row's error contains a constant marker. A chosen site goes through SiteChoices into
        /// defaultSite, and btnOk_Click is called again; Send fills an empty SitoInoculo from
        /// defaultSite. Once defaultSite is set, later calls no longer open the dialog. Exceptions,
        /// such as a null Errore or an unknown choice, are swallowed.
        /// </summary>
        public void PostSend(bool result)
        {
            try
            {
                if (this.immunizations != null && this.immunizations.Count > 0 && string.IsNullOrEmpty(this.defaultSite) && this.immunizations.FindAll((ImmunizationView v) => v.Errore.Contains(((ServiceCodes.UtDosxFQ0N(1027512613 ^ 1027496633))))).Count > 0)
                {
                    this.form.BringToFront();
                    this.form.Activate();
                    Application.DoEvents();
                    frmInoculo frmInoculo = new frmInoculo();
                    frmInoculo.StartPosition = FormStartPosition.CenterParent;
                    frmInoculo.ShowDialog();
                    if (!string.IsNullOrEmpty(frmInoculo.sitoInoculo))
                    {
                        this.defaultSite = VaccinationRegistryExtractor.SiteChoices[frmInoculo.sitoInoculo];
                        this.form.btnOk_Click(null, null);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the empty row list and the connection object, sets a constant default route and
        /// an empty default site. It then fills riskCategories with 33 entries, each mapping a risk
        /// code to a category and subcategory pair. Dictionary.Add throws on a repeated key, so
        /// every key here must be distinct or construction fails.
        /// </summary>
        public VaccinationRegistryExtractor()
        {
            this.immunizations = new List<ImmunizationView>();
            this.millewin = new DAO.Millewin.Millewin();
            this.defaultRoute = ((ServiceCodes.UtDosxFQ0N(unchecked(857035440 - -1174509889) ^ 2031541123)));
            this.defaultSite = "";
            Dictionary<string, Tuple<string, string>> dictionary = new Dictionary<string, Tuple<string, string>>();
            dictionary.Add((ServiceCodes.UtDosxFQ0N(unchecked(-1158970353 - 824296319) ^ -1983279162)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-34881234 ^ -34897490)), (ServiceCodes.UtDosxFQ0N(1844740525 ^ 1844760269))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(959394246 ^ 959413926)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91357542)), (ServiceCodes.UtDosxFQ0N(unchecked(-735593265 - 1878617679) ^ 1680736736))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-651087421 >> 4 ^ -40674188)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(243402856 ^ 243419368)), (ServiceCodes.UtDosxFQ0N(unchecked(-302298982 - 1044973545) ^ -1347285053))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-540847496 ^ -540861180)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(706432976 ^ 706416464)), (ServiceCodes.UtDosxFQ0N(-34881234 ^ -34894168))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-828529984 >> 2 ^ -207149280)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-(975231797)) ^ -975215541)), (ServiceCodes.UtDosxFQ0N(-1723999355 ^ -1724017633))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(706432976 ^ 706412660)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(2032551109 ^ 2032534597)), (ServiceCodes.UtDosxFQ0N(-1222656493 ^ 1982809088 ^ -1053772355))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-8919738 ^ -8934658)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-(104718829)) ^ -104702317)), (ServiceCodes.UtDosxFQ0N(369512884 ^ 369499766))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91360810)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1389434397 ^ -1389450909)), (ServiceCodes.UtDosxFQ0N(unchecked(-(210418118)) ^ -210433556))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-1970181796 << 6 ^ -1537599264)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-445885486 >> 5 ^ -13950434)), (ServiceCodes.UtDosxFQ0N(unchecked(-1437399776 - -1386137671) ^ -51281267))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(unchecked(-1947161776 + 1528206816) ^ -418967868)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-691620838 << 2 ^ 1528467688)), (ServiceCodes.UtDosxFQ0N(-1284034363 ^ -1284014277))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-540847496 ^ -540867984)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-885831271 - -82052771) ^ -803798994)), (ServiceCodes.UtDosxFQ0N(1573301716 ^ 1573315114))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(1674962546 >> 5 ^ 52363055)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-171415538 << 2 ^ -685641698)), (ServiceCodes.UtDosxFQ0N(1804683191 ^ 1804666953))));
            unchecked
            {
                dictionary.Add((ServiceCodes.UtDosxFQ0N(-302298982 - 1044973545 ^ -1347284863)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(1573301716 ^ 1573322222)), (ServiceCodes.UtDosxFQ0N(-(210418118) ^ -210433596))));
            }
            dictionary.Add((ServiceCodes.UtDosxFQ0N(unchecked(256610469 - 1508361071) ^ -1251762830)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(1976937412 ^ 1976957834)), (ServiceCodes.UtDosxFQ0N(758347092 ^ 758332074))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(~-360843648 ^ 360864039)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-550577976 ^ -550598486)), (ServiceCodes.UtDosxFQ0N(1804683191 ^ 1804666953))));
            unchecked
            {
                dictionary.Add((ServiceCodes.UtDosxFQ0N(-770068764 + 702405028 ^ -67643164)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(1331071091 ^ 421796382 ^ 1450361371)), (ServiceCodes.UtDosxFQ0N(-(490031733) ^ -490014091))));
            }
            dictionary.Add((ServiceCodes.UtDosxFQ0N(478830071 << 2 ^ 1915299676)), unchecked(new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(459075121 - -179887831 ^ 638950786)), (ServiceCodes.UtDosxFQ0N(-1165299380 + 1903043613 ^ 737761943)))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-1389434397 ^ -1389446793)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1687712332 ^ -1687691990)), (ServiceCodes.UtDosxFQ0N(319087903 >> 4 ^ 19923375))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-435130277 ^ -435150605)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-34881234 ^ -34893412)), (ServiceCodes.UtDosxFQ0N(647833541 ^ 647850043))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(523723033 ^ 523710885)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-34881234 ^ -34893560)), (ServiceCodes.UtDosxFQ0N(-1948240376 >> 6 ^ -30421210))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(1331464176 ^ 1331484470)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(243402856 ^ 243423354)), (ServiceCodes.UtDosxFQ0N(859665710 ^ 859650768))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(~-360843648 ^ 360864175)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1934343126 ^ -1934355216)), (ServiceCodes.UtDosxFQ0N(1319365021 << 3 ^ 1964966678))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-689980948 ^ 299466856 ^ -955881120)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-80843332 ^ -80855726)), (ServiceCodes.UtDosxFQ0N(871304247 ^ 871318473))));
            unchecked
            {
                dictionary.Add((ServiceCodes.UtDosxFQ0N(-1213669213 + -154169401 ^ -1367859054)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-550577976 ^ -550598414)), (ServiceCodes.UtDosxFQ0N(-1732408508 - -1625833027 ^ -106592647))));
            }
            dictionary.Add((ServiceCodes.UtDosxFQ0N(2028582026 >> 4 ^ 126798410)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(~-1617638746 ^ 1617650773)), (ServiceCodes.UtDosxFQ0N(-1055410126 ^ -1055393844))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-988154510 >> 2 ^ -247059382)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-179876686 - -1510411440) ^ 1330513986)), (ServiceCodes.UtDosxFQ0N(1565536596 ^ 1565556394))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(~-2002597931 ^ 2002610432)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1398294907 >> 3 ^ -174807068)), (ServiceCodes.UtDosxFQ0N(-1204619177 ^ -1204635735))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-360059438 >> 2 ^ -90035638)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(unchecked(-(1092361018)) ^ -1092373106)), (ServiceCodes.UtDosxFQ0N(979072337 ^ 979057327))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(1952752404 << 1 ^ -389474438)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(899300180 ^ 899312438)), (ServiceCodes.UtDosxFQ0N(1490343074 ^ 1490328412))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-1133690222 ^ -1133702194)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1617548475 ^ -1617528053)), (ServiceCodes.UtDosxFQ0N(unchecked(-735593265 - 1878617679) ^ 1680736638))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(642655435 ^ 642676141)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-492480013 ^ -492500861)), (ServiceCodes.UtDosxFQ0N(1262166478 >> 3 ^ 157756359))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(unchecked(-(-1169737945)) ^ 1169725859)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1687712332 ^ -1687692240)), (ServiceCodes.UtDosxFQ0N(-2078278474 ^ -2078297272))));
            dictionary.Add((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91361388)), new Tuple<string, string>((ServiceCodes.UtDosxFQ0N(-1934343126 ^ -1934359382)), (ServiceCodes.UtDosxFQ0N(-64955294 ^ -64975366))));
            this.riskCategories = dictionary;
        }

        /// <summary>
        /// Fills three lookup tables once for the type. SiteCodes (7 entries) and RouteCodes (5)
        /// translate the site and the route for SendVaccinationRecord. SiteChoices (7) maps a
        /// choice made in the site dialog to the default site in PostSend. A repeated key makes the
        /// collection initializer throw, and the type then fails to initialize.
        /// </summary>
        static VaccinationRegistryExtractor()
        {
            VaccinationRegistryExtractor.SiteCodes = new Dictionary<string, string>
            {
                {
                    ((ServiceCodes.UtDosxFQ0N(unchecked(-(-1169737945)) ^ 1169750415))),
                    ((ServiceCodes.UtDosxFQ0N(-1948240376 >> 6 ^ -30420614)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(1533962760 ^ 1533959038))),
                    ((ServiceCodes.UtDosxFQ0N(unchecked(459075121 - -179887831) ^ 638950564)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1461984850 >> 4 ^ -91385988))),
                    ((ServiceCodes.UtDosxFQ0N(-1222656493 ^ 1982809088 ^ -1053774939)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(793505956 ^ 793494010))),
                    ((ServiceCodes.UtDosxFQ0N(-435130277 ^ -435150437)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(unchecked(-(1092361018)) ^ -1092364872))),
                    ((ServiceCodes.UtDosxFQ0N(1533962760 ^ 1533950914)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(1533962760 ^ 1533959014))),
                    ((ServiceCodes.UtDosxFQ0N(unchecked(-(490031733)) ^ -490019745)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1055410126 ^ -1055422314))),
                    ((ServiceCodes.UtDosxFQ0N(899300180 ^ 899288048)))
                }
            };
            VaccinationRegistryExtractor.RouteCodes = new Dictionary<string, string>
            {
                {
                    ((ServiceCodes.UtDosxFQ0N(unchecked(-(518911335)) ^ -518898973))),
                    ((ServiceCodes.UtDosxFQ0N(1319365021 << 3 ^ 1964997778)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(1319365021 << 3 ^ 1964997786))),
                    ((ServiceCodes.UtDosxFQ0N(647833541 ^ 647829431)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(unchecked(-302298982 - 1044973545) ^ -1347260357))),
                    ((ServiceCodes.UtDosxFQ0N(1225575466 ^ 1225563636)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1687712332 ^ -1687700170))),
                    ((ServiceCodes.UtDosxFQ0N(1130737533 ^ 1130757787)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1133690222 ^ -1133678026))),
                    ((ServiceCodes.UtDosxFQ0N(-1055410126 ^ -1055397412)))
                }
            };
            VaccinationRegistryExtractor.SiteChoices = new Dictionary<string, string>
            {
                {
                    ((ServiceCodes.UtDosxFQ0N(-360059438 >> 2 ^ -90027568))),
                    ((ServiceCodes.UtDosxFQ0N(758347092 ^ 758334466)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(647833541 ^ 647828853))),
                    ((ServiceCodes.UtDosxFQ0N(859665710 ^ 859653208)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1284034363 ^ -1284046209))),
                    ((ServiceCodes.UtDosxFQ0N(-691620838 << 2 ^ 1528488206)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(1490343074 ^ 1490347622))),
                    ((ServiceCodes.UtDosxFQ0N(527565363 ^ 527577965)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-34881234 ^ -34868226))),
                    ((ServiceCodes.UtDosxFQ0N(-2019001731 ^ -2019013885)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(323416042 << 6 ^ -776222630))),
                    ((ServiceCodes.UtDosxFQ0N(758347092 ^ 758334522)))
                },
                {
                    ((ServiceCodes.UtDosxFQ0N(-1546216244 ^ -1704390782 ^ 968860650))),
                    ((ServiceCodes.UtDosxFQ0N(706432976 ^ 706445172)))
                }
            };
        }

        /// <summary>
        /// Service client created by LoadServiceClient; every CallService call uses it.
        /// </summary>
        private object serviceClient;

        /// <summary>
        /// Form passed to Init; the grid, pickers, images and connection parameters are all reached
        /// through it.
        /// </summary>
        private frmExtractor form;

        /// <summary>
        /// Collector from the latest date-range extraction.
        /// </summary>
        private RecordCollectorBase collector;

        /// <summary>
        /// User passed to Init; its fiscal code, id and name feed the lookups, service calls and
        /// printout.
        /// </summary>
        private IUser user;

        /// <summary>
        /// Rows shown in the grid. After each extraction it is replaced by a sorted copy, so a
        /// reference taken earlier points to the old list.
        /// </summary>
        private List<ImmunizationView> immunizations;

        /// <summary>
        /// Connection object created in the constructor, connected by Init and disconnected on form
        /// close and in the finalizer.
        /// </summary>
        private IMillewin millewin;

        /// <summary>
        /// Route that Send fills in for vaccinations without one, then clears again.
        /// </summary>
        private string defaultRoute;

        /// <summary>
        /// Site that Send fills in for vaccinations without one. It stays empty until PostSend sets
        /// it, and PostSend opens its dialog only while it is empty.
        /// </summary>
        private string defaultSite;

        /// <summary>
        /// Maps a risk code to a category and subcategory pair for GetRiskCategories.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> riskCategories;

        /// <summary>
        /// True while the Send loop runs; OnFormClosed reads it to pick its message.
        /// </summary>
        private bool isSending;

        /// <summary>
        /// Translates a site value into the code sent by SendVaccinationRecord.
        /// </summary>
        public static Dictionary<string, string> SiteCodes;

        /// <summary>
        /// Translates a route value into the code sent by SendVaccinationRecord.
        /// </summary>
        public static Dictionary<string, string> RouteCodes;

        /// <summary>
        /// Maps a site chosen in the dialog to the value stored in defaultSite.
        /// </summary>
        public static Dictionary<string, string> SiteChoices;
    }
}
