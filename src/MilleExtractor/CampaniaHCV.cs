/*
 * Lists HCV screening records for the logged-in practitioner on the main extractor form and lets
 * the user download each record's receipt as a PDF. Init stores the form and practitioner, and
 * SetGUI must run before extraction because it creates the grid columns whose names GridCellClick
 * later reads back. ExtractAndShowData calls ListaAssistiti, which gets a fresh client-credentials
 * token from GetToken, fetches the records as JSON, adds each patient's name from the local
 * PostgreSQL database and binds the sorted list to the grid. For the receipt column, GridCellClick
 * calls RicevutaArruolamento, which signs the request body with a certificate through HashAndSign,
 * posts it, decodes the base64 PDF and writes it to a temp file. Endpoints, credentials and
 * certificate details come from the "mw_gate" region properties, with built-in values used when a
 * property is empty.
 */
using System;
using System.Collections.Generic;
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
using static DAO.Millewin.DaoTools;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using Newtonsoft.Json;
using RestSharp;
using Utility;
using Beans;
using Beans.Interface;


namespace MilleExtractor
{
    class CampaniaHCV : IExtractor
    {
        /// <summary>
        /// Built in Init from the form's connection parameters; ExtractAndShowData looks patients
        /// up through the form's own adapter instead.
        /// </summary>
        private IPatientAdapter<IPaziente> patientAdapter;
        private frmExtractor mainFrm;
        private IUser practitioner;
        /// <summary>
        /// Filled once by Init; ListaAssistiti and RicevutaArruolamento call GetToken again for
        /// each request and do not read this field.
        /// </summary>
        private string token;
        private bool isSending = false;
        /// <summary>
        /// The screening records bound to the grid; ExtractAndShowData clears it and replaces it on
        /// every extraction.
        /// </summary>
        private List<Scheda> list = new List<Scheda>();

        /// <summary>
        /// Parsed from the Millewin DSN when the object is built; GetFullName opens a new
        /// connection from it for each record.
        /// </summary>
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>
        /// The values are exactly the codes that GetInoculo switches on, so a key translated
        /// through this table resolves there to a numbered site instead of falling into its default
        /// branch.
        /// </summary>
        public static Dictionary<string, string> SitoDiInoculoMw = new Dictionary<string, string>
        {
            { "DELS", "LD" },
            { "GLS", "LG" },
            { "COS", "LT" },
            { "DELD", "RD" },
            { "GLD", "RG" },
            { "COD", "RT" },
            { "ALTRO", "ALTRO" }
        };

        /// <summary>
        /// Must run first: SetGUI, ExtractAndShowData and the grid handlers all dereference mainFrm
        /// and practitioner. Any exception from the token request is caught, so the form still
        /// opens with token left null when the service cannot be reached.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            this.practitioner = practitionerUser;
            this.mainFrm = mainForm;
            this.patientAdapter = new PazienteAdapter(mainFrm._connectionParams);

            try
            {
                token = GetToken();
            }
            catch (Exception)
            {

            }
        }


        ~CampaniaHCV()
        {

        }

