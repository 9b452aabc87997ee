/*
 * Extracts rapid COVID antigen test records, shows them in the host form's grid, and sends or
 * cancels them through a service object loaded at runtime. Init stores the practitioner and form
 * and loads the service assembly, and SetGUI builds the grid columns. ExtractAndShowData fills the
 * shared `list` in one of two ways. It either reads local records plus the patient's "covid19"
 * text attachment, or asks the remote service for tests already sent; it then sorts the rows and
 * binds them. Send walks the rows flagged DaInviare, calls insertion or cancellation, updates each
 * row in place and writes the outcome back into the "covid19" attachment through
 * AggiornaListaTestRapidiPaziente, which later extractions read through GetJsonReference to decide
 * each row's state. Stampa renders the same list as an HTML summary, and ExtractAndShowData, Send
 * and Stampa all read mainFrm, practitioner or servizi, so Init has to run before them.
 */
using Beans;
using Beans.Interface;
using DAO;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Eu.Teltaza.MilleCommons.Utility;
using Utility;

namespace MilleExtractor
{
    /// <summary>
    /// Extractor plugin for rapid tests driven by frmExtractor; the region code given to the
    /// constructor decides in Init which service assembly is loaded.
    /// </summary>
    class TestRapidiCovidPlugin : IExtractor
    {

        /// <summary>
        /// Host form, assigned in Init; its controls, connection parameters, patient adapter and
        /// image list are used directly throughout.
        /// </summary>
        internal frmExtractor mainFrm;
        /// <summary>
        /// Current user, assigned in Init; it is cast to IPdsUser wherever a tax code or name is
        /// needed, so a user of another type makes those casts throw.
        /// </summary>
        internal IUser practitioner;
        /// <summary>
        /// Replaced by a new CovidTestExtractor on every local extraction.
        /// </summary>
        internal DataExtractors.IMillewinExtractor dataExtractor = null;
        /// <summary>
        /// Rows bound to the grid and shared by extraction, Send and Stampa; it is cleared before
        /// each refill, then replaced by a sorted copy and rebound.
        /// </summary>
        internal List<GenericView> list = new List<GenericView>();
        /// <summary>
        /// Dynamic, so method names and result members are resolved only at run time; it stays null
        /// if LoadServiceAssembly fails, and any call on it then throws a binder exception.
        /// </summary>
        internal dynamic servizi;

        /// <summary>
        /// The value "120" selects the LazioCom assembly in LoadServiceAssembly; any other value
        /// selects LACN.2.0.dll.
        /// </summary>
        public string CodiceRegione { get; }

        public TestRapidiCovidPlugin(string codiceRegione)
        {
            CodiceRegione = codiceRegione;
        }

