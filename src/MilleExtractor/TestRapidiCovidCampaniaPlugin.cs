/*
 * Campania variant of the rapid COVID test plugin: it builds the results grid, fills it with
 * either local test records or the remote list from servizi.ElencoTestSierologici, and after the
 * base Send posts sent tests to ControllerAntigenicoApi. The chkEstrai checkbox picks the source.
 * The local path runs ShowData over a CovidTestExtractor and then appends to-be-deleted entries
 * read from cart_immagini. The shared list field holds the GenericView rows bound to
 * mainFrm.source. Send walks that list, fetching a token with GetToken and a test type with
 * GetCampaniaCode for each row, and saves every handled row with AggiornaListaTestRapidiPaziente.
 */
using Beans;
using DAO;
using IO.Swagger.Api;
using IO.Swagger.Client;
using IO.Swagger.Model;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor.DataExtractors;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// Reuses the base plugin's list, servizi, practitioner and mainFrm, and overrides only GUI
    /// setup, extraction, display and sending.
    /// </summary>
    class TestRapidiCovidCampaniaPlugin : TestRapidiCovidPlugin
    {
        #region Funzioni di inizializzazione del plugin
        /// <summary>
        /// Columns are added in display order. Each DataPropertyName must match a GenericView
        /// property, because the grid is bound to the list of GenericView through mainFrm.source.
        /// </summary>
        public override void SetGUI()
        {
            // Sets the process-wide TLS protocols before any HTTPS call is made; Send sets them
            // again before sending.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            mainFrm.chkEstrai.Text = "Visualizza dati presenti sul server MEF";
            DataGridViewColumn dc = new DataGridViewImageColumn();
            dc.DataPropertyName = "StatoImg";
            dc.Name = "";
            dc.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            dc.DataPropertyName = "Data";
            dc.Name = "Data";
            dc.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewLinkColumn();
            dc.DataPropertyName = "Nome";
            dc.Name = "Cognome Nome";
            dc.Width = 160;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            dc.DataPropertyName = "CodiceFiscale";
            dc.Name = "Codice Fiscale";
            dc.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            dc.DataPropertyName = "Telefono";
            dc.Name = "Telefono";
            dc.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            dc.DataPropertyName = "Risultato";
            dc.Name = "Esito";
            dc.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            dc.DataPropertyName = "StatoDescrizione";
            dc.Name = "Stato";
            dc.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewLinkColumn();
            dc.DataPropertyName = "Id";
            dc.Name = "Protocollo MEF";
            dc.Width = 130;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewLinkColumn();
            dc.DataPropertyName = "IdSecondario";
            dc.Name = "Prot. Sinfonia";
            dc.Width = 130;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewImageColumn();
            dc.DataPropertyName = "pdf";
            dc.Name = "Referto";
            dc.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewCheckBoxColumn();
            dc.DataPropertyName = "DaInviare";
            dc.Name = "Da Inviare";
            dc.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(dc);
            dc = new DataGridViewTextBoxColumn();
            // Error text is drawn in red so failed rows stand out.
            dc.DefaultCellStyle.ForeColor = Color.Red;
            dc.DataPropertyName = "Errore";
            dc.Name = "Errore";
            dc.Width = 300;
            mainFrm.dgvExtractedData.Columns.Add(dc);

            // The default range runs from the first day of the current month to now; on the 17th
            // of a month it covers the 1st to the 17th.
            mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            mainFrm.dpDataA.Value = DateTime.Now;

            this.mainFrm.Text = "Invio Test Rapidi per Emergenza COVID-19";
            // These vaccine selectors are hidden because this plugin does not use them.
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.lblVaccino.Visible = false;
        }
        #endregion
        #region Funzioni di estrazione dati
        /// <summary>
        /// Both dates are read through .Value on both paths, so neither may be null. showMessage is
        /// not read here.
        /// </summary>
        public override void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            if (mainFrm.chkEstrai.Checked == false)
            {
                // Drops the time of day, so both bounds fall at midnight of their chosen days.
                DateTime fromDate = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
                DateTime toDate = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);
                dataExtractor = new CovidTestExtractor();
                dataExtractor.LoadData(mainFrm.idPatient, practitioner, fromDate, toDate);
                // ShowData clears and refills list, so the to-be-deleted rows below must be
                // appended after it, or they would be wiped.
                ShowData(dataExtractor);
                // Aggiungo in lista i test ancora presenti in cart_immagini con stato da eliminare perchè cancellati localmente
                using (MilleDbStorage db = new MilleDbStorage(mainFrm._connectionParams))
                {
                    var factory = db.ProviderFactory;
                    using (var conn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // Each returned codice serves both as the key for GetJsonReference and
                            // as the patient id.
                            cmd.CommandText = "select codice from cart_immagini where userid = @userid and rowid= 'covid19'";
                            var userIdParam = cmd.CreateParameter();
                            userIdParam.ParameterName = "@userid";
                            // A null practitioner id is sent as an empty string rather than as a
                            // null parameter.
                            userIdParam.Value = (object)practitioner.IdMw.IdStr ?? string.Empty;
                            cmd.Parameters.Add(userIdParam);
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Only entries flagged ToBeDeleted are used. A missing
                                    // reference or a null Data list yields an empty list, so the
                                    // loop does nothing.
                                    foreach (var to_be_deleted in GetJsonReference(reader[0].ToString())?.Data?.FindAll((d) => { return d.ToBeDeleted; }) ?? new List<JsonGeneric>())
                                    {
                                        // Entries that already carry the marker were shown once
                                        // before and are left out.
                                        if (to_be_deleted?.Error?.Contains("#SHOW_ONLY_FIRST_TIME#") == true)
                                            continue;
                                        string pazId = reader[0].ToString();
                                        // When a patient is selected, rows belonging to other
                                        // patients are skipped; with no selection, every patient
                                        // is listed.
                                        if (!string.IsNullOrEmpty(mainFrm.idPatient?.IdStr) && mainFrm.idPatient.IdStr != pazId)
                                            continue;
                                        var paz = mainFrm.patientAdapter.GetPatientFromId(pazId);
                                        // These rows are built with state Da_eliminare and
                                        // DaInviare set, so the sort places them among the rows to
                                        // send.
                                        GenericView gw = new GenericView() { StatoImg = mainFrm.imageList1.Images[3], Data = "", Telefono = GetNumbers(to_be_deleted.CustomData), Nome = paz.Cognome + " " + paz.Nome, CodiceFiscale = paz.CodiceFiscale, Risultato = to_be_deleted.CheckData, Id = to_be_deleted.Id, pdf = mainFrm.imageList1.Images[16], StatoDescrizione = "Da Eliminare", DaInviare = true, Elimina = mainFrm.imageList1.Images[14], InErrore = false, Errore = to_be_deleted.Error, Stato = enStati.Da_eliminare, Paziente = paz };
                                        list.Add(gw);
                                        // An error starting with "76 " gets the marker appended
                                        // and is saved at once. The row appears in this extraction
                                        // only, because the check above skips it the next time.
                                        if (to_be_deleted?.Error?.StartsWith("76 ") == true)
                                        {
                                            gw.Errore += "#SHOW_ONLY_FIRST_TIME#";
                                            AggiornaListaTestRapidiPaziente(gw, null);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Remote path: the grid is rebuilt only from what the server returns.
                mainFrm.source.Clear();
                mainFrm.source.ResumeBinding();
                list.Clear();
                mainFrm.dgvExtractedData.DataSource = mainFrm.source;
                // The cast requires the call to return a List of Dictionary<string,string>. The
                // practitioner's fiscal code is passed for both practitioner arguments.
                foreach (Dictionary<string, string> res in (List<Dictionary<string, string>>)servizi.ElencoTestSierologici(dpDataDa.Value.ToString("yyy/MM/dd"), dpDataA.Value.ToString("yyy/MM/dd"), practitioner.CodiceFiscale, practitioner.CodiceFiscale))
                {
                    try
                    {
                        // Lets the UI process messages while rows are added one by one.
                        Application.DoEvents();
                        bool inerrore = false;
                        // Each listed row needs all of these keys; a missing key throws inside the
                        // try, and only that row is skipped. Remote rows are marked Inviato, not
                        // to send, and carry no Object or Paziente.
                        list.Add(new GenericView { StatoImg = mainFrm.imageList1.Images[1], Data = res["dataTest"], Nome = res["cognomeAssistito"].Trim() + " " + res["nomeAssistito"].Trim(), CodiceFiscale = res["cfAssistito"], Telefono = GetNumbers(res["telefono"]), Risultato = res["risultato"], Id = res["protocolloTransazione"], pdf = mainFrm.imageList1.Images[16], StatoDescrizione = "Inviato", DaInviare = false, Elimina = mainFrm.imageList1.Images[14], InErrore = inerrore, Errore = "", Stato = enStati.Inviato, Object = null, Paziente = null });
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            // A descending sort on a bool puts true first. Rows in error come first, then rows
            // still to send, then the rest in ascending name order.
            var lis = list.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();
            list = lis.ToList();
            mainFrm.source.DataSource = list;
            // Send and print are enabled only when at least one row is listed.
            mainFrm.btnSend.Enabled = list.Count > 0;
            mainFrm.lblTotali.Text = "Totale test rapidi: " + list.Count();
            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Rebuilds list from the extractor's data. It keeps only items that are
        /// List&lt;Accertamento&gt;, and within them only tests with a non-empty
        /// CodiceMwRisultatoFuoriNorma.
        /// </summary>
        internal override void ShowData(IMillewinExtractor extractor)
        {
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;
            foreach (object data in extractor.GetData())
            {
                if (data is List<Accertamento> lAccertamenti)
                {
                    if (lAccertamenti != null)
                    {
                        foreach (var v in lAccertamenti)
                        {
                            if (!string.IsNullOrEmpty(v.CodiceMwRisultatoFuoriNorma))
                            {
                                IPaziente pazIdMw = null;

                                try
                                {
                                    var codice = 0;
                                    bool errore = false;

                                    codice = 0;
                                    // Any failing lookup here, for example a null
                                    // DataRegistrazione or patient name, throws, and the catch
                                    // drops just that test.
                                    pazIdMw = mainFrm.patientAdapter.GetPatientFromId(v.IdPazienteMw.IdStr);
                                    var jsonReference = GetJsonReference(v.IdPazienteMw.IdStr);
                                    // When several reference entries share this MwId, the last one
                                    // wins.
                                    var jsonGeneric = jsonReference?.Data?.LastOrDefault(d => d.MwId == v.Id);
                                    // With no remote Id, the state is the enum default (0); with
                                    // one, it is Da_aggiornare.
                                    enStati st = string.IsNullOrEmpty(jsonGeneric?.Id) ? default(enStati) : enStati.Da_aggiornare;
                                    // "1" maps to POSITIVO and any other code to NEGATIVO.
                                    // DaInviare is true when the entry is missing, lacks Id or
                                    // IdCustom, or is Da_aggiornare, and it is also not Deleted.
                                    // With no entry the row is to send; an entry with an Id and
                                    // Deleted true is not. The error is shown only when IdCustom
                                    // is empty or "-".
                                    list.Add(new GenericView { StatoImg = st == 0 ? mainFrm.imageList1.Images[codice] : mainFrm.imageList1.Images[1], Data = v.DataRegistrazione.Value.ToString("yyyy/MM/dd"), Nome = pazIdMw.Cognome.Trim() + " " + pazIdMw.Nome.Trim(), CodiceFiscale = pazIdMw.CodiceFiscale, Telefono = st == enStati.Inviato ? GetNumbers(jsonGeneric?.CustomData) : GetNumbers(pazIdMw.Telefono), Risultato = v.CodiceMwRisultatoFuoriNorma == "1" ? "POSITIVO" : "NEGATIVO", Id = jsonGeneric?.Id, IdSecondario = jsonGeneric?.IdCustom, pdf = string.IsNullOrEmpty(jsonGeneric?.Id) ? mainFrm.imageList1.Images[16] : mainFrm.imageList1.Images[12], StatoDescrizione = st.ToString(), DaInviare = (string.IsNullOrEmpty(jsonGeneric?.Id) || string.IsNullOrEmpty(jsonGeneric?.IdCustom) || st == enStati.Da_aggiornare) && (jsonGeneric?.Deleted == false || jsonGeneric == null) ? true : false, Elimina = mainFrm.imageList1.Images[14], InErrore = errore, Errore = !string.IsNullOrEmpty(jsonGeneric?.IdCustom) && jsonGeneric?.IdCustom != "-" ? "" : jsonGeneric?.Error, Stato = st, Object = v, Paziente = pazIdMw });
                                }
                                catch (Exception exc)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Passes the region code to the base plugin unchanged.
        /// </summary>
        public TestRapidiCovidCampaniaPlugin(string codiceRegione) : base(codiceRegione)
        {
        }
        #region Funzioni di invio dati
        /// <summary>
        /// Runs base.Send first. It then handles the rows that end up Inviato with DaInviare still
        /// set. The result is false if the base send failed or any row fails below.
        /// </summary>
        public override bool Send()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            var retValue = base.Send();
            AllegatiAdapter aa = new AllegatiAdapter(mainFrm._connectionParams);
            foreach (var gw in list.FindAll((l) => { return l.Stato == enStati.Inviato && l.DaInviare == true; }))
            {
                // Rows that already have IdSecondario, including the "-" placeholder, are not sent
                // again.
                if (string.IsNullOrEmpty(gw.IdSecondario))
                {
                    // Local rows keep their Accertamento in Object; it is read inside the try, so
                    // a failure here is reported as a row error.
                    var cAccrt = (Accertamento)gw.Object;
                    try
                    {
                        string codiceMef = cAccrt.ValoreNormale;
                        string codcamp = string.Empty;
                        string dataV = string.Empty;
                        string oraV = string.Empty;
                        if (!string.IsNullOrEmpty(codiceMef))
                        {
                            // ValoreNormale is read as text with several lines. The campaign code
                            // is the part of line 1 before the first "-". If there is no "-", it
                            // stays empty and takes the default below.
                            var l = GetLine(codiceMef, 1);
                            codcamp = l.IndexOf("-") >= 0 ? l.Substring(0, l.IndexOf("-")) : "";
                            var l2 = GetLine(codiceMef, 2);
                            var sp = l2?.IndexOf(" ") ?? -1;
                            if (sp >= 0)
                            {
                                dataV = l2.Substring(0, sp);
                                oraV = l2.Substring(sp + 1);
                            }
                        }
                        // Fallbacks: campaign "0", the row's date, and the registration time
                        // formatted HH:mm.
                        if (string.IsNullOrEmpty(codcamp))
                            codcamp = "0";
                        if (string.IsNullOrEmpty(dataV))
                            dataV = gw.Data;
                        if (string.IsNullOrEmpty(oraV))
                            oraV = cAccrt.DataRegistrazione.Value.ToString("HH:mm");

                        // Tests with no attachment are marked Eliminato and are not sent.
                        var lAllegati = aa.GetAllegatiByIDAccertamento(gw.Paziente.IdMw.IdStr, cAccrt.Id);
                        var msg = string.Empty;
                        if (lAllegati.Count > 0)
                        {
                            // Campaign "0" is never posted. The "-" placeholder stops it from
                            // being retried and shows the reason in the grid.
                            if (codcamp == "0")
                            {
                                gw.IdSecondario = "-";
                                gw.InErrore = false;
                                gw.Errore = "Non inviabile a Sinfonia";
                            }
                            else
                            {
                                msg = string.Empty;
                                // A fresh token is requested for each row sent.
                                var api = new ControllerAntigenicoApi(new Configuration { AccessToken = GetToken() });
                                // The ASL enum comes from the last character of CodiceAsl; a code
                                // ending in "3" gives value 3. A non-digit throws FormatException,
                                // which the catch below reports.
                                var aslOperatore = (AntigeniciInput.AslOperatoreEnum)Convert.ToInt32(practitioner.CodiceAsl.Substring(practitioner.CodiceAsl.Length - 1));
                                // POSITIVO maps to 1 and any other result to 2.
                                var risultato = (AntigeniciInput.RisultatoEnum)(gw.Risultato == "POSITIVO" ? 1 : 2);
                                // invio il test rapido a sinfonia
                                var dataInput = new AntigeniciInput(aslOperatore, cfAssistito: gw.Paziente.CodiceFiscale, idUtenteRichiedente: practitioner.CodiceFiscale, dataEsecuzioneTestSierologico: gw.Data, dataEsitazioneTest: dataV?.Replace("-", "/"), cfMedicoTitolare: practitioner.CodiceFiscale, nrfe: gw.Id, oraEsitazioneTest: oraV, orarioTest: cAccrt.DataRegistrazione.Value.ToShortTimeString(), protocolloTransazione: gw.Id, pdfReferto: msg, telefono: gw.Telefono, risultato: risultato, soggettoOperatore: AntigeniciInput.SoggettoOperatoreEnum.Medicopressostudio, tipologiaTest: Convert.ToInt32(GetCampaniaCode(codcamp)));
                                // The response Message is kept as the secondary protocol, which
                                // stops this row from being sent again.
                                var res = api.SendAntigeniciUsingPOST(dataInput);
                                gw.IdSecondario = res.Message;
                                gw.InErrore = false;
                                gw.Errore = "";
                            }
                        }
                        else
                        {
                            gw.Stato = enStati.Eliminato;
                        }
                    }
                    catch (Exception er)
                    {
                        // On any failure, the row's icons are reset. The known duplicate message
                        // gets its own text; any other error gets a generic one.
                        gw.pdf = mainFrm.imageList1.Images[16];
                        gw.StatoImg = mainFrm.imageList1.Images[2];
                        if (er.Message.Contains("Tampone esistente salvato nei duplicati")) // errore di Sinfonia
                            gw.Errore = "Tampone inviato a Sinfonia da altro software";
                        else
                            gw.Errore = "SINFONIA: Errore nell'invio";
                        gw.InErrore = true;
                        // One failed row makes the whole Send report failure, but the remaining
                        // rows are still processed.
                        retValue = false;
                    }
                    // Saved after every attempt, whether it succeeded or failed, so the stored
                    // reference matches what the grid shows.
                    AggiornaListaTestRapidiPaziente(gw, cAccrt);
                }
            }
            return retValue;
        }
        #endregion
        /// <summary>
        /// Maps a campaign code to the oid stored in tbl_attributi for table tamponi_rapidi,
        /// attribute cod_reg and region '150'. It returns the first match, or "" when none exists.
        /// Database errors are rethrown to the caller.
        /// </summary>
        private string GetCampaniaCode(string codice)
        {
            try
            {
                using (MilleDbStorage db = new MilleDbStorage(mainFrm._connectionParams))
                {
                    var factory = db.ProviderFactory;

                    using (var conn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT oid FROM tbl_attributi WHERE tabella = 'tamponi_rapidi' AND attributo = 'cod_reg' AND regione='150' AND valore = @valore";
                            var valoreParam = cmd.CreateParameter();
                            valoreParam.ParameterName = "@valore";
                            valoreParam.Value = (object)codice ?? string.Empty;
                            cmd.Parameters.Add(valoreParam);
                            using (DbDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // Only the first row is used; any further matches are ignored.
                                    return reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception doTest)
            {
                throw;
            }
            return "";
        }
        /// <summary>
        /// Restituisce la riga richiesta di un oggetto testuale
        /// </summary>
        /// <param name="text"></param>
        /// <param name="lineNumber">Il numero riga di testo richiesto</param>
        /// <returns></returns>
        public static string GetLine(string text, int lineNumber)
        {
            int counter = 0;
            using (StringReader sr = new StringReader(text))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    counter++;
                    if (lineNumber.Equals(counter))
                        return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Requests an OAuth client-credentials token. The URL, client id and secret come from the
        /// "mw_gate" region resources, with built-in values used when those are empty.
        /// </summary>
        private string GetToken()
        {
            var url = (DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_urltest_token", "") as string);
            if (string.IsNullOrEmpty(url))
                url = "https://auth-sanita.cdp-sanita.soresa.it/auth/realms/prod/protocol/openid-connect/token";
            var client_id = "YOUR_CLIENT_ID";
            var _client_id = (DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_client_id", "") as string);
            if (!string.IsNullOrEmpty(_client_id))
                client_id = _client_id;
            var client_secret = "YOUR_CLIENT_SECRET";
            var _client_secret = (DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "SORESA_secret", "") as string);
            if (!string.IsNullOrEmpty(_client_secret))
                client_secret = _client_secret;
            var client = new RestClient(url);
            var request = new RestRequest() { Method = Method.Post };
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("client_id", client_id);
            request.AddParameter("client_secret", client_secret);
            request.AddParameter("grant_type", "client_credentials");
            // An HTTP or network failure shows up here only as unusable content, which the parsing
            // below turns into an exception.
            var restResponse = client.Execute(request);
            var response = restResponse.Content;
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, "CAMPANIA", "Token");
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString(), "CAMPANIA", "Token");

                // If the content is empty or not JSON, or has no access_token key, this throws.
                // The catch then leads to the empty return below.
                var jsonResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                var accessToken = jsonResponse["access_token"].ToString();
                // An empty token is returned as null, while a failed request returns "".
                return accessToken.Length > 0 ? accessToken : null;
            }
            catch (Exception) { }
            return "";

        }
    }
}