        /// <summary>
        /// Posts an OAuth2 client-credentials grant and returns the access_token field. The URL,
        /// client id and secret are each read from the region properties, and the built-in value is
        /// kept only when the property is empty. The result is the token when non-empty, null when
        /// the field is an empty string, and "" when the body is not a JSON object with that key or
        /// logging throws; callers prepend "Bearer " without checking, so a failed request just
        /// sends a header without a token.
        /// </summary>
        private string GetToken()
        {
            var urlToken = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_urltest_token", "");
            if (string.IsNullOrEmpty(urlToken))
            {
                urlToken = @"https://auth.health-gateway.example/auth/realms/prod/protocol/openid-connect/token";
            }

            var client_id = "YOUR_CLIENT_ID";
            var cliendId = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_client_id", "");
            if (!string.IsNullOrEmpty(cliendId))
            {
                client_id = cliendId;
            }

            var client_secret = "YOUR_CLIENT_SECRET";
            var secret = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_secret", "");
            if (!string.IsNullOrEmpty(secret))
            {
                client_secret = secret;
            }

            var clientToken = new RestClient(urlToken);

            // The token endpoint expects form encoding, so the three AddParameter values go into
            // the POST body as key=value pairs, not into the query string.
            var requestToken = new RestRequest { Method = Method.Post };
            requestToken.AddHeader("Accept", "application/json");
            requestToken.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            requestToken.AddParameter("client_id", client_id);
            requestToken.AddParameter("client_secret", client_secret);
            requestToken.AddParameter("grant_type", "client_credentials");

            var resToken = clientToken.Execute(requestToken);
            var contento = resToken.Content;
            try
            {
                // Logging sits inside the try, so a logging failure also makes the method fall
                // through and return "".
                ManagerProxy.getInstance().DebugLogManager.LogRequest(urlToken, "CAMPANIA", "Token", ".xml", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(resToken.StatusCode.ToString(), "CAMPANIA", "Token", ".xml", false);
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(contento);
                // A body without "access_token" raises KeyNotFoundException here, which the empty
                // catch turns into the "" return below.
                var token = dict["access_token"].ToString();
                return token.Length > 0 ? token : null;
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Builds eight text columns and one image column. DataPropertyName binds each column to a
        /// Scheda property of the deserialized records; Name is both the header text and the key
        /// that GridCellClick uses ("Stato", "Codice Fiscale", "Id", "Ricevuta"), so renaming a
        /// column breaks receipt download. It then hides the date pickers, the vaccine checkboxes
        /// and the send/print buttons, and arranges for extraction to start when the form is shown.
        /// </summary>
        public void SetGUI()
        {
            var img = new DataGridViewImageColumn();
            var col = new DataGridViewTextBoxColumn();

            col.DataPropertyName = "nome";
            col.Name = "Cognome Nome";
            col.Width = 240;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "idAssistito";
            col.Name = "Codice Fiscale";
            col.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "descrizioneStato";
            col.Name = "Stato";
            col.Width = 300;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "dataArruolamento";
            col.Name = "Data Arr.";
            col.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "descrizioneProgramma";
            col.Name = "Programma";
            col.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "descrizioneEsitoILivello";
            col.Name = "Esito I Liv.";
            col.Width = 180;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "descrizioneEsitoIILivello";
            col.Name = "Esito II Liv.";
            col.Width = 180;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "idSchedaScreening";
            col.Name = "Id";
            col.Width = 40;
            mainFrm.dgvExtractedData.Columns.Add(col);

            // The receipt column is bound to "pdf", but DgvExtractedData_CellFormatting replaces
            // every value in it with a fixed icon, so the bound content is never displayed.
            img = new DataGridViewImageColumn();
            img.DataPropertyName = "pdf";
            img.Name = "Ricevuta";
            img.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(img);

            // The double-click handler is empty; receipt download goes through GridCellClick
            // instead.
            mainFrm.dgvExtractedData.CellDoubleClick += DgvExtractedData_CellDoubleClick;
            mainFrm.dgvExtractedData.CellFormatting += DgvExtractedData_CellFormatting;

            mainFrm.FormClosed += MainFrm_FormClosed;

            // This extractor takes no date range and no vaccine choice, so those controls are
            // hidden; ExtractAndShowData does not read the date values it is given.
            mainFrm.dpDataDa.Visible = false;
            mainFrm.dpDataA.Visible = false;
            mainFrm.lblDataDa.Visible = false;
            mainFrm.lblDataA.Visible = false;
            mainFrm.lblVaccino.Visible = false;
            mainFrm.Text = "Screening HCV";
            mainFrm.chkZoster.Checked = false;
            mainFrm.chkCovid.Checked = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            // Wrapping plus row auto-size lets the long Stato and Esito descriptions show in full
            // over several lines.
            mainFrm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainFrm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";
            mainFrm.chkEstrai.Visible = false;

            mainFrm.lblTotali.Text = "Totale";
            mainFrm.btnSend.Visible = false;
            mainFrm.btnStampa.Visible = false;
            // Shown fires after the form is first displayed, so the list loads without the user
            // pressing the extract button.
            mainFrm.Shown += MainFrm_Shown;
        }

        /// <summary>
        /// Runs for every cell being painted; only cells in the "Ricevuta" column are changed, and
        /// each gets image 12 from the form's image list whatever the row holds.
        /// </summary>
        private void DgvExtractedData_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (mainFrm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Ricevuta")
            {
                e.Value = mainFrm.imageList1.Images[12];
            }
        }

        /// <summary>
        /// Resolves the ADO.NET provider registered under the invariant name "Npgsql"; GetFactory
        /// throws when that provider is not registered in the application's configuration. The
        /// connection comes back unopened, and the caller owns opening and disposing it.
        /// </summary>
        private static DbConnection CreateConnection(string _connectionString)
        {
            var factory = DbProviderFactories.GetFactory("Npgsql");

            var conn = factory.CreateConnection();
            conn.ConnectionString = _connectionString;

            return conn;
        }

        /// <summary>
        /// Returns "cognome nome" for the first patient whose codice_fiscale matches, or
        /// string.Empty when no row matches. A null fiscal code is bound as an empty string, so it
        /// matches only rows with an empty codice_fiscale. PostgreSQL's CONCAT treats a NULL part
        /// as empty, so the string cast does not meet a database null.
        /// </summary>
        public static string GetFullName(string cfPaziente, DBConnectionParams pars)
        {
            using (var conn = CreateConnection(pars.ConnectionString()))
            {
                conn.Open();

                var q = "SELECT CONCAT(cognome, ' ', nome) as fullname FROM pazienti WHERE codice_fiscale = @cfPaziente";
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = q;
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "cfPaziente";
                    parameter.Value = cfPaziente ?? string.Empty;
                    command.Parameters.Add(parameter);
                    command.Prepare();
                    using (var reader = command.ExecuteReader())
                    {
                        // The return inside the loop means only the first matching row is read,
                        // even if several patients share a fiscal code.
                        while (reader.Read())
                        {
                            var DbDataReader = reader["fullname"];
                            return (string)DbDataReader;
                        }
                    }
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Reuses the form's own extract-button handler, which is what leads to ExtractAndShowData,
        /// so both paths load the list the same way.
        /// </summary>
        private void MainFrm_Shown(object sender, EventArgs e)
        {
            mainFrm.btnEstrai_Click(null, null);

        }

        /// <summary>
        /// When sync is enabled for this practitioner, a row is queued on close asking for a new
        /// sync of their data; the DAO is disposed straight after.
        /// </summary>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSyncEnabled())
            {
                using (var dao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(practitioner.IdMw);
                }
            }

        }

        private void DgvExtractedData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Reads the data-bound item of the row holding the first selected cell. The patient lookup
        /// by fiscal code runs only when the row has none yet, and the result is stored on the row
        /// object so later calls reuse it. A patient without a Millewin id gets an informational
        /// message instead of a chart.
        /// </summary>
        private void ApriPazienteInMillewin()
        {

            var selectedIndex = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
            var contactRow = (ContactsView)mainFrm.dgvExtractedData.Rows[selectedIndex].DataBoundItem;

            if (contactRow.Paziente == null)
            {
                IPatientAdapter<IPaziente> patientAdapter = new PazienteAdapter(mainFrm._connectionParams);
                var patient = patientAdapter.GetPatientFromCF(practitioner.IdMw.IdStr, contactRow.CodiceFiscale);

                contactRow.Paziente = patient;
            }

            if (string.IsNullOrWhiteSpace(contactRow.Paziente.IdMw.IdStr))
            {
                TopMostMessageBox.Show("Assistito non presente in Millewin." + Environment.NewLine + Environment.NewLine + "Non è possibile accedere alla cartella clinica del paziente.", mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        /// <summary>
        /// Matches case-insensitively on a substring of each process name, so "mille" finds any
        /// process whose name contains it, for example "MilleWin". It returns on the first hit and
        /// false when none match.
        /// </summary>
        internal static bool IsProcessRunning(string name)
        {
            foreach (var clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName.ToLower().Contains(name.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the grid from scratch: clears the binding source and the list, fetches the
        /// records for the practitioner's fiscal code, keeps only the selected patient when a
        /// filter is set, fills in names from the local database, sorts by name and rebinds. With
        /// an empty response the list stays empty, so both buttons end up disabled and the label
        /// reads "Totale assistiti: 0 ".
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            mainFrm.source.Clear();
            // Binding is resumed before the grid is rebound, so rows appear when source.DataSource
            // is set below.
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            var cfMedico = practitioner.CodiceFiscale;
            var res = ListaAssistiti(cfMedico);

            if (!string.IsNullOrEmpty(res))
            {
                // NullValueHandling.Ignore skips JSON nulls, leaving Scheda's defaults in place
                // instead of overwriting them with null.
                list = JsonConvert.DeserializeObject<List<Scheda>>(res,
                         new JsonSerializerSettings
                         {
                             NullValueHandling = NullValueHandling.Ignore
                         });

                // idPatient is set by FiltraPaziente; the filter compares the service's
                // idAssistito with the Millewin patient's fiscal code by exact string equality.
                if (mainFrm.idPatient != null)
                {
                    var mwPatient = mainFrm.patientAdapter.GetPatientFromId(mainFrm.idPatient.IdStr);
                    list = list.FindAll(p => p.idAssistito == mwPatient.CodiceFiscale);
                }

                foreach (var paziente in list)
                {
                    // A failed database lookup is swallowed per record, so one bad record does not
                    // stop the others, and that record keeps whatever nome came from the JSON.
                    try
                    {
                        var fullName = GetFullName(paziente.idAssistito, _connectionParams);
                        // Patients missing from the local registry get an explanatory text in the
                        // name column instead of an empty cell.
                        paziente.nome = !string.IsNullOrEmpty(fullName) ? " " + fullName : "Non presente nell'anagrafica di Millewin";
                    }
                    catch (Exception)
                    {

                    }

                }
            }
            // Uses the default string comparer, so a record whose nome stayed null sorts first.
            list = list.OrderBy(ord => ord.nome).ToList();
            mainFrm.source.DataSource = list;

            mainFrm.btnSend.Enabled = list.Count > 0;

            mainFrm.lblTotali.Text = "Totale assistiti: " + list.Count().ToString() + " ";

            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// GETs the screening records for one practitioner by appending the fiscal code as the last
        /// path segment of the configured URL. Each call asks GetToken for a new bearer token. The
        /// raw body is returned whatever the HTTP status, so the caller's JSON parsing also
        /// receives error bodies; logging failures are swallowed so they cannot block the result.
        /// </summary>
        public string ListaAssistiti(string cfMedico)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this also applies to every
            // later HTTP connection in the application, not only this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            var url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_url_lista_assistiti", "");
            if (string.IsNullOrEmpty(url))
            {
                url = @"https://api.health-gateway.example/scrhcv/v1/query/lista-schede";
            }
            url = url + "/" + cfMedico;

            var client = new RestClient(url);
            var request = new RestRequest { Method = Method.Get };

            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());


            var response = client.Execute(request);
            var res = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "CAMPANIA", "lista_programmi", ".xml", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode + "\r\n" + response.Content, "CAMPANIA", "lista_programmi", ".xml", false);
            }
            catch (Exception)
            {

            }

            return res;
        }

        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Reads the national "SYNC_Enabled" property; a missing or non-boolean value becomes
        /// false. That value is passed to the storage as the default, and the storage's answer for
        /// this practitioner decides the result.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (var dao = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool tryout;
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled"), out tryout))
                    tryout = false;
                return dao.IsSyncEnabled(practitioner.IdMw.IdStr, tryout);
            }
        }

        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Acts only on the "Ricevuta" column, with the name compared case-insensitively. It reads
        /// status, fiscal code and record id from the current row by column name, asks for the
        /// matching receipt, writes it to a temp file and opens it. Every failure, including an
        /// empty cell or a service error, ends in the warning below, and the finally block puts the
        /// cursor back in each case.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "ricevuta")
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;



                    // The check is case-sensitive: only a Stato text containing "Rinuncia" exactly
                    // selects the withdrawal receipt over the enrollment one.
                    var rinuncia = mainFrm.dgvExtractedData.CurrentRow.Cells["Stato"].Value.ToString().Contains("Rinuncia");

                    var cfPAziente = mainFrm.dgvExtractedData.CurrentRow.Cells["Codice Fiscale"].Value.ToString();
                    var idScheda = mainFrm.dgvExtractedData.CurrentRow.Cells["Id"].Value.ToString();
                    // The program id "220" is passed for every row, whatever the row's Programma
                    // column shows.
                    var pdfRicevuta = RicevutaArruolamento(mainFrm.practitioner.CodiceFiscale, cfPAziente, "220", idScheda, rinuncia);

                    // A new GUID per click keeps repeated downloads from overwriting each other;
                    // the files are left in the temp folder after opening.
                    var tempPath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";

                    // A null receipt (the service refused the request) is told to the user by the catch below.
                    if (pdfRicevuta == null)
                        throw new Exception("il servizio non ha restituito la ricevuta.");
                    File.WriteAllBytes(tempPath, pdfRicevuta);

                    // Opens the file with whatever application the shell associates with .pdf;
                    // with none, the user is told where the file is.
                    try { Process.Start(tempPath); }
                    catch (Exception) { TopMostMessageBox.Show("Ricevuta salvata in " + tempPath, mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }

                }
                catch (Exception ex)
                {
                    TopMostMessageBox.Show("Ricevuta non disponibile: " + ex.Message, mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

            }


        }

        /// <summary>
        /// Posts a RicevutaRequest to the enrollment-receipt URL, or to the withdrawal-receipt URL
        /// when rinuncia is true, each configurable through the region properties. The request
        /// carries a bearer token and an "X-Signature-Payload" header holding the base64 RSA
        /// signature of the request's JSON. It returns the decoded PDF bytes, or null when the body
        /// does not contain "pdf".
        /// </summary>
        private byte[] RicevutaArruolamento(string cfArruolatore, string cfPaziente, string idProgramma, string idScheda, bool rinuncia = false)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var url = string.Empty;
            // Ignoring missing members lets the response carry fields that ResponseInvio does not
            // declare without failing deserialization.
            JsonSerializerSettings settingsInvio = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            if (!rinuncia)
            {
                url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_url_ricevuta_hcv", "");
                if (string.IsNullOrEmpty(url))
                {
                    url = @"https://api.health-gateway.example/scrhcv/v1/cmd/stampa-ricevuta-arruolamento";
                }
            }
            else
            {
                url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_url_ricevuta_rinuncia_hcv", "");
                if (string.IsNullOrEmpty(url))
                {
                    url = @"https://api.health-gateway.example/scrhcv/v1/query/stampa-ricevuta-rinuncia";
                }
            }



            var client = new RestClient(url);
            var request = new RestRequest { Method = Method.Post };

            request.AddHeader("Accept", "application/json");

            request.AddHeader("Authorization", "Bearer " + GetToken());

            var ricevutaReq = new RicevutaRequest();

            ricevutaReq.idAssistito = cfPaziente;
            ricevutaReq.idProgramma = idProgramma;
            ricevutaReq.cfUtente = cfArruolatore;
            ricevutaReq.idSchedaScreening = idScheda;
            ricevutaReq.ruolo = "mmg";

            // The body is serialized by RestSharp, while the signature below covers Newtonsoft's
            // serialization of the same object. Any change to RicevutaRequest's fields or to
            // either serializer's settings changes the bytes that are signed or sent.
            request.AddJsonBody(ricevutaReq);


            // The certificate file is opened from a "cert" folder relative to the current working
            // directory, so launching the process from another directory makes the constructor
            // throw.
            var nomeCert = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_certificate", "");
            if (string.IsNullOrEmpty(nomeCert))
            {
                nomeCert = "campania_prod.pfx";
            }
            var certPassword = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "OBDANIA_certificate_password", "CERT_PASSWORD");
            var cert = new X509Certificate2("cert\\" + nomeCert, certPassword);
            // HashAndSign throws when the certificate carries no RSA private key; the exception
            // propagates to GridCellClick's catch.
            var signatureByteArray = HashAndSign(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ricevutaReq)), cert);

            // Base64FormattingOptions.None gives a single line with no breaks, as an HTTP header
            // value needs.
            var sigString = Convert.ToBase64String(signatureByteArray,
                 System.Base64FormattingOptions.None);


            request.AddHeader("X-Signature-Payload", sigString);


            var response = client.Execute(request);
            var res = response.Content;

            try
            {
                var rilKv = rinuncia ? "RicevutaRinuncia" : "RicevutaArruolamento";
                ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "CAMPANIA", rilKv, ".xml", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode + "\r\n" + response.Content, "CAMPANIA", rilKv, ".xml", false);
            }
            catch (Exception)
            {

            }

