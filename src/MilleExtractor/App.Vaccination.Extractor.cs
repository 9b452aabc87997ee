/*
 * Lists screening records ("schede") for the logged-in user from a REST service and shows them in
 * the extractor form's grid. A click in the grid's Conferma column asks the service for a signed
 * receipt or renunciation PDF, which is written to a temp file and opened. Each call first gets a
 * fresh bearer token through ApiKey, and all endpoints come from region properties with built-in
 * defaults. Init must run before SetGUI and the grid handlers, because they read the form and user
 * it stores. Closing the form queues a sync row when sync is enabled. Static helpers build contact
 * lists, compute ages and map route and site codes to label/tag pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Beans;
using RestSharp;
using MilleBridge.Adapter;
using Eu.Dedalus.MilleCommons.Utility;
using Eu.Dedalus.MilleCommons.Beans;
using MilleExtractor;
using MilleBridge.Adapter.Interface;
using System.Net.Http;
using System.Net;
using System.Net.Security;
using System.Text;
using Newtonsoft.Json;
using Utility;
using Utility.Resources;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace MilleExtractor
{
    /// <summary>
    /// Request body for the receipt endpoints. The same instance is sent as the JSON body and also
    /// serialized with Newtonsoft to compute the SIGNATUREMMG header, so any property change alters
    /// the signed bytes.
    /// </summary>
    public class RicevutaRequest
    {
        public string idSchedaScreening { get; set; }
        public string idProgramma { get; set; }
        public string idAssistito { get; set; }
        public string cfUtente { get; set; }
        /// <summary>
        /// RicevutaArruolamento always sets this to "MMG".
        /// </summary>
        public string ruolo { get; set; }
    }
    /// <summary>
    /// Reply of the receipt endpoints. Only pdf is read: it is a base64 document that
    /// RicevutaArruolamento decodes into the bytes written to disk.
    /// </summary>
    public class ResponseInvio
    {
        public string codiceRisposta { get; set; }
        public string messaggio { get; set; }
        public string pdf { get; set; }
    }
}

namespace App.Vaccination.Extractor
{
    /// <summary>
    /// Extractor for the form: Init, then SetGUI, then extraction through the form's extract
    /// button; GridCellClick downloads PDFs for the current row.
    /// </summary>
    class VaccinationExtractor : IExtractor
    {
        /// <summary>
        /// Built in Init from the form's idenProd.
        /// </summary>
        IPatientAdapter<IPaziente> paziente_miracoli;
        frmExtractor fe;
        IUser user;
        /// <summary>
        /// Records currently bound to the grid; ExtractAndShowData clears and replaces it on each
        /// run.
        /// </summary>
        List<Scheda> ss3;
        /// <summary>
        /// Token fetched once in Init; the REST calls below request their own fresh token through
        /// ApiKey instead of reading this field.
        /// </summary>
        string apikey;
        /// <summary>
        /// Read once in the constructor from the DSN connection string and passed to
        /// LookupPatientName for every record.
        /// </summary>
        DBConnectionParams params_db;
        bool lAbilitato;
        /// <summary>
        /// Keys are code strings; values are "NA", empty, or tags of the same "dispN"/"vaccNN" form
        /// that FetchVaccino and GetSitoInoculo return as their second item.
        /// </summary>
        public static Dictionary<String, String> LookupTable = new Dictionary<string, string>
        {
            { "165825006", "NA"},
            { "J07BL02", "NA" },
            { "105420004", "" },
            { "235761003", "NA"},
            { "861035007", "disp6" },
            { "239002006", "vacc02" },
            { "871659002", "disp2" },
            { "105422007", "disp3" },
            { "105421006", "disp4" },
            { "868502004", "disp1" },
            { "871715008", "disp11" },
            { "871660007", "disp12" }
        };

        /// <summary>
        /// Starts ss3 as an empty list, so the sort in ExtractAndShowData has a list even when the
        /// service returns nothing.
        /// </summary>
        public VaccinationExtractor()
        {
            ss3 = new List<Scheda>();
            params_db = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        /// <summary>
        /// Stores the user and form that every later method reads; calling anything else first
        /// fails on null fields.
        /// </summary>
        public void Init(IUser u, frmExtractor f)
        {
            user = u;
            fe = f;
            paziente_miracoli = new PazienteAdapter(fe.idenProd);
            // If the token request throws, the exception is dropped and apikey stays null;
            // extraction still proceeds because later calls request their own token.
            try
            {
                apikey = ApiKey();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Gets an OAuth token with a password grant. Returns the access_token value, null when
        /// that value is empty, or "" when the body isn't JSON, lacks access_token, or logging
        /// throws. Callers append the result to "Bearer ", so null and "" both give a header
        /// without a token.
        /// </summary>
        private string ApiKey()
        {
            var chiave = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("baseURL_EXT", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
            // An empty or missing regional setting falls back to the built-in token endpoint.
            if (String.IsNullOrEmpty(chiave))
            {
                chiave = "https://prod.wscotrx.servizirl.it/api/";
            }
            String username =
                String.Empty;
            var username_ext = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.
                getResourceForRegion("username_EXT", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
            // The username stays empty unless a regional override exists; the password below
            // follows the same override rule.
            if (!String.IsNullOrEmpty(username_ext))
            {
                username = username_ext;
            }
            string password = "<API_PASSWORD>";
            var password_ext = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.
                getResourceForRegion("password_EXT", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
            if (!String.IsNullOrEmpty(password_ext))
            {
                password = password_ext;
            }

            var client = new RestClient(chiave);
            // The request has no resource path, so it posts to the configured URL itself;
            // RestSharp sends the POST parameters below as a form-encoded body.
            var request = new RestRequest { Method = Method.Post };
            request.AddHeader("Cache-Control", "no-cache");
            // Fixed Basic client credentials go with the user's password grant.
            request.AddHeader("Authorization", "Basic <BASIC_AUTH_CREDENTIALS>");
            request.AddParameter("username", username);
            request.AddParameter("password", password);
            request.AddParameter("grant_type", "password");
            var response = client.Execute(request);

            var jsonResponse = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(chiave, "POST", "", "", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "POST", "", "", false);
                // A missing access_token key throws KeyNotFoundException, which the catch turns
                // into the "" return.
                var apikey = JsonConvert.DeserializeObject<Dictionary<String, object>>(jsonResponse)["access_token"].ToString();
                return apikey.Length > 0 ? apikey : null;
            }
            catch (Exception)
            { }
            return "";
        }

        /// <summary>
        /// Builds the grid columns in display order, each bound by DataPropertyName to a property
        /// of the bound records, and hides filter controls this extractor doesn't use. Handlers are
        /// attached here, so calling SetGUI twice would attach them twice.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn imageColumn = new DataGridViewImageColumn();

            DataGridViewColumn combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "Nominativo";
            combCol.Name = "Nome";
            combCol.Width = 240;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "DataNascita";
            combCol.Name = "DataNascita";
            combCol.Width = 120;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "Indirizzo";
            combCol.Name = "Indirizzo";
            combCol.Width = 300;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "DataSomministrazione";
            combCol.Name = "DataSomministrazione";
            combCol.Width = 120;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "nDose";
            combCol.Name = "nDose";
            combCol.Width = 120;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "Vaccino";
            combCol.Name = "Vaccino";
            combCol.Width = 180;
            fe.dgv_res.Columns.Add(combCol);

            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "sitoInoculo";
            combCol.Name = "sitoInoculo";
            combCol.Width = 180;
            fe.dgv_res.Columns.Add(combCol);
            combCol = new DataGridViewTextBoxColumn();
            combCol.DataPropertyName = "Esa";
            combCol.Name = "Esa";
            combCol.Width = 40;
            fe.dgv_res.Columns.Add(combCol);


            // GridCellClick matches this column name case-insensitively ("conferma") to start the
            // PDF download.
            imageColumn = new DataGridViewImageColumn();
            imageColumn.DataPropertyName = "pdf";
            imageColumn.Name = "Conferma";
            imageColumn.Width = 50;
            fe.dgv_res.Columns.Add(imageColumn);


            // The double-click handler is empty; CellFormatting only affects a column named Info.
            fe.dgv_res.CellDoubleClick += Dgv_res_CellDoubleClick;
            fe.dgv_res.CellFormatting += Dgv_res_CellFormatting;
            // Closing the form queues a sync row when SyncQueueCheck allows it.
            fe.FormClosed += Fe_FormClosed;

            fe.dateTimePicker1.Visible = false;
            fe.dateTimePicker2.Visible = false;
            fe.lDataDa.Visible = false;
            fe.lblAl.Visible = false;
            fe.lblVaccino.Visible = false;
            fe.Text = "Estrai certificati da Piattaforma Vaccinale ROL";
            fe.chkZoster.Checked = false;
            fe.chkCovid.Checked = false;
            fe.chkZoster.Visible = false;
            fe.chkCovid.Visible = false;

            fe.chkInfluenza.Visible = false;
            fe.chkPneumo.Visible = false;


            fe.dgv_res.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            fe.dgv_res.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            
            // Message text stored on the form for when certificates can't be retrieved.
            fe.msgError = "Attenzione: Impossibile recuperare i certificati in questo momento. Riprova più tardi...";
            fe.chkEstrai.Visible = false;
            fe.lblTotali.Text = "Trovati 0 certificati";

            fe.btnSend.Visible = false;
            fe.btnStampa.Visible = false;

            // Runs the form's extract handler as soon as the form appears, so the list loads
            // without a click.
            fe.Shown += Fe_Shown;
        }

        /// <summary>
        /// Only a column named Info is affected; its cells always show image 12 of the form's image
        /// list, whatever the bound value.
        /// </summary>
        private void Dgv_res_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (fe.dgv_res.Columns[e.ColumnIndex].Name == "Info")
                e.Value = fe.imageList1.Images[12];
        }

        /// <summary>
        /// Returns an unopened SqlClient connection from the provider factory; the caller owns
        /// opening and disposing it.
        /// </summary>
        private static DbConnection Get140connection(string connString)
        {
            var furl = DbProviderFactories.GetFactory("System.Data.SqlClient");
            DbConnection conn = furl.CreateConnection();
            conn.ConnectionString = connString;
            return conn;
        }

        /// <summary>
        /// Returns the Nome of the first bn_persona row whose CodiceFiscale equals cf, or
        /// string.Empty when none matches. A DBNull Nome makes the string cast throw;
        /// ExtractAndShowData catches that per record.
        /// </summary>
        public static string LookupPatientName(string cf, DBConnectionParams params_db)
        {
            using (var cn = Get140connection(params_db.ConnectionString()))
            {
                cn.Open();

                string selString = "select Nome from miracoli_gvt.bn_persona where CodiceFiscale=@cf";

                using (var ocmd = cn.CreateCommand())
                {
                
                    ocmd.CommandText = selString;
                    var parCf = ocmd.CreateParameter();
                    parCf.ParameterName = "@cf";
                    parCf.DbType = DbType.String;
                    // SqlClient's Prepare needs an explicit size for variable-length string
                    // parameters, so the size must stay set.
                    parCf.Size = 255;
                    // A null cf is sent as DBNull; SQL equality with NULL is never true, so the
                    // query finds no row and the method returns string.Empty.
                    parCf.Value = (object)cf ?? DBNull.Value;
                    ocmd.Parameters.Add(parCf);
                    ocmd.Prepare();
                    using (var dr = ocmd.ExecuteReader())
                    {
                        // The return inside the loop makes it read at most one row, so duplicate
                        // codes yield the first name the server returns.
                        while (dr.Read())
                        {
                            return (string)dr["Nome"];
                        }
                    }
                }
            }
            return string.Empty;
        }

        private void Fe_Shown(object sender, EventArgs e)
        {
            fe.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// Builds new DB parameters at close time and adds one sync row for the logged-in user's id
        /// when sync is enabled.
        /// </summary>
        private void Fe_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (SyncQueueCheck())
            {
                using (var qa = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                    qa.AddRowForNewSync(user.IdMw);
            }
        }

        private void Dgv_res_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Takes the row of the first selected cell, resolves and caches its patient by fiscal code
        /// if not yet loaded, and stops with a message when the patient has no id in the record.
        /// SelectedCells[0] throws when nothing is selected.
        /// </summary>
        private void HandleInfoClick()
        {
            int rowIndex = fe.dgv_res.SelectedCells[0].RowIndex;
            ContactsView c3 = (ContactsView)fe.dgv_res.Rows[rowIndex].DataBoundItem;
            if (c3.Paziente == null)
            {
                IPaziente p = ((IPatientAdapter<IPaziente>)new PazienteAdapter(fe.idenProd)).GetPatientFromCF(user.IdMw.IdStr, c3.CodiceFiscale);
                c3.Paziente = p;
            }
            if (string.IsNullOrWhiteSpace(c3.Paziente.IdMw.IdStr))
            {
                TopMostMessageBox.Show("Utente non presente in cartella" + Environment.NewLine + Environment.NewLine + "Impossibile procedere.", fe.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
           
        }
        /// <summary>
        /// Case-insensitive substring match over every running process name: "mil" matches any
        /// process whose lowercased name contains "mil".
        /// </summary>
        internal static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName.ToLower().Contains(processName.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Clears the grid and ss3, fetches the records for the logged-in user's fiscal code, keeps
        /// only the selected patient's records if one is set, labels each record with a name from
        /// the database, sorts by that label, rebinds, and updates the counter and buttons. d1, d2
        /// and soloFlaggati are not read.
        /// </summary>
        public void ExtractAndShowData(DateTime? d1, DateTime? d2, bool soloFlaggati = true)
        {
            fe.bindingSource1.Clear();
            fe.bindingSource1.ResumeBinding();
            ss3.Clear();

            fe.dgv_res.DataSource = fe.bindingSource1;
            var jsonResponse = FetchSchedeJson(((IPdsUser)user).CodiceFiscale);
            // An empty or null body leaves ss3 as the empty list cleared above, which gives
            // "Trovati 0 certificati".
            if (!String.IsNullOrEmpty(jsonResponse))
            {
                // NullValueHandling.Ignore leaves properties at their defaults where the JSON has
                // null.
                ss3 = JsonConvert.DeserializeObject<List<Scheda>>(jsonResponse, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                if (fe.pazSelected != null)
                {
                    IPaziente currentPaziente = fe.getMilleOspedaliero().GetPatientFromId(fe.pazSelected.IdStr);
                    // Exact, case-sensitive comparison of idAssistito with the selected patient's
                    // fiscal code.
                    ss3 = ss3.FindAll(p => p.idAssistito == currentPaziente.CodiceFiscale);
                }
                foreach (var s in ss3)
                {
                    try
                    {
                        // One database query per record; any failure is swallowed and leaves that
                        // record's nome unset.
                        string nomeAssistito = LookupPatientName(s.idAssistito, params_db);
                        // A record whose name lookup returns "ROSSI MARIO" is shown as "Cert. di
                        // ROSSI MARIO"; an empty result gives "Certificato di ....".
                        s.nome = !string.IsNullOrEmpty(nomeAssistito) ? "Cert. di " + nomeAssistito : "Certificato di ....";
                    }
                    catch (Exception) 
                    { }
                }
            }
            // Sorting by nome puts records whose lookup failed, with a null nome, first under the
            // default string comparer.
            ss3 = ss3.OrderBy(ord => ord.nome).ToList();
            fe.bindingSource1.DataSource = ss3;
            if (ss3.Count > 0)
            {
                fe.btnSend.Enabled = true;
            }
            else
            {
                fe.btnSend.Enabled = false;
            }
            fe.lblTotali.Text = "Trovati " + ss3.Count().ToString() + " certificati";
            if (ss3.Count > 0)
            {
                fe.btnStampa.Enabled = true;
            }
            else
            {
                fe.btnStampa.Enabled = false;
            }
        }

        /// <summary>
        /// Sets process-wide ServicePointManager settings, accepting only server certificates
        /// without policy errors and forcing TLS 1.2. These affect every later connection in the
        /// process. It then GETs the status endpoint with the fiscal code appended as the last path
        /// segment and returns the raw body whatever the status code, so an error body reaches the
        /// caller's deserializer.
        /// </summary>
        public string FetchSchedeJson(string codiceFiscale)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var chiave = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("EXT_CERTIFICATE", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
            if (String.IsNullOrEmpty(chiave))
            {
                chiave = "https://prod.wscotrx.servizirl.it/api/v1/screening/stato";
            }

            // With a configured base ".../stato" and code "ABC", the request goes to
            // ".../stato/ABC"; a null code leaves a trailing "/".
            chiave = chiave + "/" + codiceFiscale;
            var client = new RestClient(chiave);
            var request = new RestRequest { Method = Method.Get };
            request.AddHeader("Content-type", "application/json");
            // Each fetch requests a new token, one extra POST per call.
            request.AddHeader("Authorization", "Bearer " + ApiKey());


            var response = client.Execute(request);

            var jsonResponse = response.Content;
            // Logging failures are swallowed so they never block returning the body.
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(chiave, "POST", "", "", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + 
                    response.Content, "POST", "", "", false);
            }
            catch (Exception)
            { }
            return jsonResponse;
        }



        /// <summary>
        /// Reports success unconditionally; this extractor does no sending.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        
        /// <summary>
        /// Reads a nation-level property for the region code; text that doesn't parse as a boolean
        /// makes the flag false. The flag and the user's id then go to IsSyncEnabled, whose answer
        /// is returned.
        /// </summary>
        private bool SyncQueueCheck()
        {
            using (var md = new MilleBridge.MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!bool.TryParse(DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", Costanti.COD_SANITA_LOMBARDIA),  out bool abilitato))
                    abilitato = false;
                return md.IsSyncEnabled(user.IdMw.IdStr, abilitato);
            }
        }
        /// <summary>
        /// Produces no print output: both the page and the return value are empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = String.Empty;

            return "";
        }

        /// <summary>
        /// cellIndex is a column index. Only the Conferma column acts. It reads the current row's
        /// state and ids, downloads the receipt (or the renunciation receipt when the state
        /// contains "RINUNCIA", case-sensitive), saves it under a new GUID name in the temp folder
        /// and opens it with the default handler. Any exception, including a null PDF from
        /// RicevutaArruolamento making WriteAllBytes throw, is swallowed, so nothing opens.
        /// </summary>
        public void GridCellClick(int cellIndex)
        {
            if (fe.dgv_res.Columns[cellIndex].Name.ToLower() == "conferma") 
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // A null value in the stato cell throws NullReferenceException here, which the
                    // catch swallows.
                    bool rinuncia = fe.dgv_res.CurrentRow.Cells["stato"].Value.ToString().Contains("RINUNCIA");
                    string idsched = fe.dgv_res.CurrentRow.Cells["idSchedaScreening"].Value.ToString();
                    string idprogramma = fe.dgv_res.CurrentRow.Cells["idProgramma"].Value.ToString();
                    string idassistito = fe.dgv_res.CurrentRow.Cells["idAssistito"].Value.ToString();
                    // The enrolling user's fiscal code comes from the form's user, not from the
                    // user stored in Init.
                    byte[] pdfData = RicevutaArruolamento(((IPdsUser)fe.user).CodiceFiscale, idassistito, idprogramma, idsched, rinuncia);
                    // A GUID name gives each download its own file; the files are not deleted
                    // here.
                    string pathOfPdf = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    System.IO.File.WriteAllBytes(pathOfPdf, pdfData);
                    Process.Start(pathOfPdf);
                }
                catch (Exception)
                { }
                finally
                {
                    // The finally restores the cursor even when the download fails.
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Picks the receipt or renunciation endpoint, builds the request body with role "MMG",
        /// signs its compact JSON with the client certificate, posts it with a fresh bearer token,
        /// and returns the decoded PDF bytes. Returns null unless the body contains "MSG003"; a
        /// reply with that marker but no pdf makes FromBase64String throw to the caller.
        /// </summary>
        private byte[] RicevutaArruolamento(string cfArruolatore, string cfPaziente, string idProgramma, string idScheda, bool rinuncia=false)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var chiave = string.Empty;

            // Ignoring nulls and unknown members lets the reply carry extra fields without failing
            // deserialization.
            JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore };
            if (!rinuncia)
            {
                chiave = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("EXT_RICEVUTA", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
                if (String.IsNullOrEmpty(chiave))
                {
                    chiave = "https://prod.wscotrx.servizirl.it/api/v1/screening/ricevuta";
                }
            }
            else
            {
                chiave = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("EXT_RINUNCIA", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
                if (String.IsNullOrEmpty(chiave))
                {
                    chiave = "https://prod.wscotrx.servizirl.it/api/v1/screening/ricevuta/rinuncia";
                }

            }
            var client = new RestClient(chiave);
            var request = new RestRequest { Method = Method.Post };


            request.AddHeader("Cache-Control", "no-cache");
            request.AddHeader("Authorization", "Bearer " + ApiKey());

            var richiesta = new RicevutaRequest();
            richiesta.idAssistito = cfPaziente;
            richiesta.idProgramma = idProgramma;
            richiesta.cfUtente = cfArruolatore;
            richiesta.idSchedaScreening = idScheda;
            richiesta.ruolo = "MMG";
            request.AddJsonBody(richiesta);

            // Certificate file relative to the application base directory; a configured value
            // replaces the built-in file name.
            var pathCertificato = DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("EXT_CLIENTCERT", Costanti.COD_SANITA_LOMBARDIA, String.Empty);
            if (String.IsNullOrEmpty(pathCertificato))
            {
                pathCertificato = "Client.certificato.2022.pfx";
            }
            // The path is a plain concatenation onto BaseDirectory, so the configured value must
            // be relative and have no leading separator.
            var clientCertificate2 = new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + pathCertificato, "<CLIENT_CERT_PASSWORD>");
            // The signature covers Newtonsoft's compact serialization of richiesta, with
            // properties in RicevutaRequest's declaration order, and is sent base64-encoded in the
            // SIGNATUREMMG header.
            var firma = SignPayload(System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(richiesta, Newtonsoft.Json.Formatting.None)), clientCertificate2);
            request.AddHeader("SIGNATUREMMG", Convert.ToBase64String(firma));

            var response = client.Execute(request);
            var jsonResponse = response.Content;

            try
            {
                var tipoRichiesta = rinuncia ? "RINUNCIA" : "CONFERMA";
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(chiave, "POST", tipoRichiesta, "", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " +
                    response.Content, "POST", tipoRichiesta, "", false);
            }
            catch (Exception)
            { }
            // Substring test: "MSG003" anywhere in the body, even inside messaggio, triggers the
            // PDF decode.
            if (jsonResponse != null && jsonResponse.Contains("MSG003"))
                { 
                var ret = Newtonsoft.Json.JsonConvert.DeserializeObject<ResponseInvio>(jsonResponse, settings);
                var temp = Convert.FromBase64String(ret.pdf);
                return temp;
            }
            return null;
        }
      
        /// <summary>
        /// Builds phone contacts for a patient view. The first entry is always the patient: when
        /// ProprietarioCellulare is not "iniziale" it carries the patient record's own Cellulare,
        /// otherwise the supplied cads. Then father, mother, guardian, second guardian and
        /// caregiver are appended in that fixed order, each only if its IdEsa is set, the lookup by
        /// IdStr finds a record, and that record has a mobile number.
        /// </summary>
        private static List<DAO.Millewin.DaoTools.Contact> GetContactsFromContactsView(IPatientAdapter<IPaziente> pa, ContactsView cview, Dictionary<Utility.Tools.ContactAddressType, string> cads)
        {
            List<DAO.Millewin.DaoTools.Contact> clist = new List<DAO.Millewin.DaoTools.Contact>();
            IPaziente iniziale = pa.GetPatientFromId(new IdMwPatient(cview.PatientId).IdStr);
            clist.Add(new DAO.Millewin.DaoTools.Contact
            {
                contactAddresses = !cview.ProprietarioCellulare.Equals("iniziale") ? new Dictionary<Utility.Tools.ContactAddressType, string> { { Utility.Tools.ContactAddressType.Telefono, iniziale.Cellulare } } : cads,
                fullName = cview.Nome,
                idMw = cview.PatientId,
                isUnderage = GetAgeInYears(cview.DataNascita) < 18,
                role = "Iniziale",
            });

            if (!string.IsNullOrEmpty(cview.Padre?.IdEsa))
            {
                IPaziente padre = pa.GetPatientFromId(cview.Padre?.IdStr);
                if (padre != null && !string.IsNullOrEmpty(padre.Cellulare))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Telefono, padre.Cellulare }
                        },
                        fullName = padre.Cognome + " " + padre.Nome,
                        idMw = padre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Papà"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Madre?.IdEsa))
            {
                IPaziente madre = pa.GetPatientFromId(cview.Madre?.IdStr);
                if (madre != null && !string.IsNullOrEmpty(madre.Cellulare))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Telefono, madre.Cellulare }
                        },
                        fullName = madre.Cognome + " " + madre.Nome,
                        idMw = madre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Mamma"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Tutore?.IdEsa))
            {
                IPaziente tutore = pa.GetPatientFromId(cview.Tutore?.IdStr);
                if (tutore != null && !string.IsNullOrEmpty(tutore.Cellulare))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Telefono, tutore.Cellulare }
                        },
                        fullName = tutore.Cognome + " " + tutore.Nome,
                        idMw = tutore.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Tutore"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Tutore2?.IdEsa))
            {
                IPaziente tutore2 = pa.GetPatientFromId(cview.Tutore2?.IdStr);
                if (tutore2 != null && !string.IsNullOrEmpty(tutore2.Cellulare))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Telefono, tutore2.Cellulare }
                        },
                        fullName = tutore2.Cognome + " " + tutore2.Nome,
                        idMw = tutore2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "2° Tutore"
                    });
            }
            if (!string.IsNullOrEmpty(cview.CareGiver?.IdEsa))
            {
                IPaziente cgiver = pa.GetPatientFromId(cview.CareGiver?.IdStr);
                if (cgiver != null && !string.IsNullOrEmpty(cgiver.Cellulare))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Telefono, cgiver.Cellulare }
                        },
                        fullName = cgiver.Cognome + " " + cgiver.Nome,
                        idMw = cgiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Care Giver"
                    });
            }
            return clist;
        }
        /// <summary>
        /// Same sequence and conditions as GetContactsFromContactsView, using ProprietarioEmail and
        /// the Email field, so a relative is listed only when their record has an email address.
        /// </summary>
        private static List<DAO.Millewin.DaoTools.Contact> GetEmailsFromContactsView(IPatientAdapter<IPaziente> pa, ContactsView cview, Dictionary<Utility.Tools.ContactAddressType, string> cads)
        {
            List<DAO.Millewin.DaoTools.Contact> clist = new List<DAO.Millewin.DaoTools.Contact>();
            IPaziente iniziale = pa.GetPatientFromId(new IdMwPatient(cview.PatientId).IdStr);
            clist.Add(new DAO.Millewin.DaoTools.Contact
            {
                contactAddresses = !cview.ProprietarioEmail.Equals("iniziale") ? new Dictionary<Utility.Tools.ContactAddressType, string> { { Utility.Tools.ContactAddressType.Email, iniziale.Email } } : cads,
                fullName = cview.Nome,
                idMw = cview.PatientId,
                isUnderage = GetAgeInYears(cview.DataNascita) < 18,
                role = "Iniziale",
            });
            if (!string.IsNullOrEmpty(cview.Padre?.IdEsa))
            {
                IPaziente padre = pa.GetPatientFromId(cview.Padre?.IdStr);
                if (padre != null && !string.IsNullOrEmpty(padre.Email))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Email, padre.Email }
                        },
                        fullName = padre.Cognome + " " + padre.Nome,
                        idMw = padre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Papà"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Madre?.IdEsa))
            {
                IPaziente madre = pa.GetPatientFromId(cview.Madre?.IdStr);
                if (madre != null && !string.IsNullOrEmpty(madre.Email))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            {Utility.Tools.ContactAddressType.Email, madre.Email }
                        },
                        fullName = madre.Cognome + " " + madre.Nome,
                        idMw = madre.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Mamma"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Tutore?.IdEsa))
            {
                IPaziente tutore = pa.GetPatientFromId(cview.Tutore?.IdStr);
                if (tutore != null && !string.IsNullOrEmpty(tutore.Email))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            { Utility.Tools.ContactAddressType.Email, tutore.Email }
                        },
                        fullName = tutore.Cognome + " " + tutore.Nome,
                        idMw = tutore.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Tutore"
                    });
            }
            if (!string.IsNullOrEmpty(cview.Tutore2?.IdEsa))
            {
                IPaziente tutore2 = pa.GetPatientFromId(cview.Tutore2?.IdStr);
                if (tutore2 != null && !string.IsNullOrEmpty(tutore2.Email))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            { Utility.Tools.ContactAddressType.Email, tutore2.Email }
                        },
                        fullName = tutore2.Cognome + " " + tutore2.Nome,
                        idMw = tutore2.IdMw.IdEsa,
                        isUnderage = false,
                        role = "2° Tutore"
                    });
            }
            if (!string.IsNullOrEmpty(cview.CareGiver?.IdEsa))
            {
                IPaziente cgiver = pa.GetPatientFromId(cview.CareGiver?.IdStr);
                if (cgiver != null && !string.IsNullOrEmpty(cgiver.Email))
                    clist.Add(new DAO.Millewin.DaoTools.Contact
                    {
                        contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>
                        {
                            { Utility.Tools.ContactAddressType.Email, cgiver.Email }
                        },
                        fullName = cgiver.Cognome + " " + cgiver.Nome,
                        idMw = cgiver.IdMw.IdEsa,
                        isUnderage = false,
                        role = "Care Giver"
                    });
            }
            return clist;
        }

        /// <summary>
        /// Hashes the bytes with SHA-256 and signs the hash with the certificate's RSA private key;
        /// RSACryptoServiceProvider.SignHash uses PKCS#1 v1.5 padding. The direct cast needs the
        /// key to be exposed as RSACryptoServiceProvider, and a certificate without a private key
        /// raises the exception below.
        /// </summary>
        public byte[] SignPayload(byte[] bytesToSign, X509Certificate2 cert)
        {
            var rsacsp = (System.Security.Cryptography.RSACryptoServiceProvider)cert.PrivateKey;
            if (rsacsp == null)
                throw new Exception("Private key is not defined in given certificate!");
            System.Security.Cryptography.SHA256Managed hasher = new System.Security.Cryptography.SHA256Managed();
            byte[] hash = hasher.ComputeHash(bytesToSign);
            return rsacsp.SignHash(hash, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"));
        }
        /// <summary>
        /// Subtracts the years, then removes one if this year's birthday hasn't come yet. Birth
        /// 6/15 and today 6/14, fourteen years later: 14, then same month with 15 &gt; 14 gives 13.
        /// Someone born on 29 February counts as not yet a year older on 28 February of a non-leap
        /// year.
        /// </summary>
        public static int GetAgeInYears(DateTime birthDate)
        {
            DateTime today = DateTime.Today;
            DateTime bd = birthDate;

            int age = today.Year - bd.Year;

            if (bd.Month > today.Month)
                age--;
            else if (bd.Month == today.Month && bd.Day > today.Day)
                age--;
            return age;
        }
        /// <summary>
        /// After a Yes, makes the row's patient the form's selected patient and re-runs the form's
        /// extract handler; ExtractAndShowData reads that selection to narrow the list to this
        /// patient.
        /// </summary>
        private void HandleMailClick()
        {
            int rowIndex = fe.dgv_res.SelectedCells[0].RowIndex;
            ContactsView c3 = (ContactsView)fe.dgv_res.Rows[rowIndex].DataBoundItem;
            if (TopMostMessageBox.Show("Inviare il certificato a " + c3.Nome + " ?", "Info", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                fe.pazSelected = new IdMwPatient(c3.PatientId);
                fe.radioButton2.Checked = true;
                fe.radioButton2.Text = (!string.IsNullOrEmpty(c3.Nome)) ? c3.Nome : "";
                fe.btnEstrai_Click(null, null);
            }

        }
        /// <summary>
        /// Maps a route code to a (label, tag) pair; several codes share one result, and an unknown
        /// code gives ("--", "--"). For example "78421000" gives ("IM", "disp4").
        /// </summary>
        private static Tuple<string, string> FetchVaccino(Vaccino v)
        {
            switch (v.ViaDiSomministrazione)
            {
                case ("26643006"):
                    // orale
                    return new Tuple<string, string>("Orale", "disp7");
                case ("255560000"):
                case ("955541000202102"):
                // ev
                case ("47625008"):
                    {
                        return new Tuple<string, string>("EV", "disp8");
                    }
                case ("78421000"):
                case ("955601000202102"):
                    {
                        return new Tuple<string, string>("IM",
                            "disp4" /*Intramuscolare*/);
                    }
                case ("340792005"):
                    {
                        return new Tuple<string, string>("SC",
                            "disp3" /*sottocutanea*/);
                    }
                case ("34206005"):
                case ("955631000202100"):
                    {
                        return new Tuple<string, string>("ID",
                            "disp2" /*intradermica*/);
                    }
                default:
                    return new Tuple<string, string>("--", "--");
            }
        }

        /// <summary>
        /// Checks the site code first and, only when no site case matches, falls back to the
        /// vaccine code; an unmatched pair gives ("", ""). Site "XX" with vaccine "871741006" gives
        /// the left-arm influenza pair, but site "DD" with the same vaccine gives ("Braccio",
        /// "disp2").
        /// </summary>
        private static Tuple<string, string> GetSitoInoculo(Vaccino v)
        {
            switch (v.SitoInoculo)
            {
                case ("DD"):
                    {
                        //braccio dx
                        return new Tuple<string, string>("Braccio", "disp2");
                    }
                case ("TS"):
                    {
                        //braccio sx
                        return new Tuple<string, string>("Braccio", "disp1");
                    }
                case ("GA"):
                    {
                        //gamba dx
                        return new Tuple<string, string>("Coscia", "disp4");
                    }
                case ("GS"):
                    {
                        //gamba sx
                        return new Tuple<string, string>("Coscia", "disp3");
                    }
                case ("BOCCA"):
                case ("38099005"):
                    {
                        //torace dx
                        return new Tuple<string, string>("Torace", "disp7");
                    }

            }
            if (v.CodiceVaccino == "55735004")
            {//Vaccino antipneumococcico
                return new Tuple<string, string>("Braccio dx (se non è possible sinistra)", "disp1");
            }
            if (v.CodiceVaccino == "871741006")
            {//  Vaccino antiinfluenzale
                return new Tuple<string, string>("Braccio sx (se non è possible destra)", "disp2");
            }
            if (v.CodiceVaccino == "836359005")
            {//Herpes Zoster Vaccine
                return new Tuple<string, string>("Epinettico dx", "disp5");
            }
            return new Tuple<string, string>("", "");
        }

        /// <summary>
        /// Tells the caller that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Nothing runs after a send here, whatever the outcome.
        /// </summary>
        public void PostSend(bool esito)
        {
        }
    }
}
