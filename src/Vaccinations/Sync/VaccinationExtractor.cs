/*
 * Builds a grid of patient contact details (mobile number, email and the owner of each), sends new
 * or changed contacts to a remote REST service, and records each send as a JSON attachment on the
 * patient. Init stores the user and form, sets up a TokenJwt and connects millewin. SetGUI then
 * defines the grid and hooks form events, so it must run after Init, which is the only place form
 * is set. ExtractAndShowData fills the shared contacts list through LoadContacts and binds it to
 * form.source. Send then reads that list, calls SendContactRequest and saves each result with
 * SaveContactReference, which the next extraction reads back to decide each row's state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Beans;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using MilleExtractor.Plugin.RenroviaDatiContattoSSR;
using Millennium.Millewin.Contract;
using Newtonsoft.Json;
using RestSharp;
using Utility;
using Utility.Tools;
using Millewin = DAO.Millewin.Millewin;

namespace Vaccinations.Sync
{
    /// <summary>
    /// One instance holds the state of one extractor window: the host form, the signed-in user, the
    /// current rows and the token used for remote calls.
    /// </summary>
    internal class VaccinationExtractor : IExtractor
    {
        /// <summary>
        /// Patient lookups used to gather relatives' addresses. Init creates it from the form's
        /// connection parameters, so it stays null until Init has run.
        /// </summary>
        private IPatientAdapter<IPaziente> patientAdapter;
        /// <summary>
        /// Host window. Every grid, button and label this class changes is reached through it.
        /// </summary>
        private frmExtractor form;
        private ExtractionBatch extraction;
        private IUser user;
        /// <summary>
        /// Rows shown in the grid. The constructor creates the list empty. LoadContacts clears and
        /// refills it, ExtractAndShowData replaces it with a sorted copy, and Send and Stampa read
        /// it. The grid is bound to these same objects, so values edited in the grid are the ones
        /// Send sees.
        /// </summary>
        private List<ContactsView> contacts;
        /// <summary>
        /// Connection object, opened in Init. It is disconnected in OnFormClosed and again by the
        /// finalizer.
        /// </summary>
        private IMillewin millewin;
        /// <summary>
        /// Source of the token sent with every contact request. It stays null if the TokenJwt
        /// constructor threw in Init.
        /// </summary>
        private TokenJwt token;

        /// <summary>
        /// Shared by all instances: seven fixed key/value pairs built from resource text when the
        /// type is first used.
        /// </summary>
        public static Dictionary<string, string> LookupTable = new Dictionary<string, string>
        {
            { ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1282962555)) ^ 1282950619), ResourceStrings.StringDecoder.wx7BoxyGE3(1348206968 ^ 1348219178) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(-243680769 ^ -243693485), ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1584234119 + 167779521) ^ -1416450488) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(~2126302154 ^ -2126314109), ResourceStrings.StringDecoder.wx7BoxyGE3(933212947 ^ 933200753) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(-139991922 ^ -1738684864 ^ 1878659854), ResourceStrings.StringDecoder.wx7BoxyGE3(-1486651812 ^ -1486664186) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(945893926 ^ 945882090), ResourceStrings.StringDecoder.wx7BoxyGE3(-697450517 << 5 ^ -843592422) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(-1399332103 ^ -1399336145), ResourceStrings.StringDecoder.wx7BoxyGE3(-450049038 ^ -450036840) },
            { ResourceStrings.StringDecoder.wx7BoxyGE3(-450049038 ^ -450042798), ResourceStrings.StringDecoder.wx7BoxyGE3(-1938965262 << 3 ^ 1668139056) }
        };

        /// <summary>
        /// Only allocates the row list and the millewin object; the connection itself is opened
        /// later, in Init.
        /// </summary>
        public VaccinationExtractor()
        {
            contacts = new List<ContactsView>();
            millewin = new Millewin();
        }

        /// <summary>
        /// Runs when the object is collected. OnFormClosed also calls Disconnetti, so it can be
        /// called twice on one instance.
        /// </summary>
        ~VaccinationExtractor()
        {
            millewin.Disconnetti();
        }

        /// <summary>
        /// Stores the user and form, builds the patient adapter and token source, then connects
        /// millewin. The user must implement IPdsUser, because its username and password are read
        /// through a cast.
        /// </summary>
        public void Init(IUser user, frmExtractor form)
        {
            this.user = user;
            this.form = form;
            patientAdapter = new PazienteAdapter(form._connectionParams);
            // Token setup is best effort. Any exception from the settings lookup, the TokenJwt
            // constructor or the first Get is caught and dropped, so the millewin connection below
            // is still attempted.
            try
            {
                // Region-level settings for the token endpoint and its parameter. Each is looked
                // up with three resource keys.
                string tokenUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(ResourceStrings.StringDecoder.wx7BoxyGE3(-1388003388 ^ -1388006538), ResourceStrings.StringDecoder.wx7BoxyGE3(1259644203 ^ -867766335 ^ -2024662504), ResourceStrings.StringDecoder.wx7BoxyGE3(~-703530415 ^ 703550622));
                string tokenParameter = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(ResourceStrings.StringDecoder.wx7BoxyGE3(1380618794 ^ 1380621976), ResourceStrings.StringDecoder.wx7BoxyGE3(1940141794 ^ 1940154328), ResourceStrings.StringDecoder.wx7BoxyGE3(523120954 ^ 523132938));
                // A missing or empty setting falls back to built-in default text, so a region
                // without configuration still gets a token source.
                if (string.IsNullOrEmpty(tokenUrl))
                {
                    tokenUrl = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(749370648 - 382991782) ^ 366358026);
                }
                if (string.IsNullOrEmpty(tokenParameter))
                {
                    tokenParameter = ResourceStrings.StringDecoder.wx7BoxyGE3(-1715587525 ^ -1512862226 ^ 1013836385);
                }
                // The first Get runs inside the try, so a failure here is dropped.
                // SendContactRequest calls Get again for every request.
                token = new TokenJwt(tokenUrl, tokenParameter);
                token.Get();
            }
            catch (Exception)
            {
            }
            // Connects with the user's own credentials and null connection parameters. Unlike the
            // token setup, a failure here is not caught and reaches the caller of Init.
            millewin.Connetti(ResourceStrings.StringDecoder.wx7BoxyGE3(2041437325 >> 6 ^ 31884946), string.Empty, ((IPdsUser)user).Username, ((IPdsUser)user).Password, (DBConnectionParams)null);
        }

        /// <summary>
        /// Adds eleven grid columns in display order, hides the date and vaccine filters, and hooks
        /// the grid and form events. Each call adds another set of columns and handlers, so it is
        /// meant to run once per form.
        /// </summary>
        public void SetGUI()
        {
            // Image column for the row's status picture. It has an empty Name and no header text.
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(-1507175824 >> 2 ^ -376789252);
            column.Name = "";
            column.Width = 50;
            form.dgvExtractedData.Columns.Add(column);

            // Text and link columns take their header from Name unless HeaderText is set.
            // GridCellClick finds columns by their lower-cased Name.
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1989069712 - 1704380653) ^ 601512217);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(142734147 ^ 142731931);
            column.Width = 160;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(-1399332103 ^ -1399336865);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-288969201)) ^ 288967679);
            column.Width = 120;
            form.dgvExtractedData.Columns.Add(column);

            // Link columns are read-only, so users cannot type into them. Their values can still
            // be set from code, as GridCellClick does for the selected cell.
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(303787261 ^ 250361677 ^ 485952064);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(-1375754665 ^ -1375733847);
            column.Width = 200;
            column.ReadOnly = true;
            form.dgvExtractedData.Columns.Add(column);

            // HeaderText is set separately here, so the visible header can differ from the Name
            // that code uses to find the column.
            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(34022696 ^ 34043684);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(725839726)) ^ -725826914);
            column.HeaderText = ResourceStrings.StringDecoder.wx7BoxyGE3(-1429273706 ^ -1429253724);
            column.Width = 100;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(971083136 << 2 ^ -410622886);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(-1617812656 ^ -1617792736);
            column.Width = 200;
            column.ReadOnly = true;
            column.Visible = true;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(-2076690148 ^ -2076677222);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1499516543 - -1045931946) ^ -1749539665);
            column.HeaderText = ResourceStrings.StringDecoder.wx7BoxyGE3(-359487636 ^ -359467560);
            column.Width = 100;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(-359487636 ^ -359497550);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(1149114821 ^ -104103 ^ -1149216958);
            column.Width = 70;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(1918762821 ^ 1918752375);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(941622727 >> 4 ^ 58861934);
            column.Width = 120;
            form.dgvExtractedData.Columns.Add(column);

            // Check box column bound to a boolean property of ContactsView.
            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(704511406 ^ -867640995 ^ -441116713);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(~-703530415 ^ 703542922);
            column.HeaderText = ResourceStrings.StringDecoder.wx7BoxyGE3(1899738615 ^ 1899726541);
            column.Width = 70;
            form.dgvExtractedData.Columns.Add(column);

            // Widest column, shown in red text.
            column = new DataGridViewTextBoxColumn();
            column.DefaultCellStyle.ForeColor = Color.Red;
            column.DataPropertyName = ResourceStrings.StringDecoder.wx7BoxyGE3(695738775 ^ 695734981);
            column.Name = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1992482412 + -14286487) ^ 1978199175);
            column.Width = 450;
            form.dgvExtractedData.Columns.Add(column);

            // Double-clicking a row can switch the form to that row's patient. Closing the form
            // queues a sync and disconnects.
            form.dgvExtractedData.CellDoubleClick += OnGridCellDoubleClick;
            form.FormClosed += OnFormClosed;
            // The date range and the vaccine label and check boxes are hidden. Both vaccine boxes
            // are also unchecked.
            form.dpDataDa.Visible = false;
            form.dpDataA.Visible = false;
            form.lDataDa.Visible = false;
            form.lblAl.Visible = false;
            form.lblVaccino.Visible = false;
            form.Text = ResourceStrings.StringDecoder.wx7BoxyGE3(1008951429 ^ 1008939609);
            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;
            // Wrapping together with automatic row height lets long cell texts span several lines.
            form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = ResourceStrings.StringDecoder.wx7BoxyGE3(627630868 ^ 627636434);
            // The online-only box is hidden, but ExtractAndShowData and GridCellClick still branch
            // on its Checked value.
            form.chkOnlyOnline.Visible = false;
            form.lblTotali.Text = ResourceStrings.StringDecoder.wx7BoxyGE3(1593079527 ^ 1593058795);
            // Runs an extraction once the window first becomes visible.
            form.Shown += OnFormShown;
        }

        /// <summary>
        /// Calls the form's extract handler with null sender and args, so the grid fills without a
        /// click.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When sync is enabled for the user, adds one row to the sync queue, then disconnects
        /// millewin if it exists.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSyncEnabled())
            {
                // The queue DAO is built from GenericUtils' database connection settings and
                // disposed right after the single insert.
                using (SyncQueueDao queue = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    queue.AddRowForNewSync(user.IdMw);
                }
            }
            if (millewin != null)
            {
                millewin.Disconnetti();
            }
        }

        /// <summary>
        /// Acts only on data rows (the header row has index -1), only when millewin exists, and
        /// only when a process whose name contains a resource text is running. SelectPatient then
        /// asks the user before switching.
        /// </summary>
        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning(ResourceStrings.StringDecoder.wx7BoxyGE3(971083136 << 2 ^ -410648560)) && millewin != null && e.RowIndex >= 0)
            {
                SelectPatient();
            }
        }

        /// <summary>
        /// Case-insensitive substring match against every running process name. The name "abc"
        /// matches a process named "XAbcY". Returns true at the first match and false if none
        /// matches.
        /// </summary>
        internal static bool IsProcessRunning(string name)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName.ToLower().Contains(name.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Refills the grid. With the online-only box unchecked, it extracts records for the form's
        /// patient between the two dates, then appends rows for deletions found in JSON
        /// attachments. With the box checked, it only empties the grid. In both cases the list is
        /// then sorted and the counters and buttons are updated. from and to must have values when
        /// the box is unchecked, because .Value is read.
        /// </summary>
        public void ExtractAndShowData(DateTime? from, DateTime? to)
        {
            if (!form.chkOnlyOnline.Checked)
            {
                // Time of day is dropped, so the range covers whole days: 14:30 on a given day
                // becomes midnight of that day.
                DateTime dateFrom = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day);
                DateTime dateTo = new DateTime(to.Value.Year, to.Value.Month, to.Value.Day);
                extraction = new ExtractionRequest();
                extraction.LoadData(form.idPatient, user, dateFrom, dateTo);
                // LoadContacts clears the list before filling it, so the deletion rows added below
                // follow the extracted rows.
                LoadContacts(extraction);
                using (MilleDbStorage storage = new MilleDbStorage(form._connectionParams))
                {
                    // The connection uses the storage's provider factory and the form's connection
                    // parameters. The nested using blocks dispose the reader, command and
                    // connection in reverse order.
                    DbProviderFactory factory = storage.ProviderFactory;
                    using (DbConnection connection = form.CreateConnection(factory, form._connectionParams))
                    using (DbCommand command = connection.CreateCommand())
                    {
                        // The query is a resource prefix, the user's id string and a resource
                        // suffix. A null id becomes empty. Single quotes are doubled, the SQL
                        // escape for a quote inside a string literal, so "O'N" becomes "O''N".
                        command.CommandText = ResourceStrings.StringDecoder.wx7BoxyGE3(~2126302154 ^ -2126314515) + (user.IdMw.IdStr ?? string.Empty).Replace("'", "''") + ResourceStrings.StringDecoder.wx7BoxyGE3(1008951429 ^ 1008939947);
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            // Column 0 of each result row serves as the patient id for both the
                            // attachment lookup and the patient lookup.
                            while (reader.Read())
                            {
                                JsonReference reference = null;
                                IAllegatiAdapter<Allegato> attachments = new AllegatiAdapter(form._connectionParams);
                                // The attachment is looked up by patient id, a resource key, page
                                // 0 and the JSON type. LoadContacts uses the same key.
                                Allegato attachment = attachments.GetAllegatoByID(reader[0].ToString(), ResourceStrings.StringDecoder.wx7BoxyGE3(-1584577649 ^ -1584590639), 0, TipoAllegato.Json);
                                if (attachment != null)
                                {
                                    // The error handler marks every serialization error as
                                    // handled, so malformed text gives a partial or null object
                                    // instead of an exception.
                                    reference = JsonConvert.DeserializeObject<JsonReference>(attachment.Testo, new JsonSerializerSettings { Error = (s, args) => args.ErrorContext.Handled = true });
                                }
                                // The row is skipped when there is no attachment, the JSON is
                                // unreadable, or the Data list is missing.
                                if (reference?.Data == null)
                                {
                                    continue;
                                }
                                // Only entries flagged ToBeDeleted that have an ImmunizationId
                                // produce rows. The patient is loaded once for each such entry.
                                foreach (JsonImmunization immunization in reference.Data.FindAll(i => i.ToBeDeleted && !string.IsNullOrEmpty(i.ImmunizationId)))
                                {
                                    IPaziente patient = form.GetPatientAdapter().GetPatientFromId(reader[0].ToString());
                                    // Deletion rows get fixed status text and images, are never in
                                    // error, are always marked to send, and keep the loaded
                                    // patient in Paziente.
                                    contacts.Add(new ContactsView
                                    {
                                        StatoImg = form.imageList1.Images[3],
                                        Dettaglio = null,
                                        Nome = patient.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-1882795245 ^ -1882799453) + patient.Nome,
                                        CodiceFiscale = patient.CodiceFiscale,
                                        Id = immunization.ImmunizationId,
                                        Stato = ResourceStrings.StringDecoder.wx7BoxyGE3(~419332910 ^ -419347375),
                                        DaInviare = true,
                                        Elimina = form.imageList1.Images[14],
                                        InErrore = false,
                                        Paziente = patient
                                    });
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Online-only mode performs the same binding reset as LoadContacts and loads
                // nothing.
                form.source.Clear();
                form.source.ResumeBinding();
                contacts.Clear();
                form.dgvExtractedData.DataSource = form.source;
            }

            // Sort order: rows in error first, then rows whose StatoContatto is Da_aggiornare,
            // then rows to send, then by name. Descending on a bool puts true first, so a row with
            // InErrore true and DaInviare false comes before one with InErrore false and DaInviare
            // true.
            contacts = contacts
                .OrderByDescending(c => c.InErrore)
                .ThenByDescending(c => c.StatoContatto == enStati.Da_aggiornare)
                .ThenByDescending(c => c.DaInviare)
                .ThenBy(c => c.Nome)
                .ToList();
            // The sorted copy replaces the field and becomes the binding source, so later grid
            // edits land on these same objects.
            form.source.DataSource = contacts;
            form.btnSend.Enabled = contacts.Count > 0;
            // The format takes three values: all rows, rows with an Id, and rows without one. For
            // 5 rows of which 2 have an Id, the arguments are "5", 2 and 3.
            form.lblTotali.Text = string.Format(ResourceStrings.StringDecoder.wx7BoxyGE3(941622727 >> 4 ^ 58872620), contacts.Count.ToString(), contacts.Count(c => !string.IsNullOrEmpty(c.Id)), contacts.Count(c => string.IsNullOrEmpty(c.Id)));
            // Printing is enabled only when there is at least one row, like sending above.
            form.btnStampa.Enabled = contacts.Count > 0;
        }

        /// <summary>
        /// Rebuilds contacts from the batch. Each PatientRecord with a fiscal code becomes one
        /// ContactsView, whose state, addresses and error come from the record and from the first
        /// entry of the patient's stored JSON. Batch items that are not a List&lt;PatientRecord&gt;
        /// are skipped, and an exception while handling one record drops only that record.
        /// </summary>
        private void LoadContacts(ExtractionBatch batch)
        {
            // Clears the source, resumes binding and rebinds the grid before the list is cleared
            // and refilled.
            form.source.Clear();
            form.source.ResumeBinding();
            contacts.Clear();
            form.dgvExtractedData.DataSource = form.source;
            foreach (object item in batch.GetData())
            {
                List<PatientRecord> records = item as List<PatientRecord>;
                if (records == null)
                {
                    continue;
                }
                foreach (PatientRecord record in records)
                {
                    try
                    {
                        // Records without a fiscal code are skipped, because every remote request
                        // carries it.
                        if (string.IsNullOrEmpty(record.CodiceFiscale))
                        {
                            continue;
                        }
                        bool inError = false;
                        JsonGenericReference reference = null;
                        IAllegatiAdapter<Allegato> attachments = new AllegatiAdapter(form._connectionParams);
                        Allegato attachment = attachments.GetAllegatoByID(record.GetIdMw().IdStr, ResourceStrings.StringDecoder.wx7BoxyGE3(-1584577649 ^ -1584590639), 0, TipoAllegato.Json);
                        if (attachment != null)
                        {
                            reference = JsonConvert.DeserializeObject<JsonGenericReference>(attachment.Testo, new JsonSerializerSettings { Error = (s, args) => args.ErrorContext.Handled = true });
                        }
                        // Only the first stored entry counts. A missing or empty Data list gives
                        // null, and the row is then treated as new.
                        JsonGeneric stored = reference?.Data?.FirstOrDefault();
                        // State is Inviato when an IdCustom was saved and Da_inviare otherwise. At
                        // this point toSend is true exactly when no IdCustom was stored.
                        enStati state = string.IsNullOrEmpty(stored?.IdCustom) ? enStati.Da_inviare : enStati.Inviato;
                        bool toSend = string.IsNullOrEmpty(stored?.IdCustom) || state == enStati.Da_aggiornare;
                        string error = stored?.Error;
                        string stateText = state.ToString();
                        string mobile = record.Cellulare;
                        // The record's mobile number is rewritten with a resource pattern and
                        // replacement. A null Cellulare makes Regex.Replace throw, which drops the
                        // record through the catch below.
                        mobile = Regex.Replace(mobile, ResourceStrings.StringDecoder.wx7BoxyGE3(1940141794 ^ 1940153662), ResourceStrings.StringDecoder.wx7BoxyGE3(~-1146135987 ^ 1146156610));
                        string email = record.Email;
                        // Default owner labels for the two addresses, kept when nothing was
                        // stored.
                        string mobileOwner = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1992482412 + -14286487) ^ 1978200445);
                        string emailOwner = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1584234119 + 167779521) ^ -1416449902);
                        // For a row already sent, the stored CustomData overrides the record. It
                        // is split on '|' into mobile, email, mobile owner and email owner.
                        // "333|a@b|X|Y" replaces all four; "333|a@b" replaces only the first two,
                        // and the owners keep their defaults.
                        if (!string.IsNullOrEmpty(stored?.IdCustom) && !string.IsNullOrEmpty(stored?.CustomData))
                        {
                            string[] parts = stored.CustomData.Split('|');
                            mobile = parts.Length >= 1 ? parts[0] : mobile;
                            email = parts.Length > 1 ? parts[1] : email;
                            mobileOwner = parts.Length > 2 ? parts[2] : mobileOwner;
                            emailOwner = parts.Length > 3 ? parts[3] : emailOwner;
                        }
                        // These three checks cover every case where an address is missing. Each
                        // sets an error text, clears toSend and marks the row in error, so a row
                        // can be sent only when both email and mobile are present.
                        if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(mobile))
                        {
                            error = ResourceStrings.StringDecoder.wx7BoxyGE3(-1056254758 ^ -1056274654);
                            toSend = false;
                            inError = true;
                        }
                        if (string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(mobile))
                        {
                            error = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1234820870 - -742492079) ^ 1977299711);
                            toSend = false;
                            inError = true;
                        }
                        if (!string.IsNullOrEmpty(email) && string.IsNullOrEmpty(mobile))
                        {
                            error = ResourceStrings.StringDecoder.wx7BoxyGE3(1040343841 ^ 1040332721);
                            toSend = false;
                            inError = true;
                        }
                        // New rows get image 0 and sent rows image 1. A missing mobile or email
                        // shows a placeholder text instead of a blank. PatientId holds the
                        // record's IdEsa, which later code wraps in IdMwPatient again.
                        ContactsView view = new ContactsView
                        {
                            StatoImg = state == enStati.Da_inviare ? form.imageList1.Images[0] : form.imageList1.Images[1],
                            Dettaglio = form.imageList1.Images[4],
                            Nome = record.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(973879925)) ^ -973876165) + record.Nome,
                            CodiceFiscale = record.CodiceFiscale,
                            Id = stored?.IdCustom,
                            Stato = stateText,
                            DaInviare = toSend,
                            Elimina = form.imageList1.Images[14],
                            InErrore = inError,
                            Errore = error,
                            Cellulare = string.IsNullOrEmpty(mobile) ? ResourceStrings.StringDecoder.wx7BoxyGE3(-283573700 ^ -283552030) : mobile,
                            Email = string.IsNullOrEmpty(email) ? ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1619102948 + 717779690) ^ -1958106352) : email,
                            ProprietarioCellulare = mobileOwner,
                            ProprietarioEmail = emailOwner,
                            Padre = record.GetFather(),
                            Madre = record.GetMother(),
                            Tutore = record.GetTutor(),
                            Tutore2 = record.GetTutor2(),
                            CareGiver = record.GetCareGiver(),
                            PatientId = record.GetIdMw().IdEsa,
                            DataNascita = record.DataNascita
                        };
                        // Applies only to rows never sent. The check passes for a patient under 18
                        // with a linked father or mother, or for a patient of any age with a
                        // linked tutor, second tutor or caregiver.
                        if (string.IsNullOrEmpty(stored?.IdCustom))
                        {
                            if ((GetAge(record.DataNascita) < 18 && (!string.IsNullOrEmpty(record.GetFather()?.IdEsa) || !string.IsNullOrEmpty(record.GetMother()?.IdEsa)))
                                || !string.IsNullOrEmpty(record.GetTutor()?.IdEsa)
                                || !string.IsNullOrEmpty(record.GetTutor2()?.IdEsa)
                                || !string.IsNullOrEmpty(record.GetCareGiver()?.IdEsa))
                            {
                                // The record's own email and mobile seed the patient entry. The
                                // helpers replace them with the patient's stored values when the
                                // owner label differs from their resource value.
                                Dictionary<ContactAddressType, string> emailAddresses = new Dictionary<ContactAddressType, string>();
                                emailAddresses.Add(ContactAddressType.Email, record.Email);
                                List<DaoTools.Contact> emailContacts = GetEmailContacts(patientAdapter, view, emailAddresses);
                                Dictionary<ContactAddressType, string> mobileAddresses = new Dictionary<ContactAddressType, string>();
                                mobileAddresses.Add(ContactAddressType.Mobile, record.Cellulare);
                                List<DaoTools.Contact> mobileContacts = GetMobileContacts(patientAdapter, view, mobileAddresses);
                                // Each list always starts with the patient, so Count > 1 means at
                                // least one relative also has an address of that kind.
                                if (emailContacts.Count > 1 || mobileContacts.Count > 1)
                                {
                                    // The row then cannot be sent as it is. Addresses become
                                    // placeholders, owners are cleared, an error text is set, and
                                    // the row is excluded from sending.
                                    view.Email = ResourceStrings.StringDecoder.wx7BoxyGE3(-1584577649 ^ -1584588975);
                                    view.Cellulare = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1395981071 - 1386578292) ^ 1512429475);
                                    view.Errore = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(413195918 + 592548952) ^ 1005725214);
                                    view.ProprietarioCellulare = string.Empty;
                                    view.ProprietarioEmail = string.Empty;
                                    view.DaInviare = false;
                                    view.InErrore = true;
                                }
                            }
                        }
                        // Reached for every record that did not throw, including rows in error, so
                        // those rows appear with their error text.
                        contacts.Add(view);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Sends every row with DaInviare set, one at a time, and returns true if any row failed.
        /// For each row the owner labels become owner ids, the row's state decides whether a
        /// request goes out, and the resulting id or the error is saved into the patient's
        /// attachment. A configurable pause follows each row, and a sync is queued at the end when
        /// sync is enabled.
        /// </summary>
        public bool Send()
        {
            bool hasErrors = false;
            // FindAll returns a new list, so changing DaInviare during the loop does not change
            // which rows are processed.
            foreach (ContactsView contact in contacts.FindAll(c => c.DaInviare))
            {
                try
                {
                    // Handles pending window messages before each row, so the form keeps
                    // repainting during a long send.
                    Application.DoEvents();
                    // Starts as the row's existing Id. The switch below may replace it.
                    string id = contact.Id;

                    // The owner id starts from a resource default. The lower-cased owner label is
                    // compared with resource labels: two of them select one id, five select
                    // another, and any other label keeps the default.
                    string mobileOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(-1856168161 >> 6 ^ -29023772);
                    string mobileOwner = contact.ProprietarioCellulare.ToLower();
                    if (mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(1064474982)) ^ -1064482778)
                        || mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(~-761799808 ^ 761793205))
                    {
                        mobileOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(-617304613 >> 5 ^ -19271514);
                    }
                    else if (mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(-1215234320 ^ -1215246296)
                        || mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(991870166 ^ 862681590 ^ 141945800)
                        || mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1992482412 + -14286487) ^ 1978174027)
                        || mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(-1715587525 ^ -1512862226 ^ 1013837415)
                        || mobileOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(~-703530415 ^ 703540052))
                    {
                        mobileOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1933028350)) ^ 1933023224);
                    }

                    // Same mapping for the email owner, with its own labels: two select the first
                    // id, five the second.
                    string emailOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(1235127617 ^ 1235146969);
                    string emailOwner = contact.ProprietarioEmail.ToLower();
                    if (emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1704757081)) ^ 1704765925)
                        || emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(991870166 ^ 862681590 ^ 141945834))
                    {
                        emailOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(-359487636 ^ -359468380);
                    }
                    else if (emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(~794018965 ^ -794028622)
                        || emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(~-1146135987 ^ 1146129242)
                        || emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1933028350)) ^ 1933049440)
                        || emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1395981071 - 1386578292) ^ 1512429263)
                        || emailOwner == ResourceStrings.StringDecoder.wx7BoxyGE3(328896219 ^ 328900641))
                    {
                        emailOwnerId = ResourceStrings.StringDecoder.wx7BoxyGE3(1899299564 ^ 1899314922);
                    }

                    // Only Da_inviare and Da_aggiornare call the service. For the other states id
                    // keeps the row's Id. A row with an Id is then saved again without a request,
                    // while an empty Id counts as a failure.
                    switch (contact.StatoContatto)
                    {
                        case enStati.Da_inviare:
                            try
                            {
                                // With an empty id SendContactRequest sends a POST; with a
                                // non-empty id it sends a PUT.
                                id = SendContactRequest(id, contact.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, contact.Email, contact.Cellulare, mobileOwnerId, emailOwnerId);
                            }
                            catch (Exception ex)
                            {
                                // If the error message contains a specific resource text, the
                                // request is retried once with a resource id in place of the row's
                                // id. Any other error, or a failing retry, goes to the outer
                                // catch.
                                if (ex.Message.Contains(ResourceStrings.StringDecoder.wx7BoxyGE3(~-703530415 ^ 703549536)))
                                {
                                    id = SendContactRequest(ResourceStrings.StringDecoder.wx7BoxyGE3(-1967684303 >> 4 ^ -122999207), contact.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, contact.Email, contact.Cellulare, mobileOwnerId, emailOwnerId);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            break;
                        case enStati.Da_aggiornare:
                            // Updates reuse the row's Id and have no retry.
                            id = SendContactRequest(id, contact.CodiceFiscale, ((IPdsUser)user).CodiceFiscale, contact.Email, contact.Cellulare, mobileOwnerId, emailOwnerId);
                            break;
                        case enStati.Da_eliminare:
                            break;
                        case enStati.Inviato:
                            break;
                    }
                    // On success the row's error is cleared and the id is saved as IdCustom, so
                    // the next extraction shows the row as sent.
                    if (!string.IsNullOrEmpty(id))
                    {
                        contact.InErrore = false;
                        contact.Errore = "";
                        SaveContactReference(contact, id, false);
                    }
                    else
                    {
                        // An empty id without an exception marks the run as failed and saves
                        // nothing for this row.
                        hasErrors = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception for the row ends here. The message is shown on the row and
                    // saved with an empty id, which leaves an IdCustom from an earlier success
                    // unchanged.
                    contact.InErrore = true;
                    contact.Errore = ex.Message;
                    SaveContactReference(contact, "", false);
                    hasErrors = true;
                }
                // Pause between rows in milliseconds, read from nation-level settings. It runs
                // after each row whether or not it failed. An empty value means no pause; the
                // value must fit a 16-bit integer, so "500" waits half a second.
                string delay = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation(ResourceStrings.StringDecoder.wx7BoxyGE3(-617304613 >> 5 ^ -19289636), ResourceStrings.StringDecoder.wx7BoxyGE3(~2126302154 ^ -2126312587));
                if (!string.IsNullOrEmpty(delay))
                {
                    Thread.Sleep(Convert.ToInt16(delay));
                }
            }
            // The same queue step as OnFormClosed, run once after all rows.
            if (IsSyncEnabled())
            {
                using (SyncQueueDao queue = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    queue.AddRowForNewSync(user.IdMw);
                }
            }
            return hasErrors;
        }

        /// <summary>
        /// Asks the storage whether sync is on for this user, passing a nation-level default. A
        /// missing or non-boolean setting makes the default false: "True" and "true" parse to true,
        /// while "1" and "" both give false.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool defaultValue;
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", ResourceStrings.StringDecoder.wx7BoxyGE3(-1967684303 >> 4 ^ -122984519)), out defaultValue))
                {
                    defaultValue = false;
                }
                return storage.IsSyncEnabled(user.IdMw.IdStr, defaultValue);
            }
        }

        /// <summary>
        /// Creates or updates one contact on the remote service and returns the id it reports. The
        /// body carries the patient's and the user's fiscal codes, both addresses and the two owner
        /// ids, and the current token goes in a header. The result depends only on the response
        /// text: one marker means success, another means an error whose detail becomes the
        /// exception message, and anything else throws a fixed message.
        /// </summary>
        public string SendContactRequest(string id, string fiscalCode, string doctorFiscalCode, string email, string mobile, string mobileOwnerId, string emailOwnerId)
        {
            // ServicePointManager is process-wide, so enabling TLS 1.0, 1.1 and 1.2 here also
            // affects every later connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Base URL from region settings, with built-in text when the setting is missing or
            // empty.
            string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(ResourceStrings.StringDecoder.wx7BoxyGE3(1348206968 ^ 1348210122), ResourceStrings.StringDecoder.wx7BoxyGE3(945893926 ^ 945906750), ResourceStrings.StringDecoder.wx7BoxyGE3(-1927275469 << 1 ^ 440428886));
            if (string.IsNullOrEmpty(url))
            {
                url = ResourceStrings.StringDecoder.wx7BoxyGE3(1966316969 ^ 1966328805);
            }
            ContattoRequest body = new ContattoRequest
            {
                codice_fiscale = fiscalCode,
                codice_fiscale_medico = doctorFiscalCode,
                email = email,
                mobile = mobile,
                proprietario_cellulare = new ProprietarioCellulare { id = mobileOwnerId },
                proprietario_email = new ProprietarioEmail { id = emailOwnerId }
            };
            // A new client for each call. The resource path set below is added to the base URL.
            RestClient client = new RestClient(new RestClientOptions(url));
            RestRequest request = new RestRequest();
            // Same path either way: no id means POST to create, an id means PUT to update.
            if (string.IsNullOrEmpty(id))
            {
                request.Method = Method.Post;
            }
            else
            {
                request.Method = Method.Put;
            }
            request.Resource = ResourceStrings.StringDecoder.wx7BoxyGE3(523120954 ^ 523134850);
            // The header value is resource text followed by whatever token.Get returns at that
            // moment.
            request.AddHeader(ResourceStrings.StringDecoder.wx7BoxyGE3(1191492701 ^ 1191487623), ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-2095185565 + 1184415541) ^ -910762480) + token.Get());
            request.AddJsonBody(body);
            // The serialized body goes to the debug log before the call, and the response text
            // after it.
            ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body, Formatting.None), ResourceStrings.StringDecoder.wx7BoxyGE3(-862989253 << 4 ^ -922938008), ResourceStrings.StringDecoder.wx7BoxyGE3(-1617812656 ^ -1617791560), ResourceStrings.StringDecoder.wx7BoxyGE3(855978172 ^ 855981394), false);
            // The HTTP status is not read; the outcome comes only from the markers checked below.
            string content = client.Execute(request).Content;
            ManagerProxy.getInstance().DebugLogManager.LogResponse(content, ResourceStrings.StringDecoder.wx7BoxyGE3(303787261 ^ 250361677 ^ 485952872), ResourceStrings.StringDecoder.wx7BoxyGE3(408984146 ^ 408997050), ResourceStrings.StringDecoder.wx7BoxyGE3(52692221 ^ 52693267), false);
            // The success marker is tested first, so a response containing both markers counts as
            // success.
            if (content.Contains(ResourceStrings.StringDecoder.wx7BoxyGE3(1591957287 ^ 977467348 ^ 1688336375)))
            {
                // Returns the parsed id, which can be null or empty. Send treats that as a
                // failure.
                return JsonConvert.DeserializeObject<ContattoResponse>(content).id;
            }
            if (content.Contains(ResourceStrings.StringDecoder.wx7BoxyGE3(-659145710 >> 4 ^ -41208623)))
            {
                throw new Exception(JsonConvert.DeserializeObject<ContattoError>(content).detail);
            }
            // Neither marker found: a fixed resource message is thrown, and Send stores it on the
            // row.
            throw new Exception(ResourceStrings.StringDecoder.wx7BoxyGE3(235168721 ^ 920752482 ^ 954574227));
        }

        /// <summary>
        /// Writes a row's send result into the patient's JSON attachment. It loads the existing
        /// reference, creates one when it is missing or unreadable, updates or adds the first
        /// entry, and stores it back. Only Data[0] is written, matching LoadContacts, which reads
        /// only the first entry.
        /// </summary>
        private void SaveContactReference(ContactsView contact, string id, bool deleted)
        {
            JsonGenericReference reference = null;
            IAllegatiAdapter<Allegato> attachments = new AllegatiAdapter(form._connectionParams);
            // The patient id is rebuilt from the row's PatientId through IdMwPatient.
            Allegato attachment = attachments.GetAllegatoByID(new IdMwPatient(contact.PatientId).IdStr, ResourceStrings.StringDecoder.wx7BoxyGE3(1899299564 ^ 1899319730), 0, TipoAllegato.Json);
            if (attachment != null)
            {
                reference = JsonConvert.DeserializeObject<JsonGenericReference>(attachment.Testo, new JsonSerializerSettings { Error = (s, args) => args.ErrorContext.Handled = true });
            }
            // A missing or unreadable attachment starts an empty reference, so the branch below
            // adds the first entry.
            if (reference == null)
            {
                reference = new JsonGenericReference();
                reference.Data = new List<JsonGeneric>();
            }
            if (reference.Data.Count == 0)
            {
                // New entry: the id is stored even when empty. CustomData joins mobile, email,
                // mobile owner and email owner with resource separators; LoadContacts reads the
                // four parts back in this order.
                JsonGeneric item = new JsonGeneric();
                item.Deleted = false;
                item.IdCustom = id;
                item.PatientId = new IdMwPatient(contact.PatientId).IdStr;
                item.ToBeDeleted = false;
                item.Error = contact.Errore;
                item.CustomData = contact.Cellulare + ResourceStrings.StringDecoder.wx7BoxyGE3(-1279978344 ^ -1279966244) + contact.Email + ResourceStrings.StringDecoder.wx7BoxyGE3(1035018720 ^ 1035040420) + contact.ProprietarioCellulare + ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-746881676 + 1862335113) ^ 1115431097) + contact.ProprietarioEmail;
                reference.Data.Add(item);
            }
            else
            {
                // Existing entry: the error is always overwritten, but IdCustom changes only when
                // a new id is given. A failed send therefore keeps the id from an earlier success.
                reference.Data[0].Error = contact.Errore;
                if (!string.IsNullOrEmpty(id))
                {
                    reference.Data[0].IdCustom = id;
                }
                reference.Data[0].PatientId = new IdMwPatient(contact.PatientId).IdStr;
                reference.Data[0].CustomData = contact.Cellulare + ResourceStrings.StringDecoder.wx7BoxyGE3(-617304613 >> 5 ^ -19271126) + contact.Email + ResourceStrings.StringDecoder.wx7BoxyGE3(~1508681479 ^ -1508700228) + contact.ProprietarioCellulare + ResourceStrings.StringDecoder.wx7BoxyGE3(-179312005 ^ -179323585) + contact.ProprietarioEmail;
            }
            // The rebuilt attachment is tied to the row's patient and owned by the current user,
            // uses page 0 and the JSON type, and has both dates set to now.
            List<Allegato> toStore = new List<Allegato>
            {
                new Allegato
                {
                    IdPazienteMw = new IdMwPatient(contact.PatientId),
                    IdMedico = user.IdMw,
                    Id = ResourceStrings.StringDecoder.wx7BoxyGE3(991870166 ^ 862681590 ^ 141923966),
                    Testo = JsonConvert.SerializeObject(reference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.Json,
                    Pagina = 0,
                    Riferimento = ResourceStrings.StringDecoder.wx7BoxyGE3(-782031292 ^ -782038804)
                }
            };
            attachments.Store(toStore, false);
        }

        /// <summary>
        /// Builds an HTML report of all rows into htmlPage and returns a title made of resource
        /// text and the current time. An empty list shows a warning and returns empty strings, and
        /// so does any exception. The finally block restores the default cursor on every path.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                if (contacts.Count == 0)
                {
                    TopMostMessageBox.Show(ResourceStrings.StringDecoder.wx7BoxyGE3(-1507175824 >> 2 ^ -376777308), ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1234820870 - -742492079) ^ 1977296833), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }
                string style = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1282962555)) ^ 1282946545);
                List<string> rows = new List<string>();
                // The header holds the user's surname, name and today's short date between
                // resource fragments.
                string header = ResourceStrings.StringDecoder.wx7BoxyGE3(1519710717 ^ 1519695655) + ((IPdsUser)user).Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-1263229985 ^ -1263226257) + ((IPdsUser)user).Nome + ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1234820870 - -742492079) ^ 1977299455) + DateTime.Now.ToShortDateString() + ResourceStrings.StringDecoder.wx7BoxyGE3(328896219 ^ 328911119);
                foreach (ContactsView contact in contacts)
                {
                    bool toSend = contact.DaInviare;
                    // One table row per contact. The first cell is a resource text for rows still
                    // to send, otherwise the stored Id; then come name, fiscal code, mobile and
                    // email.
                    rows.Add(ResourceStrings.StringDecoder.wx7BoxyGE3(~-898360661 ^ 898343604) + (toSend ? ResourceStrings.StringDecoder.wx7BoxyGE3(1380618794 ^ 1380622606) : contact.Id) + ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1444141939 + 753731706) ^ -2097109991) + contact.Nome + ResourceStrings.StringDecoder.wx7BoxyGE3(-1670800034 ^ -1670784342) + contact.CodiceFiscale + ResourceStrings.StringDecoder.wx7BoxyGE3(-788881510 >> 1 ^ -394459079) + contact.Cellulare + ResourceStrings.StringDecoder.wx7BoxyGE3(-2080009362 >> 3 ^ -259983975) + contact.Email + ResourceStrings.StringDecoder.wx7BoxyGE3(-243680769 ^ -243666443));
                }
                if (rows.Count == 0)
                {
                    TopMostMessageBox.Show(ResourceStrings.StringDecoder.wx7BoxyGE3(-772829046 ^ -772812366), ResourceStrings.StringDecoder.wx7BoxyGE3(-659145710 >> 4 ^ -41213259), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return "";
                }
                string footer = ResourceStrings.StringDecoder.wx7BoxyGE3(-973329946 ^ -973308270) + contacts.Count.ToString() + ResourceStrings.StringDecoder.wx7BoxyGE3(-1902180271 ^ 1451384442 ^ -669180147);
                // Rows are sorted as whole strings, so the order follows the first cell (the
                // to-send text or the Id) before the name. Aggregate needs at least one element,
                // which the empty-list check above ensures.
                string body = rows.OrderBy(row => row).Aggregate((first, second) => first + second);
                // The page is style, header, body and footer, each wrapped in resource fragments,
                // joined in that order.
                htmlPage = string.Concat(new string[]
                {
                    ResourceStrings.StringDecoder.wx7BoxyGE3(-697450517 << 5 ^ -843602662),
                    style,
                    ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(749370648 - 382991782) ^ 366359884),
                    header,
                    ResourceStrings.StringDecoder.wx7BoxyGE3(615959552 ^ -309118760 ^ -920278006),
                    body,
                    ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(749370648 - 382991782) ^ 366359710),
                    footer,
                    ResourceStrings.StringDecoder.wx7BoxyGE3(-1279978344 ^ -1279960936)
                });
                // The title is resource text followed by the current time in a resource format.
                return ResourceStrings.StringDecoder.wx7BoxyGE3(-1245385774 << 6 ^ 1899671282) + DateTime.Now.ToString(ResourceStrings.StringDecoder.wx7BoxyGE3(1235127617 ^ 1235140991));
            }
            catch (Exception)
            {
                // Any failure leaves both outputs empty.
                htmlPage = "";
                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Handles a click on a grid column, matched by its lower-cased Name. For one column it
        /// offers email addresses and for another mobile numbers: the candidates come from the
        /// patient and linked relatives, and the choice, its owner and a flag are written back into
        /// the row. For a third column, in online-only mode only, it asks a yes/no question about
        /// the row's Id.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ResourceStrings.StringDecoder.wx7BoxyGE3(1040343841 ^ 1040331473))
            {
                // The row comes from the first selected cell, so a cell must be selected.
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ContactsView contact = (ContactsView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                // The placeholder LoadContacts shows for a missing email counts as empty here.
                string currentEmail = contact.Email == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1619102948 + 717779690) ^ -1958106352) ? "" : contact.Email;
                Dictionary<ContactAddressType, string> addresses = new Dictionary<ContactAddressType, string>();
                addresses.Add(ContactAddressType.Email, currentEmail);
                // The candidate list always starts with the patient, followed by relatives that
                // have an email.
                List<DaoTools.Contact> candidates = GetEmailContacts(patientAdapter, contact, addresses);
                int selectedIndex;
                string typedAddress;
                // Shows the picker with resource captions and the candidates. selectedIndex
                // returns the picked entry and typedAddress any address the user typed.
                DaoTools.GetContactAddress(ResourceStrings.StringDecoder.wx7BoxyGE3(-58069113 ^ -58084075), ResourceStrings.StringDecoder.wx7BoxyGE3(971083136 << 2 ^ -410620718), ResourceStrings.StringDecoder.wx7BoxyGE3(289026350 ^ 289040932), ContactAddressType.Email, candidates, DaoTools.Silent.No, true, out selectedIndex, out typedAddress, ResourceStrings.StringDecoder.wx7BoxyGE3(1593079527 ^ 1593060809), ResourceStrings.StringDecoder.wx7BoxyGE3(238616164 << 3 ^ 1908926192), "", 250);
                int lastIndex = candidates.Count - 1;
                // An index inside the list takes that candidate's email, an index past the end
                // takes the typed address, and a negative index gives nothing. With 3 candidates,
                // index 1 picks candidate 1, index 3 takes typedAddress and -1 gives empty.
                string chosen = 0 <= selectedIndex && selectedIndex <= lastIndex ? candidates[selectedIndex].contactAddresses[ContactAddressType.Email] : selectedIndex >= 0 ? typedAddress : string.Empty;
                if (!string.IsNullOrEmpty(chosen))
                {
                    // The value goes into the selected cell and, through data binding, into the
                    // bound ContactsView.
                    form.dgvExtractedData.SelectedCells[0].Value = chosen;
                    // The owner cell gets the candidate's role, or a fixed resource label when the
                    // address was typed.
                    if (0 <= selectedIndex && selectedIndex <= lastIndex)
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(-1467671322 ^ -1467658518)].Value = candidates[selectedIndex].role;
                    }
                    else
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(-1399332103 ^ -1399344907)].Value = ResourceStrings.StringDecoder.wx7BoxyGE3(52692221 ^ 52701781);
                    }
                    // A named cell is set to true only when the address actually changed; choosing
                    // the same address leaves it as it was.
                    if (currentEmail != chosen)
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(1235127617 ^ 1235140197)].Value = true;
                    }
                }
            }
            // Same flow for mobile numbers, using GetMobileContacts and the mobile placeholder.
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ResourceStrings.StringDecoder.wx7BoxyGE3(217837956 ^ 217818078))
            {
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ContactsView contact = (ContactsView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                string currentMobile = contact.Cellulare == ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(1499516543 - -1045931946) ^ -1749540105) ? "" : contact.Cellulare;
                Dictionary<ContactAddressType, string> addresses = new Dictionary<ContactAddressType, string>();
                addresses.Add(ContactAddressType.Mobile, currentMobile);
                List<DaoTools.Contact> candidates = GetMobileContacts(patientAdapter, contact, addresses);
                int selectedIndex;
                string typedAddress;
                DaoTools.GetContactAddress(ResourceStrings.StringDecoder.wx7BoxyGE3(-553371629 ^ -553360573), ResourceStrings.StringDecoder.wx7BoxyGE3(-1507175824 >> 2 ^ -376779002), ResourceStrings.StringDecoder.wx7BoxyGE3(523120954 ^ 523135716), ContactAddressType.Mobile, candidates, DaoTools.Silent.No, true, out selectedIndex, out typedAddress, ResourceStrings.StringDecoder.wx7BoxyGE3(994354356 ^ 994377538), ResourceStrings.StringDecoder.wx7BoxyGE3(933212947 ^ 933209795), "", 250);
                int lastIndex = candidates.Count - 1;
                string chosen = 0 <= selectedIndex && selectedIndex <= lastIndex ? candidates[selectedIndex].contactAddresses[ContactAddressType.Mobile] : selectedIndex >= 0 ? typedAddress : string.Empty;
                if (!string.IsNullOrEmpty(chosen))
                {
                    form.dgvExtractedData.SelectedCells[0].Value = chosen;
                    if (0 <= selectedIndex && selectedIndex <= lastIndex)
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(945893926 ^ 945905824)].Value = candidates[selectedIndex].role;
                    }
                    else
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(235168721 ^ 920752482 ^ 954572853)].Value = ResourceStrings.StringDecoder.wx7BoxyGE3(-973329946 ^ -973338802);
                    }
                    if (currentMobile != chosen)
                    {
                        form.dgvExtractedData.Rows[rowIndex].Cells[ResourceStrings.StringDecoder.wx7BoxyGE3(328896219 ^ 328908287)].Value = true;
                    }
                }
            }
            // Acts only in online-only mode, where the row is read as an ImmunizationView. Rows
            // without an Id are ignored, and a Yes answer refreshes the grid.
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == ResourceStrings.StringDecoder.wx7BoxyGE3(~-631974183 ^ 631989402) && form.chkOnlyOnline.Checked)
            {
                int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView immunization = (ImmunizationView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
                if (string.IsNullOrEmpty(immunization.Id))
                {
                    return;
                }
                if (TopMostMessageBox.Show(ResourceStrings.StringDecoder.wx7BoxyGE3(-1856168161 >> 6 ^ -29022110) + immunization.Id + ResourceStrings.StringDecoder.wx7BoxyGE3(-1068025403 >> 3 ^ -133511072), ResourceStrings.StringDecoder.wx7BoxyGE3(142734147 ^ 142720329), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    form.dgvExtractedData.Refresh();
                }
            }
        }

        /// <summary>
        /// Builds the mobile-number candidates for a row: the patient first, then father, mother,
        /// tutor, second tutor and caregiver, each only when linked, found and having a mobile
        /// number. Relatives are loaded by IdStr and marked as not underage.
        /// </summary>
        private static List<DaoTools.Contact> GetMobileContacts(IPatientAdapter<IPaziente> adapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
        {
            List<DaoTools.Contact> result = new List<DaoTools.Contact>();
            // The patient is loaded before the owner check, even when the passed dictionary is
            // used instead.
            IPaziente patient = adapter.GetPatientFromId(new IdMwPatient(contact.PatientId).IdStr);
            Dictionary<ContactAddressType, string> ownAddresses;
            // If the mobile owner label differs from a resource value, the patient entry uses the
            // mobile stored on the patient; if it matches, it uses the passed dictionary.
            if (!contact.ProprietarioCellulare.Equals(ResourceStrings.StringDecoder.wx7BoxyGE3(328896219 ^ 328900723)))
            {
                ownAddresses = new Dictionary<ContactAddressType, string>();
                ownAddresses.Add(ContactAddressType.Mobile, patient.Cellulare);
            }
            else
            {
                ownAddresses = addresses;
            }
            // The patient entry is always added first, even with an empty number. LoadContacts
            // relies on this when it reads Count > 1 as "a relative has a number".
            result.Add(new DaoTools.Contact
            {
                contactAddresses = ownAddresses,
                fullName = contact.Nome,
                idMw = contact.PatientId,
                isUnderage = GetAge(contact.DataNascita) < 18,
                role = ResourceStrings.StringDecoder.wx7BoxyGE3(-1388003388 ^ -1388015252)
            });
            // A relative is checked by IdEsa but loaded by IdStr. Missing patients and empty
            // numbers are skipped.
            if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
            {
                IPaziente father = adapter.GetPatientFromId(contact.Padre?.IdStr);
                if (father != null && !string.IsNullOrEmpty(father.Cellulare))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, father.Cellulare } },
                        fullName = father.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-359487636 ^ -359483684) + father.Nome,
                        idMw = father.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(-811158389 ^ -811165129)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
            {
                IPaziente mother = adapter.GetPatientFromId(contact.Madre?.IdStr);
                if (mother != null && !string.IsNullOrEmpty(mother.Cellulare))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, mother.Cellulare } },
                        fullName = mother.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-1068025403 >> 3 ^ -133499256) + mother.Nome,
                        idMw = mother.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(-1933028350)) ^ 1933018420)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
            {
                IPaziente guardian = adapter.GetPatientFromId(contact.Tutore?.IdStr);
                if (guardian != null && !string.IsNullOrEmpty(guardian.Cellulare))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, guardian.Cellulare } },
                        fullName = guardian.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(1519710717 ^ 1519706189) + guardian.Nome,
                        idMw = guardian.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(-697450517 << 5 ^ -843590728)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
            {
                IPaziente secondGuardian = adapter.GetPatientFromId(contact.Tutore2?.IdStr);
                if (secondGuardian != null && !string.IsNullOrEmpty(secondGuardian.Cellulare))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, secondGuardian.Cellulare } },
                        fullName = secondGuardian.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-1794686482 - 207417750) ^ -2002107928) + secondGuardian.Nome,
                        idMw = secondGuardian.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(307024594 ^ 307035194)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
            {
                IPaziente careGiver = adapter.GetPatientFromId(contact.CareGiver?.IdStr);
                if (careGiver != null && !string.IsNullOrEmpty(careGiver.Cellulare))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, careGiver.Cellulare } },
                        fullName = careGiver.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-1320499980 ^ -1320495804) + careGiver.Nome,
                        idMw = careGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(52692221 ^ 52701703)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Email counterpart of GetMobileContacts, with its own resource labels and roles, in the
        /// same order: patient first, then father, mother, tutor, second tutor and caregiver.
        /// </summary>
        private static List<DaoTools.Contact> GetEmailContacts(IPatientAdapter<IPaziente> adapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
        {
            List<DaoTools.Contact> result = new List<DaoTools.Contact>();
            IPaziente patient = adapter.GetPatientFromId(new IdMwPatient(contact.PatientId).IdStr);
            Dictionary<ContactAddressType, string> ownAddresses;
            // The email owner label decides whether the patient entry uses the patient's stored
            // email or the passed dictionary.
            if (!contact.ProprietarioEmail.Equals(ResourceStrings.StringDecoder.wx7BoxyGE3(-659145710 >> 4 ^ -41202327)))
            {
                ownAddresses = new Dictionary<ContactAddressType, string>();
                ownAddresses.Add(ContactAddressType.Email, patient.Email);
            }
            else
            {
                ownAddresses = addresses;
            }
            // The patient entry is always first, so Count > 1 means at least one relative has an
            // email.
            result.Add(new DaoTools.Contact
            {
                contactAddresses = ownAddresses,
                fullName = contact.Nome,
                idMw = contact.PatientId,
                isUnderage = GetAge(contact.DataNascita) < 18,
                role = ResourceStrings.StringDecoder.wx7BoxyGE3(1602265984 ^ 1602260264)
            });
            // Relatives without an email, or whose patient record is not found, are left out.
            if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
            {
                IPaziente father = adapter.GetPatientFromId(contact.Padre?.IdStr);
                if (father != null && !string.IsNullOrEmpty(father.Email))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, father.Email } },
                        fullName = father.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(1593079527 ^ 1593075543) + father.Nome,
                        idMw = father.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(-1215234320 ^ -1215246260)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
            {
                IPaziente mother = adapter.GetPatientFromId(contact.Madre?.IdStr);
                if (mother != null && !string.IsNullOrEmpty(mother.Email))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, mother.Email } },
                        fullName = mother.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(-915260835 ^ -915264531) + mother.Nome,
                        idMw = mother.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(704511406 ^ -867640995 ^ -441120199)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
            {
                IPaziente guardian = adapter.GetPatientFromId(contact.Tutore?.IdStr);
                if (guardian != null && !string.IsNullOrEmpty(guardian.Email))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, guardian.Email } },
                        fullName = guardian.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(~1508681479 ^ -1508685496) + guardian.Nome,
                        idMw = guardian.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(unchecked(-(973879925)) ^ -973870253)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
            {
                IPaziente secondGuardian = adapter.GetPatientFromId(contact.Tutore2?.IdStr);
                if (secondGuardian != null && !string.IsNullOrEmpty(secondGuardian.Email))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, secondGuardian.Email } },
                        fullName = secondGuardian.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(855978172 ^ 855974156) + secondGuardian.Nome,
                        idMw = secondGuardian.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(142734147 ^ 142728619)
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
            {
                IPaziente careGiver = adapter.GetPatientFromId(contact.CareGiver?.IdStr);
                if (careGiver != null && !string.IsNullOrEmpty(careGiver.Email))
                {
                    result.Add(new DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, careGiver.Email } },
                        fullName = careGiver.Cognome + ResourceStrings.StringDecoder.wx7BoxyGE3(855978172 ^ 855974156) + careGiver.Nome,
                        idMw = careGiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = ResourceStrings.StringDecoder.wx7BoxyGE3(1519813623 ^ 1519824141)
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Whole years between birthDate and today: the year difference, minus one if this year's
        /// birthday has not come yet. Born in month 6 on day 20 and checked 18 years later in month
        /// 6 on day 19, the difference is 18, the months match and 20 &gt; 19, so the age is 17. A
        /// birthday in month 2 on day 29 counts as reached from month 3 on day 1 in non-leap years.
        /// </summary>
        public static int GetAge(DateTime birthDate)
        {
            DateTime today = DateTime.Today;
            int age = today.Year - birthDate.Year;
            if (birthDate.Month > today.Month)
            {
                age--;
            }
            else if (birthDate.Month == today.Month && birthDate.Day > today.Day)
            {
                age--;
            }
            return age;
        }

        /// <summary>
        /// Asks whether to switch to the selected row's patient. On Yes it sets the form's patient
        /// id, checks the second radio button, puts the patient's name on it and runs extraction
        /// again, so the grid is rebuilt for that patient.
        /// </summary>
        private void SelectPatient()
        {
            int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
            ContactsView contact = (ContactsView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
            // The question embeds the row's name between resource fragments.
            if (TopMostMessageBox.Show(ResourceStrings.StringDecoder.wx7BoxyGE3(1519710717 ^ 1519705839) + contact.Nome + ResourceStrings.StringDecoder.wx7BoxyGE3(1899299564 ^ 1899310516), ResourceStrings.StringDecoder.wx7BoxyGE3(-788881510 >> 1 ^ -394436461), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                form.idPatient = new IdMwPatient(contact.PatientId);
                form.radioButton2.Checked = true;
                form.radioButton2.Text = contact.Nome ?? "";
                form.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Reports to the host that this extractor works on a single patient.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool sent)
        {
        }
    }
}