        /// <summary>
        /// Two modes chosen by chkEstrai: unchecked reads local records in the date range and adds
        /// the attachment entries flagged ToBeDeleted; checked lists what the remote service
        /// already holds. Both dates must have a value, because .Value on a null DateTime? throws
        /// InvalidOperationException.
        /// </summary>
        public virtual void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {

            if (!mainFrm.chkEstrai.Checked)
            {
                // leggo le registrazioni private!!!
                var da = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
                // Both bounds are cut to midnight, so a 14:30 value on any day becomes 00:00 of
                // that same day before LoadData runs.
                var a = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);

                dataExtractor = new DataExtractors.CovidTestExtractor(); ;
                // idPatient may hold a single-patient filter set by GridCellClick.
                dataExtractor.LoadData(mainFrm.idPatient, practitioner, da, a);
                // ShowData clears list and refills it, so the rows for pending deletions below
                // must be added after this call or they would be wiped.
                ShowData(dataExtractor);

                // vado sulla tabella cart_immagini e recupero quelle private 
                using (var dbStorage = new MilleBridge.MilleDbStorage(mainFrm._connectionParams))
                {

                    // The storage object is used only to obtain its provider factory; the
                    // connection itself is built by the host form.
                    var factory = (dbStorage as MilleBridge.BaseDao).ProviderFactory;
                    using (var conn = mainFrm.CreateConnection(factory, mainFrm._connectionParams))
                    {
                        using (var command = conn.CreateCommand())
                        {
                            // Each returned codice is then treated as a patient id, both for
                            // reading the JSON attachment and for the patient lookup.
                            command.CommandText = "select codice from cart_immagini where userid = @userid and rowid= 'covid19'";
                            var userParam = command.CreateParameter();
                            userParam.ParameterName = "@userid";
                            // A null user id is sent as DBNull rather than leaving the parameter
                            // without a value.
                            userParam.Value = (object)practitioner.IdMw.IdStr ?? DBNull.Value;
                            command.Parameters.Add(userParam);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // A missing attachment, unparsable JSON or a null Data list
                                    // all collapse to an empty list, so nothing is added for that
                                    // patient.
                                    var privateList = GetJsonReference(reader[0].ToString())?.Data?.FindAll(d => d.ToBeDeleted) ?? new List<JsonGeneric>();
                                    foreach (var priv in privateList)
                                    {
                                        // Entries carrying the marker were already shown once and
                                        // are not listed again.
                                        if (priv?.Error?.Contains("#SHOW_ONLY_FIRST_TIME#") == true)
                                        {
                                            continue;
                                        }
                                        var paz = mainFrm.patientAdapter.GetPatientFromId(reader[0].ToString());
                                        // Stato Da_eliminare with DaInviare true makes Send call
                                        // the cancellation for this row; Telefono and Risultato
                                        // come back from CustomData and CheckData, the fields
                                        // where AggiornaListaTestRapidiPaziente stored them.
                                        var tssView = new GenericView { StatoImg = mainFrm.imageList1.Images[3], Data = "", Telefono = priv.CustomData, Nome = paz.Cognome + " " + paz.Nome, CodiceFiscale = paz.CodiceFiscale, Risultato = priv.CheckData, Id = priv.Id, Errore = priv.Error, pdf = mainFrm.imageList1.Images[16], StatoDescrizione = "Da Eliminare", DaInviare = true, Elimina = mainFrm.imageList1.Images[14], InErrore = false, Stato = enStati.Da_eliminare, Paziente = paz };
                                        list.Add(tssView);

                                        // When the stored error starts with "76 " the row is shown
                                        // now, but the marker is appended and saved, so the next
                                        // extraction skips it at the check above.
                                        if (priv?.Error?.StartsWith("76 ") == true)
                                        {
                                            tssView.Errore = tssView.Errore + "#SHOW_ONLY_FIRST_TIME#";
                                            // With a null record, the update branch sets IdCustom
                                            // and Error, then throws on a.Id inside its empty
                                            // catch, so the appended marker is still saved while
                                            // MwId keeps its old value.
                                            AggiornaListaTestRapidiPaziente(tssView, null);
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
                // The binding source is emptied and binding resumed before the list is refilled
                // from the service.
                mainFrm.source.Clear();
                mainFrm.source.ResumeBinding();

                list.Clear();

                mainFrm.dgvExtractedData.DataSource = mainFrm.source;

                //metodo per test rapidi
                try
                {
                    // With the "yyy" specifier the year prints with at least three digits, so a
                    // four-digit year is unchanged; the "/" in the format is the current culture's
                    // date separator. The practitioner's tax code fills both identity arguments.
                    List<Dictionary<string, string>> risposta = servizi.ElencoTestSierologici(dpDataDa.Value.ToString("yyy/MM/dd"), dpDataA.Value.ToString("yyy/MM/dd"), ((IPdsUser)practitioner).CodiceFiscale, ((IPdsUser)practitioner).CodiceFiscale);
                    if (risposta != null)
                    {
                        foreach (var el in risposta)
                        {
                            // A record lacking any expected key throws KeyNotFoundException into
                            // this empty catch, so that record is dropped while the loop goes on.
                            try
                            {
                                // Lets the form repaint while a long response is being processed.
                                System.Windows.Forms.Application.DoEvents();
                                var sierologicitRapidi = false;

                                // Remote rows are Inviato with DaInviare false, so Send skips
                                // them; they carry no Object or Paziente, so clicks on their name
                                // or referto cells do nothing.
                                list.Add(new GenericView { StatoImg = mainFrm.imageList1.Images[1], Data = el["dataTest"], Nome = el["cognomeAssistito"].Trim() + " " + el["nomeAssistito"].Trim(), CodiceFiscale = el["cfAssistito"], Telefono = el["telefono"], Risultato = el["risultato"], Id = el["protocolloTransazione"], pdf = mainFrm.imageList1.Images[16], StatoDescrizione = "Inviato", DaInviare = false, Elimina = mainFrm.imageList1.Images[14], InErrore = sierologicitRapidi, Errore = "", Stato = enStati.Inviato });

                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                }
                catch (MefException mefex)
                {
                    //se è un errore di blocco, qui devo resettare le masterpassword salvate e reinserite
                    if (mefex.ErrorType == MefErrorType.BLOCCATO || mefex.ErrorType == MefErrorType.PASSWORD_SCADUTA || mefex.ErrorType == MefErrorType.PIN_SCADUTO)
                    {
                        // On a blocked account or an expired password or PIN, the stored PIN is
                        // removed only in the expired-PIN case, the saved password is locked in
                        // every such case, and the service password is overwritten.
                        if (mefex.ErrorType == MefErrorType.PIN_SCADUTO)
                        {
                            EncryptedCredentialsWrapper.DeletePin("sogei", string.Empty, practitioner);
                        }
                        EncryptedCredentialsWrapper.LockPassword("sogei", ((IPdsUser)practitioner).CodiceFiscale, practitioner);

                        this.servizi.Password = "_BLOCKED";  //questo è un break.

                    }
                    // The exception always reaches the caller, whether or not credentials were
                    // reset.
                    throw mefex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }


            // true sorts before false in descending order, so rows in error come first, then rows
            // still to send, then the rest by name; rows (false,true,"B"), (true,false,"C"),
            // (false,false,"A") come out as C, B, A.
            list = list.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();

            mainFrm.source.DataSource = list;
            // Sending and printing are enabled only when at least one row exists.
            mainFrm.btnSend.Enabled = list.Count > 0;
            mainFrm.lblTotali.Text = "Totale test rapidi: " + list.Count().ToString();
            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Reads text attachment "covid19", page 0, for the given patient and deserializes it; with
        /// no attachment the result is null.
        /// </summary>
        internal JsonGenericReference GetJsonReference(string patientId)
        {
            JsonGenericReference jsonRef = null;
            var allAd = new MilleBridge.Adapter.AllegatiAdapter(mainFrm._connectionParams);
            var al = allAd.GetAllegatoByID(patientId, "covid19", 0, Beans.TipoAllegato.TESTO);
            if (al != null)
            {
                jsonRef = JsonConvert.DeserializeObject<JsonGenericReference>(al.Testo,
                     new JsonSerializerSettings
                     {
                         Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                         {
                             // Marking every error handled makes the serializer skip bad members
                             // instead of throwing, so malformed text can yield a partially filled
                             // object or null.
                             ev.ErrorContext.Handled = true;
                         }
                     });
            }

            return jsonRef;
        }

        /// <summary>
        /// Rebuilds list from the extractor: only List&lt;Accertamento&gt; results are read, and
        /// each record with a non-empty result code becomes a row whose state comes from the
        /// patient's JSON attachment.
        /// </summary>
        internal virtual void ShowData(DataExtractors.IMillewinExtractor extractor)
        {
            int c = 0;

            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();

            list.Clear();

            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            foreach (var item in extractor.GetData())
            {
                if (item is List<Accertamento>)
                {
                    List<Accertamento> res = item as List<Accertamento>;

                    if (res != null)
                    {
                        foreach (Accertamento data in res)
                        {
                            // Records without a result code are skipped; "1" shows as POSITIVO and
                            // any other non-empty value as NEGATIVO.
                            if (!string.IsNullOrEmpty(data.CodiceMwRisultatoFuoriNorma))
                            {
                                IPaziente paz = null;
                                try
                                {
                                    int icnt = 0;
                                    bool inerrore = false;

                                    icnt = 0;
                                    
                                        // The patient and the attachment are read again for every
                                        // record, even when several records belong to the same
                                        // patient.
                                        paz = mainFrm.patientAdapter.GetPatientFromId(data.IdPazienteMw.IdStr);
                                        var jsRef = GetJsonReference(data.IdPazienteMw.IdStr);
                                        // Entries are matched on MwId, the local record id;
                                        // LastOrDefault lets the latest of several matching
                                        // entries win.
                                        var json = jsRef?.Data?.LastOrDefault(d => d.MwId == data.Id);

                                        // A stored protocol id means the test was already sent;
                                        // without one the row is pending.
                                        enStati stato = string.IsNullOrEmpty(json?.Id) ? enStati.Da_inviare : enStati.Inviato;

                                        if (json?.Error?.Contains("#SHOW_ONLY_FIRST_TIME#") == true)
                                        {
                                            continue;
                                        }

                                        // Sent rows show the digits of the stored phone and
                                        // pending rows the digits of the patient's mobile. Object
                                        // keeps the record so that Send and GridCellClick can cast
                                        // it back, and a null DataRegistrazione throws here, so
                                        // the record falls into the catch and is not listed.
                                        var bttView = new GenericView { StatoImg = stato == enStati.Da_inviare ? mainFrm.imageList1.Images[icnt] : mainFrm.imageList1.Images[1], Data = data.DataRegistrazione.Value.ToString("yyyy/MM/dd"), Nome = paz.Cognome + " " + paz.Nome, CodiceFiscale = paz.CodiceFiscale, Telefono = stato == enStati.Inviato ? GetNumbers(json?.CustomData) : GetNumbers(paz.Cellulare), Risultato = data.CodiceMwRisultatoFuoriNorma == "1" ? "POSITIVO" : "NEGATIVO", Id = json?.Id, pdf = string.IsNullOrEmpty(json?.Id) ? mainFrm.imageList1.Images[16] : mainFrm.imageList1.Images[12], StatoDescrizione = stato.ToString(), DaInviare = string.IsNullOrEmpty(json?.Id) || stato == enStati.Da_aggiornare, Elimina = mainFrm.imageList1.Images[14], InErrore = inerrore, Errore = json?.Error, Stato = stato, Object = data, Paziente = paz };
                                        list.Add(bttView);

                                        // Same show-once handling as for pending deletions, keyed
                                        // on an error that starts with "56 ".
                                        if (json?.Error?.StartsWith("56 ") == true)
                                        {
                                            bttView.Errore = bttView.Errore + "#SHOW_ONLY_FIRST_TIME#";
                                            AggiornaListaTestRapidiPaziente(bttView, null);
                                        }
                                    c++;
                                }
                                catch (Exception ex)
                                {
                                }
                            }

                        }
                    }
                }
            }
        }

        public void GridCellClick(int columnIndex)
        {
            // Column names are compared in lower case against the names set in SetGUI, so renaming
            // a column there silently disables this branch.
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "cognome nome")
            {
                // The row comes from the first selected cell, not from the clicked column index.
                var c = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var vals = (GenericView)mainFrm.dgvExtractedData.Rows[c].DataBoundItem;
                // Rows built from the remote listing have no patient and cannot be used as a
                // filter.
                if (vals.Paziente == null)
                {
                    return;
                }

                if (TopMostMessageBox.Show("Filtrare la lista sull'assistito " + vals.Nome + "?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Sets the patient filter, switches the form to single-patient mode and reruns
                    // the extraction through the form's own handler.
                    mainFrm.idPatient = vals.Paziente.IdMw;
                    mainFrm.radioButton2.Checked = true;
                    mainFrm.radioButton2.Text = vals.Nome ?? "";
                    mainFrm.btnEstrai_Click(null, null);
                }
            }

            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "referto")
            {
                var c = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var vals = (GenericView)mainFrm.dgvExtractedData.Rows[c].DataBoundItem;
                // The report can be opened only for rows that have a protocol id and a local
                // record; remote rows have no Object and return here.
                if (!string.IsNullOrEmpty(vals.Id))
                {
                    var check = (Accertamento)vals.Object;
                    if (check == null)
                    {
                        return;
                    }

                    // Opens GestioneAllegati.exe on the record's attachments, passing user and
                    // patient ids in IdEsa form, the record id through StringToHex, and the same
                    // table tag "cart_accert" that LinkRefertoToAccertamento stores.
                    var psi = new ProcessStartInfo("GestioneAllegati.exe")
                    {
                        Arguments = "/U:" + practitioner.IdMw.IdEsa + " /C:" + vals.Paziente.IdMw.IdEsa + " /R:" + check.Id.StringToHex() + " /T:cart_accert",
                        WindowStyle = ProcessWindowStyle.Normal,
                        CreateNoWindow = false,
                        UseShellExecute = false,
                        RedirectStandardError = true
                    };


                    // The process is started and not waited for.
                    var p = Process.Start(psi);

                }
            }
        }

        /// <summary>
        /// practitioner and mainFrm must be set before LoadServiceAssembly, because it reads the
        /// user id and the form's connection parameters.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            practitioner = practitionerUser;
            mainFrm = mainForm;

            LoadServiceAssembly(CodiceRegione);

            TopMostMessageBox.Show("ATTENZIONE: l’estrazione/invio dei dati elabora solo le registrazioni effettuate in Millewin con l’accertamento: TAMPONE RAPIDO ANTIGENE SARS-COVID-2", "Avviso", MessageBoxButtons.OK);
        }

        /// <summary>
        /// Creates servizi from an assembly loaded by a path relative to the current directory and
        /// passes it the stored credentials; any failure is swallowed, leaving servizi null or
        /// without credentials.
        /// </summary>
        private void LoadServiceAssembly(string regione)
        {
            try
            {


                if (regione == "120")
                {
                    var type = Assembly.LoadFrom("LazioCom.dll").GetType("LazioCom.Services");
                    this.servizi = Activator.CreateInstance(type);

                    var pwPDS = string.Empty;
                    var username = string.Empty;
                    var isPDS = false;
                    // This branch looks up credentials under "LAZIO" with isPDS false and hands
                    // only username and password to the service.
                    var cred = EncryptedCredentialsWrapper.GetCredenziali("LAZIO", isPDS, practitioner.IdMw.IdStr, out X509Certificate2 cert, "_uid");
                    pwPDS = cred.Password;
                    username = cred.Username;
                    this.servizi.SetCredentials(username, pwPDS);
                }
                else
                {
                    var type = Assembly.LoadFrom("LACN.2.0.dll").GetType("LACN.EmergenzaCovidTestRapidiManager");
                    this.servizi = Activator.CreateInstance(type);

                    var pwPDS = string.Empty;
                    var username = string.Empty;
                    var pinPDS = string.Empty;
                    var isPDS = true;
                    // This branch uses isPDS true and also passes the PIN and a proxy taken from
                    // the connection parameters.
                    var cred = EncryptedCredentialsWrapper.GetCredenziali("sogei", isPDS, practitioner.IdMw.IdStr, out X509Certificate2 cert, "_uid");
                    pwPDS = cred.Password;
                    username = cred.Username;
                    pinPDS = cred.Pincode;

                    var prxy = MillepatPorting.GetProxy(mainFrm._connectionParams);
                    this.servizi.SetCredentials(username, pwPDS, pinPDS, prxy);
                }

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Keeps only digit characters, so "+39 (06) 123" becomes "3906123"; a null input throws
        /// inside Where and yields "".
        /// </summary>
        public static string GetNumbers(string input)
        {
            try
            {
                return new string(input.Where(c => char.IsDigit(c)).ToArray());
            }
            catch (Exception ex) { return ""; }
        }

        /// <summary>
        /// Returns true when at least one row ended in error; rows are updated in place and every
        /// processed row is persisted through AggiornaListaTestRapidiPaziente.
        /// </summary>
        public virtual bool Send()
        {
            var any = false;

            // FindAll copies the matching rows, so rows changing DaInviare during the loop do not
            // disturb the iteration.
            var listToSend = list.FindAll(l => l.DaInviare);

            foreach (var item in listToSend)
            {
                Accertamento chk = null;
                try
                {


                    System.Windows.Forms.Application.DoEvents();
                    // Rows for pending deletions have no Object, so chk is null for them and is
                    // passed on as null.
                    chk = (Accertamento)item.Object;
                    switch (item.Stato)
                    {
                        case enStati.Da_inviare:
                            // Only rows that have no protocol id yet are inserted.
                            if (string.IsNullOrEmpty(item.Id))
                            {
                                // esegui invio!
                                var txt = chk.ValoreNormale;
                                var tempHour = string.Empty;
                                var tempMin = string.Empty;
                                string h = string.Empty;

                                if (!string.IsNullOrEmpty(txt))
                                {
                                    var line1 = GetLine(txt, 1);
                                    tempHour = line1.IndexOf("-") >= 0 ? line1.Substring(0, line1.IndexOf("-")) : "";

                                    var line2 = GetLine(txt, 2);
                                    tempMin = line2.IndexOf(" ") >= 0 ? line2.Substring(0, line2.IndexOf(" ")) : "";
                                    h = line2?.Substring((line2.IndexOf(" ") + 1));
                                }

                                // An empty value and a literal "0" both end up as "0000".
                                if (string.IsNullOrEmpty(tempHour))
                                {
                                    tempHour = "0";
                                }

                                if (tempHour == "0")
                                {
                                    tempHour = "0000";
                                }

                                // Without a parsed value the row's date string is used, which has
                                // no "-" for the Replace below to change.
                                if (string.IsNullOrEmpty(tempMin))
                                {
                                    tempMin = item.Data;
                                }

                                // Without a parsed value the registration time in HH:mm is used.
                                if (string.IsNullOrEmpty(h))
                                {
                                    h = chk.DataRegistrazione.Value.ToString("HH:mm");
                                }

                                // The result is sent as "P" or "N", followed by the phone, the
                                // practitioner's tax code twice, the patient's tax code, the date,
                                // the registration time, tempHour, the composed date-time string,
                                // the e-mail and the test code; the reply is read through esito,
                                // protocolloTransazione, descrizioneEsito and pdfReferto.
                                var risposta = servizi.InserimentoTestSierologico(item.Risultato == "POSITIVO" ? "P" : "N", item.Telefono, ((IPdsUser)practitioner).CodiceFiscale, ((IPdsUser)practitioner).CodiceFiscale, item.Paziente.CodiceFiscale, item.Data, chk.DataRegistrazione.Value.ToString("HH:mm"), tempHour, tempMin.Replace("-", "/") + " " + h, item.Paziente.Email, chk.CodiceAccertamento);
                                // "00" is the only esito treated as success.
                                if (risposta.esito == "00")
                                {

                                    // The protocol id makes later extractions show the record as
                                    // sent.
                                    item.Id = risposta.protocolloTransazione;

                                    item.StatoImg = mainFrm.imageList1.Images[1];

                                    item.Stato = enStati.Inviato;

                                    item.StatoDescrizione = item.Stato.ToString();
                                    item.pdf = mainFrm.imageList1.Images[12];
                                    item.InErrore = false;
                                    item.Errore = "";

                                    //associo il referto
                                    LinkRefertoToAccertamento(chk, risposta.pdfReferto, practitioner.IdMw, item.Paziente.IdMw, risposta.protocolloTransazione);
                                }
                                else
                                {
                                    item.pdf = mainFrm.imageList1.Images[16];
                                    item.StatoImg = mainFrm.imageList1.Images[2];
                                    // The error is stored as esito, a space and the description;
                                    // an esito of "56" thus yields "56 ...", the prefix ShowData
                                    // checks for its show-once handling.
                                    item.Errore = risposta.esito + " " + risposta.descrizioneEsito;
                                    item.InErrore = true;
                                    any = true;
                                }

                            }
                            break;
                        case enStati.Da_eliminare:
                            // Cancellation is keyed by the stored protocol id.
                            var deleted = servizi.CancellazioneTestSierologico(item.Id, ((IPdsUser)practitioner).CodiceFiscale, ((IPdsUser)practitioner).CodiceFiscale, item.Paziente.CodiceFiscale);
                            if (deleted.esito == "00")
                            {
                                item.DaInviare = false;
                                item.StatoImg = mainFrm.imageList1.Images[1];
                                item.Stato = enStati.Eliminato;
                                item.StatoDescrizione = item.Stato.ToString();
                                item.InErrore = false;
                                item.Errore = "";
                            }
                            else
                            {
                                item.StatoImg = mainFrm.imageList1.Images[2];
                                item.Errore = deleted.esito + " " + deleted.descrizioneEsito;
                                item.InErrore = true;
                                // On esito "75" the row is treated as removed, with its error text
                                // kept, yet it still counts toward the returned flag.
                                if (deleted.esito == "75")
                                {
                                    item.InErrore = false;
                                    item.Stato = enStati.Eliminato;
                                    item.DaInviare = false;
                                }
                                any = true;
                            }
                            break;
                        case enStati.Inviato:
                            break;
                    }

                    // Saves each row's outcome, including rows whose Stato made no call, so errors
                    // and protocol ids survive to the next extraction.
                    AggiornaListaTestRapidiPaziente(item, chk);

                }
                catch (MefException mefex)
                {
                    //se è un errore di blocco, qui devo resettare le masterpassword salvate e reinserite
                    if (mefex.ErrorType == MefErrorType.BLOCCATO || mefex.ErrorType == MefErrorType.PASSWORD_SCADUTA || mefex.ErrorType == MefErrorType.PIN_SCADUTO)
                    {
                        if (mefex.ErrorType == MefErrorType.PIN_SCADUTO)
                        {
                            EncryptedCredentialsWrapper.DeletePin("sogei", string.Empty, practitioner);
                        }
                        EncryptedCredentialsWrapper.LockPassword("sogei", ((IPdsUser)practitioner).CodiceFiscale, practitioner);

                        // Same credential reset as in ExtractAndShowData; the row is then marked
                        // as a connection error and the loop moves on to the next row.
                        this.servizi.Password = "_BLOCKED";  //questo è un break.

                    }

                    item.StatoImg = mainFrm.imageList1.Images[2];
                    item.Errore = "Errore di connessione al server (" + mefex.Message + ")";
                    item.InErrore = true;
                    any = true;
                    AggiornaListaTestRapidiPaziente(item, chk);
                }
                catch (Exception ex)
                {
                    var erMsg = ex.Message;
                    // Messages containing "401" are replaced by a credentials notice.
                    if (erMsg.Contains("401"))
                    {
                        erMsg = "Credenziali non valide";
                    }

                    item.StatoImg = mainFrm.imageList1.Images[2];
                    item.Errore = "Errore di connessione al server (" + erMsg + ")";
                    item.InErrore = true;

                    any = true;
                    AggiornaListaTestRapidiPaziente(item, chk);
                }
            }

            return any;
        }

        /// <summary>
        /// Returns the value of the first row matching option and user, or an empty string when
        /// there is none; a NULL value makes the string cast throw.
        /// </summary>
        public static string GetFromUserOpzioni(string opz, string userid, Utility.DBConnectionParams pars)
        {
            var sql = "SELECT valore FROM user_opzioni WHERE opzione = @opzione AND userid = @userid";

            using (DbConnection conn = CreateConnection(pars.ConnectionString()))
            {
                conn.Open();
                using (DbCommand command = conn.CreateCommand())
                {
                    command.CommandText = sql;

                    DbParameter param0 = command.CreateParameter();
                    param0.ParameterName = "@opzione";
                    // A null option is sent as DBNull, while userid is assigned as given.
                    param0.Value = (object)opz ?? DBNull.Value;

                    command.Parameters.Add(param0);

                    DbParameter param1 = command.CreateParameter();
                    param1.ParameterName = "@userid";
                    param1.Value = userid;

                    command.Parameters.Add(param1);
                    command.Prepare();

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            return (string)reader["valore"];
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Line numbers are 1-based; a number below 1 or past the last line gives "", so "a\nb"
        /// returns "b" for 2 and "" for 3. A null text makes StringReader throw.
        /// </summary>
        public static string GetLine(string text, int lineNumber)
        {
            int i = 0;
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    i++;
                    if (lineNumber.Equals(i))
                        return line;
                }
            }
            return "";
        }

        /// <summary>
        /// Builds an unopened connection from the factory registered as "Npgsql"; the caller opens
        /// and disposes it.
        /// </summary>
        static DbConnection CreateConnection(
        string _connectionString)
        {
            // Assume failure.
            DbConnection connection = null;
            {
                // Create the DbProviderFactory and DbConnection.
                var conn = System.Data.Common.DbProviderFactories.GetFactory("Npgsql");
                connection = conn.CreateConnection();
                connection.ConnectionString = _connectionString;

            }
            return connection;
        }

        /// <summary>
        /// Read-modify-write of the patient's "covid19" attachment: load and parse it, start an
        /// empty one if needed, then add or update the entries whose Id equals the row's Id, and
        /// store the whole serialized list again. v.Paziente must not be null.
        /// </summary>
        internal void AggiornaListaTestRapidiPaziente(GenericView v, Accertamento a)
        {
            JsonGenericReference jsonRef = null;

            var allAd = new MilleBridge.Adapter.AllegatiAdapter(mainFrm._connectionParams);

            var al = allAd.GetAllegatoByID(v.Paziente.IdMw.IdStr, "covid19", 0, Beans.TipoAllegato.TESTO);
            if (al != null)
            {
                jsonRef = JsonConvert.DeserializeObject<JsonGenericReference>(al.Testo,
                     new JsonSerializerSettings
                     {
                         Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
                         {
                             ev.ErrorContext.Handled = true;
                         }
                     });
            }

            // Covers a missing attachment, unparsable text and a null Data list alike.
            if (jsonRef?.Data == null)
            {
                jsonRef = new JsonGenericReference();
                jsonRef.Data = new List<JsonGeneric>();
            }

            if (jsonRef.Data.FindAll(d => d.Id == v.Id).Count == 0)
            {
                // New entries start neither deleted nor pending deletion, and MwId is empty when
                // no record is given.
                jsonRef.Data.Add(new JsonGeneric { Deleted = false, CheckData = v.Risultato, Id = v.Id, IdCustom = v.IdSecondario, CustomData = v.Telefono, PatientId = v.Paziente.IdMw.IdStr, MwId = a == null ? "" : a.Id, ToBeDeleted = false, Error = v.Errore });
            }
            else
            {
                // Every entry with the same Id is updated, not just the first.
                foreach (var jsonItem in jsonRef.Data.FindAll(d => d.Id == v.Id))
                {
                    // The empty catch covers a null a: IdCustom and Error are already set when
                    // a.Id throws, so only MwId is left unchanged.
                    try
                    {
                        jsonItem.IdCustom = v.IdSecondario;
                        jsonItem.Error = v.Errore;
                        jsonItem.MwId = a.Id;
                    }
                    catch (Exception) { }

                    // Clearing ToBeDeleted keeps ExtractAndShowData from listing the entry as a
                    // pending deletion again.
                    if (v.Stato == enStati.Eliminato)
                    {
                        jsonItem.ToBeDeleted = false;
                        jsonItem.Deleted = true;
                    }
                }
            }

            // One text attachment per patient, id "covid19" on page 0, holds the whole entry list,
            // so each save rewrites all of it.
            var allegatoList = new List<Allegato>() {
                                new Allegato(){
                                    IdPazienteMw = v.Paziente.IdMw,
                                    IdMedico = practitioner.IdMw,
                                    Id = "covid19",
                                    Testo = JsonConvert.SerializeObject(jsonRef),
                                    DataInserimento = DateTime.Now,
                                    DataAggiornamento = DateTime.Now,
                                    Tipo = TipoAllegato.TESTO,
                                    Pagina = 0,
                                    Riferimento = "paziente"
                                    }
                                };

            // Stored with the flag false, while the report attachment in LinkRefertoToAccertamento
            // passes true.
            allAd.Store(allegatoList, false);
        }

        /// <summary>
        /// Writes the PDF bytes to a temp file, copies it into the images folder and registers it
        /// as an image attachment on the record with tag "cart_accert". It returns true on success;
        /// any failure, a null byte array included, shows the message and returns false.
        /// </summary>
        public bool LinkRefertoToAccertamento(Accertamento accertamento, byte[] referto, Beans.Interface.IIdMw userId, Beans.Interface.IIdMw patientId, string nre)
        {
            var retVal = false;

            try
            {

                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), string.Format("ref_test_rapido_covid{0}.pdf", Guid.NewGuid()));
                // The GUID in the name already makes a clash unlikely; an existing file is still
                // removed first.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                File.WriteAllBytes(tempPath, referto);
                var destFolder = GenericUtils.GetDirImmagini();
                string fileName = System.IO.Path.GetFileName(tempPath);
                fileName = System.IO.Path.Combine(destFolder, fileName);
                // File.Copy below does not overwrite, so the name returned here is the one the
                // copy relies on.
                fileName = Tools.GetUniqueFilename(fileName);

                System.IO.File.Copy(tempPath, fileName);


                Allegato allegato =
                    new Allegato
                    {
                        IdPazienteMw = patientId,
                        IdMedico = userId,
                        Id = accertamento.Id,
                        DataInserimento = DateTime.Now,
                        DataAggiornamento = DateTime.Now,
                        Pagina = 0,
                        Riferimento = "cart_accert",
                        NomeFile = Path.GetFileName(fileName),
                        FullPathName = fileName,
                        NomeDirectory = destFolder,
                        Tipo = TipoAllegato.IMMAGINE,
                        Annotazione = "Referto test rapido COVID-19",
                        Testo = null,
                    };

                var allAd = new MilleBridge.Adapter.AllegatiAdapter(mainFrm._connectionParams);
                var allegatoList = new List<Allegato>() { allegato };
                // The true flag here differs from the false passed for the JSON attachment.
                allAd.Store(allegatoList, true);

                retVal = true;

            }
            catch (Exception ex)
            {
                TopMostMessageBox.Show(ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Adds eleven columns bound by DataPropertyName to GenericView members; the "Cognome Nome"
        /// and "Referto" names must match what GridCellClick compares in lower case.
        /// </summary>
        public virtual void SetGUI()
        {
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = "StatoImg";
            column.Name = "";
            column.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Data";
            column.Name = "Data";
            column.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Nome";
            column.Name = "Cognome Nome";
            column.Width = 160;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "CodiceFiscale";
            column.Name = "Codice Fiscale";
            column.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Telefono";
            column.Name = "Telefono";
            column.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Risultato";
            column.Name = "Esito";
            column.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "StatoDescrizione";
            column.Name = "Stato";
            column.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Id";
            column.Name = "Protocollo";
            column.Width = 130;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewImageColumn();
            column.DataPropertyName = "pdf";
            column.Name = "Referto";
            column.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = "DaInviare";
            column.Name = "Da Inviare";
            column.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DefaultCellStyle.ForeColor = Color.Red;
            column.DataPropertyName = "Errore";
            column.Name = "Errore";
            column.Width = 300;
            mainFrm.dgvExtractedData.Columns.Add(column);

            // The default range runs from the first day of the current month to now.
            mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            mainFrm.dpDataA.Value = DateTime.Now;

            mainFrm.Text = "Invio Test Rapidi per Emergenza COVID-19";

            // Vaccine-related controls of the shared form are hidden for this plugin.
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.lblVaccino.Visible = false;
        }

        /// <summary>
        /// Returns a file name built as "TEST_COVID_RAPIDI_" plus yyyyMMdd_HHmm, with the page in
        /// htmlPage; an empty list or any failure yields "" for both.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                htmlPage = string.Empty;
                // The wait cursor is restored in finally on every path.
                Cursor.Current = Cursors.WaitCursor;

                if (list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return "";
                }

                try
                {
                    //stili
                    string style = "<style type=\"text/css\">\r\n" +
                                      "                                      \r\n" +
                                        "                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}\r\n" +
                                        "                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}\r\n" +
                                        "                                        .tftable tr {background-color:#ffffff;}\r\n" +
                                        "                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}\r\n" +
                                    "                                    </style>";

                    var tab = new List<string>();
                    var intest = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">Dott. " + ((IPdsUser)practitioner).Cognome + " " + ((IPdsUser)practitioner).Nome +
                       "<br>Riepilogo estrazione dal " + mainFrm.dpDataDa.Value.ToShortDateString() +
                       " al " + mainFrm.dpDataA.Value.ToShortDateString() + " - Estrazione del " +
                       DateTime.Now.ToShortDateString() + "</p>";

                    foreach (var item in list)
                    {
                        var dainviare = item.DaInviare;
                        // Rows still to send show "DaInviare"; the others show the protocol id,
                        // plus the secondary protocol when it is longer than one character.
                        tab.Add("<tr><td>" + (dainviare ? "DaInviare" : item.Id + ((item != null && item.IdSecondario?.Length > 1) ? "(prot. Sinfonia: " + item?.IdSecondario + ")" : "")) + "</td><td>" + item.Nome + "</td><td>" + item.CodiceFiscale + "</td><td>" + item.Telefono + "</td><td>" + item.Risultato + "</td></tr>");
                    }


                    if (tab.Count == 0)
                    {
                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }

                    var totals = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">Totali: <br/></p>" + "<table class=\"tftable\" border=\"1\">" +
                                            "<tr><td>Test rapidi: " + list.Count + "</td><td></td><td></td><td></td></tr>" +
                                            "<tr><td></td><td></td><td></td><td></td></tr>" +
                                            "</table>";

                    // Sorting the row strings orders them by the first cell's text; Aggregate
                    // would throw on an empty sequence, which the count check above rules out.
                    string orders = tab.OrderBy(o => o).Aggregate((a, b) => a + b);

                    htmlPage = "<html><head><title>Elenco test rapidi</title>" + style + "</head><body style=\"margin: 10px;\">" +
                        intest +
                        "<table class=\"tftable\" border=\"1\">" +
                        "<tr><th width=\"50px\">Codice Invio</th><th width=\"270px\">Paziente</th><th  width=\"130px\">Codice Fiscale</th><th  width=\"130px\">Telefono</th><th width=\"110px\">Risultato</th></tr>" +
                        orders +
                       "</table>" + totals + "</body></html>";
                }
                catch (Exception ex)
                {
                    // Rethrown only to reach the outer catch, which turns it into empty results.
                    throw ex;
                }


                return "TEST_COVID_RAPIDI_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        public enRetrieveType GetRetrieveType()
        {
            // Tells the host that this extractor works only in the all-patients retrieval mode.
            return enRetrieveType.OnlyAllPatients;
        }

        /// <summary>
        /// Nothing is done after sending.
        /// </summary>
        public void PostSend(bool errors) { }
    }
}