            // The test is a plain substring match on the raw body. A body that mentions "pdf" but
            // has no pdf field makes FromBase64String throw on null, which also reaches the
            // caller's catch.
            if (res != null && res.Contains("pdf"))
            {
                var responseJson = JsonConvert.DeserializeObject<ResponseInvio>(res, settingsInvio);
                return Convert.FromBase64String(responseJson.pdf);
            }

            return null;

        }

        /// <summary>
        /// Builds the SMS recipient list: the patient first, then father, mother, tutor, second
        /// tutor and caregiver in that fixed order. A relative is added only when their id is set,
        /// their record is found and it has a mobile number. The patient's entry uses the supplied
        /// addresses when ProprietarioCellulare is exactly "paziente", and otherwise the mobile
        /// number from the patient's Millewin record. Only the patient's entry is tested for age;
        /// relatives are always marked adult.
        /// </summary>
        private static List<Contact> GetPatientMobileNumbers(IPatientAdapter<IPaziente> patientAdapter, ContactsView contactRow, Dictionary<ContactAddressType, string> contactAddresses)
        {
            var contacts = new List<Contact>();

            var patientMw = patientAdapter.GetPatientFromId(new IdMwPatient(contactRow.PatientId).IdStr);

            contacts.Add(new Contact
            {
                contactAddresses = contactRow.ProprietarioCellulare.Equals("paziente") ? contactAddresses : new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, patientMw.Cellulare } },
                fullName = contactRow.Nome,
                idMw = contactRow.PatientId,
                isUnderage = calcola_eta_contatto(contactRow.DataNascita) < 18,
                role = "paziente"
            });

            // Presence is tested on IdEsa while the lookup uses IdStr; both come from the same
            // related-person object.
            if (!string.IsNullOrEmpty(contactRow.Padre?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Padre?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Cellulare))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, pat.Cellulare } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Madre?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Madre?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Cellulare))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, pat.Cellulare } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Tutore?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Tutore?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Cellulare))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, pat.Cellulare } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Tutore2?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Tutore2?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Cellulare))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, pat.Cellulare } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.CareGiver?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.CareGiver?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Cellulare))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Mobile, pat.Cellulare } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "care_giver"
                    });
                }
            }

            return contacts;
        }

        /// <summary>
        /// Same structure and order as GetPatientMobileNumbers, using Email in place of Cellulare
        /// and ProprietarioEmail to decide whether the supplied addresses belong to the patient.
        /// </summary>
        private static List<Contact> GetPatientEmailAddresses(IPatientAdapter<IPaziente> patientAdapter, ContactsView contactRow, Dictionary<ContactAddressType, string> contactAddresses)
        {
            var contacts = new List<Contact>();

            var patientMw = patientAdapter.GetPatientFromId(new IdMwPatient(contactRow.PatientId).IdStr);

            contacts.Add(new Contact
            {
                contactAddresses = contactRow.ProprietarioEmail.Equals("paziente") ? contactAddresses : new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, patientMw.Email } },
                fullName = contactRow.Nome,
                idMw = contactRow.PatientId,
                isUnderage = calcola_eta_contatto(contactRow.DataNascita) < 18,
                role = "paziente"
            });

            if (!string.IsNullOrEmpty(contactRow.Padre?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Padre?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Email))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, pat.Email } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "padre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Madre?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Madre?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Email))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, pat.Email } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "madre"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Tutore?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Tutore?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Email))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, pat.Email } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.Tutore2?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.Tutore2?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Email))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, pat.Email } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "tutore2"
                    });
                }
            }

            if (!string.IsNullOrEmpty(contactRow.CareGiver?.IdEsa))
            {
                var pat = patientAdapter.GetPatientFromId(contactRow.CareGiver?.IdStr);
                if (pat != null && !string.IsNullOrEmpty(pat.Email))
                {
                    contacts.Add(new Contact
                    {
                        contactAddresses = new Dictionary<ContactAddressType, string> { { ContactAddressType.Email, pat.Email } },
                        fullName = pat.Cognome + " " + pat.Nome,
                        idMw = pat.IdMw.IdEsa,
                        isUnderage = false,
                        role = "care_giver"
                    });
                }
            }

            return contacts;
        }

        /// <summary>
        /// Computes a SHA-256 digest of the data, then signs that digest with the certificate's RSA
        /// private key; RSACryptoServiceProvider.SignHash produces a PKCS#1 v1.5 signature, and the
        /// OID names the hash used. A certificate without a private key gives null and the explicit
        /// exception; a private key of another type makes the cast throw InvalidCastException.
        /// </summary>
        public byte[] HashAndSign(byte[] data, X509Certificate2 cert)
        {
            var prvKey = (RSACryptoServiceProvider)cert.PrivateKey;
            if (prvKey == null)
            {
                throw new Exception("No valid cert was found");
            }

            SHA256Managed sha256 = new SHA256Managed();
            var shaData = sha256.ComputeHash(data);
            return prvKey.SignHash(shaData, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Calcola l'eta corrente di un paziente in base alla sua data di nascita
        /// </summary>
        /// <param name="datanascita">Data di nascita del paziente </param>
        /// <returns>L'età attuale</returns>
        public static int calcola_eta_contatto(DateTime datanascita)
        {

            // Example: someone born on the 15th of a month, checked on the 10th of that same month
            // 24 years after the birth year, gets 24, then the equal months send the check to the
            // day test, and since 15 > 10 the result is 23. A 29 February birthday counts as
            // passed only from 1 March in non-leap years.
            DateTime datacorrente = DateTime.Today;

            int età = datacorrente.Year - datanascita.Year;
            if (datanascita.Month > datacorrente.Month)
            {
                età -= 1;
            }
            else if (datanascita.Month == datacorrente.Month)
            {
                if (datanascita.Day > datacorrente.Day)
                {
                    età -= 1;
                }
            }
            return età;
        }

        /// <summary>
        /// Asks for confirmation, then stores the selected row's patient as the form filter and
        /// re-runs extraction; ExtractAndShowData then keeps only records whose idAssistito equals
        /// that patient's fiscal code. Answering No leaves the list unchanged.
        /// </summary>
        private void FiltraPaziente()
        {
            var selectedIndex = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
            var contactRow = (ContactsView)mainFrm.dgvExtractedData.Rows[selectedIndex].DataBoundItem;

            if (TopMostMessageBox.Show("Filtrare la lista sull'assistito " + contactRow.Nome + "?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                mainFrm.idPatient = new IdMwPatient(contactRow.PatientId);
                mainFrm.radioButton2.Checked = true;

                mainFrm.radioButton2.Text = contactRow.Nome ?? "";

                mainFrm.btnEstrai_Click(null, null);
            }
        }


        /// <summary>
        /// Maps the route code to a (code, description) pair; "NASINHL" and "ALTRO" share code
        /// "05". A null or unrecognized route falls to the default branch.
        /// </summary>
        private static Tuple<string, string> GetViaDiSomministrazione(Vaccino vaccino)
        {
            switch (vaccino.ViaDiSomministrazione)
            {
                case "IM":
                    return new Tuple<string, string>("01", "Intramuscolare");
                case "SQ":
                    return new Tuple<string, string>("03", "Sottocutanea");
                case "ID":
                    return new Tuple<string, string>("02", "Intradermica");
                case "PO":
                    return new Tuple<string, string>("04", "Orale");
                case "NASINHL":
                    return new Tuple<string, string>("05", "Altra via");
                case "ALTRO":
                    return new Tuple<string, string>("05", "Altra via");
                default:
                    return new Tuple<string, string>("01", "Intramuscolare"); // se non viene specificato nulla assumiamo intramuscolare che è la più comune
            }
        }

        /// <summary>
        /// Maps the two-letter site codes, the same values that SitoDiInoculoMw produces, to a
        /// (code, description) pair. With no recognized site, three vaccine codes get a fixed site,
        /// and anything else returns two empty strings.
        /// </summary>
        private static Tuple<string, string> GetInoculo(Vaccino vaccino)
        {
            switch (vaccino.SitoInoculo)
            {
                case "LD":
                    return new Tuple<string, string>("01", "deltoide sinistro");
                case "LG":
                    return new Tuple<string, string>("05", "gluteo sinistro");
                case "LT":
                    return new Tuple<string, string>("03", "quadricipite della coscia sinistra");
                case "RD":
                    return new Tuple<string, string>("02", "deltoide destro");
                case "RG":
                    return new Tuple<string, string>("06", "gluteo destro");
                case "RT":
                    return new Tuple<string, string>("04", "quadricipite della coscia destra");
                case "ALTRO":
                    return new Tuple<string, string>("07", "deltoide sinistro");
                default:
                    if (vaccino.CodiceVaccino == "ai")
                    {
                        return new Tuple<string, string>("02", "deltoide destro");
                    }
                    if (vaccino.CodiceVaccino == "ap")
                    {
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    }
                    if (vaccino.CodiceVaccino == "az")
                    {
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    }


                    return new Tuple<string, string>("", "");
            }
        }

        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool errors)
        {

        }


    }
}
