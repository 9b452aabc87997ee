/*
 * Shows one patient's therapeutic plans for aids and diabetic supplies in the shared extractor
 * form. It fetches the plans from a remote REST service and lets the user open a plan as a PDF or
 * transfer it to another health authority. Init must run before SetGUI, because SetGUI reads the
 * patient and form that Init stores; once the form is shown, its Shown event starts the first
 * extraction. The list, PDF and transfer requests share one pattern: read the URL from regional
 * configuration with a fallback, fetch a bearer token, sign the compact JSON body with a
 * certificate's RSA key, POST it, and log the request and response. Grid cells are found by the
 * "col." column names set in SetGUI, so renaming a column there needs matching edits in the
 * formatting and click handlers.
 */
namespace PatientExtraction
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows.Forms;
    using Beans;
    using DAO;
    using DAO.Millewin;
    using global::MilleBridge;
    using global::MilleBridge.Adapter;
    using global::MilleBridge.Adapter.Interface;
    using global::MilleBridge.QueueAdapter;
    using MilleExtractor;
    using Newtonsoft.Json;
    using RestSharp;
    using Utility;

    class ProtocolExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Loads the patient record by id in Init; it is built with the form's connection
        /// parameters.
        /// </summary>
        IPatientAdapter<IPaziente> patientAdapter;
        frmExtractor form;
        IUser user;
        /// <summary>
        /// The patient whose plans are listed. SetGUI, the cell formatter and ExtractAndShowData
        /// all dereference it, so Init must have set it first.
        /// </summary>
        IPaziente patient;
        /// <summary>
        /// Plans currently bound to the grid. ExtractAndShowData replaces this list on every
        /// extraction and sorts it by end of validity, newest first.
        /// </summary>
        List<ListaProtocolli> protocols;
        /// <summary>
        /// Set once in Init and left null if fetching the token throws. The request methods call
        /// GetAccessToken again for each call rather than reading this field.
        /// </summary>
        string accessToken;
        DBConnectionParams connectionParams;

        public ProtocolExtractor()
        {
            // Starts empty so that ExtractAndShowData can call Clear before any data has arrived.
            protocols = new List<ListaProtocolli>();
            connectionParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
        }

        public void Init(IUser currentUser, frmExtractor extractorForm)
        {
            // The form is stored before the adapter is built, because the adapter's connection
            // parameters and the patient id are both read from it.
            form = extractorForm;
            patientAdapter = new PazienteAdapter(form._connectionParams);
            user = currentUser;
            patient = patientAdapter.GetPatientFromId(form.idPatient.IdStr);
            // Any failure while fetching the token is swallowed, so Init always completes and
            // accessToken keeps its default null.
            try
            {
                accessToken = GetAccessToken();
            }
            catch (Exception)
            {
            }
        }

        ~ProtocolExtractor()
        {
        }

        /// <summary>
        /// Gets an OAuth2 token with the resource-owner password grant. It returns the token when
        /// it is non-empty, null when the service returns an empty token, and an empty string when
        /// logging, JSON parsing or the "access_token" lookup throws.
        /// </summary>
        string GetAccessToken()
        {
            // Each setting falls back to a built-in value only when the configured one is null or
            // empty. A blank entry therefore behaves the same as a missing one.
            string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("downloadTokenURL", "PIANI_TERAPEUTICI_PROD", "");
            if (string.IsNullOrEmpty(url))
            {
                url = "https://auth.health-services.example";
            }

            string userName = "TOKEN_USER_PLACEHOLDER";
            string configuredUser = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("downloadTokenUser", "PIANI_TERAPEUTICI_PROD", "");
            if (!string.IsNullOrEmpty(configuredUser))
            {
                userName = configuredUser;
            }

            string password = "TOKEN_PASSWORD_PLACEHOLDER";
            string configuredPassword = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("downloadTokenPwd", "PIANI_TERAPEUTICI_PROD", "");
            if (!string.IsNullOrEmpty(configuredPassword))
            {
                password = configuredPassword;
            }

            RestClient client = new RestClient(url);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            // The true flag encodes the values, so credentials with reserved characters such as
            // '&' or '=' reach the form-urlencoded body intact.
            request.AddParameter("username", userName, true);
            request.AddParameter("password", password, true);
            request.AddParameter("grant_type", "password", true);
            // No status check is done here. An error response reaches the parse below and ends in
            // the catch, which yields an empty string.
            var response = client.Execute(request);
            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "POST", "GET TOKEN", "OK", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString(), "POST", "GET TOKEN", "OK", false);

                // Parses the body as a generic dictionary, so only the "access_token" key matters.
                // A missing key throws KeyNotFoundException and null content throws, and the catch
                // handles both.
                string token = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(content)["access_token"].ToString();
                return token.Length > 0 ? token : null;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Builds the grid columns and adapts the shared extractor form to this plan view.
        /// DataPropertyName must match the property names of ListaProtocolli for binding to fill
        /// the cells, and the "col." names are the keys the handlers below look up.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn column;

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "denominazione";
            column.Name = "col.Piano Terapeutico";
            column.Width = 240;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "dataInizioValidita";
            column.Name = "col.Data inizio";
            column.Width = 120;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "dataFineValidita";
            column.Name = "col.Data fine";
            column.Width = 120;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "dataRedazione";
            column.Name = "col.Data redazione";
            column.Width = 120;
            form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "redattore";
            column.Name = "col.Redattore";
            column.Width = 250;
            form.dgvExtractedData.Columns.Add(column);

            // The image column is bound to "piano", but OnGridCellFormatting replaces every value
            // in it with a fixed icon. A click on it downloads the PDF in GridCellClick.
            column = new DataGridViewImageColumn();
            column.DataPropertyName = "piano";
            column.Name = "col.link";
            column.Width = 50;
            form.dgvExtractedData.Columns.Add(column);

            // Link column that starts the plan transfer in GridCellClick. OnGridCellFormatting
            // blanks the bound id it would otherwise show.
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "idAziendaErogante";
            column.Name = "col.Azienda erogante";
            column.Width = 150;
            form.dgvExtractedData.Columns.Add(column);
            form.dgvExtractedData.CellDoubleClick += new DataGridViewCellEventHandler(OnGridCellDoubleClick);
            form.dgvExtractedData.CellFormatting += new DataGridViewCellFormattingEventHandler(OnGridCellFormatting);
            form.FormClosed += new FormClosedEventHandler(OnFormClosed);
            // The date range pickers are hidden at start and shown only while the expired filter
            // is selected, since only that filter sends dates.
            form.dpDataDa.Visible = false;
            form.dpDataA.Visible = false;
            form.lDataDa.Visible = false;
            form.lblAl.Visible = false;
            form.lblVaccino.Visible = false;
            form.Text = "Piani Terapeutici Ausili e Diabetici";
            form.chkZoster.Checked = false;
            form.chkCovid.Checked = false;
            form.chkZoster.Visible = false;
            form.chkCovid.Visible = false;
            form.chkInfluenza.Visible = false;
            form.chkPneumo.Visible = false;
            // The three radio buttons map to the Autorizzati, InCorsoDiRedazione and Scaduti
            // filters in ExtractAndShowData.
            form.radioButton1.Text = "Attivi";
            form.radioButton2.Text = "In corso di redazione";
            form.radioButton3.Text = "Scaduti";
            form.radioButton3.Visible = true;
            form.radioButton3.CheckedChanged += new EventHandler(OnExpiredCheckedChanged);
            form.radioButton1.CheckedChanged += new EventHandler(OnActiveCheckedChanged);
            // Formatted as "Surname,Name" with no space. OnGridCellFormatting writes the same text
            // into the plan column.
            form.lblPaz.Text = patient.Cognome + "," + patient.Nome;
            form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            form.msgError = "Si è verificato un errore nel reperimento dei dati";
            form.chkEstrai.Visible = false;
            form.lblTotali.Text = "Totale Piani Terapeutici Ausili e Diabetici ";
            form.btnSend.Visible = false;
            form.btnStampa.Visible = false;
            // Hooking Shown makes the first extraction run automatically when the window appears.
            form.Shown += new EventHandler(OnFormShown);
        }

        /// <summary>
        /// Transfer is offered only for active plans, so the transfer column is visible only while
        /// the first radio button is checked.
        /// </summary>
        void OnActiveCheckedChanged(object sender, EventArgs e)
        {
            form.dgvExtractedData.Columns["col.Azienda erogante"].Visible = form.radioButton1.Checked;
        }

        /// <summary>
        /// Shows the date range controls only for the expired filter, matching ExtractAndShowData,
        /// which ignores the dates for the other filters.
        /// </summary>
        void OnExpiredCheckedChanged(object sender, EventArgs e)
        {
            form.dpDataDa.Visible = form.radioButton3.Checked;
            form.dpDataA.Visible = form.radioButton3.Checked;
            form.lDataDa.Visible = form.radioButton3.Checked;
            form.lblAl.Visible = form.radioButton3.Checked;
        }

        /// <summary>
        /// Replaces the displayed value per column by name and leaves every other column with its
        /// bound value.
        /// </summary>
        void OnGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (form.dgvExtractedData.Columns[e.ColumnIndex].Name == "col.link")
            {
                // Image 12 of the form's image list is the icon shown in every row of the link
                // column.
                e.Value = form.imageList1.Images[12];
            }

            if (form.dgvExtractedData.Columns[e.ColumnIndex].Name == "col.Piano Terapeutico")
            {
                // The plan column shows the patient's name rather than the bound "denominazione"
                // value.
                e.Value = patient.Cognome + "," + patient.Nome;
            }

            if (form.dgvExtractedData.Columns[e.ColumnIndex].Name == "col.codiceFiscalePaziente")
            {
                e.Value = patient.CodiceFiscale;
            }

            if (form.dgvExtractedData.Columns[e.ColumnIndex].Name == "col.Azienda erogante")
            {
                // Blanks the bound supplier id, so the link cell still takes clicks but shows no
                // text.
                e.Value = "";
            }
        }

        void OnFormShown(object sender, EventArgs e)
        {
            // Starts an extraction through the form's own button handler with null arguments, so
            // the form gathers the date range and calls back into ExtractAndShowData.
            form.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When synchronization is enabled for this user, closing the window queues a sync row for
        /// them. The DAO is disposed by the using block.
        /// </summary>
        void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (IsSynchronizationEnabled())
            {
                using (SyncQueueDao syncQueue = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncQueue.AddRowForNewSync(user.IdMw);
                }
            }
        }

        void OnGridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Reloads the grid. It clears the binding source and the list first, so a failed or empty
        /// response leaves an empty grid with a count of 0, never stale rows.
        /// </summary>
        public void ExtractAndShowData(DateTime? dateFrom, DateTime? dateTo, bool reload = true)
        {
            form.source.Clear();
            form.source.ResumeBinding();
            protocols.Clear();
            form.dgvExtractedData.DataSource = form.source;
            // Autorizzati is the fallback when neither the second nor the third radio button is
            // checked.
            ProtocolFilter filter = ProtocolFilter.Autorizzati;
            if (form.radioButton2.Checked)
            {
                filter = ProtocolFilter.InCorsoDiRedazione;
            }
            else if (form.radioButton3.Checked)
            {
                filter = ProtocolFilter.Scaduti;
            }
            string doctorTaxCode = user.CodiceFiscale;
            string aslCode = user.CodiceAsl;
            string patientTaxCode = patient.CodiceFiscale;
            // Dates are forwarded only for the Scaduti filter. For the others, both are null and
            // the request body sends null for dataInizio and dataFine.
            DateTime? startDate = filter == ProtocolFilter.Scaduti ? dateFrom : null;
            DateTime? endDate = filter == ProtocolFilter.Scaduti ? dateTo : null;
            string json = ElencoPianiTerapeuticiAusiliDiabetici(doctorTaxCode, aslCode, patientTaxCode, filter, startDate, endDate);
            if (!string.IsNullOrEmpty(json))
            {
                // Null values in the response are ignored while deserializing. A null response
                // object or a missing listaProtocolli falls back to an empty list, so the count
                // below never meets null.
                protocols = JsonConvert.DeserializeObject<ElencoResponse>(json, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })?.listaProtocolli ?? new List<ListaProtocolli>();
            }

            protocols = protocols.OrderByDescending(protocol => protocol.dataFineValidita).ToList();
            form.source.DataSource = protocols;
            // The label ends with "di " after the count.
            form.lblTotali.Text = "Totale Piani Terapeutici Ausili e Diabetici " + protocols.Count().ToString() + " di ";
        }

        /// <summary>
        /// POSTs the signed filter to the plan list service and returns the raw response body
        /// without checking the status code. Callers treat null or empty content as "no plans".
        /// </summary>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, ProtocolFilter tipo, DateTime? dataInizio, DateTime? dataFine)
        {
            // Both ServicePointManager settings are process-wide. Every later HTTPS connection in
            // the process accepts only certificates without policy errors and negotiates TLS 1.0
            // to 1.2.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("urlDematerializzato", "elencoPianiTerapeuticiDematerializzato_PROD", "");
            if (string.IsNullOrEmpty(url))
            {
                url = "https://api.health-services.example/DematerializzatiTSPT/getlistapiani";
            }

            RestClient client = new RestClient(url);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Authorization", "Bearer" + " " + GetAccessToken());
            // The anonymous object's property names become the JSON keys, so renaming a parameter
            // of this method changes the request body.
            var body = new
            {
                codicefiscaleMedico,
                codiceAsl,
                codiceFiscaleAssistito,
                tipo = GetProtocolTypeCode(tipo),
                dataInizio = dataInizio.HasValue == false ? null : dataInizio.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                dataFine = dataFine.HasValue == false ? null : dataFine.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff")
            };

            request.AddJsonBody(body);
            string certificateName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("certCollegatoPass", "certificatoCollegatoMillewin", "");
            if (string.IsNullOrEmpty(certificateName))
            {
                certificateName = "CERTIFICATE_FILE_PLACEHOLDER";
            }

            // The certificate path is relative, so it is resolved against the process's current
            // working directory.
            X509Certificate2 certificate = new X509Certificate2("certificati/" + certificateName, "CERTIFICATE_PASSWORD_PLACEHOLDER");
            // The signature covers Newtonsoft's compact serialization of the body. AddJsonBody
            // serializes the same object separately for the request.
            byte[] signature = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Formatting.None)), certificate);
            request.AddHeader("x-signature", Convert.ToBase64String(signature));
            var response = client.Execute(request);
            var content = response.Content;

            // Logging failures are swallowed so that they cannot hide the response content.
            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body, Formatting.None), "POST", "GetListaPianiTerapeuticiDematerializzati", "OK", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "GetListaPianiTerapeuticiDematerializzati", "OK", false);
            }
            catch (Exception)
            {
            }

            return content;
        }

        /// <summary>
        /// Maps a filter to the service's type code. An enum value not listed here yields an empty
        /// string.
        /// </summary>
        public static string GetProtocolTypeCode(ProtocolFilter filter)
        {
            switch (filter)
            {
                case ProtocolFilter.Autorizzati:
                    return "ATTIVI";
                case ProtocolFilter.InCorsoDiRedazione:
                    return "BOZZA";
                case ProtocolFilter.Scaduti:
                    return "SCADUTI";
            }

            return "";
        }

        /// <summary>
        /// Part of the extractor contract; it always reports success and sends nothing.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Combines a boolean read from national configuration with the per-user check in storage.
        /// A missing or unparsable setting counts as false before it is passed on.
        /// </summary>
        bool IsSynchronizationEnabled()
        {
            using (MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                bool enabled;
                if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "enabled"), out enabled))
                {
                    enabled = false;
                }

                return storage.IsSyncEnabled(user.IdMw.IdStr, enabled);
            }
        }

        /// <summary>
        /// Part of the extractor contract; it always returns an empty page and an empty string.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            htmlPage = string.Empty;
            return "";
        }

        /// <summary>
        /// Handles clicks on the two action columns. Names are compared in lower case, and nothing
        /// happens without a current row.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "col.link" && form.dgvExtractedData.CurrentRow != null)
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // The two request identifiers are read from the formatted text of the
                    // "col.Data inizio" and "col.Redattore" cells of the current row.
                    string registryCode = form.dgvExtractedData.CurrentRow.Cells["col.Data inizio"].FormattedValue.ToString();
                    string planId = form.dgvExtractedData.CurrentRow.Cells["col.Redattore"].FormattedValue.ToString();
                    byte[] pdf = DownloadPlanPdf(form.practitioner.CodiceFiscale, registryCode, planId);
                    // A new GUID in the name keeps each download from overwriting an earlier PDF
                    // in the temp folder.
                    string fileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
                    File.WriteAllBytes(fileName, pdf);
                    // Opens the file with the shell's default handler for .pdf. Any failure along
                    // the way is swallowed, so nothing opens, and the finally block still restores
                    // the cursor.
                    Process.Start(fileName);
                }
                catch (Exception)
                {
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "col.azienda erogante" && form.dgvExtractedData.CurrentRow != null)
            {
                string supplierCode = global::Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.ShowInputBox("Inserisci Codice ASL", "Codice ASL:", MessageBoxButtons.OKCancel, "", "", -1, true, "", false);
                // Cancelling or leaving the input box empty aborts the transfer before any
                // confirmation.
                if (!string.IsNullOrEmpty(supplierCode))
                {
                    string registryCode = form.dgvExtractedData.CurrentRow.Cells["col.Data inizio"].FormattedValue.ToString();
                    string planId = form.dgvExtractedData.CurrentRow.Cells["col.Redattore"].FormattedValue.ToString();
                    if (global::Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Sei sicuro di cedere il piano \n" + registryCode + " \n di anagrafe " + planId + " alla ASL  \n" + supplierCode + " ?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            if (TransferPlan(form.practitioner.CodiceFiscale, registryCode, planId, supplierCode))
                            {
                                global::Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("La generazione del piano ceduto è stata presa in carico. Riceverai  con un messaggio entro qualche minuto ");
                                // After a successful transfer the list is reloaded with no date
                                // range.
                                ExtractAndShowData(null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors thrown by TransferPlan, including the service's own debug
                            // message, are shown to the user here.
                            global::Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only on HTTP 200 and never returns false. Other responses throw, with the
        /// service's debugMessage when the body contains "apierror" and a generic message
        /// otherwise.
        /// </summary>
        bool TransferPlan(string doctorTaxCode, string registryCode, string planId, string supplierCode)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string url = string.Empty;
            url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("urlGeneraPdfCed", "generapdfceduto_PROD", "");
            if (string.IsNullOrEmpty(url))
            {
                // This fallback applies when the configured URL is null or empty.
                url = "https://api.health-services.example/DematerializzatiTSPT/cedi_piano_cartaceo";
            }

            RestClient client = new RestClient(url);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Authorization", "Bearer" + " " + GetAccessToken());
            var body = new
            {
                codiceFiscaleMedico = doctorTaxCode,
                codiceAslAssistito = registryCode,
                idPiano = planId,
                codiceRegionaleFornitore = supplierCode
            };

            request.AddJsonBody(body);
            string certificateName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("certCollegatoPass", "certificatoCollegatoMillewin", "");
            if (string.IsNullOrEmpty(certificateName))
            {
                certificateName = "CERTIFICATE_FILE_PLACEHOLDER";
            }

            X509Certificate2 certificate = new X509Certificate2("certificati/" + certificateName, "CERTIFICATE_PASSWORD_PLACEHOLDER");
            // The JSON is serialized once and reused for both the signature and the log, so the
            // logged text matches the signed bytes.
            string json = JsonConvert.SerializeObject(body, Formatting.None);
            byte[] signature = SignPayload(Encoding.UTF8.GetBytes(json), certificate);
            request.AddHeader("x-signature", Convert.ToBase64String(signature));
            var response = client.Execute(request);
            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(json, "POST", "GeneraPdfPianoCeduto", "OK", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "GeneraPdfPianoCeduto", "OK", false);
            }
            catch (Exception)
            {
            }

            if (response.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }
            else if (content.Contains("apierror"))
            {
                // Unknown members are not ignored here, so the body must fit the Failure shape for
                // its apierror.debugMessage to be used as the exception text.
                throw new Exception(JsonConvert.DeserializeObject<Failure>(content, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).apierror.debugMessage);
            }
            else
            {
                throw new Exception("Errore durante la cessione del piano");
            }
        }

        /// <summary>
        /// Asks the service to render a plan as PDF. It returns the decoded bytes when the body
        /// contains "pdfContent" and null otherwise, including when the request fails.
        /// </summary>
        byte[] DownloadPlanPdf(string doctorTaxCode, string registryCode, string planId)
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            string url = string.Empty;
            // MissingMemberHandling only matters for typed targets. The dynamic parse below
            // produces a JSON object tree whatever keys the body holds.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore };
            url = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("urlGeneraPdfPiani", "generapdf_PROD", "");
            if (string.IsNullOrEmpty(url))
            {
                url = "https://api.health-services.example/DematerializzatiTSPT/genera_pdf_piano_cartaceo";
            }

            RestClient client = new RestClient(url);
            RestRequest request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Authorization", "Bearer" + " " + GetAccessToken());
            var body = new
            {
                codiceFiscaleMedico = doctorTaxCode,
                idAnagrafeMMG = registryCode,
                idPiano = planId
            };

            request.AddJsonBody(body);
            string certificateName = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("certCollegatoPass", "certificatoCollegatoMillewin", "");
            if (string.IsNullOrEmpty(certificateName))
            {
                certificateName = "CERTIFICATE_FILE_PLACEHOLDER";
            }

            X509Certificate2 certificate = new X509Certificate2("certificati/" + certificateName, "CERTIFICATE_PASSWORD_PLACEHOLDER");
            string json = JsonConvert.SerializeObject(body, Formatting.None);
            byte[] signature = SignPayload(Encoding.UTF8.GetBytes(json), certificate);
            request.AddHeader("x-signature", Convert.ToBase64String(signature));
            var response = client.Execute(request);
            var content = response.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(json, "POST", "GeneraPdfPiano", "OK", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(response.StatusCode.ToString() + " " + response.Content, "POST", "GeneraPdfPiano", "OK", false);
            }
            catch (Exception)
            {
            }

            if (content != null && content.Contains("pdfContent"))
            {
                dynamic result = JsonConvert.DeserializeObject(content, settings);
                // pdfContent.Value reads the raw string of the JSON token, which must be valid
                // Base64 or FromBase64String throws.
                return Convert.FromBase64String(result.pdfContent.Value);
            }

            return null;
        }

        /// <summary>
        /// Produces an RSA PKCS#1 v1.5 signature over the SHA-256 hash of the payload. Its length
        /// equals the key size: a 2048-bit key gives 256 bytes, which the callers Base64-encode
        /// into 344 characters.
        /// </summary>
        public byte[] SignPayload(byte[] payload, X509Certificate2 certificate)
        {
            // The explicit cast throws InvalidCastException if the certificate's key is not an
            // RSACryptoServiceProvider. The null check covers a certificate loaded without a
            // private key.
            System.Security.Cryptography.RSACryptoServiceProvider privateKey = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PrivateKey;
            if (privateKey == null)
            {
                throw new Exception("Errore durante il recupero della chiave privata");
            }

            System.Security.Cryptography.SHA256Managed sha256 = new System.Security.Cryptography.SHA256Managed();
            byte[] hash = sha256.ComputeHash(payload);
            // The OID tells SignHash which algorithm made the hash, so it must match the SHA-256
            // computation above.
            return privateKey.SignHash(hash, System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Tells the host that this extractor works on a single patient only.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        public void PostSend(bool sent)
        {
        }
    }
}
