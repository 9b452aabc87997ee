/*
 * Fetches screening enrollment records for the logged-in doctor from a REST service and shows them
 * in the host form's grid. A click on the receipt column posts a signed request that returns a
 * PDF, which is saved to a temp file and opened. Each service call first gets its own
 * client-credentials bearer token from getToken. Init must run before SetGUI and
 * ExtractAndShowData, because it stores the user and form that every later step reads. Each
 * displayed record also triggers a PostgreSQL lookup by fiscal code to build its label. Static
 * helpers build contact lists, compute ages and map vaccine route and site values to code and
 * label pairs.
 */
namespace ScreeningExtractor
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows.Forms;
    using DAO.Millewin;
    using DAO.Millewin.DaoTools;
    using MilleBridge;
    using MilleBridge.Adapter;
    using MilleBridge.Adapter.Interface;
    using MilleBridge.QueueAdapter;
    using MilleExtractor;
    using Newtonsoft.Json;
    using RestSharp;
    using Utility;
    using Utility.Tools;

    /// <summary>
    /// Screening extractor plugged into the host form through IExtractor; it keeps the user, form
    /// and current record list as shared state between the grid event handlers.
    /// </summary>
    class ScreeningDataExtractor: IExtractor
    {
        /// <summary>
        /// Patient adapter built in Init from the form's Millewin connection, so it is null until
        /// Init has run.
        /// </summary>
        private IPatientAdapter<Beans.IPaziente> paziente;
        private frmExtractor frmExtractor;
        private Beans.IUser user;
        /// <summary>
        /// Current records, replaced on every extraction and handed to the form's binding list as
        /// its data source, so the grid rows follow this list's order.
        /// </summary>
        private List<Scheda> schede;
        /// <summary>
        /// Set once in Init; stays null when the token request throws, since Init swallows the
        /// exception.
        /// </summary>
        private string token;
        /// <summary>
        /// Database parameters taken in the constructor from the Mille DSN string and passed to
        /// each QueryPatientIdentifier call.
        /// </summary>
        private DBConnectionParams dbPars;
        private bool _isReady = false;
        
        /// <summary>
        /// Static, public and mutable table with four entries, each mapping a three-character code
        /// to a suffix that starts with an underscore.
        /// </summary>
        public static Dictionary<string, string> CodeTranslations = new Dictionary<string, string>() {
            {"Z01", "_Inf"},
            {"AZ2", "_COVID"},
            {"AE1", "_Zos"},
            {"AE3", "_Pneumo"}
       };

        /// <summary>
        /// Runs before Init and reads the database parameters at construction, so a failure to read
        /// the DSN surfaces here rather than at the first query.
        /// </summary>
        public ScreeningDataExtractor()
        {
            this.schede = new List<Scheda>();
            this.dbPars = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        ~ScreeningDataExtractor()
        {
        }

        /// <summary>
        /// Stores the user and host form that SetGUI, ExtractAndShowData and the click handlers
        /// read later; the form's millewinConnection must already be set, because the patient
        /// adapter is built from it here.
        /// </summary>
        public void Init(Beans.IUser user, frmExtractor frmExtractor)
        {
            this.user = user;
            this.frmExtractor = frmExtractor;
            this.paziente = new PazienteAdapter(this.frmExtractor.millewinConnection);
         
            // Any exception from the token request is discarded, so building the extractor does
            // not fail when the service cannot be reached.
            try
            {
                this.token = getToken();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Posts client_id, client_secret and grant_type=client_credentials to the token endpoint
        /// and returns the access_token field of the JSON reply. A present but empty token gives
        /// null. A null or non-JSON body, or a missing access_token key, throws inside the try and
        /// gives an empty string. The configured id and secret replace the built-in ones only when
        /// the regional property is non-empty.
        /// </summary>
        private string getToken()
        {
            // The same URL is passed as the property default and used again below when the
            // property returns an empty string, so both a missing and a blank setting end on it.
            string endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("minsan_endpoint_token", "https://screening.example:443/edatest/api/provider/getToken", "");
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = "https://screening.example:443/edatest/api/provider/getToken";
            }
            string client_id = "minsan";
            string cid = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("minsan_client_id", "<client-id>", "");
            if (!string.IsNullOrEmpty(cid))
            {
                client_id = cid;
            }
            string client_secret = "<client-secret>";
            string cs = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("minsan_client_secret", "", "");
            if (!string.IsNullOrEmpty(cs))
            {
                client_secret = cs;
            }

            RestClient client = new RestClient(endpoint);
            RestRequest request = new RestRequest { Method = Method.Post };
            request.AddHeader("content-type", "");
            request.AddHeader("x-requested-with", "XMLHttpRequest");
            // With a POST request these parameters go into the request body as form fields, not
            // into the query string.
            request.AddParameter("client_id", client_id, true);
            request.AddParameter("client_secret", client_secret, true);
            request.AddParameter("grant_type", "client_credentials", true);
            RestResponse response = client.Execute(request);
            string content = response.Content;
            try
            {
                // Logging runs inside the try, so a logging failure takes the same catch path and
                // the method returns an empty string.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(endpoint, "GET", "", "", false);

                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "GET", "", "", false);

                Dictionary<string, object> col = JsonConvert.DeserializeObject<Dictionary<string, object>>(content);
                string guiPath = col["access_token"].ToString();

                // Callers put this value straight after "Bearer ", so a null or empty token sends
                // a header of just "Bearer ".
                return guiPath.Length > 0 ? guiPath : null;
            }
            catch (Exception)
            {

            }

            return "";
        }
        
        /// <summary>
        /// Adds nine columns, each bound through DataPropertyName to a Scheda property. Their Name
        /// values are the keys that GridCellClick and DataGridView1_CellFormatting use to find
        /// cells, so renaming a column here breaks those lookups. It then hides the host form's
        /// controls that this extractor does not use and wires the grid and form events.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn colImage = new DataGridViewImageColumn();

            // The Width values are in pixels; wrapping and automatic row height, set below, let
            // long values span several lines.
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "idProgramma", Name = "ID Programma", Width = 240 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "idProg", Name = "Ced", Width = 120 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "nome", Name = "Nominativo offerta", Width = 300 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "idAssistito", Name = "CF Paziente", Width = 120 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "codArrTutore", Name = "CF Arr/tutore", Width = 120 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "nominativoArruolatore", Name = "Nominativo utente", Width= 180 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "nominativoPaziente", Name = "Nominativo assistito", Width = 180 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            // The value bound here from the record's data property is what GridCellClick later
            // sends to the service as the screening record id.
            colImage = new DataGridViewTextBoxColumn { DataPropertyName = "data", Name = "Data", Width= 40 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);
            // The bound value is not shown; DataGridView1_CellFormatting replaces every cell of
            // this column with an icon.
            colImage = new DataGridViewImageColumn { DataPropertyName = "voceVisibile", Name = "Ricevuta", Width = 50 };
            this.frmExtractor.dataGridView1.Columns.Add(colImage);


            // These handlers are added each time SetGUI runs, so calling it twice would attach
            // each one twice.
            this.frmExtractor.dataGridView1.CellDoubleClick += dataGridView1_CellDoubleClick;
            this.frmExtractor.dataGridView1.CellFormatting += DataGridView1_CellFormatting;

            this.frmExtractor.FormClosed += FrmExtractor_FormClosed;
            this.frmExtractor.btnOk.Visible = false;
            this.frmExtractor.btnAdd.Visible = false;
            this.frmExtractor.lDataDa.Visible = false;
            this.frmExtractor.lblAl.Visible = false;
            this.frmExtractor.lblVaccino.Visible = false;
            this.frmExtractor.Text = "Estrattore Screening";
            this.frmExtractor.chkZoster.Checked = false;
            this.frmExtractor.chkCovid.Checked = false;
            this.frmExtractor.chkZoster.Visible = false;
            this.frmExtractor.chkCovid.Visible = false;
            this.frmExtractor.chkInfluenza.Visible = false;
            this.frmExtractor.chkPneumo.Visible = false;
            this.frmExtractor.dataGridView1.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            this.frmExtractor.dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;


            this.frmExtractor.msgError = "offerteScreening";
            this.frmExtractor.chkEstrai.Visible = false;
            this.frmExtractor.lblTotali.Text = "";
            this.frmExtractor.btnSend.Visible = false;
            this.frmExtractor.btnStampa.Visible = false;
            // Extraction starts when the form is first displayed, so the grid fills without the
            // user pressing the extract button.
            this.frmExtractor.Shown += ExtractorShown;

        }

        /// <summary>
        /// Every cell in the column named "Ricevuta" gets image 12 of the form's image list
        /// whatever its bound value is; the list must hold at least 13 images or the indexer
        /// throws.
        /// </summary>
        private void DataGridView1_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (frmExtractor.dataGridView1.Columns[e.ColumnIndex].Name == "Ricevuta")
            {
                e.Value = frmExtractor.imageList1.Images[12];
            }
        }

        /// <summary>
        /// Looks up the provider factory registered under the invariant name "Npgsql" and returns
        /// an unopened connection that the caller owns and must dispose; GetFactory throws when
        /// that provider is not registered for the process.
        /// </summary>
        private static DbConnection CreateDbConnection(string connectionString)
        {
            DbProviderFactory factory =
              DbProviderFactories.GetFactory("Npgsql");

            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;

            return connection;
        }

        /// <summary>
        /// Returns the first assistito row matching the fiscal code as "nome cognome", for example
        /// nome "X" and cognome "Y" give "X Y". With no matching row it returns an empty string. A
        /// null cf is sent as DBNull, and in SQL "= NULL" matches no row, so the result is also
        /// empty. Each call opens and closes its own connection.
        /// </summary>
        static public string QueryPatientIdentifier(string cf, DBConnectionParams dbPars)
        {

            using (DbConnection connection = CreateDbConnection(dbPars.ConnectionString()))
            {
                
                connection.Open();

                // In PostgreSQL the || operator yields NULL when either part is NULL; the string
                // cast below then throws InvalidCastException, which ExtractAndShowData catches.
                string query = "select nome || ' ' || cognome as nomecognome from anagrafica.assistito where cf_assistito = @cf";


                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = query;
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "cf";
                    parameter.DbType = DbType.String;
                    parameter.Value = (object)cf ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                    command.Prepare();
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // The loop returns on its first pass, so at most one row is ever read.
                        while (reader.Read())
                        {
                            return (string)reader["nomecognome"];
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs the host's extract handler with null sender and arguments, the same path as a click
        /// on the button.
        /// </summary>
        private void ExtractorShown(object sender, EventArgs e)
        {
            frmExtractor.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When the sync queue is active for this user, closing the form queues a new sync row;
        /// IsQueueActive and the queue DAO each build their own parameters from the DSN string.
        /// </summary>
        private void FrmExtractor_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.IsQueueActive())
            {
                using (SyncQueueDao sync_queue = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    sync_queue.AddRowForNewSync(this.user.IdMw);
                }
            }
        }

        private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Reads the row of the first selected cell as a ContactsView. When the row has no patient
        /// yet, it looks one up by fiscal code and caches it on the bound item, so later calls skip
        /// the lookup. If the patient has no Millewin id, a top-most message tells the user how to
        /// add the patient by hand. SelectedCells[0] throws when no cell is selected.
        /// </summary>
        private void loadPatient()
        {
            int index = this.frmExtractor.dataGridView1.SelectedCells[0].RowIndex;
            ContactsView contact = (ContactsView)this.frmExtractor.dataGridView1.Rows[index].DataBoundItem;
            if (contact.Paziente == null)
            {
                Beans.IPaziente p = new PazienteAdapter(this.frmExtractor.millewinConnection).GetPatientFromCF(this.user.IdMw.IdStr, contact.CodiceFiscale);
                contact.Paziente = p;
            }
            if (string.IsNullOrWhiteSpace(contact.Paziente.IdMw.IdStr))
            {
                Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Non è stato possibile trovare dati di anagrafe per il paziente" + Environment.NewLine + Environment.NewLine + "Utilizzare AVVIO -> Mille -> Auxilium Gestione Medico per inserire il paziente manualmente", this.frmExtractor.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            }
        }
        

        /// <summary>
        /// Case-insensitive substring match on process names, so a partial name matches any process
        /// whose name contains it; an empty string matches the first process found.
        /// </summary>
        internal static bool IsProcessRunning(string s)
        {
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName.ToLower().Contains(s.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Clears the binding list and the record list, then downloads the doctor's records as JSON
        /// using the logged-in user's fiscal code. When a patient is selected on the form, only
        /// that patient's records are kept. Each record then gets a display label from the
        /// database, the list is sorted by label, and it is bound to the grid. When the response is
        /// null or empty, an empty list is bound and the send and print buttons are disabled.
        /// </summary>
        public void ExtractAndShowData(DateTime? a, DateTime? b, bool returnOps = true)
        {
            this.frmExtractor.lista.Clear();
            this.frmExtractor.lista.ResumeBinding();
            this.schede.Clear();
            this.frmExtractor.dataGridView1.DataSource = this.frmExtractor.lista;
            string gpws = FetchScreenings(this.user.CodiceFiscale);
            if (!string.IsNullOrEmpty(gpws))
            {
                // NullValueHandling.Ignore leaves a property at its default when the JSON holds
                // null for it.
                this.schede = JsonConvert.DeserializeObject<List<Scheda>>(gpws, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                // SelectedPatientId is set by ConfirmPatientSelection; the filter compares each
                // record's idAssistito with the selected patient's fiscal code by exact,
                // case-sensitive string equality.
                if (this.frmExtractor.SelectedPatientId != null)
                {
                    Beans.IPaziente paz = this.frmExtractor.GetPatientAdapter().GetPatientFromId(this.frmExtractor.SelectedPatientId.IdStr);
                    this.schede = this.schede.FindAll(delegate (Scheda p)
                    {
                        return p.idAssistito == paz.CodiceFiscale;
                    });
                }
                foreach (Scheda sc in this.schede)
                {
                    // A failed database lookup leaves the record's nome as deserialized, so one
                    // bad record does not stop the rest from being labelled.
                    try
                    {
                        string r = QueryPatientIdentifier(sc.idAssistito, dbPars);
                        if (!string.IsNullOrEmpty(r))
                        {
                            // For example, a lookup returning "X Y" gives the label "Offerta a X
                            // Y"; a record with no anagrafica row gets "-".
                            sc.nome = "Offerta a " + r;
                        }
                        else
                        {
                            sc.nome = "-";
                        }

                    }
                    catch (Exception)
                    {

                    }
                }
            }
            // OrderBy is a stable sort using the default culture-aware string comparer, and
            // records whose nome is null sort first.
            this.schede = this.schede.OrderBy(ord => ord.nome).ToList<Scheda>();
            this.frmExtractor.lista.DataSource = this.schede;
            this.frmExtractor.btnSend.Enabled = (this.schede.Count > 0);
            this.frmExtractor.lblTotali.Text = "Totale schede : " + this.schede.Count().ToString() + " per il medico loggato";
            this.frmExtractor.btnStampa.Enabled = (this.schede.Count > 0);

        }

       
        
        /// <summary>
        /// Sets process-wide ServicePointManager options: only certificates with no policy errors
        /// pass, and TLS 1.2 is used. It then GETs the list endpoint with "_" and the fiscal code
        /// appended, so ".../getAll" and "ABC" give ".../getAll_ABC". A fresh token is requested on
        /// every call. The raw body is returned unchecked, so an error body or null reaches the
        /// caller as-is.
        /// </summary>
        public string FetchScreenings(string cf)
        {
            ServicePointManager.ServerCertificateValidationCallback = (object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => { return errors == SslPolicyErrors.None; };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            RestClient client;
            string endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("minsan_endpoint", "https://screening.example:443/edatest/api/provider/getAll", "");
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = "https://screening.example:443/edatest/api/provider/getAll";
            }
            endpoint = endpoint + "_" + cf;
            client = new RestClient(endpoint);
            RestRequest request = new RestRequest { Method = Method.Get };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + getToken());
            RestResponse response = client.Execute(request);
            string content = response.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(endpoint, "GET", "", "", false);

                // The response body is written to the debug log together with the status code.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString()+" "+response.Content, "GET", "", "", false);

            }
            catch (Exception)
            {

            }

            return content;
        }

        public bool Send()
        {
            return true;
        }

        

        /// <summary>
        /// Reads a nation-level property as a boolean, where missing or unparsable text counts as
        /// false, and passes it with the user's id to IsSyncEnabled, which makes the final
        /// decision.
        /// </summary>
        private bool IsQueueActive()
        {
            using (MilleDbStorage db_storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool is_sync_enable;

                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "9CEFKFAB8PX"), out is_sync_enable))
                {
                    is_sync_enable = false;
                }

                return db_storage.IsSyncEnabled(this.user.IdMw.IdStr, is_sync_enable);
            }
        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }
        /// <summary>
        /// el is a column index; only a click in the column named "ricevuta", compared
        /// case-insensitively, does anything. It reads the current row, asks the service for a PDF
        /// receipt, writes it under a random GUID name in the temp folder and opens it with the
        /// default file handler. Any failure, including a null cell value or a null PDF from
        /// RicevutaArruolamento, is swallowed with no message, and the finally block always
        /// restores the cursor.
        /// </summary>
        public void GridCellClick(int el)
        {

            if (frmExtractor.dataGridView1.Columns[el].Name.ToLower() == "ricevuta")
            {
                try
                {
                    

                    Cursor.Current = Cursors.WaitCursor;
                    // The withdrawal endpoint is chosen only when the row's offer label contains
                    // "Rinuncia", compared case-sensitively.
                    bool isrinuncia = frmExtractor.dataGridView1.CurrentRow.Cells["Nominativo offerta"].Value.ToString().Contains("Rinuncia");
                    // The patient identifier is read from the column captioned "CF Paziente", which is
                    // bound to idAssistito. Cells are looked up by the Name given in SetGUI, so
                    // renaming a column there breaks these lookups.
                    string cfPaziente = frmExtractor.dataGridView1.CurrentRow.Cells["CF Paziente"].Value.ToString();
                    // The value of the column named "Data" is sent as the screening record id.
                    string idscheda = frmExtractor.dataGridView1.CurrentRow.Cells["Data"].Value.ToString();
                    byte[] PDF = RicevutaArruolamento(this.frmExtractor.CurrentUser.CodiceFiscale, cfPaziente, "<screening-program-id>", idscheda, isrinuncia);

                    // GetTempPath returns a path ending in a separator, so joining by plain
                    // concatenation still gives a valid file path.
                    String PDFfile = Path.GetTempPath() + Guid.NewGuid().ToString() + @".pdf";

                    System.IO.File.WriteAllBytes(PDFfile, PDF);
                    Process.Start(PDFfile);
                    

                    return;

                }
                catch (Exception)
                {
                    
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Picks the enrollment or withdrawal endpoint, builds the receipt request, signs its
        /// compact JSON with the configured certificate and posts it. The base64 PDF in the reply
        /// is decoded only when the body contains the exact text "\"ok\": true", with one space
        /// after the colon; any other body, including "\"ok\":true" or a null body, gives null.
        /// Errors from loading the certificate or signing are not caught here.
        /// </summary>
        private byte[] RicevutaArruolamento(string cfArruolatore, string cfPaziente, string idProgramma, string idScheda, bool rinuncia = false)
        {
            ServicePointManager.ServerCertificateValidationCallback = (Object obj, X509Certificate ss, X509Chain ccc, SslPolicyErrors zzzz) => { return zzzz == SslPolicyErrors.None; };
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            string endpoint = string.Empty;
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };


            // Each endpoint comes from its own regional property, with a built-in URL used when
            // the property is empty.
            if (!rinuncia)
            {
                endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ricevuta_endpoint", "", "");
                if (string.IsNullOrEmpty(endpoint))
                {
                    endpoint = "https://screening.example:443/edatest/api/minsan/arruola";
                }
            }
            else
            {
                endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ricevuta_endpoint_rinuncia", "", "");
                if (string.IsNullOrEmpty(endpoint))
                {
                    endpoint = "https://screening.example:443/edatest/api/minsan/rinuncia";
                }
            }

            RestClient client = new RestClient(endpoint);
            RestRequest request = new RestRequest { Method = Method.Post };

            request.AddHeader("content-type", "application/json");
            request.AddHeader("Authorization", "Bearer " + getToken());

            RicevutaRequest REr = new RicevutaRequest();
            REr.idAssistito = cfPaziente;
            REr.idProgramma = idProgramma;
            REr.cfUtente = cfArruolatore;
            REr.idSchedaScreening = idScheda;
            // The role is fixed, so every receipt is requested as the enrolling user.
            REr.ruolo = "Arruolatore";


            request.AddJsonBody(REr);
            // firma dell'evento
            string key = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ricevuta_key","","");
            // An empty property value falls back to the built-in certificate file name.
            if (string.IsNullOrEmpty(key))
            {
                key = "enroller@minsan.edatest.jks";
            }

            // The path is relative, so the file is looked up under a MilleExtractor folder of the
            // process's current working directory; a missing file or wrong password throws here.
            X509Certificate2 certificate = new X509Certificate2(@"MilleExtractor\" + key, "<certificate-password>");

            // The signature covers the compact Newtonsoft serialization of REr, so adding,
            // renaming or reordering RicevutaRequest members changes the signed bytes.
            byte[] signature = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(REr, Newtonsoft.Json.Formatting.None)), certificate);

            request.AddHeader("X-Service-Signature", Convert.ToBase64String(signature, Base64FormattingOptions.None));

            RestResponse response = client.Execute(request);
            string content = response.Content;
            try
            {
                string tp_log = rinuncia ? "RINUNCIA" : "ARRUOLA";
                ManagerProxy.getInstance().DebugLogManager.LogRequest(endpoint, "POST", tp_log, "", false);

                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString()+" "+response.Content, "POST", tp_log, "", false);

            }
            catch (Exception)
            {

            }

            if (content != null && content.Contains("\"ok\": true"))
            {
                ResponseInvio rs = JsonConvert.DeserializeObject<ResponseInvio>(content, settings);
                // DeserializeObject ignores extra JSON members because of
                // MissingMemberHandling.Ignore; a null or invalid pdf value makes FromBase64String
                // throw.
                return Convert.FromBase64String(rs.pdf);

            }


            return null;
        }

        /// <summary>
        /// Builds the SMS contact list for a row. The patient always comes first, with the
        /// patient's own Cellulare from the adapter unless ProprietarioCellulare equals
        /// "Assistito", in which case the given addresses are used. It then adds, in fixed order,
        /// father, mother, two guardians and caregiver, each only when its IdEsa is non-empty and
        /// the looked-up person has a mobile number, giving one to six entries. A null
        /// ProprietarioCellulare throws.
        /// </summary>
        private static List<Contact> BuildPhoneContacts(IPatientAdapter<Beans.IPaziente> patientAdapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
        {
            List<Contact> lan = new List<Contact>();
            Beans.IPaziente patient = patientAdapter.GetPatientFromId(new Beans.IdMwPatient(contact.PatientId).IdStr);
            lan.Add(new Contact
            {
                contactAddresses = ((!contact.ProprietarioCellulare.Equals("Assistito")) ? new Dictionary<ContactAddressType, string>
                {
                {
                    ContactAddressType.Sms,
                    patient.Cellulare
                }
                } : addresses),
                fullName = contact.Nome,
                idMw = contact.PatientId,
                isUnderage = (CalculateAge(contact.DataNascita) < 18),
                role = ""
            });
            // Presence is tested on IdEsa but the lookup uses IdStr; the same pattern repeats for
            // each related person below.
            if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
            {
                Beans.IPaziente p = patientAdapter.GetPatientFromId(contact.Padre?.IdStr);
                if (p != null && !string.IsNullOrEmpty(p.Cellulare))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Sms,
                            p.Cellulare
                        }
                    },
                        fullName = p.Cognome + " " + p.Nome,
                        idMw = p.IdMw.IdEsa,
                        isUnderage = false,
                        role = "genitore-padre"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
            {
                Beans.IPaziente p2 = patientAdapter.GetPatientFromId(contact.Madre?.IdStr);
                if (p2 != null && !string.IsNullOrEmpty(p2.Cellulare))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Sms,
                            p2.Cellulare
                        }
                    },
                        fullName = p2.Cognome + " " + p2.Nome,
                        idMw = p2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "genitore-madre"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
            {
                Beans.IPaziente p3 = patientAdapter.GetPatientFromId(contact.Tutore?.IdStr);
                if (p3 != null && !string.IsNullOrEmpty(p3.Cellulare))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Sms,
                            p3.Cellulare
                        }
                    },
                        fullName = p3.Cognome + " " + p3.Nome,
                        idMw = p3.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
            {
                Beans.IPaziente p4 = patientAdapter.GetPatientFromId(contact.Tutore2?.IdStr);
                if (p4 != null && !string.IsNullOrEmpty(p4.Cellulare))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Sms,
                            p4.Cellulare
                        }
                    },
                        fullName = p4.Cognome + " " + p4.Nome,
                        idMw = p4.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
            {
                Beans.IPaziente p5 = patientAdapter.GetPatientFromId(contact.CareGiver?.IdStr);
                if (p5 != null && !string.IsNullOrEmpty(p5.Cellulare))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Sms,
                            p5.Cellulare
                        }
                    },
                        fullName = p5.Cognome + " " + p5.Nome,
                        idMw = p5.IdMw.IdEsa,
                        isUnderage = false,
                        role = "caregiver"
                    });
                }
            }
            return lan;
        }

        /// <summary>
        /// Same structure as BuildPhoneContacts but for Email addresses, keyed on
        /// ProprietarioEmail. Here the patient entry's role is "Assistito", and the parents' role
        /// strings are spelled differently from the SMS version, so code that matches on role must
        /// allow for both.
        /// </summary>
        private static List<Contact> BuildEmailContacts(IPatientAdapter<Beans.IPaziente> patientAdapter, ContactsView contact, Dictionary<ContactAddressType, string> addresses)
        {
            List<Contact> lan = new List<Contact>();
            Beans.IPaziente patient = patientAdapter.GetPatientFromId(new Beans.IdMwPatient(contact.PatientId).IdStr);
            lan.Add(new Contact
            {
                contactAddresses = ((!contact.ProprietarioEmail.Equals("Assistito")) ? new Dictionary<ContactAddressType, string>
                {
                {
                    ContactAddressType.Email,
                    patient.Email
                }
                } : addresses),
                fullName = contact.Nome,
                idMw = contact.PatientId,
                isUnderage = (CalculateAge(contact.DataNascita) < 18),
                role = "Assistito"
            });
            if (!string.IsNullOrEmpty(contact.Padre?.IdEsa))
            {
                Beans.IPaziente p = patientAdapter.GetPatientFromId(contact.Padre?.IdStr);
                if (p != null && !string.IsNullOrEmpty(p.Email))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Email,
                            p.Email
                        }
                    },
                        fullName = p.Cognome + " " + p.Nome,
                        idMw = p.IdMw.IdEsa,
                        isUnderage = false,
                        role = "genitore -padre"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Madre?.IdEsa))
            {
                Beans.IPaziente p2 = patientAdapter.GetPatientFromId(contact.Madre?.IdStr);
                if (p2 != null && !string.IsNullOrEmpty(p2.Email))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Email,
                            p2.Email
                        }
                    },
                        fullName = p2.Cognome + " " + p2.Nome,
                        idMw = p2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "genitore - madre"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore?.IdEsa))
            {
                Beans.IPaziente p3 = patientAdapter.GetPatientFromId(contact.Tutore?.IdStr);
                if (p3 != null && !string.IsNullOrEmpty(p3.Email))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Email,
                            p3.Email
                        }
                    },
                        fullName = p3.Cognome + " " + p3.Nome,
                        idMw = p3.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.Tutore2?.IdEsa))
            {
                Beans.IPaziente p4 = patientAdapter.GetPatientFromId(contact.Tutore2?.IdStr);
                if (p4 != null && !string.IsNullOrEmpty(p4.Email))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Email,
                            p4.Email
                        }
                    },
                        fullName = p4.Cognome + " " + p4.Nome,
                        idMw = p4.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }
            if (!string.IsNullOrEmpty(contact.CareGiver?.IdEsa))
            {
                Beans.IPaziente p5 = patientAdapter.GetPatientFromId(contact.CareGiver?.IdStr);
                if (p5 != null && !string.IsNullOrEmpty(p5.Email))
                {
                    lan.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string>
                    {
                        {
                            ContactAddressType.Email,
                            p5.Email
                        }
                    },
                        fullName = p5.Cognome + " " + p5.Nome,
                        idMw = p5.IdMw.IdEsa,
                        isUnderage = false,
                        role = "caregiver"
                    });
                }
            }
            return lan;
        }


        /// <summary>
        /// Hashes the payload with SHA-256 and signs the hash with the certificate's RSA key using
        /// PKCS#1 v1.5 padding; the result is as long as the key modulus, for example 256 bytes for
        /// a 2048-bit key. A certificate without a private key throws the message below, and a key
        /// that is not an RSACryptoServiceProvider makes the cast throw InvalidCastException.
        /// </summary>
        public byte[] SignPayload(byte[] payload, X509Certificate2 certificate)
        {
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
            if (rsa == null)
            {
                throw new Exception("Errore gestione certificato.");
            }
            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(payload);
            return rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Subtracts the birth year from the current year and takes one off when the birthday has
        /// not yet come this year. With a year difference of 14, a birthday on month 6 day 15 and
        /// today on month 6 day 14, the result is 13. A 29 February birthday counts as passed only
        /// from 1 March in non-leap years, and a future birth date gives a negative age.
        /// </summary>
        public static int CalculateAge(DateTime birthDate)
        {
            DateTime today = DateTime.Today;
            DateTime dateTime = birthDate;
            int num = today.Year - dateTime.Year;
            if (dateTime.Month > today.Month)
            {
                num--;
            }
            else if (dateTime.Month == today.Month && dateTime.Day > today.Day)
            {
                num--;
            }
            return num;
        }

        /// <summary>
        /// After a yes/no prompt, makes the selected row's patient the filter that
        /// ExtractAndShowData applies, shows the name on the second radio button and reruns
        /// extraction; answering no changes nothing.
        /// </summary>
        private void ConfirmPatientSelection()
        {
            int rowIndex = this.frmExtractor.dataGridView1.SelectedCells[0].RowIndex;
            ContactsView contact = (ContactsView)this.frmExtractor.dataGridView1.Rows[rowIndex].DataBoundItem;
            if (Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Modificare i dati per " + contact.Nome + "?", "Estrattore", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                this.frmExtractor.SelectedPatientId = new Beans.IdMwPatient(contact.PatientId);
                this.frmExtractor.radioButton2.Checked = true;
                this.frmExtractor.radioButton2.Text = ((contact.Nome == null) ? "" : contact.Nome);
                this.frmExtractor.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Maps a route description to a pair of code and label by exact, case-sensitive text
        /// match. Both respiratory texts give ("IH", "F_Inalatoria"). Any other text, including
        /// null, takes the default ("IM", "F_Sottocutanea"), the same pair as the subcutaneous
        /// case.
        /// </summary>
        private static Tuple<string, string> GetAdministrationRoute(Beans.Vaccino vaccine)
        {
            switch (vaccine.ViaDiSomministrazione)
            {
                case "Via parenterale - Sottocutanea":
                    return new Tuple<string, string>("IM", "F_Sottocutanea");
                case "Via parenterale - Endovenosa":
                    return new Tuple<string, string>("IV", "F_Endovenosa");
                case "Via parenterale - Intradermica":
                    return new Tuple<string, string>("ID", "F_Intradermica");
                case "Via parenterale - Intramuscolare":
                    return new Tuple<string, string>("IM", "F_Intramuscolare");
                case "Via respiratoria":
                case "Via respiratoria - Inalatoria":
                    return new Tuple<string, string>("IH", "F_Inalatoria");
                default:
                    return new Tuple<string, string>("IM", "F_Sottocutanea");
            }
        }

        /// <summary>
        /// Maps a site code first by its length, then by its second character, then by the full
        /// string; codes it does not recognise, such as "RA" or lower-case "rd", fall through to
        /// the vaccine-code defaults below. A null SitoInoculo skips straight to those defaults.
        /// When neither step matches, it returns a pair of empty strings.
        /// </summary>
        private static Tuple<string, string> GetInoculationSite(Beans.Vaccino vaccine)
        {
            if (vaccine.SitoInoculo != null)
            {
                switch (vaccine.SitoInoculo.Length)
                {
                    case 2:
                        switch (vaccine.SitoInoculo[1])
                        {
                            case 'D':
                                switch (vaccine.SitoInoculo)
                                {
                                    case "RD":
                                        // Right Deltoid
                                        return new Tuple<string, string>("RD", "A_Braccio_D");
                                    case "LD":
                                        // Left Deltoid
                                        return new Tuple<string, string>("LD", "A_Braccio_S");
                                }
                                break;
                            case 'T':
                                switch (vaccine.SitoInoculo)
                                {
                                    case "RT":
                                        // Right Thigh
                                        return new Tuple<string, string>("RT", "C_Cscia_D");
                                    case "LT":
                                        // Left Thigh
                                        return new Tuple<string, string>("LT", "C_Cscia_S");
                                }
                                break;
                            case 'G':
                                switch (vaccine.SitoInoculo)
                                {
                                    case "RG":
                                        // Right Gluteal
                                        return new Tuple<string, string>("RG", "C_Gluteo_D");
                                    case "LG":
                                        // Left Gluteal
                                        return new Tuple<string, string>("LG", "C_Gluteo_S");
                                }
                                break;
                            case 'A':
                                switch (vaccine.SitoInoculo)
                                {
                                    case "LA":
                                        // Left Arm
                                        return new Tuple<string, string>("LA", "A_Braccio_S");
                                }
                                break;
                        }
                        break;
                    case 5:
                        switch (vaccine.SitoInoculo)
                        {
                            case "RVMUS":
                                return new Tuple<string, string>("RVMUS", "C_MuscRV_D");
                        }
                        break;
                }
            }
            // For the four listed vaccine codes, an unknown or missing site becomes the ("LD",
            // "A_Braccio_D") pair.
            if (vaccine.CodiceVaccino == "Z01")
            {
                return new Tuple<string, string>("LD", "A_Braccio_D");
            }
            else if (vaccine.CodiceVaccino == "T61")
            {
                return new Tuple<string, string>("LD", "A_Braccio_D");
            }
            else if (vaccine.CodiceVaccino == "Y04")
            {
                return new Tuple<string, string>("LD", "A_Braccio_D");
            }
            else if (vaccine.CodiceVaccino == "Y11")
            {
                return new Tuple<string, string>("LD", "A_Braccio_D");
            }
            return new Tuple<string, string>("", "");
        }

        /// <summary>
        /// Tells the host that this extractor only supports retrieval for a single patient.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool sentAll)
        {
        }

    }

    
}
