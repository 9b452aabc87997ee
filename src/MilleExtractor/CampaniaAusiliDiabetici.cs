/*
 * Lists one patient's therapeutic plans for diabetic supplies from a regional web service, shows
 * them in the host form's grid, and lets the user open a plan's PDF or renew a plan. Init loads
 * the patient and practitioner context, and SetGUI must follow it because it reads the patient's
 * name and wires the grid and form events. When the form is shown, the host's extract handler is
 * triggered, and the grid is then filled by ExtractAndShowData. The list, view and renew calls
 * share one pattern: an endpoint from a regional property with a built-in fallback, a freshly
 * fetched client-credentials token, a JSON body, and an RSA-SHA256 signature of the compact
 * serialized body sent in a header. Grid clicks arrive through GridCellClick, which reads the tax
 * code and protocol number from the current row.
 */
using System;
using Beans.Interface;
using Beans;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.IO;
using MilleBridge;
using MilleBridge.Adapter.Interface;
using System.Security;
using DAO.Millewin;
using Utility;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using RestSharp;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace MilleExtractor
{
    /// <summary>
    /// Each public member implements the host's extractor contract, so the host form drives the
    /// calls and this class only reacts to them and to the grid and form events it subscribes to in
    /// SetGUI.
    /// </summary>
    class CampaniaAusiliDiabetici : IExtractor
    {
        /// <summary>
        /// Built in Init from the host form's connection parameters and used only there to load the
        /// patient.
        /// </summary>
        private IPatientAdapter<IPaziente> patientAdapter;
        private frmExtractor mainFrm;
        private IUser practitioner;
        /// <summary>
        /// Loaded once in Init and never reloaded, so every grid row and every request uses this
        /// patient's name and tax code.
        /// </summary>
        private IPaziente patient;
        /// <summary>
        /// Holds the protocols from the latest extraction; ExtractAndShowData replaces it on each
        /// run and binds it to the grid's source.
        /// </summary>
        private List<ListaProtocolli> list = new List<ListaProtocolli>();
        private DBConnectionParams _connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());

        private string token;
        private bool isSending;

        /// <summary>
        /// Must run before SetGUI and ExtractAndShowData, because both read patient and
        /// practitioner. A failure while fetching the token here does not stop initialization, and
        /// each web call fetches its own token anyway.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            mainFrm = mainForm;
            patientAdapter = new MilleBridge.Adapter.PazienteAdapter(mainFrm._connectionParams);
            practitioner = practitionerUser;
            // The patient id comes from the host form, so this extractor always works on the
            // patient already selected there.
            patient = patientAdapter.GetPatientFromId(mainFrm.idPatient.IdStr);

            try
            {
                token = GetToken();
            }
            catch (Exception x)
            {
            }
        }

        ~CampaniaAusiliDiabetici()
        {

        }

        /// <summary>
        /// Requests a client-credentials token. The URL, the client id and the secret each come
        /// from a regional property, and an empty property keeps the built-in value. Returns
        /// access_token when it is non-empty, null when it is empty, and "" when the body cannot be
        /// parsed or has no access_token key. Callers always prepend "Bearer ", so a failed fetch
        /// sends a header with no token and the service's rejection shows up in that call's
        /// response.
        /// </summary>
        private string GetToken()
        {

            var tokenurl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_urltest_token", "");
            if (string.IsNullOrEmpty(tokenurl))
            {
                tokenurl = "https://auth-sanita.cdp-sanita.soresa.it/auth/realms/prod/protocol/openid-connect/token";
            }

            string Client = "YOUR_CLIENT_ID";
            var tmpclient = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_client_id", "");
            if (!string.IsNullOrEmpty(tmpclient))
            {
                Client = tmpclient;
            }

            string client_secret = "YOUR_CLIENT_SECRET";
            var tmpsecret = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_secret", "");
            if (!string.IsNullOrEmpty(tmpsecret))
            {
                client_secret = tmpsecret;
            }

            var client = new RestClient(tokenurl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            // RestSharp sends AddParameter values on a POST as form fields in the body, which is
            // why the content type is form-urlencoded.
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", Client);
            request.AddParameter("client_secret", client_secret);
            request.AddParameter("grant_type", "client_credentials");

            RestResponse response = client.Execute(request);
            string result = response.Content;

            try
            {
                // Only the URL and the status code are logged, not the credentials or the returned
                // token.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(tokenurl, "CAMPANIA", "Token", ".xml");
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "CAMPANIA", "Token", ".xml");
                // A body that is not a JSON object, or that has no access_token key, throws here
                // and ends at the catch below, which yields "".
                dynamic data = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
                string dataToken = data["access_token"].ToString();
                return dataToken.Length > 0 ? dataToken : null;
            }
            catch (Exception x)
            {
            }

            return "";
        }

        /// <summary>
        /// Builds seven columns whose DataPropertyName values bind to fields of the deserialized
        /// protocols. The column Names are lookup keys for CellFormatting, GridCellClick and
        /// RadioButton1_CheckedChanged, so renaming a column breaks those lookups.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn colonna = new DataGridViewImageColumn();

            colonna = new DataGridViewTextBoxColumn();
            colonna.DataPropertyName = "nome";
            colonna.Name = "Cognome Nome";
            colonna.Width = 240;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            colonna = new DataGridViewTextBoxColumn();
            colonna.DataPropertyName = "idAssistito";
            colonna.Name = "Codice Fiscale";
            colonna.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            colonna = new DataGridViewTextBoxColumn();
            colonna.DataPropertyName = "dataInizioValidita";
            colonna.Name = "Data Apertura";
            colonna.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            colonna = new DataGridViewTextBoxColumn();
            colonna.DataPropertyName = "dataFineValidita";
            colonna.Name = "Data Scadenza";
            colonna.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            colonna = new DataGridViewTextBoxColumn();
            colonna.DataPropertyName = "numProtocollo";
            colonna.Name = "Protocollo";
            colonna.Width = 250;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            // Holds the image set in CellFormatting, and a click on this column opens the plan's
            // PDF.
            colonna = new DataGridViewImageColumn();
            colonna.DataPropertyName = "pdf";
            colonna.Name = "PDF";
            colonna.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            // Shown as a link, and a click on it starts the renewal dialog in GridCellClick.
            colonna = new DataGridViewLinkColumn();
            colonna.DataPropertyName = "rinnovo";
            colonna.Name = "Rinnovo";
            colonna.Width = 150;
            mainFrm.dgvExtractedData.Columns.Add(colonna);

            // The handlers are added with += and never removed, so calling SetGUI twice would
            // attach them twice.
            mainFrm.dgvExtractedData.CellDoubleClick += DgvExtractedData_CellDoubleClick;
            mainFrm.dgvExtractedData.CellFormatting += DgvExtractedData_CellFormatting;
            mainFrm.FormClosed += MainFrm_FormClosed;

            // Hides controls of the shared form that this extraction does not use; the date
            // pickers come back only while radioButton3 is checked.
            mainFrm.dpDataDa.Visible = false;
            mainFrm.dpDataA.Visible = false;
            mainFrm.lblDataDa.Visible = false;
            mainFrm.lblDataA.Visible = false;
            mainFrm.lblVaccino.Visible = false;
            mainFrm.Text = "Piani terapeutici Presidi diabetici";
            mainFrm.chkZoster.Checked = false;
            mainFrm.chkCovid.Checked = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            // The three buttons map to enTipo.ULTIMO, TUTTI and PERIODO in ExtractAndShowData.
            mainFrm.radioButton1.Text = "Ultimo PT";
            mainFrm.radioButton2.Text = "Tutti i PT";
            mainFrm.radioButton3.Text = "Ricerca nel periodo";
            mainFrm.radioButton3.Visible = true;
            mainFrm.radioButton3.CheckedChanged += RadioButton3_CheckedChanged;
            mainFrm.radioButton1.CheckedChanged += RadioButton1_CheckedChanged;


            mainFrm.lblPaz.Text = patient.Cognome + " " + patient.Nome;
            mainFrm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainFrm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            // Text the host form shows when sending reports errors.
            mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";

            mainFrm.chkEstrai.Visible = false;
            mainFrm.lblTotali.Text = "Totale";
            // Send and print buttons are hidden because this extractor only reads and renews
            // plans.
            mainFrm.btnSend.Visible = false;
            mainFrm.btnStampa.Visible = false;

            // Makes the first extraction run automatically as soon as the form appears.
            mainFrm.Shown += MainFrm_Shown;
        }

        /// <summary>
        /// CheckedChanged fires on both checking and unchecking, so the Rinnovo link column is
        /// visible exactly while "Ultimo PT" is selected.
        /// </summary>
        private void RadioButton1_CheckedChanged(object sender, EventArgs e)
        {
            mainFrm.dgvExtractedData.Columns["Rinnovo"].Visible = mainFrm.radioButton1.Checked;
        }

        /// <summary>
        /// Shows the period pickers and their labels only for "Ricerca nel periodo", whose dates
        /// are the only ones ExtractAndShowData forwards.
        /// </summary>
        private void RadioButton3_CheckedChanged(object sender, EventArgs e)
        {
            mainFrm.dpDataDa.Visible = mainFrm.radioButton3.Checked;
            mainFrm.dpDataA.Visible = mainFrm.radioButton3.Checked;
            mainFrm.lblDataDa.Visible = mainFrm.radioButton3.Checked;
            mainFrm.lblDataA.Visible = mainFrm.radioButton3.Checked;
        }

        /// <summary>
        /// Replaces display values per column rather than using the bound data. The name and tax
        /// code shown come from the loaded patient, so GridCellClick, which reads FormattedValue,
        /// sends the patient's own tax code. Every row shows the same PDF image and the same
        /// renewal link text.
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
            if (mainFrm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Rinnovo")
            {
                e.Value = "Rinnova il PT";
            }


        }

        private static System.Data.Common.DbConnection CreateConnection(string _connectionString)
        {
            var factory = System.Data.Common.DbProviderFactories.GetFactory("Npgsql");
            System.Data.Common.DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = _connectionString;

            return connection;
        }

        /// <summary>
        /// Shown fires once, so the automatic extraction happens only on first display.
        /// </summary>
        private void MainFrm_Shown(object sender, EventArgs e)
        {
            mainFrm.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// On close, queues a sync request for the practitioner when sync is enabled.
        /// </summary>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSyncEnabled())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao queueDao = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    queueDao.AddRowForNewSync(practitioner.IdMw);
                }
            }
        }

        private void DgvExtractedData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }


        /// <summary>
        /// Clears the grid's source and the list, picks the query type from the radio buttons, and
        /// binds the returned protocols. radioButton2 is checked before radioButton3, and the
        /// default is ULTIMO. The date pickers' values are forwarded only for PERIODO, otherwise
        /// null.
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();

            // Rebinding after the clear makes the grid show the new list once it is assigned
            // below.
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            enTipo type = enTipo.ULTIMO;
            if (mainFrm.radioButton2.Checked) type = enTipo.TUTTI;
            else
            {
                if (mainFrm.radioButton3.Checked) type = enTipo.PERIODO;
            }

            // The response body is returned whatever the HTTP status.
            string resultJson = ElencoPianiTerapeuticiAusiliDiabetici(practitioner.CodiceFiscale, practitioner.CodiceAsl, patient.CodiceFiscale, type, type == enTipo.PERIODO ? dpDataDa : null, type == enTipo.PERIODO ? dpDataA : null);


            // An empty response, or one without listaProtocolli (a refusal), leaves the list empty,
            // so the grid shows zero plans rather than an error.
            if (!string.IsNullOrEmpty(resultJson))
                list = JsonConvert.DeserializeObject<ElencoResponse>(resultJson, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).listaProtocolli ?? new List<ListaProtocolli>();


            // Sorts so that the plan expiring last comes first. DateTime.Parse uses the current
            // culture, and a null or unparsable dataFineValidita throws here.
            list = list.OrderByDescending(ord => DateTime.Parse(ord.dataFineValidita)).ToList();
            mainFrm.source.DataSource = list;
            // For example, three protocols give "Totale piani: 3 ".
            mainFrm.lblTotali.Text = "Totale piani: " + (list).Count().ToString() + " ";
        }

        /// <summary>
        /// Posts the signed query and returns the raw response body, so decoding and error handling
        /// are left to ExtractAndShowData.
        /// </summary>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, enTipo tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // ServicePointManager is process-wide, so this TLS 1.2 setting also applies to every
            // later connection in the process.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // An empty property falls back to the built-in endpoint, and the view and renew calls
            // follow the same pattern.
            var baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_elenco_ausili_diabetici", "");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = "https://api-sanita.cdp-sanita.soresa.it/ausili-diabetici/v1/elenco";
            }

            var client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());

            // The signature below is computed over Json.NET's compact serialization of this
            // object, whose field order follows the property order here. Each date is converted to
            // UTC with millisecond precision and a Z suffix; for example, local midnight in a
            // UTC+1 zone becomes 23:00:00.000Z of the previous day. Null dates stay null.
            var corpo = new
            {
                idMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                idAssistito = codiceFiscaleAssistito,
                tipo = GetName(tipo),
                dataInizio = dataInizio == null ? null : dataInizio.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                dataFine = dataFine == null ? null : dataFine.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            request.AddJsonBody(corpo);

            // The same property and fallback name are read by all three signed calls, so one
            // certificate signs every request.
            string certificatename = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_certificate", "");
            if (string.IsNullOrEmpty(certificatename))
            {
                certificatename = "campania_prod.pfx";
            }
            // The relative "cert" folder resolves against the process's working directory, not the
            // executable's folder.
            var cert = new X509Certificate2("cert\\" + certificatename, "YOUR_CERTIFICATE_PASSWORD");
            // The UTF-8 bytes of the compact JSON are hashed and signed, and the signature travels
            // base64-encoded in the header.
            var signature = HashAndSign(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(corpo, Formatting.None)), cert);
            request.AddHeader("X-Signature-Payload", Convert.ToBase64String(signature, Base64FormattingOptions.None));

            RestResponse response = client.Execute(request);
            string result = response.Content;
            try
            {
                // Logs the same compact JSON that was signed, along with the status and the full
                // response body.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(corpo, Formatting.None), "CAMPANIA", "ElencoPianiTerapeuticiAusiliDiabetici", ".xml");
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + "\r\n" + response.Content, "CAMPANIA", "ElencoPianiTerapeuticiAusiliDiabetici", ".xml");
            }
            catch (Exception x)
            {
            }
            return result;

        }

        /// <summary>
        /// Gives the exact text the service receives as "tipo"; a value outside the three cases
        /// gives "".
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

        public bool Send()
        {

            return true;
        }

        /// <summary>
        /// The SYNC_Enabled property is parsed as a boolean, and a missing or unparsable value
        /// counts as false. The storage then decides for this practitioner using that default.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (
                MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool enabledByPs;
                if (!bool.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled"), out enabledByPs))
                    enabledByPs = false;

                return storage.IsSyncEnabled(practitioner.IdMw.IdStr, enabledByPs);
            }
        }

        /// <summary>
        /// Returns an empty page and result, so the host's print path has nothing to show for this
        /// extractor.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Column names are compared in lower case. Both branches read the tax code and protocol
        /// number from the current row, not from columnIndex's row.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "pdf" && mainFrm.dgvExtractedData.CurrentRow != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    var cf = mainFrm.dgvExtractedData.CurrentRow.Cells["Codice Fiscale"].FormattedValue.ToString();
                    var num = mainFrm.dgvExtractedData.CurrentRow.Cells["Protocollo"].FormattedValue.ToString();

                    // Returns the decoded PDF bytes, or null when the response carries no pdf
                    // text.
                    var pdfbase64 = VisualizzaPianoTerapeutico(mainFrm.practitioner.CodiceFiscale, cf, num);
                    // A new GUID for each click gives each opened PDF its own temporary file, so
                    // earlier copies are not overwritten.
                    string temppath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    File.WriteAllBytes(temppath, pdfbase64);
                    // The file is handed to Process.Start to be opened.
                    System.Diagnostics.Process.Start(temppath);
                }
                catch (Exception x)
                {

                }
                finally
                {
                    // Restores the cursor whether the view call succeeds or fails.
                    Cursor.Current = Cursors.Default;
                }
            }

            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "rinnovo" && mainFrm.dgvExtractedData.CurrentRow != null)
            {
                // The answer is sent to the service as typed. The prompt asks for a multiple of
                // 30, but only an empty answer is filtered here.
                string days = Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.ShowInputBox("Giorni di rinnovo (multiplo di 30):", "Rinnova", MessageBoxButtons.OKCancel, "30", "");

                if (!string.IsNullOrEmpty(days))
                {
                    var cf = mainFrm.dgvExtractedData.CurrentRow.Cells["Codice Fiscale"].FormattedValue.ToString();
                    var num = mainFrm.dgvExtractedData.CurrentRow.Cells["Protocollo"].FormattedValue.ToString();
                    
                    // Nothing is sent unless the user confirms with Yes.
                    if (Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("ATTENZIONE - per il paziente " + cf + " stai per inviare il rinnovo del Piano Terapeutico n° " + num + " per la durata di " + days + " giorni. \r\nVuoi procedere con l'invio a Sinfonia?", "Rinnova", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
                    {
                        try
                        {
                            if (RinnovaPianoTerapeutico(mainFrm.practitioner.CodiceFiscale, cf, num, days))
                            {
                                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Rinnovo del piano terapeutico avvenuto con successo");
                                // Reloads with the current radio selection, and ExtractAndShowData
                                // ignores the null dates unless PERIODO is selected.
                                ExtractAndShowData(null, null, true);
                            }
                        }
                        catch (Exception x)
                        {
                            // Shows the service's debugMessage when the response had an apierror,
                            // otherwise the generic failure text.
                            Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(x.Message.ToString(), "Rinnovo piano", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only on HTTP 200 and throws on every other status, so callers never see
        /// false. A body containing "apierror" is parsed into Failure, and its debugMessage becomes
        /// the exception message.
        /// </summary>
        private bool RinnovaPianoTerapeutico(string codiceFiscaleMedico, string codiceFiscalePaziente, string numeroProtocollo, string giorni)
        {
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            var baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_rinnova_ausili_diabetici", "");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = "https://api-sanita.cdp-sanita.soresa.it/ausili-diabetici/v1/rinnovoPtDiabete";
            }

            var client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            // A new token is requested for every renewal.
            request.AddHeader("Authorization", "Bearer " + GetToken());

            // giorni is a string, so it is serialized as a JSON string, not a number.
            var corpo = new
            {
                idMedico = codiceFiscaleMedico,
                idAssistito = codiceFiscalePaziente,
                numProtocollo = numeroProtocollo,
                giorni = giorni,
            };
            request.AddJsonBody(corpo);

            string certificatename = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_certificate", "");
            if (string.IsNullOrEmpty(certificatename))
            {
                certificatename = "campania_prod.pfx";
            }

            var cert = new X509Certificate2("cert\\" + certificatename, "YOUR_CERTIFICATE_PASSWORD");         

            // Serialized once, so the logged text is the exact text that was signed.
            var jsonCorpo =  JsonConvert.SerializeObject(corpo, Formatting.None);
             var signature = HashAndSign(System.Text.Encoding.UTF8.GetBytes(jsonCorpo), cert);
            request.AddHeader("X-Signature-Payload", Convert.ToBase64String(signature, Base64FormattingOptions.None));

            RestResponse response = client.Execute(request);
            string risultato = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(jsonCorpo, "CAMPANIA", "RinnovaPianoTerapeutico_Diabetici", ".xml");
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + "\r\n" + response.Content, "CAMPANIA", "RinnovaPianoTerapeutico_Diabetici", ".xml");
            }
            catch (Exception x)
            {
            }

            // Any status other than 200, including other 2xx codes, goes to the error branch.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return true;
            }
            else
            {
                // A null Content would throw here as well, and GridCellClick reports that like any
                // other error.
                if (risultato.Contains("apierror"))
                {
                    var errore = JsonConvert.DeserializeObject<Failure>(risultato, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    throw new Exception(errore.apierror.debugMessage);
                }
                else
                    throw new Exception("Invio non riuscito!");
            }
        }

        /// <summary>
        /// Asks for one plan's document and decodes it from base64. The check is a plain substring
        /// test on the whole body, and parsing then needs a top-level pdf field holding base64
        /// text. The method returns null when the body is null or lacks "pdf".
        /// </summary>
        private byte[] VisualizzaPianoTerapeutico(string codiceFiscaleMedico, string codiceFiscalePaziente, string numeroProtocollo)
        {
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Extra or null fields in the response are ignored during parsing.
            var jsonConfig = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            var baseUrl = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_url_visualizza_ausili_diabetici", "");
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = "https://api-sanita.cdp-sanita.soresa.it/ausili-diabetici/v1/visualizzazione";
            }

            var client = new RestClient(baseUrl);
            RestRequest request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());

            var corpo = new
            {
                idMedico = codiceFiscaleMedico,
                idAssistito = codiceFiscalePaziente,
                numProtocollo = numeroProtocollo
            };
            request.AddJsonBody(corpo);

            string certificatename = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_certificate", "");
            if (string.IsNullOrEmpty(certificatename))
            {
                certificatename = "campania_prod.pfx";
            }

            var cert = new X509Certificate2("cert\\" + certificatename, "YOUR_CERTIFICATE_PASSWORD");

            var jsonCorpo  = JsonConvert.SerializeObject(corpo, Formatting.None);
            var signature = HashAndSign(System.Text.Encoding.UTF8.GetBytes(jsonCorpo), cert);
            request.AddHeader("X-Signature-Payload", Convert.ToBase64String(signature, Base64FormattingOptions.None));

            RestResponse response = client.Execute(request);
            string risultato = response.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(jsonCorpo, "CAMPANIA", "VisualizzaPianoTerapeutico_Diabetici", ".xml");
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + "\r\n" + response.Content, "CAMPANIA", "VisualizzaPianoTerapeutico_Diabetici", ".xml");
            }
            catch (Exception x)
            {
            }

            if (risultato != null && risultato.Contains("pdf"))
            {
                dynamic data = JsonConvert.DeserializeObject(risultato, jsonConfig);
                // Invalid base64 throws a FormatException, which GridCellClick absorbs.
                byte[] info = Convert.FromBase64String(data.pdf.Value);
                return info;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Hashes the data with SHA-256 and signs the hash with the certificate's RSA private key.
        /// SignHash on RSACryptoServiceProvider uses PKCS#1 v1.5 padding.
        /// </summary>
        public byte[] HashAndSign(byte[] data, X509Certificate2 cert)
        {
            var rsa = (RSACryptoServiceProvider)cert.PrivateKey;
            // A certificate loaded without a private key gives a null PrivateKey, so the request
            // is never sent.
            if (rsa == null)
            {
                throw new Exception("No valid cert was found");
            }

            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(data);

            // SignHash needs the hash algorithm's OID rather than its name, so MapNameToOID
            // supplies it.
            return rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Tells the host that this extractor works on one patient, the one loaded in Init.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool errors)
        {
        }
    }
}
