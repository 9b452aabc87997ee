/*
 * Builds a grid of laboratory results for the signed-in doctor, sends new results to or deletes
 * old ones from a remote service through a plugin loaded by reflection, and records each outcome
 * in a per-patient JSON log kept as a text attachment. ExtractAndShowData fills Items in one of
 * two ways. Without the online-only box, it uses local results through BuildItems and adds log
 * entries flagged for deletion. With the box, it lists what the plugin's GetPatients returns. Send
 * acts on rows marked DaInviare and writes the state back through SaveReportState. A successful
 * send also stores the returned report as a PDF attachment. Init must run first, since every other
 * path reads User, Form and Plugin.
 */
namespace VaccinationExtraction
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Net.NetworkInformation;
    using System.Data.Common;
    using System.Data;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;
    using Newtonsoft.Json;
    using Beans.Interface;
    using MilleExtractor;
    using RestSharp;
    using Beans;
    using System.Data.SqlClient;
    using DAO.Millewin;
    using MilleBridge.Adapter.Interface;
    using Newtonsoft.Json.Linq;
    using MefException = Eu.Dedalus.MilleCommons.Utility.MefException;
    using MefErrorType = Eu.Dedalus.MilleCommons.Utility.MefErrorType;

    class VaccinationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Set once by the constructor. It is the attachment Id under which each patient's log is
        /// read and written, and it also picks which plugin assembly CreatePlugin loads.
        /// </summary>
        readonly string mode;

        /// <summary>
        /// Assigned by Init. Grid, image list, buttons, date pickers and connection parameters are
        /// all reached through it.
        /// </summary>
        internal frmExtractor Form;

        internal IUser User;

        /// <summary>
        /// Holds the batch loaded by the local path of ExtractAndShowData, which is then passed to
        /// BuildItems.
        /// </summary>
        internal ContactBatch Loader;
        /// <summary>
        /// Rows bound to the grid. They are rebuilt on every extraction and are what Send, Stampa
        /// and the sort at the end of ExtractAndShowData work on.
        /// </summary>
        internal List<ExtractionRow> Items = new List<ExtractionRow>();
        public VaccinationExtractor(string a) => mode = a;

        /// <summary>
        /// Dynamic, so GetPatients, SendResult, DeleteResult, SetCredentials and Pin are bound at
        /// run time. A member the loaded type lacks, or a Plugin left null, throws at the call
        /// rather than at compile time.
        /// </summary>
        internal dynamic Plugin;

        /// <summary>
        /// Both dates are read through .Value, so a null argument throws InvalidOperationException.
        /// The local path keeps only their date part, while the online path formats them as
        /// yyyy-MM-dd text.
        /// </summary>
        public virtual void ExtractAndShowData(DateTime? a, DateTime? b)
        {
            if (!Form.chkOnlyOnline.Checked)
            {
                // Drops the time of day, so a bound at 15:42 becomes midnight of that same day
                // before it reaches the loader.
                DateTime d = new (a.Value.Year, a.Value.Month, a.Value.Day), e = new (b.Value.Year, b.Value.Month, b.Value.Day);
                this.Loader = new ResultLoader();
                this.Loader.Load(this.Form.idPatient, this.User, d, e);
                // BuildItems clears Items first, so the deletion rows appended below always come
                // after the local results until the final sort.
                this.BuildItems(this.Loader);

                using (MilleBridge.MilleDbStorage storage = new MilleBridge.MilleDbStorage(Form._connectionParams))
                {

                    // The storage object is opened only to obtain its provider factory, so the
                    // connection below matches the configured database provider.
                    DbProviderFactory factory = ((MilleBridge.BaseDao)storage).ProviderFactory;

                    using (DbConnection connection = Form.CreateConnection(factory, Form._connectionParams))
                    {

                        using (DbCommand command = connection.CreateCommand())
                        {
                            // One row per patient with a log for this doctor. A patient with
                            // several stored attachments is read only once.
                            command.CommandText = "SELECT DISTINCT ID_PAZIENTE_MW FROM TELEMEDICINA_XCHANGE_ALLEGATI WHERE ID_MEDICO_MW = @idMedico";
                            DbParameter parameter = command.CreateParameter();
                            parameter.ParameterName = "@idMedico";
                            // The doctor's id is bound as a parameter rather than pasted into the
                            // SQL text.
                            parameter.Value = User.IdMw.IdStr;
                            command.Parameters.Add(parameter);

                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // GetJsonReference returns null when there is no attachment or
                                    // the text cannot be read, and the patient is then skipped.
                                    foreach (MilleExtractor.JsonGeneric pat in GetJsonReference(reader[0].ToString())?.Data?.FindAll(d => d.ToBeDeleted) ?? new List<MilleExtractor.JsonGeneric>())
                                    {
                                        // Log entries whose error text contains "Impossibile" are
                                        // left out of the grid. Send rewrites such messages to
                                        // "Scaduto" so the row is not hidden on the next load.
                                        if (pat?.Error?.Contains("Impossibile") == true)
                                            continue;
                                        IPaziente patient;

                                        // The patient is looked up once per flagged log entry,
                                        // using the id read from the current query row.
                                        patient = this.Form.GetPatientAdapter().GetPatientFromId(reader[0].ToString());
                                        // The row is rebuilt from the stored log entry: the phone
                                        // comes from CustomData, the result from CheckData and the
                                        // remote id from Id. Because its state is Da_eliminare,
                                        // Send will call DeleteResult for it.
                                        ExtractionRow ord = new ()
                                        {
                                            StatoImg = this.Form.imageList1.Images[3],
                                            Data = "",
                                            Telefono = pat.CustomData,
                                            Nome = patient.Cognome + " " + patient.Nome,
                                            CodiceFiscale = patient.CodiceFiscale,
                                            Risultato = pat.CheckData,
                                            Id = pat.Id,
                                            Errore = pat.Error,
                                            pdf = this.Form.imageList1.Images[16],
                                            StatoDescrizione = "?????????",
                                            DaInviare = true
                                        };


                                        ord.SetElimina(this.Form.imageList1.Images[14]);
                                        ord.SetInErrore(false);
                                        ord.Stato = enStati.Da_eliminare;
                                        ord.Paziente = patient;

                                        this.Items.Add(ord);

                                        // The "Id:" prefix is the one Send's catch blocks write.
                                        // Such entries get " - elimino" appended and are saved
                                        // back at once, with no accertamento, so the entry's MwId
                                        // is left as it was.
                                        if (pat?.Error?.StartsWith("Id:") == true)
                                        {
                                            ord.Errore += " - elimino";
                                            SaveReportState(ord, null);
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
                // The online path resets the binding source and Items itself, because BuildItems
                // is not called here.
                this.Form.source.Clear();
                this.Form.source.ResumeBinding();
                Items.Clear();
                this.Form.dgvExtractedData.DataSource = this.Form.source;
                try
                {
                    // The user's CodiceFiscale is passed as both of the last two arguments. User
                    // must implement IPdsUser, or the cast throws.
                    List<Dictionary<string, string>> result = this.Plugin.GetPatients(a.Value.ToString("yyyy-MM-dd"), b.Value.ToString("yyyy-MM-dd"),
                        ((IPdsUser)User).CodiceFiscale, ((IPdsUser)User).CodiceFiscale);
                    if (result != null)
                        foreach (Dictionary<string, string> pat in result)
                        {
                            try
                            {
                                // Keeps the form responsive while a long result list is turned
                                // into rows.
                                System.Windows.Forms.Application.DoEvents();
                                bool chk = false;

                                List<ExtractionRow> items = this.Items;
                                // Each dictionary must have every key read here. A missing key
                                // throws KeyNotFoundException and only that patient's row is
                                // dropped, by the catch below.
                                ExtractionRow ord = new ()
                                {
                                    StatoImg = this.Form.imageList1.Images[1],
                                    Data = pat["DATA_PRELIEVO"],
                                    Nome = pat["COGNOME_PAZIENTE"].Trim() + " " + pat["NOME_PAZIENTE"].Trim(),
                                    CodiceFiscale = pat["CODICE_FISCALE"],
                                    Telefono = pat["CELLULARE"],
                                    Risultato = pat["RISULTATO"],
                                    Id = pat["ID"],
                                    pdf = this.Form.imageList1.Images[16],
                                    StatoDescrizione = "nn",
                                    DaInviare = chk
                                };


                                ord.SetElimina(this.Form.imageList1.Images[14]);
                                ord.SetInErrore(chk);
                                ord.Errore = "";
                                // Online rows are already sent, have DaInviare false and have no
                                // patient or object. Send therefore skips them, and clicking their
                                // name or info cell does nothing.
                                ord.Stato = enStati.Inviato;
                                ord.SetObject(null);
                                ord.Paziente = null;

                                items.Add(ord);
                            }
                            catch (Exception)
                            {
                            }
                        }
                }
                catch (MefException ex)
                {
                    // For token or PIN failures, the stored PIN is deleted when it was rejected.
                    // For all three, the stored remote password is locked and the plugin's Pin is
                    // cleared, and then the exception is raised to the caller.
                    switch (ex.ErrorType)
                    {
                        case MefErrorType.UnavailableServizioRecuperoToken:
                        case MefErrorType.Token:
                        case MefErrorType.InvalidPin:
                        {
                            if (ex.ErrorType == MefErrorType.InvalidPin)
                                EncryptedCredentialsWrapper.DeletePin("TOKEN_REMOTO_PIN", "", this.User);
                            EncryptedCredentialsWrapper.LockPassword("TOKEN_REMOTO", ((IPdsUser)User).CodiceFiscale, this.User);
                            this.Plugin.Pin = "";
                        }
                        break;
                    }
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            // Sort order: first by the flag read through GetInErrore, then rows to send before
            // others, then by name.
            this.Items = this.Items.OrderByDescending(ord => ord.GetInErrore()).
                ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();
            // Binds the sorted list. The send and print buttons are enabled only when at least one
            // row exists.
            this.Form.source.DataSource = this.Items;
            this.Form.btnSend.Enabled = this.Items.Count > 0;
            this.Form.lblTotali.Text = "Totali: " + this.Items.Count().ToString();
            this.Form.btnStampa.Enabled= this.Items.Count > 0;
        }


        /// <summary>
        /// Loads the patient's log from the text attachment whose Id is the mode, page 0. It
        /// returns null when there is none. Deserialization errors are marked handled, so bad JSON
        /// yields null or a partly filled object instead of an exception.
        /// </summary>
        internal MilleExtractor.JsonGenericReference GetJsonReference(string a)
        {
            MilleExtractor.JsonGenericReference l = null;
            IAllegatiAdapter<Allegato> adapter = new MilleBridge.Adapter.AllegatiAdapter(Form._connectionParams);
            Allegato allegato = adapter.GetAllegatoByID(a, mode, 0, TipoAllegato.Testo);
            if (allegato is not  null)
                l = JsonConvert.DeserializeObject<MilleExtractor.JsonGenericReference>(allegato.Testo, new JsonSerializerSettings { Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev) { ev.ErrorContext.Handled = true; } }); 

            return l;
        }
        /// <summary>
        /// Only List&lt;Accertamento&gt; entries of the batch are used. Within them, only
        /// accertamenti with a non-empty CodiceMwRisultatoFuoriNorma become rows, and each row is
        /// joined with its log entry by accertamento Id.
        /// </summary>
        internal virtual void BuildItems(ContactBatch batch)
        {
            int b = 0;
            this.Form.source.Clear();
            this.Form.source.ResumeBinding();
            Items.Clear();
            this.Form.dgvExtractedData.DataSource = this.Form.source;
            List<Accertamento> accertamenti;
            // Each item is tested with "is" before the cast, so batch entries of any other type
            // are passed over without error.
            foreach (var item in batch.GetItems())
            {
                if (item is List<Accertamento>)
                {
                    accertamenti = (List<Accertamento>)item;
                    if (accertamenti != null)
                    {
                        foreach (var i in accertamenti)
                        {
                            if (!string.IsNullOrEmpty(i.CodiceMwRisultatoFuoriNorma) )
                            {
                                IPaziente p = null;
                                try
                                {
                                    bool chk = false;
                                    int ret = 0;

                                    p = this.Form.GetPatientAdapter().GetPatientFromId( i.IdPazienteMw.IdStr);
                                    // SaveReportState appends new entries at the end of the log,
                                    // so LastOrDefault picks the most recent entry written for
                                    // this accertamento.
                                    MilleExtractor.JsonGeneric res = GetJsonReference(i.IdPazienteMw.IdStr)?.Data?.LastOrDefault(d => d.MwId == i.Id);

                                    // A log entry with a remote Id means the result was already
                                    // sent. For example, an entry with Id "R1" yields Inviato, the
                                    // remote phone, image 12 and DaInviare false. No entry, or an
                                    // empty Id, yields Da_inviare.
                                    enStati stato = string.IsNullOrEmpty(res?.Id) ? enStati.Da_inviare :  enStati.Inviato;
                                    if (res?.Error?.Contains("Impossibile") is true)
                                        continue;
                                    ExtractionRow ord = new ()
                                    {
                                        StatoImg = stato == enStati.Da_inviare ? this.Form.imageList1.Images[ret] : this.Form.imageList1.Images[1],
                                        Data = i.DataRegistrazione.Value.ToString("dd/MM/yyyy HH:mm"),
                                        Nome = p.Cognome + " " + p.Nome,
                                        CodiceFiscale = p.CodiceFiscale,
                                        Telefono = stato == enStati.Inviato ? KeepDigits( res?.CustomData) : KeepDigits(p.Cellulare),
                                        Risultato = i.CodiceMwRisultatoFuoriNorma == "POS" ? "Positivo" : "Negativo",
                                        Id = res?.Id,
                                        pdf = string.IsNullOrEmpty(res?.Id) ? this.Form.imageList1.Images[16] : this.Form.imageList1.Images[12],
                                        StatoDescrizione = stato.ToString(),
                                        DaInviare = string.IsNullOrEmpty(res?.Id) || (stato == enStati.Da_aggiornare) ? true : false
                                    };


                                    ord.SetElimina(this.Form.imageList1.Images[14]);
                                    ord.SetInErrore(chk);
                                    ord.Errore = res?.Error;
                                    ord.Stato = stato;
                                    ord.SetObject(i);
                                    ord.Paziente = p;

                                    Items.Add(ord);

                                    // Rows whose last send failed with an "Id:"-prefixed error are
                                    // marked " - scaduto", and the log is updated right away with
                                    // this accertamento.
                                    if (res?.Error?.StartsWith("Id:") is true)
                                    {
                                        ord.Errore += " - scaduto";
                                        SaveReportState(ord, null);
                                    }
                                    b += 1;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The argument is the clicked column index. The row is taken from the first selected cell,
        /// and columns are matched by their lowercased Name as set in SetGUI.
        /// </summary>
        public void GridCellClick(int a)
        {
            if (this.Form.dgvExtractedData.Columns[a].Name.ToLower() == "nome")
            {
                // Reading SelectedCells[0] requires a selection to exist, which a cell click
                // normally provides.
                int idx = this.Form.dgvExtractedData.SelectedCells[0].RowIndex;
                ExtractionRow ring = (ExtractionRow)this.Form.dgvExtractedData.Rows[idx].DataBoundItem;
                if (ring.Paziente == null)
                    return;
                if (Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Vuoi attivare " + ring.Nome + " ?", "Attivazione rapida?", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Makes the clicked patient the active one and reruns the extraction for that
                    // patient through the form's extract handler.
                    this.Form.idPatient = ring.Paziente.IdMw;
                    Form.radioButton2.Checked = true;

                    this.Form.radioButton2.Text = ring.Nome?? "";

                    this.Form.btnEstrai_Click(null, null);
                }
            }
            if (this.Form.dgvExtractedData.Columns[a].Name.ToLower() == "info")
            {
                int idx = this.Form.dgvExtractedData.SelectedCells[0].RowIndex;
                ExtractionRow ord = (ExtractionRow)this.Form.dgvExtractedData.Rows[idx].DataBoundItem;
                if (!string.IsNullOrEmpty(ord.Id))
                {
                    // Only rows built from a local accertamento carry an object. Online rows
                    // return null here and stop.
                    Beans.Accertamento acc =  (Beans.Accertamento)ord.GetObject();
                    if (acc == null)
                        return;
                    System.Diagnostics.ProcessStartInfo proc;

                    proc = new System.Diagnostics.ProcessStartInfo("Telemedicina.exe");
                    // The arguments are comma-separated: the doctor's IdEsa, the patient's IdEsa,
                    // the accertamento Id in hex form and the letter I.
                    proc.Arguments = this.User.IdMw.IdEsa + "," + ord.Paziente.IdMw.IdEsa + "," +
                        Eu.Dedalus.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToHex(acc.Id) + "," + "I";
                    proc.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                    proc.CreateNoWindow = false;
                    proc.UseShellExecute = false;
                    proc.RedirectStandardError = true;
                    System.Diagnostics.Process.Start(proc);
                }

            }
        }


        /// <summary>
        /// User and Form must be set before CreatePlugin, which reads User.IdMw and, in one branch,
        /// Form's connection parameters.
        /// </summary>
        public void Init(IUser user, frmExtractor form)
        {
            this.User = user;
            this.Form = form;
            this.CreatePlugin(this.GetMode());
            Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Procedura avviata...", "Procedura avviata", System.Windows.Forms.MessageBoxButtons.OK);
        }

        public string GetMode()
        {
            return this.mode;
        }

        /// <summary>
        /// The fixed mode string loads the first assembly and passes it the stored MILLEWIN user
        /// name and password. Any other mode loads the second assembly with TOKEN_REMOTO
        /// credentials, the PIN and a proxy. Any failure is swallowed, leaving Plugin as it was.
        /// </summary>
        void CreatePlugin(string a)
        {
            try
            {
                if (a == "GGA2M9CKDFAEI0E85GC3TB9KRX3LXXF5")
                {
                    Type t = System.Reflection.Assembly.LoadFrom("dtPr0cli.dll").GetType("dtPr0cli.MillewinAppClient");
                    this.Plugin = Activator.CreateInstance(t);
                    Credenziali cred = EncryptedCredentialsWrapper.GetCredenziali("MILLEWIN",false, this.User.IdMw.IdStr,out X509Certificate2 certificate, null);
                    var password = cred.Password;
                    var username = cred.Username;
                    this.Plugin.SetCredentials(username, password);
                }
                else
                {
                    Type t = System.Reflection.Assembly.LoadFrom("MillewinAppClient.dll").GetType("MillewinApp.MillewinAppClient");
                    this.Plugin = Activator.CreateInstance(t);
                    Credenziali cred = EncryptedCredentialsWrapper.GetCredenziali("TOKEN_REMOTO",true, this.User.IdMw.IdStr, out X509Certificate2 certificate, null);
                    var password = cred.Password;
                    var username = cred.Username;
                    var pin = cred.Pincode;
                    var proxy = DAO.MillepatPorting.GetProxy(this.Form._connectionParams);
                    this.Plugin.SetCredentials( username, password, pin, proxy);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps only characters char.IsDigit accepts, which includes non-ASCII decimal digits. A
        /// null input throws inside Where and is caught, so it returns "".
        /// </summary>
        public static string KeepDigits(string a)
        {
            try
            {
                return new string(a.Where(c => char.IsDigit(c)).ToArray());
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Acts only on rows with DaInviare set. It returns true when at least one row ended with
        /// an error, a delete answered with 102, or an exception. Each row's outcome is saved to
        /// its patient's log.
        /// </summary>
        public virtual bool Send()
        {
            bool ret = false;
            foreach (ExtractionRow ord in Items.FindAll(l => l.DaInviare))
            {
                Beans.Accertamento acc = null;
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    acc = (Beans.Accertamento)ord.GetObject();
                    switch (ord.Stato)
                    {
                        case enStati.Da_inviare:
                            {
                                // A Da_inviare row that already has a remote Id is not sent again,
                                // and only its log entry is saved.
                                if (string.IsNullOrEmpty(ord.Id))
                                {
                                    string cValore = acc.ValoreNormale;
                                    string cMin = string.Empty;
                                    string cMax = string.Empty;
                                    string cTime = string.Empty;

                                    if (!string.IsNullOrEmpty(cValore))
                                    {
                                        var detail = GetLine(cValore, 1);
                                        cMin = detail.IndexOf("-") >= 0 ? detail.Substring(0, detail.IndexOf("-")) : string.Empty;
                                        var d = GetLine(cValore, 2);
                                        cMax = d.IndexOf(" ") >= 0 ? d.Substring(0, d.IndexOf(" ")) : string.Empty;
                                        cTime = d.Substring(d.IndexOf(" ") + 1);
                                    }
                                    // An empty minimum first becomes "0", and "0" then becomes
                                    // "30", so a missing minimum is always sent as 30.
                                    if (string.IsNullOrEmpty(cMin))
                                        cMin = "0";
                                    if (cMin == "0")
                                        cMin = "30";
                                    if (string.IsNullOrEmpty(cMax))
                                        cMax = ord.Data;
                                    if (string.IsNullOrEmpty(cTime))
                                        cTime = acc.DataRegistrazione.Value.ToString("yyyy-MM-dd");

                                    // The last dash-to-slash step means a cMax of "A-B" with time
                                    // "C" is sent as "A/B C". The patient must implement
                                    // IPazienteBase for the casts.
                                    dynamic result = this.Plugin.SendResult(ord.Risultato == "Positivo" ? "POSITIVO" : "NEGATIVO", ord.Telefono, ((IPdsUser)User).CodiceFiscale, ((IPdsUser)User).CodiceFiscale, ((IPazienteBase)ord.Paziente).CodiceFiscale, ord.Data, acc.DataRegistrazione.Value.ToString("yyyy-MM-dd"), cMin, cMax.Replace("-", "/") + " " + cTime, ((IPazienteBase)ord.Paziente).Email, acc.CodiceAccertamento);
                                    // The code "001" is treated as success. The returned id
                                    // becomes the row's Id, and the returned report bytes are
                                    // stored as a PDF linked to the accertamento.
                                    if (result.result == "001")
                                    {
                                        ord.Id = result.id;
                                        ord.StatoImg = this.Form.imageList1.Images[1];
                                        ord.Stato = enStati.Inviato;
                                        ord.StatoDescrizione = ord.Stato.ToString();
                                        ord.pdf = this.Form.imageList1.Images[12];
                                        ord.SetInErrore(false);
                                        ord.Errore = "";
                                        LinkRefertoToAccertamento(acc, result.report, this.User.IdMw, ((IPazienteBase)ord.Paziente).IdMw, result.id);
                                    }
                                    else
                                    {
                                        ord.pdf = this.Form.imageList1.Images[16];
                                        ord.StatoImg = this.Form.imageList1.Images[2];
                                        // Any other code is kept as the row error, combining code
                                        // and message, and the row is flagged so the sort brings
                                        // it to the top.
                                        ord.Errore = result.result + " " + result.message;
                                        ord.SetInErrore(true);
                                        ret = true;
                                    }
                                }
                            }
                            break;
                        case enStati.Da_eliminare:
                            {
                                // Deletion uses the stored remote Id. "001" marks the row
                                // Eliminato and no longer to send.
                                dynamic result = this.Plugin.DeleteResult(ord.Id, ((IPdsUser)User).CodiceFiscale, ((IPdsUser)User).CodiceFiscale, ((IPazienteBase)ord.Paziente).CodiceFiscale);
                                if (result.result == "001")
                                {
                                    ord.DaInviare = false;
                                    ord.StatoImg = this.Form.imageList1.Images[1];
                                    ord.Stato = enStati.Eliminato;
                                    ord.StatoDescrizione = ord.Stato.ToString();
                                    ord.SetInErrore(false);
                                    ord.Errore = "";
                                }
                                else
                                {
                                    ord.StatoImg = this.Form.imageList1.Images[2];
                                    ord.Errore = result.result + " " + result.message;
                                    ord.SetInErrore(true);
                                    // The code 102 is also treated as deleted: the flag is cleared
                                    // and the row becomes Eliminato, but the error text is kept
                                    // and the method still returns true.
                                    if (result.result == "102")
                                    {
                                        ord.SetInErrore(false);
                                        ord.Stato = enStati.Eliminato;
                                        ord.DaInviare = false;
                                    }
                                    ret = true;
                                }
                            }
                            break;
                        case enStati.Inviato:
                            break;
                    }
                    // Saved for every processed row, so Eliminato rows get Deleted set in the log
                    // and are not offered for deletion again.
                    SaveReportState(ord, acc);

                }

                catch (MefException ex)
                {
                    // Same credential handling as ExtractAndShowData, but here the exception is
                    // not raised again. The row is marked and the loop moves to the next row.
                    switch (ex.ErrorType)
                    {
                        case MefErrorType.UnavailableServizioRecuperoToken:
                        case MefErrorType.Token:
                        case MefErrorType.InvalidPin:
                        {
                            if (ex.ErrorType == MefErrorType.InvalidPin)
                                EncryptedCredentialsWrapper.DeletePin("TOKEN_REMOTO_PIN", string.Empty, this.User);
                            EncryptedCredentialsWrapper.LockPassword("TOKEN_REMOTO", ((IPdsUser)User).CodiceFiscale, this.User);
                            this.Plugin.Pin = string.Empty;
                        }
                        break;
                    }
                    ord.StatoImg = this.Form.imageList1.Images[2];
                    // The "Id: " prefix is what ExtractAndShowData and BuildItems look for on the
                    // next load to tag the row as expired or to delete.
                    ord.Errore = "Id: " + ex.Message + " - " ;
                    ord.SetInErrore(true);
                    ret = true;
                    SaveReportState(ord, acc);
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                    // A message containing "Impossibile" would make the row be skipped on reload,
                    // so it is stored as "Scaduto" instead.
                    if (message.Contains("Impossibile"))
                        message = "Scaduto";
                    ord.StatoImg = this.Form.imageList1.Images[2];
                    ord.Errore = "Id: " + message + " - " ;
                    ord.SetInErrore(true);
                    ret = true;
                    SaveReportState(ord, acc);
                }
            }
            return ret;

        }
        /// <summary>
        /// The column name is concatenated into the SQL text, so it must match an identifier
        /// pattern. "VAL_1" passes, while "A;B" returns an empty string without opening a
        /// connection. Only the id is bound as a parameter.
        /// </summary>
        public static string QueryScalar(string column, string id, Utility.DBConnectionParams connectionParams)
        {
            if (string.IsNullOrEmpty(column) || !System.Text.RegularExpressions.Regex.IsMatch(column, "^[A-Za-z_][A-Za-z0-9_]*$"))
                return String.Empty;

            using (DbConnection connection = CreateSqlConnection(connectionParams.ConnectionString()))
            {
                connection.Open();

                string sSQL = "SELECT " + column + " FROM DEDALUS_CONFIG WHERE ID_CFG=paramid";

                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = sSQL;

                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "paramid";
                    parameter.Value = id;

                    command.Parameters.Add(parameter);
                    command.Prepare();

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Returns the first row's value cast to string. With no rows the loop
                        // never runs and an empty string is returned.
                        while (reader.Read())
                            return (string)reader[column];
                    }
                }

            }

            return String.Empty;
        }
        /// <summary>
        /// Returns the n-th line, counting from 1. For "a\nb", n=2 gives "b", while n=0 or n=3 give
        /// "". Line breaks of \r\n, \n or \r are all recognised by StringReader.
        /// </summary>
        public static string GetLine(string cValore, int n)
        {
            int count = 0;
            using (StringReader reader = new StringReader(cValore))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    count++;
                    if (n.Equals(count))
                        return line;
                }
            }

            return "";
        }

        /// <summary>
        /// The connection is not opened here, and the caller opens it.
        /// </summary>
        private static DbConnection CreateSqlConnection(string connectionString)
        {
            DbConnection connection = DbProviderFactories.GetFactory("System.Data.SqlClient").CreateConnection();
            connection.ConnectionString = connectionString;

            return connection;
        }

        /// <summary>
        /// Read-modify-write of the patient's log: load it, or start an empty one. Then add an
        /// entry if no entry has this row's Id, or update every entry that does. Finally store the
        /// whole log again as one text attachment under the mode Id, page 0.
        /// </summary>
        internal void SaveReportState(ExtractionRow ord, Beans.Accertamento accertamento)
        {
            JsonGenericReference res = null;
            IAllegatiAdapter<Allegato> adapter = new MilleBridge.Adapter.AllegatiAdapter(Form._connectionParams);
            Allegato allegato = adapter.GetAllegatoByID(ord.Paziente.IdMw.IdStr, mode, 0, TipoAllegato.Testo);
            if (allegato is not null)
                res = JsonConvert.DeserializeObject<MilleExtractor.JsonGenericReference>(allegato.Testo, new JsonSerializerSettings { Error = delegate (object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev) { ev.ErrorContext.Handled = true; } });

            if (res == null)
            {
                res = new JsonGenericReference() { Data = new List<JsonGeneric>() };
            }
             

            // Matching uses ordinary equality, so a row whose Id is null matches existing entries
            // whose Id is null rather than adding a new one.
            if (res.Data.FindAll(d => d.Id == ord.Id).Count == 0)
            {
                res.Data.Add(new JsonGeneric()
                {
                    Deleted = false,
                    CheckData = ord.Risultato,
                    Id = ord.Id,
                    IdCustom= ord.IdSecondario,
                    CustomData = ord.Telefono,
                    PatientId = ord.Paziente.IdMw.IdStr,
                    MwId = accertamento == null ? "" : accertamento.Id,
                    ToBeDeleted = false,
                    Error = ord.Errore });
            }
            else
            {
                foreach (var obj in res.Data.FindAll(d => d.Id == ord.Id))
                {
                    try
                    {
                        obj.IdCustom = ord.IdSecondario;
                        obj.Error =  ord.Errore;
                        // With a null accertamento, reading its Id throws after IdCustom and Error
                        // have been set. The exception is caught, so those two fields change and
                        // MwId stays as it was.
                        obj.MwId = accertamento.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // Once deleted, ToBeDeleted is cleared, so the ToBeDeleted filter in
                    // ExtractAndShowData no longer lists this entry.
                    if (ord.Stato == enStati.Eliminato)
                    {
                        obj.ToBeDeleted = false;
                        obj.Deleted = true;
                    }
                }
            }

            var allegati = new List<Allegato>();
            allegati.Add(new Allegato()
            {
                IdPazienteMw = (Beans.Interface.IIdMw)ord.Paziente.IdMw,
                IdMedico = (Beans.Interface.IIdMw)User.IdMw,
                Id = mode,
                Testo = JsonConvert.SerializeObject(res),
                DataInserimento = DateTime.Now,
                DataAggiornamento = DateTime.Now,
                Tipo =TipoAllegato.Testo,
                Pagina = 0,
                Riferimento = "Patient checks log"
            });
            adapter.Store(allegati, false);
        }

        /// <summary>
        /// Writes the report bytes to a temp file with a new GUID name and copies it into the
        /// images directory under the name GetUniqueFilename returns. It then stores a PDF
        /// attachment keyed by the accertamento Id, with the remote id as reference. Returns false
        /// and shows the message on any failure.
        /// </summary>
        public bool LinkRefertoToAccertamento(Beans.Accertamento accertamento, byte[] referto, Beans.Interface.IIdMw userId, Beans.Interface.IIdMw patientId, string nre)
        {

            bool ret = false;
            try
            {
                var ePathTmp = Path.Combine(Path.GetTempPath(), string.Format("{0}.pdf", Guid.NewGuid()));
                if (File.Exists(ePathTmp)) File.Delete(ePathTmp);
                File.WriteAllBytes(ePathTmp, referto);
                var dirImg = Utility.GenericUtils.GetDirImmagini();
                var fName = Path.GetFileName(ePathTmp);
                fName = Path.Combine(dirImg, fName);
                fName = Utility.Tools.GetUniqueFilename(fName);
                File.Copy(ePathTmp, fName);
                var allegatoNew = new Allegato()
                {
                    IdPazienteMw = patientId,
                    IdMedico = userId,
                    Id = accertamento.Id,

                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Pagina = 0,
                    Riferimento = nre,

                    NomeFile = Path.GetFileName(fName),
                    FullPathName = fName,
                    NomeDirectory = dirImg,
                    Tipo = TipoAllegato.PDF,
                    Annotazione = "REFERTO",

                    Testo = null
                };

                var allegati = new List<Beans.Allegato>() { allegatoNew };

                var adapter= new MilleBridge.Adapter.AllegatiAdapter(Form._connectionParams);
                adapter.Store(allegati, true);
                ret = true;

            }
            catch (Exception ex)
            {
                Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(ex.Message);
            }
            return ret;
        }

        #region UI
        /// <summary>
        /// Columns are bound through DataPropertyName to ExtractionRow properties. GridCellClick
        /// depends on the Names "Nome" and "Info", compared in lower case. The date range defaults
        /// to the first day of the current month up to now.
        /// </summary>
        public virtual void SetGUI()
        {
            DataGridViewColumn column = new DataGridViewImageColumn();
            column.DataPropertyName = "pdf";
            column.Name = "";
            column.Width = 50;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Errore";
            column.Name = "Errore";
            column.Width = 70;
            this.Form.dgvExtractedData.Columns.Add(column);

            // A link column, so a click on a name reaches GridCellClick, which offers to activate
            // that patient.
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Nome";
            column.Name = "Nome";
            column.Width = 160;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "CodiceFiscale";
            column.Name = "CF";
            column.Width = 120;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Data";
            column.Name = "Data";
            column.Width = 120;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "IdSecondario";
            column.Name = "NRE";
            column.Width = 120;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            column.DataPropertyName = "Telefono";
            column.Name = "Telefono";
            column.Width = 70;
            this.Form.dgvExtractedData.Columns.Add(column);

            // A link column whose click starts the external viewer for rows that have a remote Id.
            column = new DataGridViewLinkColumn();
            column.DataPropertyName = "Info";
            column.Name = "Info";
            column.Width = 130;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewImageColumn();
            column.DataPropertyName = "StatoImg";
            column.Name = "Img";
            column.Width = 50;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewCheckBoxColumn();
            column.DataPropertyName = "DaInviare";
            column.Name = "DaInviare";
            column.Width = 70;
            this.Form.dgvExtractedData.Columns.Add(column);

            column = new DataGridViewTextBoxColumn();
            // Only this details column shows its text in red.
            column.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
            column.DataPropertyName = "StatoDescrizione";
            column.Name = "Dettagli";
            column.Width = 300;
            this.Form.dgvExtractedData.Columns.Add(column);

            this.Form.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            this.Form.dpDataA.Value = DateTime.Now;
            this.Form.Text = "Invio risultati di laboratorio";
            // The vaccine filter controls are hidden, since this extractor does not use them.
            this.Form.chkInfluenza.Visible = false;
            this.Form.chkPneumo.Visible = false;
            this.Form.chkZoster.Visible = false;
            this.Form.chkCovid.Visible = false;
            this.Form.lblVaccino.Visible= false;
        }
        #endregion



        /// <summary>
        /// Returns a completion message and sets htmlPage to a table of all rows. With no rows it
        /// shows a notice and returns empty strings. Any error also ends with empty strings, and
        /// the finally block restores the cursor in every case.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                // The out parameter is set first so every return path, including the early one,
                // has a value.
                htmlPage = string.Empty;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                if (Items.Count == 0)
                {
                    Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Non ci sono voci da stampare", "Invio elementi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return string.Empty;
                }
                try
                {
                    string summary;
                    string style = "width: 100%;border: 1px solid #1267c4;background-color:white;";
                    List<string> rows = new();
                    string title = "<span style='color: #1267c4;' id =\"to-pp\">" + ((IPdsUser)User).Cognome + " " + ((IPdsUser)User).Nome + " - " +
                        "Intervallo dal <b>" + Form.dpDataDa.Value.ToShortDateString() + "</b> al <b>" + Form.dpDataA.Value.ToShortDateString() + "</b> " +
                        "- Stampato il <b>" + DateTime.Now.ToShortDateString() + "</b></span><br /><br />";
                    string tableHeader;
                    string body;
                    bool toSend;
                    foreach (ExtractionRow row in Items)
                    {
                        toSend = row.DaInviare;
                        // Rows still to send get an empty ID cell. Others show Id, with
                        // IdSecondario added only when it has more than one character.
                        rows.Add("<tr>" + "<td>" + (toSend ? "" : row.Id + (row?.IdSecondario?.Length > 1 ? " - " + row?.IdSecondario + " - " : "")) + "</td>" +
                        "<td>" + row.Data + "</td>" +
                        "<td>" + row.Nome + "</td>" +
                        "<td>" + row.CodiceFiscale + "</td>" +
                        "<td>" + row.Telefono + "</td>" +
                        "<td>" + row.Risultato + "</td></tr>");

                    }
                    if (rows.Count == 0)
                    {
                        Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show("Non ci sono nuovi inserimenti", "Invio elementi", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        return "";
                    }
                    summary = "<hr /><p>Gestione Invii RisultatiCovid. Sono stati processati " + Items.Count.ToString() + " risultati:</p>";
                    tableHeader = "<table style='width: 100%;border: 1px solid #000000;background-color:white;' align='center' border='1' cellspacing='5' cellpadding='5'>" +
                        "<thead><tr style='color:#1267c4;'>" +
                        "<th style='width: 10%;'>ID</th>" +
                        "<th>Data prelievo</th>" +
                        "<th>Paziente</th>" +
                        "<th>CF</th>" +
                        "<th>Telefono</th>" +
                        "<th>Risultato</th>" +
                        "</tr></thead>";
                    // Rows are ordered by their whole markup string, which begins with the ID
                    // cell, and are then joined into one body.
                    body = rows.OrderBy(r => r).Aggregate((first, second) => first + second);
                    htmlPage = "<div style='" + style + "'>"
                        + title + tableHeader
                        + body +
                        "</tbody></table>"
                        + summary + "</div>";
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // This message is returned only when the page was built.
                return "Elaborazione completata il " + DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }


        /// <summary>
        /// Always reports OnlyAllPatients, whatever the mode or user.
        /// </summary>
        public MilleExtractor.enRetrieveType GetRetrieveType()
        {
            return MilleExtractor.enRetrieveType.OnlyAllPatients;
        }

        public void PostSend(bool a)
        {
        }
    }
}
