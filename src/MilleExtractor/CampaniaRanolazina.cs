/*
 * Looks up one patient's ranolazine therapeutic plans through a remote REST service, shows them in
 * the host extractor form's grid, and opens a plan's PDF on request. Init must run before SetGUI,
 * because SetGUI and the grid handlers read the patient it loads. SetGUI reshapes the shared form
 * and hooks its events, and showing the form starts an extraction through the form's own extract
 * handler. ExtractAndShowData turns the radio buttons into a search type, calls the list endpoint,
 * deserializes the reply into ListaProtocolli rows and binds them. Each service call first fetches
 * a client-credentials token with GetToken and sends an RSA SHA-256 signature of its compact JSON
 * body in the X-Signature-Payload header. Closing the form queues a sync row when sync is enabled.
 */
using Beans.Interface;
using Beans;
using MilleBridge.Adapter.Interface;
using MilleBridge;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Utility;
using static MilleExtractor.CampaniaRanolazina;

namespace MilleExtractor
{
    /// <summary>
    /// Error body shape with property names that match JSON keys, so Json.NET can fill it by name.
    /// </summary>
    public class Apierror
    {
        public string businessErrorCode { get; set; }
        public string statusCode { get; set; }
        public string message { get; set; }
        public string timestamp { get; set; }
        public string debugMessage { get; set; }
        public object subErrors { get; set; }
        public string traceId { get; set; }
        public string spanId { get; set; }
        public object codRichiesta { get; set; }
    }

    /// <summary>
    /// Wraps an Apierror under the "apierror" key.
    /// </summary>
    public class Failure
    {
        public Apierror apierror { get; set; }
    }

    /// <summary>
    /// Single-patient extractor that drives frmExtractor through the IExtractor members and keeps
    /// the plans it last fetched in list.
    /// </summary>
    internal class CampaniaRanolazina : IExtractor
    {
        /// <summary>
        /// Built in Init from the form's connection parameters and used there to load the patient.
        /// </summary>
        private IPatientAdapter<IPaziente> patientAdapter;
        private frmExtractor mainFrm;
        /// <summary>
        /// Rows currently bound to the grid. ExtractAndShowData replaces it on every run.
        /// </summary>
        private List<ListaProtocolli> list = new List<ListaProtocolli>();
        /// <summary>
        /// Must also implement IPdsUser, since ExtractAndShowData casts it to read the tax code and
        /// health-authority code.
        /// </summary>
        private IUser practitioner;
        private IPaziente patient;
        /// <summary>
        /// Set once in Init. It stays null if the token request throws.
        /// </summary>
        private string token;
        private bool isSending;
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        /// <summary>
        /// Loads the patient whose id the form holds. A failed token request is swallowed so the
        /// form still opens.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            mainFrm = mainForm;
            patientAdapter = new MilleBridge.Adapter.PazienteAdapter(mainFrm._connectionParams);
            practitioner = practitionerUser;
            patient = patientAdapter.GetPatientFromId(mainFrm.idPatient.IdStr);
            try
            {
                token = GetToken();
            }
            catch (Exception)
            {
            }
        }

        ~CampaniaRanolazina()
        {
        }

