/*
 * Lets a practitioner pull one month of services from local records, review them in the extractor
 * form's grid, send them to a remote receiver as one JSON batch and print an HTML summary. Init
 * opens the millewin session and checks which projects are enabled; SetGUI builds the grid columns
 * and presets the date range; ExtractAndShowData loads services through TornerixPPIPExtractor and
 * fills the shared list of PPIPView rows. Send checks the interval, builds the request with
 * PreparaRequest, which also fills pippInRequest, gets a bearer token with GetAccessToken and
 * posts the batch with SendData. It then writes the outcome onto each sent row and into each
 * service's stored comment. Send, Stampa and the grid all work on what the last extraction left in
 * list, so ExtractAndShowData must run before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utility;
using System.Windows.Forms;
using Beans;
using MilleExtractor.DataExtractors;
using System.Xml.Serialization;
using RestSharp;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Security.Authentication;
using MilleExtractor.Plugin.Tornerix.StruttureDati;
using System.Net;
using Millennium.Millewin.Contract;
using log4net;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;

using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using DAO.Millewin;
using Beans.Interface;

namespace MilleExtractor
{
    /// <summary>
    /// One instance serves one practitioner and one form, and keeps the rows of the latest
    /// extraction and one millewin connection between calls.
    /// </summary>
    class TornerixPIPP : IExtractor
    {
        /// <summary>
        /// Set only by Init; every other member dereferences it, so Init must run before anything
        /// else.
        /// </summary>
        private frmExtractor mainFrm = null;
        /// <summary>
        /// Rebuilt on every extraction; PreparaRequest calls it to map service codes, so Send needs
        /// a previous ExtractAndShowData or it fails on a null reference.
        /// </summary>
        private TornerixPPIPExtractor dataExtractor = null;

        private IUser practitioner = null;
        /// <summary>
        /// Month number (1 to 12) fixed by SetGUI; VerifyInterval compares both ends of the range
        /// with it and never compares the year.
        /// </summary>
        private int meseDiCompetenza;

        /// <summary>
        /// Rows bound to mainFrm.source: ShowData clears and refills it, ExtractAndShowData
        /// reorders it, PreparaRequest picks the rows with DaInviare set and Stampa prints it.
        /// </summary>
        List<PPIPView> list = new List<PPIPView>();
        ILog Logger = LogManager.GetLogger(typeof(TornerixPIPP));
        /// <summary>
        /// The rows actually placed in the last request; PreparaRequest clears it at its start, and
        /// Send reads it afterwards to write the outcome back.
        /// </summary>
        private List<PPIPView> pippInRequest = new List<PPIPView>();
        /// <summary>
        /// Created with the instance; Init connects it, ApriPazienteInMillewin uses it to open a
        /// patient record, and it is disconnected on form close or at finalization.
        /// </summary>
        IMillewin millewin = new DAO.Millewin.Millewin();

        #region IExtractor

        /// <summary>
        /// Connects with the practitioner's username and password, then reads the active projects
        /// by tax code; both casts require the user to implement IPdsUser. Throwing here stops
        /// setup when the list lacks "integrazione_fi_asl10" or Contratto equals TipoContratto.MMG.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            practitioner = practitionerUser;
            mainFrm = mainForm;

            millewin.Connetti("MilleExtractor", String.Empty, ((IPdsUser)practitionerUser).Username, ((IPdsUser)practitionerUser).Password, null);
            var progettiList = millewin.GetListaProgettiAttivi(((IPdsUser)practitionerUser).CodiceFiscale);

            if (!progettiList.Contains("integrazione_fi_asl10") || practitionerUser.Contratto==TipoContratto.MMG) throw new Exception("Funzionalità non disponibile: integrazione non abilitata");
        }

        /// <summary>
        /// Disconnects as a fallback when the garbage collector finalizes the object, at a time
        /// chosen by the runtime.
        /// </summary>
        ~TornerixPIPP()
        {
            if (millewin != null)
                millewin.Disconnetti();
        }

        /// <summary>
        /// Hooked up by SetGUI, so the session closes with the form only after SetGUI has run.
        /// </summary>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (millewin != null)
                millewin.Disconnetti();
        }

        /// <summary>
        /// Each DataPropertyName must match a PPIPView property for binding to fill the cell, and
        /// each Name is the header text that GridCellClick matches on. After the columns it chooses
        /// the reporting month and presets both date pickers.
        /// </summary>
        public void SetGUI()
        {

            // A link column makes the patient name clickable; GridCellClick compares the
            // lower-cased Name with "cognome nome", so renaming this header stops patient opening.
            DataGridViewColumn columnFullName = new DataGridViewLinkColumn();
            columnFullName.DataPropertyName = "Nome";
            columnFullName.Name = "Cognome Nome";
            columnFullName.Width = 160;
            mainFrm.dgvExtractedData.Columns.Add(columnFullName);

            DataGridViewColumn columnDataNascita = new DataGridViewTextBoxColumn();
            columnDataNascita.DataPropertyName = "DataNascita";
            columnDataNascita.Name = "Data Nascita";
            columnDataNascita.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(columnDataNascita);

            DataGridViewColumn columnSesso = new DataGridViewTextBoxColumn();
            columnSesso.DataPropertyName = "Sesso";
            columnSesso.Name = "Sesso";
            columnSesso.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(columnSesso);

            DataGridViewColumn columnCF = new DataGridViewTextBoxColumn();
            columnCF.DataPropertyName = "CodiceFiscale";
            columnCF.Name = "Codice Fiscale";
            columnCF.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(columnCF);

            DataGridViewColumn columnComuneNaz = new DataGridViewTextBoxColumn();
            columnComuneNaz.DataPropertyName = "ComuneNascita";
            columnComuneNaz.Name = "Comune Nascita";
            columnComuneNaz.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(columnComuneNaz);

            DataGridViewColumn columnDataEffettuazine = new DataGridViewTextBoxColumn();
            columnDataEffettuazine.DataPropertyName = "DataEffettuazione";
            columnDataEffettuazine.Name = "Data Effettuazione";
            columnDataEffettuazine.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(columnDataEffettuazine);


            DataGridViewColumn columnCodiceServizio = new DataGridViewTextBoxColumn();
            columnCodiceServizio.DataPropertyName = "Prestazione";
            columnCodiceServizio.Name = "Prestazione";
            columnCodiceServizio.Width = 250;
            mainFrm.dgvExtractedData.Columns.Add(columnCodiceServizio);


            DataGridViewColumn columnComment = new DataGridViewTextBoxColumn();
            columnComment.DataPropertyName = "Nota";
            columnComment.Name = "Nota";
            columnComment.Width = 70;
            columnComment.Visible = true;
            mainFrm.dgvExtractedData.Columns.Add(columnComment);

            DataGridViewColumn columnDetailStatus = new DataGridViewTextBoxColumn();
            columnDetailStatus.DataPropertyName = "Dettaglio";
            columnDetailStatus.Name = "Dettaglio ultimo invio";
            columnDetailStatus.Width = 500;
            mainFrm.dgvExtractedData.Columns.Add(columnDetailStatus);

            // The year must come from the same shifted date as the month, or the range would land
            // in the wrong year when the month rolls back past January.
            int year = DateTime.Now.Year;

            // Before day 5 the previous month is taken as the one to report. On day 3 of January,
            // AddMonths(-1) gives December of the previous year, so the range runs from 1 to 31
            // December; on day 10 of March it runs from 1 to 31 March.
            if (DateTime.Now.Day < 5)
            {
                meseDiCompetenza = DateTime.Now.AddMonths(-1).Month;
                year = DateTime.Now.AddMonths(-1).Year;
            }
            else
            {
                meseDiCompetenza = DateTime.Now.Month;
                year = DateTime.Now.Year;
            }

            mainFrm.dpDataDa.Value = new DateTime(year, meseDiCompetenza, 1);
            // DaysInMonth gives the last day, for example 28 or 29 for February depending on the
            // year, so the range always covers a whole month.
            mainFrm.dpDataA.Value = new DateTime(year, meseDiCompetenza, DateTime.DaysInMonth(year, meseDiCompetenza));

            // Hides the controls that this extractor does not use.
            mainFrm.chkEstrai.Visible = false;
            mainFrm.lblVaccino.Visible = false;
            mainFrm.Text = "Invio PPIP";

            mainFrm.chkZoster.Checked = false;
            mainFrm.chkCovid.Checked = false;

            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.flowLayoutPanel1.Visible = false;

            // Wrapping and row auto-size let long Dettaglio texts show in full.
            mainFrm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainFrm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            // Message the form shows when sending reports errors; Send sets it again on each call,
            // because its decline path empties it.
            mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";

            // Each call to SetGUI adds one more subscription.
            mainFrm.FormClosed += MainFrm_FormClosed;

            mainFrm.lblTotali.Text = "Totale Prestazioni";
            mainFrm.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Both dates must be non-null, because .Value throws InvalidOperationException otherwise.
        /// Passing showMessage as false skips the interval question.
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            // Drops the time of day so the range starts at midnight of each chosen day.
            var dataDa = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
            var dataA = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);
            if (showMessage)
            {
                string alertMessage = "Per visualizzare correttamente le prestazioni mensili da estrarre, verifica di aver selezionato l'intervallo di tempo relativo al mese da rendicontare" + Environment.NewLine + "Vuoi proseguire con l'estrazione?";
                // Stops without loading anything only when the user answers No to the warning.
                if (!VerifyInterval(dataDa, dataA, alertMessage))
                    return;
            }

            dataExtractor = new TornerixPPIPExtractor();
            dataExtractor.LoadData(mainFrm.idPatient, practitioner, dataDa, dataA);

            ShowData(dataExtractor);

            // OrderByDescending on a bool puts true first: rows with InErrore come first, then
            // rows with DaInviare, then alphabetical by name.
            list = list.OrderByDescending(ord => ord.InErrore).ThenByDescending(ord => ord.DaInviare).ThenBy(ord => ord.Nome).ToList();
            // Assigning the reordered list rebinds the grid; the send and print buttons follow
            // whether any row exists.
            mainFrm.source.DataSource = list;
            mainFrm.btnSend.Enabled = list.Count > 0;
            mainFrm.lblTotali.Text = "Totale Prestazioni: " + list.Count().ToString();

            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Valid only if the range starts on day 1, ends on the last day of its month and both ends
        /// fall in meseDiCompetenza. With month 9, a range from 1 to 30 September passes; 1 to 29
        /// September fails the day check; 1 to 31 August fails the month check. The same month of
        /// another year passes. It returns false only when the user answers No, and Yes returns
        /// true.
        /// </summary>
        private bool VerifyInterval(DateTime dataDa, DateTime dataA,string message)
        {
            bool isValidInterval = dataDa.Day == 1 && dataA.Day == DateTime.DaysInMonth(dataA.Year, dataA.Month);
            if (isValidInterval)
                isValidInterval = dataDa.Month == meseDiCompetenza && dataA.Month == meseDiCompetenza;
            if (!isValidInterval)
            {
                if (TopMostMessageBox.Show(message, "Invio PPIP", MessageBoxButtons.YesNo) == DialogResult.No) return false;
            }
            return true;
        }

        /// <summary>
        /// Rebinds the grid to the form's binding source and turns every service from the extractor
        /// into a PPIPView. Only items that are a List&lt;PPIP&gt; are read, and a service whose
        /// patient lookup or row building throws is left out without a message.
        /// </summary>
        private void ShowData(IMillewinExtractor extractor)
        {
            mainFrm.source.Clear();
            // Resumes binding in case it was suspended, so the grid reflects the rebuilt list.
            mainFrm.source.ResumeBinding();

            list.Clear();

            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            foreach (var item in extractor.GetData())
            {
                // The as cast yields null for any other item type, and those items are skipped.
                var prestazioni = item as List<PPIP>;
                if (prestazioni != null)
                {
                    foreach (Beans.PPIP prestazione in prestazioni)
                    {
                        IPaziente paziente = null;
                        try
                        {
                            string dataInvio = new DateTime(mainFrm.dpDataDa.Value.Year, mainFrm.dpDataDa.Value.Month,1).ToShortDateString();
                            // The patient is loaded once per service, even when several services
                            // belong to the same patient.
                            paziente = mainFrm.patientAdapter.GetPatientFromId(prestazione.IdPaziente.IdStr);
                            // A missing birth date gives a null cell through the ?. operator.
                            // DaInviare is set on every row, so PreparaRequest considers every row
                            // shown.
                            var PPIP = new PPIPView
                            {
                                Nome = paziente.Cognome + " " + paziente.Nome,
                                DataNascita = paziente.DataNascita?.ToString("yyyy/MM/dd"),
                                Sesso = paziente.Sesso.ToString(),
                                CodiceFiscale = paziente.CodiceFiscale,
                                ComuneNascita = paziente.ComuneNascita,
                                DataEffettuazione = prestazione.DataEffettuazione.ToString("yyyy/MM/dd"),
                                Prestazione = prestazione.Descrizione,
                                Nota = prestazione.Nota,
                                Dettaglio = prestazione.Stato,
                                Object = prestazione,
                                Paziente = paziente,
                                DaInviare = true
                            };
                            list.Add(PPIP);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Returns true whenever something went wrong: the user declined the interval, a row failed
        /// validation, the token or send call failed, or writing the comments back threw. It
        /// returns false only after a clean send.
        /// </summary>
        public bool Send()
        {
            this.mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";
            var dataDa = new DateTime(mainFrm.dpDataDa.Value.Year, mainFrm.dpDataDa.Value.Month, mainFrm.dpDataDa.Value.Day);
            var dataA = new DateTime(mainFrm.dpDataA.Value.Year, mainFrm.dpDataA.Value.Month, mainFrm.dpDataA.Value.Day);
            string alertMessage = "ATTENZIONE: si ricorda che ai fini della rendicontazione l'estrazione deve riferirsi ad un intervallo temporale mensile (ad es. 01/09/2024-30/09/2024). Per modifiche successive all'invio, fare riferimento alla mail di riepilogo che verrà ricevuta." + Environment.NewLine + "Procedere con l'invio?";
            // Declining clears msgError and returns true without building or sending anything.
            if (!VerifyInterval(dataDa, dataA, alertMessage))
            {
                this.mainFrm.msgError = String.Empty;
                return true;
            }

            bool withError;

            // Stays true when PreparaRequest returns null, so a run with nothing to send is
            // reported as failed.
            bool filoError = true;

            // Also fills pippInRequest and stores KO comments for the rows it rejects; withError
            // reports those rejections.
            var data = PreparaRequest(out withError);

            string comment = String.Empty;
            try
            {
                if (data != null)
                {
                    // A new token is fetched for every send. GetAccessToken shows its own message
                    // before rethrowing, and the catch below keeps the message as the comment.
                    var token = GetAccessToken();
                    SendData(token, data);
                    filoError = false;
                    // The comment is a dd-MM-yy HH:mm:ss timestamp followed by <OK>.
                    comment = $"{DateTime.Now.ToString("dd-MM-yy HH:mm:ss")}<OK>";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
                // On failure the comment holds the exception message, which is written to the
                // error file below.
                comment = ex.Message;
                filoError = true;
            }

            try
            {
                // Outcome is written only for rows that were placed in the request; rows rejected
                // earlier already carry their own comment.
                if (pippInRequest.Count > 0)
                {
                    if (filoError)
                    {
                        TopMostMessageBox.Show("Errore durante l'invio dei dati, indica il percorso in cui salvare il dettaglio degli errori ricevuti.");
                        // Default location under the application folder, in log\PPIP_ASTERCLOUD;
                        // it is kept when the folder dialog is cancelled.
                        string logErrPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "\\log\\PPIP_ASTERCLOUD", "PPIP_ERROR_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                        using (var dialog = new FolderBrowserDialog())
                        {
                            if (dialog.ShowDialog() == DialogResult.OK)
                            {
                                logErrPath = Path.Combine(dialog.SelectedPath, "PPIP_ERROR_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
                            }
                        }
                        // Needed for the default location, which may not exist yet; it does
                        // nothing when the folder is already there.
                        Directory.CreateDirectory(Path.GetDirectoryName(logErrPath));
                        File.WriteAllText(logErrPath, comment);
                        // From here the comment points at the log file instead of holding the
                        // message, so each row shows <KO> and the file path.
                        comment = $"{DateTime.Now.ToString("dd-MM-yy HH:mm:ss")}<KO> LOG: {logErrPath}";
                        if (TopMostMessageBox.Show("Vuoi visualizzare un'anteprima degli errori ricevuti?", "Invio PPIP", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // UseShellExecute opens the text file with the program the system
                            // associates with it.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logErrPath) { UseShellExecute = true });
                        }
                    }

                    // The same comment, <OK> or the <KO> pointer, is written on every service of
                    // the request, and shown on its row, because the receiver answers for the whole batch.
                    foreach (var list_pipp in pippInRequest)
                    {
                        list_pipp.Dettaglio = comment;
                        // A new adapter per row, built from the form's connection parameters; the
                        // comment is stored under the patient's IdMw and the service Id.
                        PpipPrescrAdapter adapter = new PpipPrescrAdapter(mainFrm._connectionParams);
                        adapter.UpdateCommentoPPIP(list_pipp.Paziente.IdMw, ((Beans.Visita)((Beans.PPIP)list_pipp.Object)).Id, comment);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
                filoError = true;
            }

            // Combines transport and write-back failures with validation failures from
            // PreparaRequest.
            return filoError || withError;
        }

        /// <summary>
        /// Checks the practitioner first; on failure every row gets a KO comment and null is
        /// returned. Otherwise it builds the header and checks each row with DaInviare. Rejected
        /// rows get a stored KO comment; accepted rows are grouped by patient tax code and added to
        /// pippInRequest. The request is returned only if at least one row was accepted, and any
        /// unexpected exception is logged and yields null.
        /// </summary>
        private MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.RequestPPIP PreparaRequest(out bool withError)
        {
            withError = false;
            bool hasError = false;
            IPaziente paziente = null;
            MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.RequestPPIP data = null;
            pippInRequest.Clear();
            try
            {


                var comment = String.Empty;
                try
                {
                    if (String.IsNullOrEmpty(((IPdsUser)practitioner).CodiceFiscale))
                        throw new ArgumentNullException("mmg_cf", "Codice fiscale del medico nullo o vuoto");
                    if (String.IsNullOrEmpty(((IPdsUser)practitioner).Email))
                        throw new ArgumentNullException("mmg_email", "Email del medico nulla o vuota");
                }
                catch (Exception ex)
                {
                    hasError = true;
                    Logger.Error(this, ex);
                    comment = $"{DateTime.Now.ToString("dd-MM-yy HH:mm:ss")}<KO>" + ex.Message;
                    // Every row gets the comment, while only rows with DaInviare are stored below;
                    // the two sets match because ShowData sets DaInviare on all rows.
                    list.ForEach(x => { x.Dettaglio = comment; });
                }


                if (hasError)
                {
                    foreach (var list_pipp in list.FindAll(l => l.DaInviare == true))
                    {
                        PpipPrescrAdapter adapter = new PpipPrescrAdapter(mainFrm._connectionParams);
                        // This path keys the stored comment by the service's own IdPaziente,
                        // because no patient has been loaded yet.
                        adapter.UpdateCommentoPPIP(((Beans.PPIP)list_pipp.Object).IdPaziente, ((Beans.Visita)((Beans.PPIP)list_pipp.Object)).Id, list_pipp.Dettaglio);
                    }
                    withError = true;

                    // data is still null here, so Send skips the network and keeps filoError true.
                    return data;
                }

                // Both header dates are today's date in yyyy-MM-dd; id_anonimizzazione is sent
                // empty.
                data = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.RequestPPIP
                {
                    Publ_Prestazioni = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.Publ_Prestazioni
                    {
                        Intestazione = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.Intestazione
                        {
                            id_destinatario = "ASTER_MILLEWIN",
                            data_compilazione = DateTime.Now.ToString("yyyy-MM-dd"),
                            data_trasmissione = DateTime.Now.ToString("yyyy-MM-dd"),
                            medico_inviante = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.medico_inviante
                            {
                                nome = ((IPdsUser)practitioner).Nome,
                                cognome = ((IPdsUser)practitioner).Cognome,
                                codice_fiscale = ((IPdsUser)practitioner).CodiceFiscale,
                                email = ((IPdsUser)practitioner).Email,
                                id_anonimizzazione = ""
                            }
                        },
                        ListaPrestazioni = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.ListaPrestazioni
                        {
                            Paziente = new List<MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.Paziente>()
                        }
                    }
                };
                foreach (var list_pipp in list.FindAll(l => l.DaInviare == true))
                {
                    // Reset per row, so one rejected service does not reject the next.
                    hasError = false;
                    var pipp = (Beans.PPIP)list_pipp.Object;
                    // Reuses the last patient while consecutive rows share IdPaziente, and reloads
                    // it when the id changes.
                    if (paziente == null || (paziente != null && !paziente.IdMw.Equals(pipp.IdPaziente)))
                        paziente = mainFrm.patientAdapter.GetPatientFromId(pipp.IdPaziente.IdStr);
                    comment = String.Empty;

                    try
                    {
                        if (String.IsNullOrEmpty(paziente.CodiceFiscale))
                            throw new ArgumentNullException("ass_cf", "Codice fiscale paziente nullo o vuoto");
                        // The tax code must be exactly 16 characters; a 15-character code is
                        // rejected here.
                        if (paziente.CodiceFiscale.Length != 16)
                            throw new ArgumentOutOfRangeException("Codice fiscale paziente");

                        if (String.IsNullOrEmpty(pipp.IdPrestazioneOvisita))
                            throw new ArgumentNullException("pipp_codice", "Codice della prestazione nullo o vuoto");
                        // Service codes longer than 10 characters are rejected.
                        if (pipp.IdPrestazioneOvisita.Length > 10)
                            throw new ArgumentOutOfRangeException("pipp_codice");
                    }
                    catch (Exception ex)
                    {
                        hasError = true;
                        Logger.Error(this, ex);
                        comment = $"{DateTime.Now.ToString("dd-MM-yy HH:mm:ss")}<KO>" + ex.Message;
                        list_pipp.Dettaglio = comment;
                    }

                    if (hasError)
                    {
                        pipp = (Beans.PPIP)list_pipp.Object;
                        PpipPrescrAdapter adapter = new PpipPrescrAdapter(mainFrm._connectionParams);
                        // Stores the KO comment, keyed by the loaded patient's IdMw and the
                        // service Id, so it shows on the next extraction.
                        adapter.UpdateCommentoPPIP(paziente.IdMw, pipp.Id, list_pipp.Dettaglio);
                        withError = true;
                    }
                    else
                    {
                        // Groups by tax code: two accepted services of one patient end up as one
                        // Paziente entry holding two prestazioni_paziente.
                        var paz = data.Publ_Prestazioni.ListaPrestazioni.Paziente.FirstOrDefault(pazi => pazi.id_paziente.codice_fiscale == paziente.CodiceFiscale);
                        if (paz == null)
                        {
                            paz = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.Paziente
                            {
                                id_paziente = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.id_paziente
                                {
                                    nome = paziente.Nome,
                                    cognome = paziente.Cognome,
                                    codice_fiscale = paziente.CodiceFiscale,
                                    id_anonimizzazione = ""
                                },
                                prestazioni_paziente = new List<MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.prestazioni_paziente>()
                            };
                            data.Publ_Prestazioni.ListaPrestazioni.Paziente.Add(paz);
                        }

                        // The code sent is mapped through dataExtractor from the local code and
                        // the practitioner, and the local Id is sent converted by StringToHex.
                        var prestazione = new MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.prestazioni_paziente
                        {
                            id_prestazione_mw = pipp.Id.StringToHex(),
                            data_esecuzione = pipp.DataEffettuazione.ToString("yyyy-MM-dd"),
                            codice_mw_pip = dataExtractor.getPippCodeFromMwCode(pipp.IdPrestazioneOvisita, practitioner),
                            codice_mw_tipo_pip = pipp.TipoContatto,
                            nome_prestazione = pipp.Descrizione
                        };

                        paz.prestazioni_paziente.Add(prestazione);

                        // Remembered so that Send can write the batch outcome on this row.
                        pippInRequest.Add(list_pipp);
                    }
                }

                // When every row was rejected this falls through to return null.
                if (pippInRequest.Count > 0)
                    return data;


            }
            catch (Exception ex)
            {
                Logger.Error(this, ex);
            }

            return null;
        }


        /// <summary>
        /// Reads the token URL and the credentials from the "mw_gate" configuration region, falling
        /// back to built-in values when the entries are missing. It posts the credentials as JSON,
        /// and returns data.token when the response reports status true. Any failure shows a
        /// message, is logged and is rethrown to Send.
        /// </summary>
        private string GetAccessToken()
        {
            // ServicePointManager is process-wide, so this setting also applies to every later
            // connection the process opens.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var options = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };

            string url_get_token = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "TORNERIX_PPIP_ASTERCLOUD_url_token", "");
            if (string.IsNullOrEmpty(url_get_token))
                url_get_token = "https://ppip-receiver.example/wsAsterReceiver/rest/auth/get_token";

            string mmgKey = "USER_MMG";
            string mmgPwd = "<PPIP_SERVICE_PASSWORD>";

            string user_pwd = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "TORNERIX_PPIP_ASTERCLOUD_OPTIONS", "");
            // The configured value is converted with HexToString and split on '|'. A decoded value
            // "a|b" gives key a and password b. Fewer than two parts, for example "|b" after empty
            // entries are removed, keeps the defaults.
            if (!String.IsNullOrEmpty(user_pwd))
            {
                user_pwd = user_pwd.HexToString();
                var user_array = user_pwd.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (user_array.Length >= 2)
                {
                    mmgKey = user_array[0];
                    mmgPwd = user_array[1];
                }

            }

            var client = new RestClient(url_get_token);
            var request = new RestRequest() { Method = Method.Post }
                .AddJsonBody(new
                {
                    mw_dedalus_key = mmgKey,
                    mw_dedalus_pwd = mmgPwd
                });


            // RestSharp's Execute reports transport and HTTP failures in the response instead of
            // throwing, so they surface in the parsing inside the try.
            var response = client.Execute(request);
            try
            {
                // Only the URL is logged as the request, and the raw response body is logged as
                // well.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url_get_token, "TORNERIX", "PPIP_ASTERCLOUD_Get_Token", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "TORNERIX", "PPIP_ASTERCLOUD_Get_Token", ".xml", false);

                var accessToken = JsonConvert.DeserializeObject<MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.AccessToken>(response.Content, options);
                // A false status turns the service's err_status_message into the thrown
                // exception's message.
                if (accessToken.status)
                    return accessToken.data.token;
                else
                    throw new Exception(accessToken.err_status_message);
            }
            catch (Exception ex)
            {
                TopMostMessageBox.Show("Errore durante l'accesso ai servizi: " + ex.Message);
                Logger.Error(ex);
                throw ex;
            }


        }

        /// <summary>
        /// Serializes the batch as indented JSON and posts it with the bearer token. Success is
        /// judged by the status field of the JSON reply, not by the HTTP code. A failure is
        /// rethrown to Send with the message "(code) description"; code 12 with an empty
        /// description gives "(12) ".
        /// </summary>
        private void SendData(string token, MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.RequestPPIP data)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var options = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };

            string url_send_pipp = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("mw_gate", "TORNERIX_PPIP_ASTERCLOUD_url_send", "");
            if (String.IsNullOrEmpty(url_send_pipp))
                url_send_pipp = "https://ppip-receiver.example/wsAsterReceiver/rest/prestazioniMillewin/create";

            var client = new RestClient(url_send_pipp);
            var request = new RestRequest() { Method = Method.Post };

            var jsonRequest = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            request.AddParameter("application/json", jsonRequest, ParameterType.RequestBody);
            request.AddHeader("Authorization", $"Bearer {token}");

            var response = client.Execute(request);

            try
            {
                // The logged request is serialized again without indentation, so it differs in
                // layout from the body actually sent.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(data), "TORNERIX", "PPIP_ASTERCLOUD_Send", ".xml", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "TORNERIX", "PPIP_ASTERCLOUD_Send", ".xml", false);

                // Unknown members and null values in the reply are ignored by the settings above,
                // so only status and err_status_message matter.
                var err = JsonConvert.DeserializeObject<MilleExtractor.Plugin.Tornerix.StruttureDati.TornerixServiceMapper.Response>(response.Content, options);
                if (!err.status)
                    throw new Exception("(" + err.err_status_message.code + ") " + (String.IsNullOrEmpty(err.err_status_message.description) ? string.Empty : err.err_status_message.description));

            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw ex;
            }
        }


        /// <summary>
        /// Returns a name stem, "PPIP" followed by a yyyyMMdd_HHmm timestamp, and puts the page in
        /// htmlPage. With no rows, or on any exception, both are empty strings.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                // Without rows a warning is shown and empty values are returned.
                if (list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }

                try
                {

                    string nomeMedico = string.Empty;
                    string style = "<style type=\"text/css\">\r\n                                      \r\n                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}\r\n                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}\r\n                                        .tftable tr {background-color:#ffffff;}\r\n                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}\r\n                                    </style>";
                    List<string> riga = new List<string>();
                    string nome = string.Empty;
                    var medico = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">Dott. " + ((IPdsUser)practitioner).Cognome + " " + ((IPdsUser)practitioner).Nome + "<br>Riepilogo estrazione dal " + mainFrm.dpDataDa.Value.ToShortDateString() + " al " + mainFrm.dpDataA.Value.ToShortDateString() + " - Estrazione del " + DateTime.Now.ToShortDateString() + "</p>";
                    foreach (var l in list)
                    {
                        var paziente = l.Paziente;
                        // One table row per list entry, holding name, tax code, service and date
                        // in that order.
                        riga.Add("<tr><td>" + l.Nome + "</td><td>" + l.CodiceFiscale + "</td><td>" + l.Prestazione + "</td><td>" + l.DataEffettuazione + "</td></tr>");
                    }
                    if (riga.Count == 0)
                    {
                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }

                    // The totals table holds only the count of all rows in the list.
                    var totali = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">Totali: <br/></p><table class=\"tftable\" border=\"1\"><tr><td>PRESTAZIONI: " + list.Count.ToString() + "</td><td></td><td></td><td></td></tr><tr><td></td><td></td><td></td><td></td></tr></table>";
                    // Sorting the markup strings orders rows by patient name, since each row
                    // begins with it. Aggregate throws on an empty sequence, which the count check
                    // above rules out.
                    var dettaglio = riga.OrderBy(o => o).Aggregate((a, b) => a + b);
                    htmlPage = "<html><head><title>Elenco prestazioni</title>" + style + "</head><body style=\"margin: 10px;\">" + medico + "<table class=\"tftable\" border=\"1\"><tr><th width=\"170px\">Paziente</th><th  width=\"130px\">Codice Fiscale</th><th width=\"110px\">Prestazione</th><th width=\"70px\">Data</th></tr>" + dettaglio + "</table>" + totali + "</body></html>";
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                return "PPIP" + DateTime.Now.ToString("yyyyMMdd_HHmm");
            }
            catch (Exception)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                // Restores the cursor on every path, including the early returns.
                Cursor.Current = Cursors.Default;
            }

        }

        /// <summary>
        /// Opens the patient only for clicks in the name column; other columns do nothing.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {

            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "cognome nome")
                ApriPazienteInMillewin();
        }

        /// <summary>
        /// Takes the row of the first selected cell. When the row has no patient, it looks one up
        /// by tax code among the practitioner's patients before opening it.
        /// </summary>
        private void ApriPazienteInMillewin()
        {
            int index = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
            var item = (PPIPView)mainFrm.dgvExtractedData.Rows[index].DataBoundItem;
            if (item.Paziente == null)
            {
                PazienteAdapter f_pazienteAdapter = new PazienteAdapter(mainFrm._connectionParams);
                var p = f_pazienteAdapter.GetPatientFromCF(practitioner.IdMw.IdStr, item.CodiceFiscale);
                item.Paziente = p;
            }
            string idPaziente = item.Paziente.IdMw.IdStr;

            // An empty id means the tax code matched no local patient, so nothing is opened.
            if (string.IsNullOrWhiteSpace(idPaziente))
            {
                TopMostMessageBox.Show("Assistito non presente in Millewin." + Environment.NewLine + Environment.NewLine + "Non è possibile accedere alla cartella clinica del paziente.", mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The form is minimized before the record is opened and stays minimized whatever the
            // result.
            mainFrm.WindowState = FormWindowState.Minimized;
            int ret = this.millewin.SetCurrentPatient(new IdMwPatient(idPaziente), "13");
            // Return value 0 and -1 each get their own message; any other value opens the record
            // without a message.
            if (ret == 0)
            {
                TopMostMessageBox.Show("Accesso non consentito alla cartella del paziente." + Environment.NewLine + Environment.NewLine + "Ci sono finestre aperte in Millewin: per non perdere il lavoro in corso, non è consentito l'accesso alla cartella dell'assistito.", mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ret == -1)
            {
                TopMostMessageBox.Show("Accesso non consentito alla cartella del paziente." + Environment.NewLine + Environment.NewLine + "Funzione riservata ai medici.", mainFrm.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Tells the form that this extractor works on one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// No follow-up after sending; Send has already written every outcome.
        /// </summary>
        public void PostSend(bool errors)
        {

        }
        #endregion IExtractor
    }
}
