/*
 * Lists a single patient's therapy plans from a REST health service in the extractor form's grid,
 * and lets the user open a plan's PDF or record a supply code against it. Init must run before
 * SetGUI, because SetGUI and the grid formatting read the form and the patient that Init loads.
 * Each of the three service calls follows the same sequence: a bearer token from GetToken, the
 * body serialized to compact JSON and signed with the configured PFX certificate, and the
 * signature sent in a header. The plan list is deserialized into ListaEnd and bound to the grid
 * through the form's binding source, and cell clicks dispatch to the PDF or supply calls.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using Utility;
using Beans;
using DAO.Millewin;
using System.Linq;
using Newtonsoft.Json;
using RestSharp;
using System.Net.Security;

namespace TherapyPlanExtraction
{

    /// <summary>
    /// Extractor plugged into the form through the IExtractor interface, working on the single
    /// patient resolved in Init.
    /// </summary>
    class TherapyPlanExtractor : MilleExtractor.IExtractor
    {

        /// <summary>
        /// Adapter built from the form's data, used only to resolve the current patient by id.
        /// </summary>
        private IPatientAdapter<Beans.IPaziente> m_oPazienteAdapter;
        private MilleExtractor.frmExtractor m_oFrm;
        private Beans.IUser m_User;
        /// <summary>
        /// Patient whose fiscal code drives the plan query and whose name and fiscal code fill the
        /// patient columns.
        /// </summary>
        private Beans.IPaziente m_oPaziente;
        /// <summary>
        /// Plan rows currently bound to the grid; replaced on every extraction and empty when the
        /// service returns nothing.
        /// </summary>
        private List<MilleExtractor.ListaProtocolli> ListaEnd;
        private string _TokenChiaveRicetta;
        private DBConnectionParams dBConnectionParams;

        public TherapyPlanExtractor()
        {
            // Starts empty so the sort and count in ExtractAndShowData work even before the first
            // response.
            ListaEnd = new List<MilleExtractor.ListaProtocolli>();
            dBConnectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
        }

        public void Init(IUser oUser, MilleExtractor.frmExtractor FrmExt)
        {
            m_oFrm = FrmExt;
            // The adapter must exist before the patient lookup below, which goes through it.
            m_oPazienteAdapter = new MilleBridge.Adapter.PazienteAdapter(m_oFrm.oDatiFromMw);

            m_User = oUser;
            m_oPaziente = this.m_oPazienteAdapter.GetPatientFromId(m_oFrm.oPaziente.IdStr);

            // Token failures are swallowed so the form still opens; every service call requests
            // its own token again through GetToken.
            try
            {
                _TokenChiaveRicetta = GetToken();
            }
            catch (Exception E)
            {

            }
        }

        ~TherapyPlanExtractor()
        {
        }

        /// <summary>
        /// Requests an authentication token; returns the "token" value, null when that value is
        /// empty, and an empty string when the response cannot be parsed or has no token key.
        /// </summary>
        private string GetToken()
        {
            // Each setting falls back to a built-in default when the region property is missing or
            // empty.
            string MilleRestUrl = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "MilleRestUrl", "");
            if (string.IsNullOrEmpty(MilleRestUrl))
                MilleRestUrl = "https://auth.example:8443/middle-mw";


            string userid = "REST_USER_ID";
            string MilleRestUser = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "MilleRestUser", "");
            if (!string.IsNullOrEmpty(MilleRestUser))
                userid = MilleRestUser;


            string codiceSoftware = "SOFTWARE_CODE";
            string MilleRestCodiceSoftware = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "MilleRestCodiceSoftware", "");
            if (!string.IsNullOrEmpty(MilleRestCodiceSoftware))
                codiceSoftware = MilleRestCodiceSoftware;

            RestClient client = new RestClient(MilleRestUrl);

            RestSharp.RestRequest request = new RestSharp.RestRequest();
            request.Method = RestSharp.Method.Post;

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("softwareCode", "SOFTWARE_CODE");
            // The user id, software code and mode travel as request parameters rather than as a
            // JSON body.
            request.AddParameter("userid", userid, true);
            request.AddParameter("codiceSSWW", codiceSoftware, true);
            request.AddParameter("mode", "plainJson", true);
            RestSharp.RestResponse restResponse = client.Execute(request);

            string json_response = restResponse.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(MilleRestUrl, "REST GetToken", userid, "", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.Content, "REST GetToken", MilleRestUrl, "", false);


                // Any parse error, including a missing "token" key or a non-JSON body, falls
                // through to the empty-string return.
                var jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(json_response);
                string Toke = jsonObj["token"].ToString();
                return (Toke.Length > 0 ? Toke : null);
            }
            catch (Exception E)
            {

            }


            return "";
        }

        /// <summary>
        /// Defines the grid columns and adapts the shared extractor form to therapy plans by hiding
        /// the vaccine and date controls and relabelling the radio buttons.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn Colonna = new DataGridViewImageColumn();

            // The PAZIENTE and Codice Fiscale columns are bound to date properties, but
            // grd_CellFormatting replaces their displayed values with patient data.
            Colonna = new DataGridViewTextBoxColumn();
            Colonna.DataPropertyName = "dataPrescrizione";
            Colonna.Name = "PAZIENTE";
            Colonna.Width = 240;
            this.m_oFrm.grd.Columns.Add(Colonna);

            Colonna = new DataGridViewTextBoxColumn();
            Colonna.DataPropertyName = "dataErogazione";
            Colonna.Name = "Codice Fiscale";
            Colonna.Width = 120;
            this.m_oFrm.grd.Columns.Add(Colonna);

            Colonna = new DataGridViewTextBoxColumn();
            Colonna.DataPropertyName = "dataFineValidita";
            Colonna.Name = "dataFineValidita";
            Colonna.Width = 120;
            this.m_oFrm.grd.Columns.Add(Colonna);

            Colonna = new DataGridViewTextBoxColumn();
            Colonna.DataPropertyName = "dataInizioValidita";
            Colonna.Name = "dataInizioValidita";
            Colonna.Width = 120;
            this.m_oFrm.grd.Columns.Add(Colonna);

            Colonna = new DataGridViewTextBoxColumn();
            Colonna.DataPropertyName = "descTipoPiano";
            Colonna.Name = "tipoPiano";
            Colonna.Width = 250;
            this.m_oFrm.grd.Columns.Add(Colonna);

            // Shows a fixed icon (set in grd_CellFormatting); GridCellClick matches this column by
            // its lower-cased name "ricetta".
            Colonna = new DataGridViewImageColumn();
            Colonna.DataPropertyName = "propostaPiano";
            Colonna.Name = "Ricetta";
            Colonna.Width = 50;
            this.m_oFrm.grd.Columns.Add(Colonna);


            // Link text is overridden in grd_CellFormatting; GridCellClick matches the name
            // "proposta" to start a supply entry.
            Colonna = new DataGridViewLinkColumn();
            Colonna.DataPropertyName = "erogazioneFornitura";
            Colonna.Name = "Proposta";
            Colonna.Width = 150;
            this.m_oFrm.grd.Columns.Add(Colonna);



            this.m_oFrm.grd.CellDoubleClick += new DataGridViewCellEventHandler(GridDoubleClick);
            this.m_oFrm.grd.CellFormatting += new DataGridViewCellFormattingEventHandler(grd_CellFormatting);


            this.m_oFrm.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.m_oFrm_FormClosed);


            this.m_oFrm.dateTimePicker1.Visible = false;
            this.m_oFrm.DTP1.Visible = false;
            this.m_oFrm.lDataDa.Visible = false;
            this.m_oFrm.lblAl.Visible = false;
            this.m_oFrm.lblVaccino.Visible = false;

            this.m_oFrm.Text = "API RESTFull Estrazione piani terapeutici";
            this.m_oFrm.chkZoster.Checked = false;
            this.m_oFrm.chkCovid.Checked = false;
            this.m_oFrm.chkZoster.Visible = false;
            this.m_oFrm.chkCovid.Visible = false;
            this.m_oFrm.chkInfluenza.Visible = false;
            this.m_oFrm.chkPneumo.Visible = false;

            this.m_oFrm.radioButton1.Text = "Tutti I Piani Terapeutici";
            this.m_oFrm.radioButton2.Text = "Piani terapeutici";
            this.m_oFrm.radioButton3.Text = "Piano date";
            this.m_oFrm.radioButton3.Visible = true;
            // Selecting the date mode shows the date pickers that supply the range for
            // ExtractAndShowData.
            this.m_oFrm.radioButton3.CheckedChanged += new EventHandler(this.rdbAusili_CheckedChanged);
            this.m_oFrm.radioButton1.CheckedChanged += new EventHandler(this.optAssistiti_CheckedChanged);


            // Needs m_oPaziente, so Init must already have run.
            this.m_oFrm.lblPaz.Text = m_oPaziente.Cognome + " " + m_oPaziente.Nome;


            this.m_oFrm.grd.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;


            this.m_oFrm.grd.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;


            this.m_oFrm.msgError = "Errore nell' estrazione";
            this.m_oFrm.chkOnlyOnline.Visible = false;
            this.m_oFrm.lblTotali.Text = "Totali Record: ";
            this.m_oFrm.btnSend.Visible = false;
            this.m_oFrm.btnStampa.Visible = false;

            // Loads the list as soon as the form is shown, without a click from the user.
            this.m_oFrm.Shown += new EventHandler(this.frmExtractor_Shown);

        }


        private void optAssistiti_CheckedChanged(object sender, EventArgs e)
        {
            this.m_oFrm.grd.Columns["ricettaCompleta"].Visible = this.m_oFrm.radioButton1.Checked;
        }

        /// <summary>
        /// Date controls are visible only while the date mode is selected, and they hide again when
        /// it is deselected.
        /// </summary>
        private void rdbAusili_CheckedChanged(object sender, EventArgs e)
        {
            this.m_oFrm.dateTimePicker1.Visible = this.m_oFrm.radioButton3.Checked;
            this.m_oFrm.DTP1.Visible = this.m_oFrm.radioButton3.Checked;
            this.m_oFrm.lDataDa.Visible = this.m_oFrm.radioButton3.Checked;
            this.m_oFrm.lblAl.Visible = this.m_oFrm.radioButton3.Checked;
        }

        /// <summary>
        /// Runs for every painted cell, so its checks are cheap name comparisons; columns not named
        /// here show their bound value unchanged.
        /// </summary>
        private void grd_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Every row shows the image at index 12 of the form's image list, whatever the bound
            // value.
            if ((this.m_oFrm.grd.Columns[e.ColumnIndex].Name == "Ricetta"))
                e.Value = this.m_oFrm.imageList1.Images[12];

            // All rows belong to the one patient, so the name comes from m_oPaziente rather than
            // from the row data.
            if ((this.m_oFrm.grd.Columns[e.ColumnIndex].Name == "PAZIENTE"))
                e.Value = m_oPaziente.Cognome + " " + m_oPaziente.Nome;


            if ((this.m_oFrm.grd.Columns[e.ColumnIndex].Name == "Codice Fiscale"))
                e.Value = m_oPaziente.CodiceFiscale;

            if ((this.m_oFrm.grd.Columns[e.ColumnIndex].Name == "Proposta"))
                e.Value = "Inserisci erogazione";
        }

        private void frmExtractor_Shown(object sender, EventArgs e)
        {
            this.m_oFrm.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// When sync is enabled, closing the form queues a new sync row for the current user.
        /// </summary>
        private void m_oFrm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {

            if (IsSyncEnabled())
            {
                using (SyncQueueDao sqd = new SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
                {
                    sqd.AddRowForNewSync(m_User.IdMw);
                }
            }


        }

        private void GridDoubleClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the grid. The radio buttons choose the query type, the service is called, and
        /// its list is sorted and rebound; the dates are forwarded only in date mode.
        /// </summary>
        public void ExtractAndShowData(DateTime? dt1, DateTime? dt2, bool bWithTitoli = true)
        {
            // Clearing and resuming binding on the shared source drops the previous rows before
            // the new list is attached.
            this.m_oFrm.ssa.Clear();
            this.m_oFrm.ssa.ResumeBinding();

            this.ListaEnd.Clear();

            this.m_oFrm.grd.DataSource = this.m_oFrm.ssa;
            // Defaults to the Assistiti type when neither of the other two radio buttons is
            // checked.
            TherapyPlanQuery.TherapyPlanType Tipo = TherapyPlanQuery.TherapyPlanType.Assistiti;
            if (this.m_oFrm.radioButton2.Checked) Tipo = TherapyPlanQuery.TherapyPlanType.Prescrittori;
            else if (this.m_oFrm.radioButton3.Checked) Tipo = TherapyPlanQuery.TherapyPlanType.Date;

            string CfMedico = m_User.CodiceFiscale;
            string AsLMedico = m_User.CodiceAsl;
            string CfAssisito = m_oPaziente.CodiceFiscale;

            string R = ElencoPianiTerapeuticiAusiliDiabetici(CfMedico, AsLMedico, CfAssisito, Tipo, (Tipo == TherapyPlanQuery.TherapyPlanType.Date ? dt1 : null), (Tipo == TherapyPlanQuery.TherapyPlanType.Date ? dt2 : null));
            // An empty or null response leaves ListaEnd as the empty list cleared above; null JSON
            // values are skipped during deserialization.
            if (!string.IsNullOrEmpty(R))
                ListaEnd = JsonConvert.DeserializeObject<MilleExtractor.ElencoResponse>(R, new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore}).listaProtocolli;

            // Descending order puts the row with the greatest dataFineValidita first.
            ListaEnd = ListaEnd.OrderByDescending(ord => ord.dataFineValidita).ToList();

            this.m_oFrm.ssa.DataSource = ListaEnd;

            this.m_oFrm.lblTotali.Text = "Totali Record: " + ListaEnd.Count().ToString() + ")";
        }

        /// <summary>
        /// Posts the plan query and returns the raw response text, which is empty or null when the
        /// request yields no content; errors are not raised here but show up as an empty list.
        /// </summary>
        public string ElencoPianiTerapeuticiAusiliDiabetici(string codicefiscaleMedico, string codiceAsl, string codiceFiscaleAssistito, TherapyPlanQuery.TherapyPlanType tipo, DateTime? dataInizio, DateTime? dataFine)
        {

            // These ServicePointManager settings are static and affect every connection in the
            // process; the callback accepts a server certificate only when there are no SSL policy
            // errors.
            ServicePointManager.ServerCertificateValidationCallback = (o, c, ch, er) => er == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var UrlBase = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "URLServizi", "");
            if (string.IsNullOrEmpty(UrlBase))
                UrlBase = "https://health-services.example:8443/wsmvc-rest/api/";


            var client = new RestClient(UrlBase);
            var request = new RestRequest();
            request.Method = Method.Post;
            request.AddHeader("Content-Type", "application/json");
            // GetToken runs for every request; if it returns null or an empty string, the header
            // is just "Bearer ".
            request.AddHeader("Authorization", "Bearer " + GetToken());


            // Creazione corpo della richiesta in formato JSON
            var body = new
            {
                codiceFiscaleMedico = codicefiscaleMedico,
                codiceAsl = codiceAsl,
                codiceFiscale = codiceFiscaleAssistito,
                tipo = TherapyPlanTypeToCode(tipo),
                dataInizio = dataInizio?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
                dataFine = dataFine?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.000Z"),
            };

            // The certificate is loaded from the configured PFX path, or from the default path,
            // with an empty password.
            var pfxPath = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "PercorsoPFX", "");
            if (string.IsNullOrEmpty(pfxPath))
                pfxPath = "C:/Millewin/INITEST.pfx";


            var cert = new X509Certificate2("" + pfxPath + "", "");
            // Codifica del corpo della richiesta in formato JSON
            byte[] signedContent = SignPayload(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Formatting.None)), cert);

            // The signature covers the compact Newtonsoft serialization of this same anonymous
            // object.
            request.AddJsonBody(body);

            request.AddHeader("Signature", Convert.ToBase64String(signedContent, Base64FormattingOptions.None));

            RestSharp.RestResponse restResponse = client.Execute(request);

            string json_response = restResponse.Content;
            try
            {
                // Logging failures are swallowed so that they cannot hide the response from the
                // caller.
                ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(body, Formatting.None), "REST Richiedi", JsonConvert.SerializeObject(request.Resource), "", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " - " + restResponse.Content, "ElencoPianiTerapeuticiAusiliDiabetici", JsonConvert.SerializeObject(request.Parameters), "", false);
            }
            catch (Exception E)
            {
            }
            return json_response;
        }


        /// <summary>
        /// Maps the query type to the code the service expects; any value not listed yields an
        /// empty code.
        /// </summary>
        public static string TherapyPlanTypeToCode(TherapyPlanQuery.TherapyPlanType tipo)
        {
            switch (tipo)
            {
                case TherapyPlanQuery.TherapyPlanType.Assistiti:
                    return "ASSISTITI";
                case TherapyPlanQuery.TherapyPlanType.Prescrittori:
                    return "PRESCRITTORI";
                case TherapyPlanQuery.TherapyPlanType.Date:
                    return "DATE";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Nothing to send for this extractor, so it always reports success.
        /// </summary>
        public bool Send()
        {
            return true;
        }

        /// <summary>
        /// Opens a database storage to ask whether sync is enabled for the current user's Millewin
        /// id.
        /// </summary>
        private bool IsSyncEnabled()
        {
            using (MilleBridge.MilleDbStorage mdb = new MilleBridge.MilleDbStorage(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
            {
                bool onlyOffline;
                // A missing property or a value other than "true" or "false" leaves offline-only
                // mode off.
                if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "OnlyOfflineSync"), out onlyOffline))
                    onlyOffline = false;

                return mdb.IsSyncEnabled(this.m_User.IdMw.IdStr, onlyOffline);
            }
        }


        /// <summary>
        /// No printout for this extractor: the page and the result are both empty.
        /// </summary>
        public string Stampa(out string htmlPage)
        {

            htmlPage = String.Empty;
            return "";
        }

        /// <summary>
        /// Dispatches a click by the clicked column's name: "ricetta" downloads and opens the plan
        /// PDF, and "proposta" asks for a supply code and submits it.
        /// </summary>
        public void GridCellClick(int idx)
        {

            if ((this.m_oFrm.grd.Columns[idx].Name.ToLower() == "ricetta") && (this.m_oFrm.grd.CurrentRow != null))
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // Both values are read from cells of the current row by column name, using
                    // their formatted text.
                    string Prot = this.m_oFrm.grd.CurrentRow.Cells["protocolloPuci"].FormattedValue.ToString();
                    string CfAssis = this.m_oFrm.grd.CurrentRow.Cells["cfAssistito"].FormattedValue.ToString();

                    // A null result, returned when the response has no encodedData, makes
                    // WriteAllBytes throw; the empty catch absorbs it, and the finally block
                    // restores the cursor.
                    byte[] pdf = ElencoPianiTerapeuticiAusiliDiabetici_RicettaPDF(this.m_oFrm.oUser.CodiceFiscale, Prot, CfAssis);

                    // A GUID file name in the temp folder keeps each download separate; the file
                    // is opened with its associated application.
                    string xx = Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".pdf";

                    File.WriteAllBytes(xx, pdf);

                    System.Diagnostics.Process.Start(xx);
                }
                catch { }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            if ((this.m_oFrm.grd.Columns[idx].Name.ToLower() == "proposta") && (this.m_oFrm.grd.CurrentRow != null))
            {
                // An empty or cancelled input stops here and sends nothing.
                string Propo = Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.ShowInputBox("Inserisci codice di erogazione:", "Inserimento codice di erogazione", MessageBoxButtons.OKCancel, "Inserimento erogazione", "");
                if (!string.IsNullOrEmpty(Propo))
                {
                    string Prot = this.m_oFrm.grd.CurrentRow.Cells["protocolloPuci"].FormattedValue.ToString();
                    string CfAssis = this.m_oFrm.grd.CurrentRow.Cells["cfAssistito"].FormattedValue.ToString();

                    // The user must confirm the prescription, patient and code before anything is
                    // sent.
                    if (Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Ricetta:" + Prot + "\nPaziente:" + CfAssis + "\nRimborso:" + Propo + "\n\nConfermi la prescrizione?", "Conferma prescrizione", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            if (ElencoPianiTerapeuticiAusiliDiabetici_ElencoFornitureSSN(this.m_oFrm.oUser.CodiceFiscale, Prot, CfAssis, Propo))
                            {
                                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Prescrizione scritta correttamente");
                                // On success the list reloads with null dates, so date mode
                                // queries without a range.
                                ExtractAndShowData(null, null);
                            }
                        }
                        catch (Exception E) { Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(E.Message, "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }

                }
            }

        }

        /// <summary>
        /// Submits a supply code for one prescription; returns true only on HTTP 200 and throws in
        /// every other case, so the caller never sees false.
        /// </summary>
        private bool ElencoPianiTerapeuticiAusiliDiabetici_ElencoFornitureSSN(string cfProponente, string cdPrescriz, string cfAssistito, string cdErogaz)
        {
            ServicePointManager.ServerCertificateValidationCallback = (o, c, ch, er) => er == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            var UrlBase = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "URLServiziPut", "");
            if (string.IsNullOrEmpty(UrlBase))
                UrlBase = "https://health-services.example:8443/wsmvc-rest/api/v1.0/prescrizione/";


            var client = new RestClient(UrlBase);
            var request = new RestRequest();
            request.Method = Method.Post;

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());


            // Creazione corpo della richiesta in formato JSON
            var body = new
            {
                cfProponente,
                cdPrescriz,
                cfAssistito,
                cdErogaz
            };



            // The body is attached before signing, but the signature header is added afterwards,
            // so both end up on the same request.
            request.AddJsonBody(body);

            var pfxPath = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "PercorsoPFX", "");
            if (string.IsNullOrEmpty(pfxPath))
                pfxPath = "C:/Millewin/INITEST.pfx";


            var cert = new X509Certificate2("" + pfxPath + "", "");
            string json_TS = JsonConvert.SerializeObject(body, Formatting.None);
            // Codifica del corpo della richiesta in formato JSON
            byte[] signedContent = SignPayload(Encoding.UTF8.GetBytes(json_TS), cert);

            request.AddHeader("Signature", Convert.ToBase64String(signedContent, Base64FormattingOptions.None));

            RestSharp.RestResponse restResponse = client.Execute(request);

            string json_response = restResponse.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(json_TS, "REST Richiedi", JsonConvert.SerializeObject(request.Parameters), "", false);
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " - " + restResponse.Content, "ElencoFornitureSSN", JsonConvert.SerializeObject(request.Resource), "", false);
            }
            catch (Exception E)
            {
            }


            if (restResponse.StatusCode == HttpStatusCode.OK)
                return true;

            // When the response contains the marker text checked here, it is parsed as a Failure
            // and the server's debug message becomes the exception text.
            if (json_response != null && json_response.Contains("zs"))
                throw new Exception(JsonConvert.DeserializeObject<MilleExtractor.Failure>(json_response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore}).apierror.debugMessage);

            // Fallback when there is no response body or no recognisable error payload.
            throw new Exception("Errore Generico");
        }

        /// <summary>
        /// Requests the PDF of one prescription and returns the decoded bytes, or null when the
        /// response has no encodedData.
        /// </summary>
        private byte[] ElencoPianiTerapeuticiAusiliDiabetici_RicettaPDF(string cfProponente, string cdPrescriz, string cfAssistito)
        {
            ServicePointManager.ServerCertificateValidationCallback = (o, c, ch, er) => er == SslPolicyErrors.None;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            // Unknown and null members are ignored so that only encodedData matters.
            jsonSerializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;


            var UrlBase = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "URLServiziGet", "");
            if (string.IsNullOrEmpty(UrlBase))
                UrlBase = "https://health-services.example:8443/wsmvc-rest/api/v1.0/prescrizione/";


            var client = new RestClient(UrlBase);
            var request = new RestRequest();
            request.Method = Method.Post;

            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Authorization", "Bearer " + GetToken());


            // Creazione corpo della richiesta in formato JSON
            var body = new
            {
                cfProponente,
                cdPrescriz,
                cfAssistito
            };



            request.AddJsonBody(body);

            var pfxPath = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("MilleExtractor", "PercorsoPFX", "");
            if (string.IsNullOrEmpty(pfxPath))
                pfxPath = "C:/Millewin/INITEST.pfx";


            var cert = new X509Certificate2("" + pfxPath + "", "");
            string json_TS = JsonConvert.SerializeObject(body, Formatting.None);
            // Codifica del corpo della richiesta in formato JSON
            byte[] signedContent = SignPayload(Encoding.UTF8.GetBytes(json_TS), cert);

            request.AddHeader("Signature", Convert.ToBase64String(signedContent, Base64FormattingOptions.None));

            RestSharp.RestResponse restResponse = client.Execute(request);

            string json_response = restResponse.Content;

            try
            {
                ManagerProxy.getInstance().DebugLogManager.LogRequest(json_TS, "REST Richiedi", JsonConvert.SerializeObject(request.Parameters), "", false);
                // This log entry uses the same label as the supply submit, so the two calls share
                // a log label.
                ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + " - " + restResponse.Content, "ElencoFornitureSSN", JsonConvert.SerializeObject(request.Resource), "", false);
            }
            catch (Exception E)
            {
            }

            // A substring check stands in for validation; a body containing the text but lacking
            // the property would fail on the dynamic access.
            if (json_response != null && json_response.Contains("encodedData"))
            {


                dynamic jsonObj = JsonConvert.DeserializeObject(json_response, jsonSerializerSettings);
                // The document arrives as Base64 text inside the JSON and is returned as raw
                // bytes.
                return Convert.FromBase64String(jsonObj.encodedData.Value);



            }

            return null;


        }

        /// <summary>
        /// Produces the request signature: a SHA-256 hash of the bytes, signed with the
        /// certificate's RSA private key using PKCS#1 v1.5 through
        /// RSACryptoServiceProvider.SignHash.
        /// </summary>
        public byte[] SignPayload(byte[] signedContent, X509Certificate2 signingCertificate)
        {
            // The cast requires the key to be an RSACryptoServiceProvider; a certificate without a
            // private key gives null and the error below.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)signingCertificate.PrivateKey;
            if (rsa == null)
            {
                throw new Exception("La chiave privata non è valida!");
            }

            SHA256Managed sha256 = new SHA256Managed();
            byte[] hash = sha256.ComputeHash(signedContent);
            return rsa.SignHash(hash, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Tells the form that this extractor works on one patient at a time, the one loaded in
        /// Init.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// No follow-up work after Send for this extractor.
        /// </summary>
        public void PostSend(bool bResult)
        {

        }

    }



}