        /// <summary>
        /// Converts the search type into the tipoRicerca string the list endpoint expects. Any
        /// other enum value yields an empty string.
        /// </summary>
        public static string GetName(enTipo tipo)
        {
            switch (tipo)
            {
                case enTipo.ULTIMO:
                    return "ULTIMO";

                case enTipo.TUTTI:
                    return "TUTTI";

                case enTipo.PERIODO:

                    return "PERIODO";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Posts a form-encoded client-credentials grant and returns the access_token field of the
        /// JSON reply. The URL, client id and secret come from regional properties and fall back to
        /// built-in values when those are empty. An empty token gives null. Unparsable JSON or a
        /// missing key is caught and gives an empty string. No exception from the parse or logging
        /// reaches the caller.
        /// </summary>
        private string GetToken()
        {
            string baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_urltest_token", "");
            if (string.IsNullOrEmpty(baseUrl)) { baseUrl = "https://auth-sanita.cdp-sanita.soresa.it/auth/realms/prod/protocol/openid-connect/token"; }

            var clientId = "<CLIENT_ID>";
            string prop_clientid = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_client_id", "");
            if (!string.IsNullOrEmpty(prop_clientid)) { clientId = prop_clientid; }

            var clientSecret = "<CLIENT_SECRET>";
            string prop_secret = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_secret", "");
            if (!string.IsNullOrEmpty(prop_secret)) { clientSecret = prop_secret; }

            RestClient client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", clientId);
            request.AddParameter("client_secret", clientSecret);
            request.AddParameter("grant_type", "client_credentials");
            var response = client.Execute(request);
            var raw = response.Content;
            try
            {
                // Only the URL and the status code are logged, so the credentials in the request
                // body stay out of the log.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(baseUrl, "CAMPANIA", "Token", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "CAMPANIA", "Token", ".xml", false);

                // A reply such as {"access_token":"abc","expires_in":300} yields "abc".
                string tokenValue = JsonConvert.DeserializeObject<Dictionary<string, object>>(raw)["access_token"].ToString();
                return tokenValue.Length > 0 ? tokenValue : null;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Adds six grid columns and adapts the form's shared controls to this extractor. Columns
        /// bind by DataPropertyName to ListaProtocolli properties. "nome" and "idAssistito" have no
        /// matching property, so those two columns are filled by DgvExtractedData_CellFormatting.
        /// Other handlers find columns by their Name, so renaming a column breaks them.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn dgvIcon = new DataGridViewImageColumn();
            dgvIcon = new DataGridViewTextBoxColumn();
            dgvIcon.DataPropertyName = "nome";
            dgvIcon.Name = "Cognome Nome";
            dgvIcon.Width = 240;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            dgvIcon = new DataGridViewTextBoxColumn();
            dgvIcon.DataPropertyName = "idAssistito";
            dgvIcon.Name = "Codice Fiscale";
            dgvIcon.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            dgvIcon = new DataGridViewTextBoxColumn();
            dgvIcon.DataPropertyName = "dataInizioValidita";
            dgvIcon.Name = "Data Apertura";
            dgvIcon.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            dgvIcon = new DataGridViewTextBoxColumn();
            dgvIcon.DataPropertyName = "dataFineValidita";
            dgvIcon.Name = "Data Scadenza";
            dgvIcon.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            dgvIcon = new DataGridViewTextBoxColumn();
            dgvIcon.DataPropertyName = "numProtocollo";
            dgvIcon.Name = "Protocollo";
            dgvIcon.Width = 250;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            // Bound to "pdf", which ListaProtocolli lacks. The icon comes from the formatting
            // handler.
            dgvIcon = new DataGridViewImageColumn();
            dgvIcon.DataPropertyName = "pdf";
            dgvIcon.Name = "PDF";
            dgvIcon.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(dgvIcon);

            // Event handlers are attached every time SetGUI runs, so calling it twice would fire
            // each handler twice.
            mainFrm.dgvExtractedData.CellDoubleClick += DgvExtractedData_CellDoubleClick;
            mainFrm.dgvExtractedData.CellFormatting += DgvExtractedData_CellFormatting;
            mainFrm.FormClosed += MainFrm_FormClosed;
            // The date pickers stay hidden until "Ricerca nel periodo" is chosen; see
            // RadioButton3_CheckedChanged.
            mainFrm.dpDataDa.Visible = false;
            mainFrm.dpDataA.Visible = false;
            mainFrm.lblDataDa.Visible = false;
            mainFrm.lblDataA.Visible = false;
            mainFrm.lblVaccino.Visible = false;
            mainFrm.Text = "Piani terapeutici Ranolazina";
            mainFrm.chkZoster.Checked = false;
            mainFrm.chkCovid.Checked = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.radioButton1.Text = "Ultimo PT";
            mainFrm.radioButton2.Text = "Tutti i PT";
            mainFrm.radioButton3.Text = "Ricerca nel periodo";
            // Only the third option's visibility changes here. The first two buttons just get
            // their labels.
            mainFrm.radioButton3.Visible = true;
            mainFrm.radioButton3.CheckedChanged += RadioButton3_CheckedChanged;
            mainFrm.lblPaz.Text = patient.Cognome + " " + patient.Nome;
            mainFrm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainFrm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";

            mainFrm.chkEstrai.Visible = false;
            mainFrm.lblTotali.Text = "Totale";
            mainFrm.btnSend.Visible = false;
            mainFrm.btnStampa.Visible = false;
            // Runs an extraction as soon as the form appears, so the user sees the latest plan
            // without clicking.
            mainFrm.Shown += MainFrm_Shown;
        }

        /// <summary>
        /// Shows the date range controls only while the period search is selected.
        /// </summary>
        private void RadioButton3_CheckedChanged(object sender, EventArgs e)
        {
            mainFrm.dpDataDa.Visible = mainFrm.radioButton3.Checked;
            mainFrm.dpDataA.Visible = mainFrm.radioButton3.Checked;
            mainFrm.lblDataDa.Visible = mainFrm.radioButton3.Checked;
            mainFrm.lblDataA.Visible = mainFrm.radioButton3.Checked;
        }

        /// <summary>
        /// Every row belongs to the same patient, so the name and tax-code cells take their values
        /// from the patient, not from the row data. GridCellClick reads the tax code back through
        /// FormattedValue, which depends on this handler. Image 12 of the form's image list is the
        /// PDF icon shown in every row.
        /// </summary>
        private void DgvExtractedData_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (mainFrm.dgvExtractedData.Columns[e.ColumnIndex].Name == "PDF")
            {
                e.Value = mainFrm.imageList1.Images[12];
            }
            if (mainFrm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Cognome Nome")
            {
                e.Value = patient.Cognome + " " + patient.Nome;
            }
            if (mainFrm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Codice Fiscale")
            {
                e.Value = patient.CodiceFiscale;
            }
        }

        /// <summary>
        /// Builds an unopened connection from the "Npgsql" provider factory. GetFactory throws if
        /// that provider is not registered.
        /// </summary>
        private static System.Data.Common.DbConnection CreateConnection(string _connectionString)
        {
            var factory = System.Data.Common.DbProviderFactories.GetFactory("Npgsql");
            var connection = factory.CreateConnection();
            connection.ConnectionString = _connectionString;
            return connection;
        }

        /// <summary>
        /// Simulates a click on the form's extract button with null sender and arguments.
        /// </summary>
        private void MainFrm_Shown(object sender, EventArgs e)
        {
            mainFrm.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When sync is enabled for the practitioner, a new sync request row is added. The DAO is
        /// disposed right after the insert.
        /// </summary>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSyncEnabled())
            {
                using (SyncQueueDao queueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                    queueDao.AddRowForNewSync(practitioner.IdMw);
            }
        }

        private void DgvExtractedData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Clears the previous results, picks the search type from the radio buttons (ULTIMO when
        /// neither the second nor the third is checked) and passes the dates only for PERIODO. An
        /// empty reply leaves the list empty, and a reply without listaProtocolli becomes an empty
        /// list.
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            // Resuming binding after the clear lets the grid follow the source when its DataSource
            // is swapped below.
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;
            var tipo = enTipo.ULTIMO;
            if (mainFrm.radioButton2.Checked) { tipo = enTipo.TUTTI; }
            else if (mainFrm.radioButton3.Checked) { tipo = enTipo.PERIODO; }

            string codiceFiscaleMedico = (practitioner as IPdsUser).CodiceFiscale;
            string cosideAsl = (practitioner as IPdsUser).CodiceAsl;
            string codiceFiscaleAssistito = patient.CodiceFiscale;
            var response = ElencoPianiTerapeuticiRanolazina(codiceFiscaleMedico, cosideAsl, codiceFiscaleAssistito, tipo, tipo == enTipo.PERIODO ? dpDataDa : null, tipo == enTipo.PERIODO ? dpDataA : null);

            // NullValueHandling.Ignore skips null JSON values, so setters such as the date ones
            // are not called with null.
            if (!string.IsNullOrEmpty(response)) list = JsonConvert.DeserializeObject<ElencoResponse>(response, new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore }).listaProtocolli ?? new List<ListaProtocolli>();

            // dataFineValidita already returns a short date string built from yyyyMMdd.
            // DateTime.Parse reads it back under the current culture, so the newest expiry sorts
            // first. A row with no end date makes the getter, and so the sort, throw.
            list = list.OrderByDescending(ord => DateTime.Parse(ord.dataFineValidita)).ToList();
            mainFrm.source.DataSource = list;
            mainFrm.lblTotali.Text = "Totale piani: " + list.Count().ToString() + " ";
        }

        /// <summary>
        /// Sends the search to the list endpoint and returns the raw response body whatever the
        /// HTTP status. Callers get the JSON text and deserialize it themselves.
        /// </summary>
        public string ElencoPianiTerapeuticiRanolazina(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, enTipo tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // Sets the allowed TLS versions for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                     | SecurityProtocolType.Tls11
                     | SecurityProtocolType.Tls12;

            string baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_elenco_ranolazina", "");
            if (string.IsNullOrEmpty(baseUrl)) { baseUrl = "https://api-sanita.cdp-sanita.soresa.it/ranolazina/v1/elenco"; }

            RestClient client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");

            request.AddHeader("Authorization", "Bearer " + GetToken());

            // Dates are converted to UTC with milliseconds and a trailing Z. When they are null,
            // the dataInizio and dataFine properties are null in the object.
            var msg = new
            {
                codiceFiscaleMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                codiceFiscaleAssistito = codiceFiscaleAssistito,
                tipoRicerca = GetName(tipo),
                dataInizio = dataInizio == null ? null : dataInizio?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                dataFine = dataFine == null ? null : dataFine?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            request.AddJsonBody(msg);

            // The certificate file name comes from a regional property and falls back to
            // campania_prod.pfx. It is opened from the cert folder relative to the process's
            // current directory.
            string certificateFile = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_certificate", "");
            if (string.IsNullOrEmpty(certificateFile))
            { certificateFile = "campania_prod.pfx"; }

            var certificate = new X509Certificate2(@"cert\" + certificateFile, "YOUR_CERTIFICATE_PASSWORD");
            // The signature covers the Json.NET compact serialization of msg, so changing its
            // members or their order changes the signed bytes.
            string toSign = JsonConvert.SerializeObject(msg, Formatting.None);
            var sha256 = HashAndSign(Encoding.UTF8.GetBytes(toSign), certificate);
            request.AddHeader("X-Signature-Payload", Convert.ToBase64String(sha256, Base64FormattingOptions.None));

            // A failure to log is swallowed, so logging never changes the returned value.
            var response = client.Execute(request);
            var raw = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(msg, Formatting.None), "CAMPANIA", "ElencoPianiTerapeuticiRanolazina", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + "\r\n" + response.Content, "CAMPANIA", "ElencoPianiTerapeuticiRanolazina", ".xml", false);
            }
            catch (Exception)
            {
            }
            return raw;
        }

        /// <summary>
        /// Always reports success without sending anything.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// The nation-level SYNC_Enabled property is parsed as a boolean and is false when missing
        /// or unparsable. That value goes to the storage check as the default for this
        /// practitioner's id.
        /// </summary>
        private bool IsSyncEnabled()
        {
            bool syncEnabled;
            using (MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!bool.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled"), out syncEnabled))
                {
                    syncEnabled = false;
                }
                return storage.IsSyncEnabled(practitioner.IdMw.IdStr, syncEnabled);
            }
        }

        /// <summary>
        /// Produces no printout: both the return value and htmlPage are empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = String.Empty;
            return "";
        }

        /// <summary>
        /// Acts only on the PDF column (the name check ignores case) and only when a row is
        /// current. It fetches the plan using the current row's tax code and protocol number,
        /// writes the bytes to a new GUID-named file in the temp folder and opens it with the
        /// shell's default handler.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "pdf")
            {
                if (mainFrm.dgvExtractedData.CurrentRow != null)
                {
                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        string codiceFiscalePaziente = mainFrm.dgvExtractedData.CurrentRow.Cells["Codice Fiscale"].FormattedValue.ToString();
                        string numeroProtocollo = mainFrm.dgvExtractedData.CurrentRow.Cells["Protocollo"].FormattedValue.ToString();
                        // The practitioner is taken from the form here, not from the field set in
                        // Init, and must be an IPdsUser.
                        byte[] deB = VisualizzaPianoTerapeutico(((IPdsUser)mainFrm.practitioner).CodiceFiscale, codiceFiscalePaziente, numeroProtocollo);
                        string newFile = System.IO.Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                        System.IO.File.WriteAllBytes(newFile, deB);

                        // Any error, including null bytes when the service returned no PDF, is
                        // swallowed without a message. The finally block still restores the
                        // cursor.
                        Process.Start(newFile);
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
        }

        /// <summary>
        /// Requests one plan's document and decodes the base64 pdf field of the JSON reply. Token,
        /// signing and logging follow the same pattern as the list call. It returns null when the
        /// body is null or does not contain the text "pdf".
        /// </summary>
        private byte[] VisualizzaPianoTerapeutico(string codiceFiscaleMedico, string codiceFiscalePaziente, string numeroProtocollo)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                     | SecurityProtocolType.Tls11
                     | SecurityProtocolType.Tls12;
            var parsed = new JsonSerializerSettings
            { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore };

            string baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_visualizza_ranolazina", "");
            if (string.IsNullOrEmpty(baseUrl)) { baseUrl = "https://api-sanita.cdp-sanita.soresa.it/ranolazina/v1/visualizzazione"; }

            RestClient client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());
            var msg = new { codiceFiscaleMedico, codiceFiscalePaziente, numeroProtocollo };
            request.AddJsonBody(msg);

            string certificateFile = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_certificate", "");
            if (string.IsNullOrEmpty(certificateFile))
            { certificateFile = "campania_prod.pfx"; }

            var certificate = new X509Certificate2(@"cert\" + certificateFile, "YOUR_CERTIFICATE_PASSWORD");
            string toSign = JsonConvert.SerializeObject(msg, Formatting.None);
            var sha256 = HashAndSign(Encoding.UTF8.GetBytes(toSign), certificate);
            request.AddHeader("X-Signature-Payload", Convert.ToBase64String(sha256, Base64FormattingOptions.None));

            var response = client.Execute(request);
            var raw = response.Content;

            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(toSign, "CAMPANIA", "VisualizzaPianoTerapeutico_Ranolazina", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + "\r\n" + response.Content, "CAMPANIA", "VisualizzaPianoTerapeutico_Ranolazina", ".xml", false);
            }
            catch (Exception)
            {
            }

            // This is a plain substring test on the raw text, not a check that a pdf property
            // exists.
            if (raw != null && raw.Contains("pdf"))
            {
                dynamic dynObj = JsonConvert.DeserializeObject(raw, parsed);
                return Convert.FromBase64String(dynObj.pdf.Value);
            }

            return null;
        }

        /// <summary>
        /// Hashes the data with SHA-256 and signs the hash with the certificate's RSA private key,
        /// returning the signature bytes the callers send in base64. The cast throws
        /// InvalidCastException if the key is not an RSACryptoServiceProvider. A certificate
        /// without a private key reaches the explicit exception.
        /// </summary>
        public byte[] HashAndSign(byte[] data, X509Certificate2 cert)
        {
            RSACryptoServiceProvider rsaProvider = (RSACryptoServiceProvider)cert.PrivateKey;
            if (rsaProvider == null)
            {
                throw new Exception("No valid cert was found");
            }

            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(data);

            return rsaProvider.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Tells the host form that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool errors)
        {
        }
    }

    /// <summary>
    /// One plan as returned by the list endpoint. The date setters store the raw yyyyMMdd text, and
    /// the getters turn it into the current culture's short date string. The private backing
    /// properties are skipped by Json.NET by default, so serializing a row writes the formatted
    /// dates.
    /// </summary>
    public class ListaProtocolli
    {
        public string numProtocollo { get; set; }
        /// <summary>
        /// The getter throws if the stored value is null or not exactly eight yyyyMMdd digits.
        /// </summary>
        public string dataInizioValidita { get { return DateTime.ParseExact(dataInizioValidita1, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToShortDateString(); } set { dataInizioValidita1 = value; } }
        private string dataInizioValidita1 { get; set; }
        public string dataFineValidita { get { return DateTime.ParseExact(dataFineValidita1, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToShortDateString(); } set { dataFineValidita1 = value; } }
        private string dataFineValidita1 { get; set; }
        public string argomento { get; set; }
        public string stato { get; set; }
    }

    /// <summary>
    /// Top-level reply of the list endpoint. Only listaProtocolli is read by ExtractAndShowData.
    /// </summary>
    public class ElencoResponse
    {
        public string protocolloTransazione { get; set; }
        public string timestamp { get; set; }
        public List<ListaProtocolli> listaProtocolli { get; set; }
    }
}
