/*
 * Lists one patient's therapy-plan documents from a remote REST service inside the shared
 * extractor form, and lets the operator open a document or hide it. Init loads the operator and
 * the patient, and it must run before SetGUI, which builds the grid columns, wires the form events
 * and starts extraction as soon as the form is shown. ExtractAndShowData turns the radio buttons
 * into a filter, posts the search through ElencoPianiTerapeuticiAusiliDiabetici and binds the
 * sorted result. GridCellClick sends link clicks to DownloadDocument and image clicks to
 * SetDocumentVisibility. Every service call first gets a fresh OAuth token from GetAccessToken and
 * signs its JSON body through SignWithCertificate.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Utility;
using ExtractionEnums;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility;
using Formatting = Newtonsoft.Json.Formatting;

namespace TherapyPlanDocuments
{
    /// <summary>
    /// Each extractor instance keeps its own state: the form, operator and patient set in Init are
    /// read by every later handler, and protocols holds the list now bound to the grid.
    /// </summary>
    internal class ProtocolExtractor : IExtractor
    {
        IPatientAdapter<IPaziente> patientAdapter;
        frmExtractor mainForm;
        IUser currentUser;
        IPaziente patient;
        /// <summary>
        /// Each extraction replaces this list rather than changing it, and the grid's binding
        /// source is pointed at the newest instance.
        /// </summary>
        List<ListaProtocolli> protocols = new List<ListaProtocolli>();
        string accessToken = "";
        DBConnectionParams dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        bool flag = false;

        /// <summary>
        /// Must run before SetGUI and any handler, since they all read mainForm, currentUser and
        /// patient. The patient is loaded by the id the form carries, and a failed token request is
        /// swallowed so the form still opens.
        /// </summary>
        public void Init(IUser user, frmExtractor form)
        {
            mainForm = form;
            // Inizialization of database adapter with the correct parameters needed to connect to MilleDB.
            patientAdapter = new PazienteAdapter(mainForm._connectionParams);
            // Variable containing user (operator) information as set in MilleWin.
            currentUser = user;
            // Variable containing patient information as set in MilleWin.
            patient = patientAdapter.GetPatientFromId(mainForm.idPatient.IdStr);
            try
            {
                accessToken = GetAccessToken();
            }
            catch (Exception ex) { }

        }

        ~ProtocolExtractor()
        {
        }

        /// <summary>
        /// Posts form-encoded credentials to the oauth2/token path of the configured endpoint and
        /// returns the access_token field of the JSON reply. The endpoint, client id and key come
        /// from properties, and each one falls back to a built-in value when empty; the key falls
        /// back to an empty string.
        /// </summary>
        private string GetAccessToken()
        {
            string endPointTest = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_EP_TEST, "");
            // An empty or missing endpoint property falls back to the built-in test host; every
            // service method below repeats this fallback.
            if (string.IsNullOrEmpty(endPointTest))
            {
                endPointTest = "https://services-test.example";
            }
            string as_id = "<client-id>";
            string idAsSostituito = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_ID_AS_TEST_SOSTITUTO, "");
            if (!string.IsNullOrEmpty(idAsSostituito))
            {
                as_id = idAsSostituito;
            }

            string as_key = string.Empty;
            string as_keySostituito = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_KEY_AS_TEST_SOSTITUTO, "");

            if (!string.IsNullOrEmpty(as_keySostituito))
            {
                as_key = as_keySostituito;
            }

            RestSharp.RestClient client = new RestSharp.RestClient(endPointTest);
            RestSharp.RestRequest request = new RestSharp.RestRequest("oauth2/token") { Method = RestSharp.Method.Post };
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddHeader("Accept-Encoding", "gzip, deflate, br");
            request.AddParameter("grant_type", as_id, true);
            request.AddParameter("client_secret", as_key, true);
            request.AddParameter("issuer", "<issuer-id>", true);

            // RestSharp's Execute reports transport failures in the response instead of throwing,
            // so a failed call still reaches the parse below, which then ends in the catch.
            RestSharp.RestResponse responseFinale = client.Execute(request);
            string content = responseFinale.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(endPointTest, "oauth2/token", "POST", endPointTest, false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(responseFinale.StatusCode.ToString(), "oauth2/token", "POST", endPointTest, false);
                // Any exception here is swallowed, for example when the body is not JSON or has no
                // access_token key.
                string token = JsonConvert.DeserializeObject<Dictionary<string, object>>(content)["access_token"].ToString();
                // An empty token string becomes null; callers append the result to "Bearer ", so
                // null and "" both give the bare "Bearer " header value.
                return token.Length > 0 ? token : null;
            }
            catch (Exception ex) { }
            // Reached only when parsing or logging threw.
            return "";
        }

        /// <summary>
        /// Requires Init first, because it reads patient for the label and attaches handlers to
        /// mainForm. Later code finds columns by Name, so renaming Pat, Date, FileName, Img or See
        /// Doc must be matched in OnGridCellFormatting and GridCellClick.
        /// </summary>
        public void SetGUI()
        {
            // Defining datagrid columns. 
            DataGridViewColumn col = new DataGridViewImageColumn();
            col = new DataGridViewTextBoxColumn();
            // Bound to FileName, but OnGridCellFormatting replaces the shown value with the
            // patient's name.
            col.DataPropertyName = "FileName";
            col.Name = "Pat";
            col.Width = 240;
            mainForm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "Date";
            col.Name = "Date";
            col.Width = 120;
            mainForm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "tipi";
            col.Name = "Tipi";
            col.Width = 120;
            mainForm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "dataInizioValidita";
            col.Name = "Data";
            col.Width = 120;
            mainForm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "FileName";
            col.Name = "FileName";
            col.Width = 250;
            mainForm.dgvExtractedData.Columns.Add(col);

            // Every cell in this column shows the same image, set in OnGridCellFormatting;
            // clicking it starts the hide-document flow in GridCellClick.
            col = new DataGridViewImageColumn();
            col.DataPropertyName = "dataAbilitato";
            col.Name = "Img";
            col.Width = 50;
            mainForm.dgvExtractedData.Columns.Add(col);

            // Bound to Date only so the link column has a value; formatting replaces it with fixed
            // link text.
            col = new DataGridViewLinkColumn();
            col.DataPropertyName = "Date";
            col.Name = "See Doc";
            col.Width = 150;
            mainForm.dgvExtractedData.Columns.Add(col);

            #region ColumnsDefiniton
            // Double click event handling
            mainForm.dgvExtractedData.CellDoubleClick += new DataGridViewCellEventHandler(OnGridCellDoubleClick);
            // Columns formatting event handling
            mainForm.dgvExtractedData.CellFormatting += new DataGridViewCellFormattingEventHandler(OnGridCellFormatting);
            // Closing form events handling
            mainForm.FormClosed += new FormClosedEventHandler(OnFormClosed);
            #endregion

            #region AddedControls
            // Defining controls for ther research period
            mainForm.dpDataDa.Visible = false;
            mainForm.dpDataA.Visible = false;
            mainForm.lDataDa.Visible = false;
            mainForm.lblAl.Visible = false;
            mainForm.lblVaccino.Visible = false;
            #endregion

            #region PreparevVisibleControls
            // The form title
            mainForm.Text = "Elenco documenti ASM";

            mainForm.chkZoster.Checked = false;
            mainForm.chkCovid.Checked = false;

            // Hiding unused checkboxes
            mainForm.chkZoster.Visible = false;
            mainForm.chkCovid.Visible = false;
            mainForm.chkInfluenza.Visible = false;
            mainForm.chkPneumo.Visible = false;

            // Some form settings...
            mainForm.radioButton1.Text = "Tutti";
            mainForm.radioButton2.Text = "Attivi";

            mainForm.radioButton3.Text = "Scaduti";
            mainForm.radioButton3.Visible = true;
            // Selecting Scaduti shows the period pickers, whose values ExtractAndShowData sends as
            // the search range.
            mainForm.radioButton3.CheckedChanged += new EventHandler(OnExpiredCheckedChanged);
            // The Img column is visible only while Tutti is selected.
            mainForm.radioButton1.CheckedChanged += new EventHandler(OnAllCheckedChanged);

            mainForm.lblPaz.Text = patient.Cognome + ' ' + patient.Nome;
            mainForm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainForm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            mainForm.msgError = "Nessuna documentazione disponibile";

            // Extraction is performed automatically: Icon, checkbox and send but are hidden.
            mainForm.chkEstrai.Visible = false;
            mainForm.lblTotali.Text = "...";
            mainForm.btnSend.Visible = false;
            mainForm.btnStampa.Visible = false;
            #endregion

            // Extraction runs as soon as the form is first displayed, through the form's own
            // extract button handler.
            mainForm.Shown += new EventHandler(OnFormShown);
        }


        /// <summary>
        /// Fires on both checking and unchecking, so the column hides again when another filter is
        /// chosen.
        /// </summary>
        private void OnAllCheckedChanged(object sender, EventArgs e)
        {
            mainForm.dgvExtractedData.Columns["Img"].Visible = mainForm.radioButton1.Checked;
        }


        /// <summary>
        /// The date pickers and their labels are visible only while Scaduti is checked.
        /// </summary>
        private void OnExpiredCheckedChanged(object sender, EventArgs e)
        {
            mainForm.dpDataDa.Visible = mainForm.radioButton3.Checked;
            mainForm.dpDataA.Visible = mainForm.radioButton3.Checked;
            mainForm.lDataDa.Visible = mainForm.radioButton3.Checked;
            mainForm.lblAl.Visible = mainForm.radioButton3.Checked;
        }

        private void OnGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Columns are matched by Name, not by bound property; the FileName column is bound to
            // FileName, and cells read as "FileName" elsewhere take that value.
            if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Img")
            {
                // Every row gets the same image, whatever its data.
                e.Value = mainForm.imageList1.Images[12];
            }
            if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == "Pat")
            {
                e.Value = patient.Cognome + " " + patient.Nome;
            }
            if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == "CF")
            {
                e.Value = patient.CodiceFiscale;
            }
            if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == "See Doc")
            {
                e.Value = "Visualizza documento";
            }
        }
        /// <summary>
        /// Creates an SqlClient connection through the provider factory registered under that
        /// invariant name and sets its connection string; the connection is not opened.
        /// </summary>
        private static DbConnection CreateConnection(string connectionString)
        {
            DbConnection result = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
            result.ConnectionString = connectionString;
            return result;
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            mainForm.btnEstrai_Click(null, null);
        }


        /// <summary>
        /// Queues a sync row for the operator on close only when IsSyncEnabled agrees; a new DAO
        /// with freshly read connection parameters is created and disposed each time.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSyncEnabled())
            {
                // Add new row to be processed to the table of rows to be processed.
                using (SyncQueueDao dao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    dao.AddRowForNewSync(currentUser.IdMw);
                }
            }
        }


        private void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {

        }


        /// <summary>
        /// Clears the grid and the earlier results, picks the filter from the radio buttons (Tutti
        /// unless Attivi or Scaduti is checked), runs the search and binds the list sorted by
        /// dataFineValidita, latest first. dateFrom and dateTo are sent only for Scaduti; for
        /// example, with Attivi checked the request carries tipo "validi" and no dates, whatever
        /// the pickers hold.
        /// </summary>
        public void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo, bool forSempreChecked = true)
        {
            // Preparation for recall
            mainForm.source.Clear();
            // Re-enables change notification on the shared binding source so the new data is
            // shown.
            mainForm.source.ResumeBinding();

            protocols.Clear();
            mainForm.dgvExtractedData.DataSource = mainForm.source;
            // Setting the search period.

            ProtocolFilter filter = ProtocolFilter.Tutto;
            if (mainForm.radioButton2.Checked)
            {
                filter = ProtocolFilter.Validi;
            }
            else if (mainForm.radioButton3.Checked)
            {
                filter = ProtocolFilter.Scaduti;
            }

            // currentUser must implement IPdsUser, or this cast throws InvalidCastException and
            // the extraction stops.
            string codiceFiscaleMedico = ((IPdsUser)currentUser).CodiceFiscale;
            string codiceAsl = ((IPdsUser)currentUser).CodiceAsl;
            string codiceFiscaleAssistito = patient.CodiceFiscale;
            DateTime? dataInizio = filter == ProtocolFilter.Scaduti ? dateFrom : null;
            DateTime? dataFine = filter == ProtocolFilter.Scaduti ? dateTo : null;

            // An empty reply leaves protocols as the list cleared above, so the grid shows zero
            // records.
            string listaProtocolloJson = ElencoPianiTerapeuticiAusiliDiabetici(codiceFiscaleMedico, codiceAsl, codiceFiscaleAssistito, filter, dataInizio, dataFine);

            if (!string.IsNullOrEmpty(listaProtocolloJson))
            {
                // Null values in the response are ignored while binding; if the body has no
                // listaProtocolli, protocols becomes an empty list.
                protocols = JsonConvert.DeserializeObject<ElencoResponse>(listaProtocolloJson, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })?.listaProtocolli ?? new List<ListaProtocolli>();
            }
            // OrderByDescending with ToList builds a new list, and the binding source below
            // receives that sorted instance.
            protocols = protocols.OrderByDescending(ord => ord.dataFineValidita).ToList();
            mainForm.source.DataSource = protocols;
            // The count is taken after deserializing; for example, three protocols give "Totali: 3
            // records".
            mainForm.lblTotali.Text = "Totali: " + protocols.Count().ToString() + " records";
        }

        /// <summary>
        /// Posts the search to fsr-vaccinazioni/vigore and returns the raw response body without
        /// checking the status code. The body carries the doctor's and patient's fiscal codes, the
        /// ASL code, the filter name and optional UTC timestamps, and it is signed with the
        /// configured certificate.
        /// </summary>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolFilter tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // Sets the allowed TLS versions for the whole process before each call, so it also
            // applies to every other ServicePointManager connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            string endoPointTest = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_EP_TEST, "");
            if (string.IsNullOrEmpty(endoPointTest))
            {
                endoPointTest = "https://services-test.example";
            }
            RestSharp.RestClient client = new RestSharp.RestClient(endoPointTest);
            RestSharp.RestRequest request = new RestSharp.RestRequest("fsr-vaccinazioni/vigore") { Method = RestSharp.Method.Post };
            request.AddHeader("Content-Type", "application/json");
            // A new token is requested on every call; when that fails, the header is just "Bearer
            // ".
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());

            // Dates are converted to UTC and written with milliseconds and a Z suffix; for
            // example, local midnight in a UTC+1 zone becomes the previous day at 23:00:00.000Z.
            // Null dates stay null.
            var requestBody = new
            {
                codMedico = codicefiscaleMedico,
                codAsl = codiceAsl,
                codFiscaleAssistito = codiceFiscaleAssistito,
                tipo = GetFilterName(tipo),
                dataInizio = dataInizio.HasValue ? dataInizio.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : null,
                dataFine = dataFine.HasValue ? dataFine.Value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") : null,
            };
            request.AddJsonBody(requestBody);

            // The certificate path is relative to the application base directory and has a default
            // when the property is empty; the password property defaults to an empty string.
            string certificatedefault = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_CERT, "");
            if (string.IsNullOrEmpty(certificatedefault))
            {
                certificatedefault = "\\LodPortaleMille\\certificate.pfx";
            }

            var certificate = new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + certificatedefault, (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, "certificate_password", ""));
            // The signature covers Newtonsoft's compact serialization of the same anonymous
            // object, made apart from the body AddJsonBody writes, and it is sent Base64-encoded
            // in X-JWS-Signature.
            var bodyByte = SignWithCertificate(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(requestBody, Formatting.None)), certificate);
            request.AddHeader("X-JWS-Signature", Convert.ToBase64String(bodyByte));

            var response = client.Execute(request);
            string content = response.Content;
            // Logging errors are swallowed, so they never stop the content from being returned.
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(requestBody, Formatting.None), "fsr-vaccinazioni/vigore", "POST", endoPointTest, false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " - " + response.Content, "fsr-vaccinazioni/vigore", "POST", endoPointTest, false);
            }
            catch (Exception ex) { }
            return content;
        }

        /// <summary>
        /// Restituisce il nome del filtro di ricerca usato dal servizio.
        /// </summary>
        public static string GetFilterName(ProtocolFilter enRicerca)
        {
            // Any enum value outside the three cases maps to an empty string, which is then sent
            // as tipo.
            switch (enRicerca)
            {
                case ProtocolFilter.Tutto:
                    return "tutto";
                case ProtocolFilter.Validi:
                    return "validi";
                case ProtocolFilter.Scaduti:
                    return "scaduti";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Does no work and always returns true.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Checks parameter controlling if sync must be performed, allowing for its cancellation.
        /// </summary>
        private bool IsSyncEnabled()
        {
            // The nation-level property lodSincroAutomaticaAllaChiusura is parsed as a boolean,
            // false when missing or unparsable, and passed with the operator id to the storage
            // check, which gives the final answer.
            using (MilleDbStorage milleDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "lodSincroAutomaticaAllaChiusura"), out var result))
                {
                    result = false;
                }

                return milleDbStorage.IsSyncEnabled(currentUser.IdMw.IdStr, result);
            }
        }

        /// <summary>
        /// Printing produces nothing: htmlPage and the return value are both empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Handles clicks on the document link column and the image column of the current row,
        /// comparing column names in lower case. Both actions read the row's Date and FileName
        /// cells as formatted text, so the service receives what the grid shows rather than the
        /// bound values.
        /// </summary>
        public void GridCellClick(int column)
        {
            // The document link is clicked...
            if (mainForm.dgvExtractedData.Columns[column].Name.ToLower() == "see doc" && mainForm.dgvExtractedData.CurrentRow != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    string dataDocumento = mainForm.dgvExtractedData.CurrentRow.Cells["Date"].FormattedValue.ToString();
                    string fileName = mainForm.dgvExtractedData.CurrentRow.Cells["FileName"].FormattedValue.ToString();

                    // ..and call the service to show document 
                    byte[] filedata = DownloadDocument(patient.CodiceFiscale, dataDocumento, fileName);
                    // A new GUID name for each open means a file still open in a viewer from an
                    // earlier click is never overwritten.
                    string path = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    File.WriteAllBytes(path, filedata);
                    // Process.Start on a file path opens it with the system's default handler for
                    // .pdf.
                    Process.Start(path);
                }
                catch (Exception exc)
                {
                    // Probably no document found...
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }

            }
            if (mainForm.dgvExtractedData.Columns[column].Name.ToLower() == "img" && mainForm.dgvExtractedData.CurrentRow != null)
            {
                string nota = TopMostMessageBox.ShowInputBox("Inserire la nota di disabilitazione del documento", "Conferma",
            MessageBoxButtons.OKCancel, "Question", "", -1, true, "", false);
                // Cancel or an empty note stops here, so a note is required to hide a document.
                if (!string.IsNullOrEmpty(nota))
                {
                    string dataDocumento = mainForm.dgvExtractedData.CurrentRow.Cells["Date"].FormattedValue.ToString();
                    string fileName = mainForm.dgvExtractedData.CurrentRow.Cells["FileName"].FormattedValue.ToString();
                    if (TopMostMessageBox.Show("Si sta rendendo invisibile il seguente documento:\n\nDel: " + dataDocumento + "\nFile: " + fileName + "\n\nNota: " + nota + "\n\nConfermare?", "Rendi invisibile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            // SetDocumentVisibility either returns true or throws, so any failure
                            // reaches the catch and shows as an error box.
                            if (SetDocumentVisibility(patient.CodiceFiscale, dataDocumento, fileName, nota))
                            {
                                TopMostMessageBox.Show("Documento reso non visibile");
                                // Reloads with no dates, so if Scaduti is selected the search runs
                                // again without a period.
                                ExtractAndShowData(null, null, true);

                            }

                        }
                        catch (Exception exc)
                        {
                            TopMostMessageBox.Show(exc.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts the patient code, document date, file name and the reason for hiding to
        /// fsr-pat/documento/visibilita, signed like the search request. Returns true only on HTTP
        /// 200; otherwise it throws with the service's apierror.debugMessage when the body has one,
        /// or with a generic message.
        /// </summary>
        private bool SetDocumentVisibility(string codiceFiscale, string dataDocumento, string nomeFile, string nota)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            string endoPointTest = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_EP_TEST, "");
            if (string.IsNullOrEmpty(endoPointTest))
            {
                endoPointTest = "https://services-test.example";
            }
            RestSharp.RestClient client = new RestSharp.RestClient(endoPointTest);
            RestSharp.RestRequest request = new RestSharp.RestRequest("fsr-pat/documento/visibilita") { Method = RestSharp.Method.Post };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());
            var requestBody = new
            {
                codFiscaleAssistito = codiceFiscale,
                dataDocumento = dataDocumento,
                nomeFile = nomeFile,
                motivazioneOscuramento = nota,
            };
            request.AddJsonBody(requestBody);

            string certificatedefault = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_CERT, "");
            if (string.IsNullOrEmpty(certificatedefault))
            {
                certificatedefault = "\\LodPortaleMille\\certificate.pfx";
            }

            var certificate = new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + certificatedefault, (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, "certificate_password", ""));
            string requestJson = JsonConvert.SerializeObject(requestBody, Formatting.None);
            var bodyByte = SignWithCertificate(Encoding.UTF8.GetBytes(requestJson), certificate);
            request.AddHeader("X-JWS-Signature", Convert.ToBase64String(bodyByte));

            var responseTest = client.Execute(request);
            string content = responseTest.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(requestJson, "fsr-pat/documento/visibilita", "POST", endoPointTest, false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(responseTest.StatusCode.ToString() + " - " + responseTest.Content, "fsr-pat/documento/visibilita", "POST", endoPointTest, false);
            }
            catch (Exception ex) { }
            if (responseTest.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }
            // A body that contains apierror but does not deserialize as Failure makes the
            // deserializer throw instead.
            if (!(content == null) && content.Contains("apierror"))
            {
                throw new Exception(JsonConvert.DeserializeObject<Failure>(content, jsonSerializerSettings).apierror.debugMessage);
            }
            throw new Exception("C'è stato un problema durante l' abilitazione/disabilitazione del documento");

        }

        /// <summary>
        /// Posts the same identifying fields to fsr-pat/download and returns bytes decoded from the
        /// Base64 string in apierror.details when the body contains apierror; any other reply gives
        /// null.
        /// </summary>
        private byte[] DownloadDocument(string codiceFiscale, string dataDocumento, string nomeFile)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            string endoPointTest = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_COSMO_EP_TEST, "");
            if (string.IsNullOrEmpty(endoPointTest))
            {
                endoPointTest = "https://services-test.example";
            }
            RestSharp.RestClient client = new RestSharp.RestClient(endoPointTest);
            RestSharp.RestRequest request = new RestSharp.RestRequest("fsr-pat/download") { Method = RestSharp.Method.Post };
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetAccessToken());
            var requestBody = new
            {
                codFiscaleAssistito = codiceFiscale,
                dataDocumento = dataDocumento,
                nomeFile = nomeFile,
            };
            request.AddJsonBody(requestBody);

            string certificatedefault = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, Constants.PROPERTIES_CERT, "");
            if (string.IsNullOrEmpty(certificatedefault))
            {
                certificatedefault = "\\LodPortaleMille\\certificate.pfx";
            }

            var certificate = new X509Certificate2(AppDomain.CurrentDomain.BaseDirectory + certificatedefault, (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(Constants.PROPERTIES_SECTION, "certificate_password", ""));
            string requestJson = JsonConvert.SerializeObject(requestBody, Formatting.None);
            var bodyByte = SignWithCertificate(Encoding.UTF8.GetBytes(requestJson), certificate);
            request.AddHeader("X-JWS-Signature", Convert.ToBase64String(bodyByte));

            var responseTest = client.Execute(request);
            string content = responseTest.Content;
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(requestJson, "fsr-pat/download", "POST", endoPointTest, false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(responseTest.StatusCode.ToString() + " - " + responseTest.Content, "fsr-pat/download", "POST", endoPointTest, false);
            }
            catch (Exception ex) { }
            if (content != null && content.Contains("apierror"))
            {
                dynamic msg = JsonConvert.DeserializeObject(content, jsonSerializerSettings);
                // A details value that is not valid Base64 throws FormatException to the caller.
                return (byte[])Convert.FromBase64String(msg.apierror.details);
            }
            return null;
        }

        /// <summary>
        /// Metodo utile al calcolo della firma di sicurezza associata alla richiesta
        /// </summary>
        public byte[] SignWithCertificate(byte[] data, X509Certificate2 certificate)
        {
            // Hashes the data with SHA-256 and signs the hash with the certificate's RSA private
            // key, which RSACryptoServiceProvider does with PKCS#1 v1.5 padding. The cast throws
            // if the key is another RSA type, and a certificate without a private key gives null
            // and the explicit exception below.
            RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)certificate.PrivateKey;
            if (privateKey == null)
            {
                throw new Exception("Private Key is null.");
            }

            SHA256Managed shA256Managed = new SHA256Managed();
            byte[] hash = shA256Managed.ComputeHash(data);
            return privateKey.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
        }        

        /// <summary>
        /// Tells the host that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Not implemented
        /// </summary>
        public void PostSend(bool success)
        {

        }
    }
}
