/*
 * Lets a doctor review recorded services in a WinForms window and send them as one JSON request to
 * a remote service, then write the outcome back onto each service record as a comment. Init must
 * run first, to connect the dao and store the user. SetGUI then builds the grid and picks the
 * default month. ExtractAndShowData fills listaDati, which Send and Stampa both read. Send calls
 * CreateData, which checks the rows, builds the request and refills pazientiDaStornare; it then
 * gets a bearer token from InviaRicevi_Token and posts the request with InviaRichiesta. Clicking
 * the link column asks the dao to make that row's patient current.
 */
namespace Ppip.Tornerix.Extraction
{
    using Beans;
    using Beans.Interface;
    using Eu.Dedalus.MilleCommons.Beans.Beans;
    using Eu.Dedalus.MilleCommons.Utility;
    using MilleExtractor;
    using MilleExtractor.Plugin.Tornerix;
    using MilleExtractor.Plugin.Tornerix.StruttureDati;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;

    /// <summary>
    /// Implements IExtractor, so the form calls Init, SetGUI, ExtractAndShowData, Send, Stampa and
    /// GridCellClick, and this class fills and reads the form's controls directly.
    /// </summary>
    class TornerixPpipExtractor : IExtractor
    {
        /// <summary>
        /// Set by Init and cast to IPdsUser wherever doctor data is needed (credentials, fiscal
        /// code, email, name), so the user passed to Init must implement that interface.
        /// </summary>
        private Beans.IUser utenteInAttivita = null;
        // dao millewin
        private Millennium.Millewin.Contract.IMillewin dao = new DAO.Millewin.Millewin();
        // lista  da proporre
        private List<PrescriptionRow> listaDati = new List<PrescriptionRow>();
        /// <summary>
        /// Logger named after this class; the catch blocks in Send, CreateData and the two HTTP
        /// methods write to it.
        /// </summary>
        private log4net.ILog log = log4net.LogManager.GetLogger(typeof(TornerixPpipExtractor));
        // lista per storna paziente
        private List<PrescriptionRow> pazientiDaStornare = new List<PrescriptionRow>();
        /// <summary>
        /// Form passed to Init; every grid, date picker and button this class touches belongs to
        /// it, so it must be set before SetGUI runs.
        /// </summary>
        private frmExtractor FormEstrazioneProposte = null;
        /// <summary>
        /// Created by ExtractAndShowData and read again by CreateData to convert service codes, so
        /// a send needs an extraction to have run first.
        /// </summary>
        private PpipDataFetcher popolaDati;
        /// <summary>
        /// Month chosen by SetGUI (1 to 12) and compared by ChkPeriodo; it stays 0 until SetGUI
        /// runs, so every range would then count as non-default.
        /// </summary>
        private int mese;

        /// <summary>
        /// Stores the user and form, opens the dao connection with the user's credentials, and then
        /// checks that the doctor may use the project.
        /// </summary>
        public void Init(Beans.IUser user, frmExtractor form)
        {
            // Stored before connecting so the rest of the class can use it even if the check below
            // throws.
            utenteInAttivita = user;
            FormEstrazioneProposte = form;

            // The connection is opened before the check below, so a rejected user leaves the dao
            // connected until the disconnect on form close or in the finalizer.
            dao.Connetti(MessaggiString.NOME_PROGETTO_CRP, string.Empty, ((IPdsUser)user).Username, ((IPdsUser)user).Password, null);

            // Rejects the user when the project named by NOME_PROGETTO_CRP is not among the active
            // projects for the doctor's fiscal code, or when the contract type is Picc; the caller
            // gets a plain Exception.
            if (!dao.GetListaProgettiAttivi(((IPdsUser)user).CodiceFiscale).Contains(MessaggiString.NOME_PROGETTO_CRP) || user.Contratto.Equals(Eu.Dedalus.MilleCommons.Beans.TipoContratto.Picc))
                throw new Exception("Autenticazione fallita");
        }

        /// <summary>
        /// Runs when the garbage collector finalizes the object, in addition to the disconnect done
        /// on form close.
        /// </summary>
        ~TornerixPpipExtractor()
        {
            // May be a second call to Disconnetti, since the FormClosed handler also disconnects.
            dao.Disconnetti();
        }

        /// <summary>
        /// Subscribed by SetGUI, so it disconnects the dao when the user closes the window.
        /// </summary>
        private void FormEstrazioneProposteOrdiniStudio_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (dao != null)
                dao.Disconnetti();
        }

        #region INTERFACCIA

        /// <summary>
        /// Adds the grid columns, sets the default date range to a whole month, hides the vaccine
        /// controls this extraction does not use, and hooks the close handler; it needs Init to
        /// have set the form.
        /// </summary>
        public void SetGUI()
        {
            // aggiunta della colonna del collegamento large
            DataGridViewColumn dataGridViewColumnLinkLarge = new DataGridViewLinkColumn();
            // DataPropertyName ties each column to the PrescriptionRow property of that name, so
            // the bound list fills it without any extra code.
            dataGridViewColumnLinkLarge.DataPropertyName = MessaggiString.NAMECOLONNA_LINK;
            dataGridViewColumnLinkLarge.Name = MessaggiString.NAMECOLONNA_LINK;
            dataGridViewColumnLinkLarge.Width = 160;
            // Columns are appended, so calling SetGUI again on the same form would add a second
            // set.
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnLinkLarge);

            // NAMECOLONNA_COGNOME
            DataGridViewColumn dataGridViewColumnCognome = new DataGridViewTextBoxColumn();
            dataGridViewColumnCognome.DataPropertyName = MessaggiString.NAMECOLONNA_COGNOME;
            dataGridViewColumnCognome.Name = MessaggiString.NAMECOLONNA_COGNOME;
            dataGridViewColumnCognome.Width = 70;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnCognome);
            // NAMECOLONNA_NOME
            DataGridViewColumn dataGridViewColumnNome = new DataGridViewTextBoxColumn();
            dataGridViewColumnNome.DataPropertyName = MessaggiString.NAMECOLONNA_NOME;
            dataGridViewColumnNome.Name = MessaggiString.NAMECOLONNA_NOME;
            dataGridViewColumnNome.Width = 70;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnNome);
            // NAMECOLONNA_DATANASCITA
            DataGridViewColumn dataGridViewColumnDataNascita = new DataGridViewTextBoxColumn();
            dataGridViewColumnDataNascita.DataPropertyName = MessaggiString.NAMECOLONNA_DATANASCITA;
            dataGridViewColumnDataNascita.Name = MessaggiString.NAMECOLONNA_DATANASCITA;
            dataGridViewColumnDataNascita.Width = 120;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnDataNascita);

            DataGridViewColumn dataGridViewColumnSesso = new DataGridViewTextBoxColumn();
            dataGridViewColumnSesso.DataPropertyName = MessaggiString.NAMECOLONNA_SESSO;
            dataGridViewColumnSesso.Name = MessaggiString.NAMECOLONNA_SESSO;
            dataGridViewColumnSesso.Width = 70;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnSesso);

            DataGridViewColumn dataGridViewColumnCodiceFiscale = new DataGridViewTextBoxColumn();
            dataGridViewColumnCodiceFiscale.DataPropertyName = MessaggiString.NAMECOLONNA_CODICEFISCALE;
            dataGridViewColumnCodiceFiscale.Name = MessaggiString.NAMECOLONNA_CODICEFISCALE;
            dataGridViewColumnCodiceFiscale.Width = 70;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnCodiceFiscale);

            DataGridViewColumn dataGridViewColumnComuneNascita = new DataGridViewTextBoxColumn();
            dataGridViewColumnComuneNascita.DataPropertyName = MessaggiString.NAMECOLONNA_COMUNENASCITA;
            dataGridViewColumnComuneNascita.Name = MessaggiString.NAMECOLONNA_COMUNENASCITA;
            dataGridViewColumnComuneNascita.Width = 250;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnComuneNascita);

            DataGridViewColumn dataGridViewColumnDataEffettuazione = new DataGridViewTextBoxColumn();
            dataGridViewColumnDataEffettuazione.DataPropertyName = MessaggiString.NAMECOLONNA_DATAEFFETTUAZIONE;
            dataGridViewColumnDataEffettuazione.Name = MessaggiString.NAMECOLONNA_DATAEFFETTUAZIONE;
            dataGridViewColumnDataEffettuazione.Width = 70;
            dataGridViewColumnDataEffettuazione.Visible = true;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnDataEffettuazione);
 
            DataGridViewColumn dataGridViewColumnNota = new DataGridViewTextBoxColumn();
            dataGridViewColumnNota.DataPropertyName = MessaggiString.NAMECOLONNA_NOTEVISITA;
            dataGridViewColumnNota.Name = MessaggiString.NAMECOLONNA_NOTEVISITA;
            dataGridViewColumnNota.Width = 500;
            FormEstrazioneProposte.dgvProposte.Columns.Add(dataGridViewColumnNota);

            // NEI PRIMI GIORNI DEL MESE PROPONE IL MESE PRECEDENTE
            int anno;
            // Example: on 3 January, AddMonths(-1) falls in December of the year before, so mese
            // is 12 and the range is 1 to 31 December of that year; from the 5th on, the current
            // month is used.
            if (DateTime.Now.Day < 5)
            {
                // The year is taken from the same shifted date, so the January case moves back a
                // year as well as a month.
                mese = DateTime.Now.AddMonths(-1).Month;
                anno = DateTime.Now.AddMonths(-1).Year;
            }
            else
            {
                mese = DateTime.Now.Month;
                anno = DateTime.Now.Year;
            }

            // The range runs from the 1st to DaysInMonth of the chosen month, which gives 28, 29,
            // 30 or 31; ChkPeriodo treats this exact range as the default.
            FormEstrazioneProposte.dtpDataIn.Value = new DateTime(anno, mese, 1);
            FormEstrazioneProposte.dtpDataOut.Value = new DateTime(anno, mese, DateTime.DaysInMonth(anno, mese));

            FormEstrazioneProposte.chkEstrai.Visible = false;
            FormEstrazioneProposte.lblVaccino.Visible = false;
            FormEstrazioneProposte.Text = MessaggiString.TITOLO_FORM;

            FormEstrazioneProposte.chkZoster.Checked = false;
            FormEstrazioneProposte.chkCovid.Checked = false;

            FormEstrazioneProposte.chkZoster.Visible = false;
            FormEstrazioneProposte.chkCovid.Visible = false;
            FormEstrazioneProposte.chkInfluenza.Visible = false;
            FormEstrazioneProposte.chkPneumo.Visible = false;

            FormEstrazioneProposte.flowLayoutPanel1.Visible = false;

            // Wrapping plus auto row height lets the long note column show on several lines.
            FormEstrazioneProposte.dgvProposte.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            FormEstrazioneProposte.dgvProposte.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            // Error text the form shows by default; Send sets it again and clears it when the user
            // cancels.
            FormEstrazioneProposte.msgError = StringaErroreGlobale.STRING_ERRORE;
            // Links form closing to the dao disconnect.
            FormEstrazioneProposte.FormClosed += FormEstrazioneProposteOrdiniStudio_FormClosed;

            FormEstrazioneProposte.lblTotali.Text = MessaggiString.TITOLO_TOTALI;

            FormEstrazioneProposte.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Trims the two dates to whole days, asks for confirmation when the range is not the
        /// default month, then reloads listaDati from a fresh fetch and binds it to the grid; both
        /// dates must have a value, or .Value throws.
        /// </summary>
        public void ExtractAndShowData(DateTime? dataIn, DateTime? dataOut, bool askConfirm = true)
        {
            // Dropping the time part makes the fetch cover whole days and lets ChkPeriodo compare
            // days alone.
            DateTime dataInLocal = new DateTime(dataIn.Value.Year, dataIn.Value.Month, dataIn.Value.Day);
            DateTime dataOutLocal = new DateTime(dataOut.Value.Year, dataOut.Value.Month, dataOut.Value.Day);

            // With askConfirm false the period check is skipped, and the fetch runs for any range.
            if (askConfirm && !ChkPeriodo(dataInLocal, dataOutLocal, MessaggiString.MESSAGGIO_CHIEDO_CONFERMA + Environment.NewLine + MessaggiString.MESSAGGIO_SINGOLA_VISITA))
                return;

            // A new fetcher each time, kept in popolaDati because CreateData reuses it for code
            // conversion.
            popolaDati = new PpipDataFetcher();
            popolaDati.SetParams(FormEstrazioneProposte.Settings, utenteInAttivita, dataInLocal, dataOutLocal);

            // MostraDati clears and refills listaDati from the fetcher's results.
            MostraDati(popolaDati);
            // Sorting on booleans in descending order puts true first: valid rows come before
            // invalid ones, then rows to send, then each group in ascending Nome order; the result
            // is a new list, which is why the binding source gets it below.
            listaDati = listaDati.OrderByDescending(x => x.IsValid()).ThenByDescending(x => x.DaInviare).ThenBy(x => x.Nome).ToList();

            FormEstrazioneProposte.bsProposte.DataSource = listaDati;
            // Send and print are enabled only when at least one row was loaded.
            FormEstrazioneProposte.btnSend.Enabled = listaDati.Count > 0;
            FormEstrazioneProposte.lblTotali.Text = MessaggiString.TITOLO_TOTALI + listaDati.Count().ToString();

            FormEstrazioneProposte.btnStampa.Enabled = listaDati.Count > 0;
        }
        #endregion INTERFACCIA

        /// <summary>
        /// Returns true when the range is the default one for mese, or when the user answers Yes;
        /// it returns false only on a No.
        /// </summary>
        private bool ChkPeriodo(DateTime dataInLocal, DateTime dataOutLocal, string message)
        {
            // A range counts as non-default when it does not start on day 1 or does not end on its
            // month's last day.
            bool check = (dataInLocal.Day != 1 || dataOutLocal.Day != DateTime.DaysInMonth(dataOutLocal.Year, dataOutLocal.Month));
            if (!check)
                check = dataInLocal.Month != mese || dataOutLocal.Month != mese;

            // With a non-default range the question is asked, and a No stops the caller; with the
            // default range no box appears.
            if (check && TopMostMessageBox.Show(message, MessaggiString.TITOLO_FORM, MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
                return false;

            return true;
        }
        

        /// <summary>
        /// Turns each PPIP record in the fetch result into a PrescriptionRow filled from its
        /// patient, and adds it to listaDati.
        /// </summary>
        private void MostraDati(ExtractionResult Data)
        {
            // Empties the binding source and the old list before filling; the caller binds the
            // sorted list afterwards.
            FormEstrazioneProposte.bsProposte.Clear();
            FormEstrazioneProposte.bsProposte.ResumeBinding();
            listaDati.Clear();
            FormEstrazioneProposte.dgvProposte.DataSource = FormEstrazioneProposte.bsProposte;
            foreach (object ob in Data.getDatiRicevuti())
            {
                // Only results that are List<PPIP> are read; entries of any other type are passed
                // over.
                if (ob is List<PPIP>)
                {
                    List<PPIP> ListaOrdiniVisite = (List<PPIP>)ob;

                    foreach (PPIP PPIP in ListaOrdiniVisite)
                    {
                        Beans.IPaziente pazi = null;
                        try
                        {
                            PrescriptionRow x;

                            // One patient lookup per record, by the record's patient id string.
                            pazi = FormEstrazioneProposte.GetInterfacciaPaziente().GetPatientFromId(PPIP.IdPaziente.IdStr);

                            // Name is built as surname plus space plus first name, and the sort
                            // and the print report both use it; a null birth date becomes a null
                            // DataNascita through the ?. operator.
                            x = new PrescriptionRow()
                            {
                                Nome = pazi.Cognome + MessaggiString.SPAZIO + pazi.Nome,
                                DataNascita =pazi.DataNascita?.ToString(MessaggiString.DATA_SOLO),
                                Sesso = pazi.Sesso.ToString(),
                                CodiceFiscale = pazi.CodiceFiscale,
                                ComuneNascita = pazi.ComuneNascita,
                                DataEffettuazione = PPIP.DataEffettuazione.ToString(MessaggiString.DATA_ORA),
                                Prestazione = PPIP.Descrizione,
                                Nota = PPIP.Nota,
                                Dettaglio = PPIP.Stato
                            };
                            
                            // The source PPIP is kept on the row because CreateData and Send read
                            // it back through GetPPIP to get ids and codes.
                            x.InserisciPPIP(PPIP);
                            x.Paziente = pazi;
                            // Every loaded row is marked to send, so CreateData considers all of
                            // them unless DaInviare is changed elsewhere.
                            x.DaInviare = true;

                            // Any exception from the lookup or the row build skips to the empty
                            // catch, so that record is left out of the grid with no message.
                            listaDati.Add(x);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the period again, builds the request from listaDati, sends it, and records the
        /// result on each sent record; it returns true when building or sending reported an error.
        /// </summary>
        public bool Send()
        {
            // Reset to the default error text for this attempt.
            FormEstrazioneProposte.msgError = StringaErroreGlobale.STRING_ERRORE;

            DateTime dataInLocal = new DateTime(FormEstrazioneProposte.dtpDataIn.Value.Year, FormEstrazioneProposte.dtpDataIn.Value.Month, FormEstrazioneProposte.dtpDataIn.Value.Day);
            DateTime dataOutLocal = new DateTime(FormEstrazioneProposte.dtpDataOut.Value.Year, FormEstrazioneProposte.dtpDataOut.Value.Month, FormEstrazioneProposte.dtpDataOut.Value.Day);

            // Uses the dates now in the pickers, which may differ from those of the last
            // extraction.
            if (!ChkPeriodo(dataInLocal, dataOutLocal, MessaggiString.MESSAGGIO_CHIEDO_CONFERMA + Environment.NewLine + MessaggiString.MESSAGGIO_INVIA_PPIP))
            {
                // On a No the error text is cleared and true is returned without building or
                // sending anything.
                FormEstrazioneProposte.msgError = string.Empty;
                return true;
            }

            // errori2 starts true, so it stays true when CreateData returns null and nothing is
            // sent.
            bool errori1, errori2 = true;
            // CreateData also refills pazientiDaStornare with the rows that went into the request,
            // and errori1 reports any row or doctor check that failed.
            TornerixServiceMapper.RequestPPIP Data = CreateData(out errori1);
            string risposta = string.Empty;

            try
            {
                if(Data != null)
                {
                    // The token must be fetched before the post; either call throwing leaves
                    // errori2 true and puts the exception message in risposta.
                    string token = InviaRicevi_Token();
                    InviaRichiesta(token, Data);
                    errori2 = false;
                    // On success risposta carries a timestamp and a success note, which becomes
                    // the comment on each sent record.
                    risposta = DateTime.Now.ToString(MessaggiString.DATA_ORA) + " Invio eseguito con successo";
                }
            }
            catch(Exception er)
            {
                log.Error(this, er);
                risposta = er.Message;
                errori2 = true;
            }

            try
            {            
                // The comment step runs only when at least one row was put in the request.
                if (pazientiDaStornare.Count > 0)
                {
                    // On failure the response text is saved to a file, and the file path replaces
                    // risposta as the record comment.
                    if (errori2)
                    {
                        TopMostMessageBox.Show(MessaggiString.TITOLO_SALVA_STAMPA);

                        // Default path: the save folder under the application base folder, with a
                        // file name made of NOMEFILE_DETTAGLIO, today's date and the .txt
                        // extension.
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + MessaggiString.CARTELLA_SALVA, MessaggiString.NOMEFILE_DETTAGLIO + DateTime.Now.ToString(MessaggiString.DATA_SOLO) + MessaggiString.ESTENSIONETXT);

                        using (FolderBrowserDialog dlgCartella = new FolderBrowserDialog())
                        {
                            // If the user picks a folder, the same file name is used there; a
                            // cancel keeps the default path.
                            if (dlgCartella.ShowDialog() == DialogResult.OK)
                            {
                                path = Path.Combine(dlgCartella.SelectedPath, MessaggiString.NOMEFILE_DETTAGLIO + DateTime.Now.ToString(MessaggiString.DATA_SOLO) + MessaggiString.ESTENSIONETXT);
                            }
                        }
                        // WriteAllText replaces an existing file of the same name, so a second
                        // failure on the same day replaces the first file's content.
                        File.WriteAllText(path, risposta);
                        risposta = DateTime.Now.ToString(MessaggiString.DATA_ORA) + MessaggiString.INVIO_EFFETTUATO + path;

                        if (TopMostMessageBox.Show(MessaggiString.MESSAGGIO_CHIEDO_STAMPA, MessaggiString.TITOLO_SALVA_STAMPA, MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            // UseShellExecute opens the file with the program the system links to
                            // .txt files.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
                        }
                        
                    }

                    // Each sent record gets the same risposta comment, written through the adapter
                    // by patient id and record id.
                    foreach (PrescriptionRow ord in pazientiDaStornare)
                    {
                        ((MilleBridge.Adapter.Interface.IPpipPrescrAdapter<PPIP>)new MilleBridge.Adapter.PpipPrescrAdapter(FormEstrazioneProposte.settings)).UpdateCommentoPPIP(ord.Paziente.IdMw, ((PPIP)ord.GetPPIP()).Id, risposta);
                    }
                }
            }
            catch (Exception er)
            {
                log.Error(this, er);
                errori2 = true;
            }

            // A non-short-circuit OR of the two flags: true when either the checks or the send or
            // the comment step failed.
            return errori2 | errori1;
        }

        /// <summary>
        /// Checks the doctor's data, then each row to send, and builds a request that groups
        /// services by patient fiscal code; it returns null when the doctor data is missing or no
        /// row passed, and sets errori1 when any check failed.
        /// </summary>
        private TornerixServiceMapper.RequestPPIP CreateData(out bool errori1)
        {
            Beans.IPaziente pazi = null;

            errori1 = false;
            bool error = false;
            string commento;
            TornerixServiceMapper.RequestPPIP ret = null;
            // Cleared first so that, after the call, the list holds only rows added to this
            // request.
            pazientiDaStornare.Clear();

            try
            {
                commento = string.Empty;

                try
                {
                    // The doctor's fiscal code and email are both required; a missing one blocks
                    // the whole send.
                    if (string.IsNullOrEmpty(((IPdsUser)utenteInAttivita).CodiceFiscale))
                        throw new ArgumentNullException("CodiceFiscale", "Codice fiscale del medico non valorizzato");

                    if (string.IsNullOrEmpty(((IPdsUser)utenteInAttivita).Email))
                        throw new ArgumentNullException("Email", "Email del medico non valorizzata");
                }
                catch (Exception er)
                {
                    error = true;
                    log.Error(this, er);
                    commento = DateTime.Now.ToString(MessaggiString.DATA_ORA) + MessaggiString.NON_VALORIZZATO + er.Message;
                    // The doctor error text is copied onto every row in listaDati, including rows
                    // not marked to send.
                    listaDati.ForEach(x => x.Dettaglio = commento);
                }

                if (error)
                {
                    // Only rows to send get the doctor error saved as a record comment; ret stays
                    // null, so Send posts nothing.
                    foreach (PrescriptionRow pazienteInLista in listaDati.FindAll(l => l.DaInviare))
                    {
                        PPIP Pasto = (PPIP)pazienteInLista.GetPPIP();
                        ((MilleBridge.Adapter.Interface.IPpipPrescrAdapter<PPIP>)new MilleBridge.Adapter.PpipPrescrAdapter(FormEstrazioneProposte.settings)).UpdateCommentoPPIP(Pasto.IdPaziente, Pasto.Id, pazienteInLista.Dettaglio);
                    }

                    errori1 = true;
                }
                else
                {
                    // Header fields take the doctor from the current user, and both dates use the
                    // current time in the DATA_FRMT_MW_LETTERA format.
                    TornerixServiceMapper.RequestPPIP richiesta = new TornerixServiceMapper.RequestPPIP()
                    {
                        Publ_Prestazioni = new TornerixServiceMapper.Publ_Prestazioni()
                        {
                            Intestazione = new TornerixServiceMapper.Intestazione()
                            {
                                id_destinatario = "REGIONE_TORNERIX",
                                data_compilazione = DateTime.Now.ToString(MessaggiString.DATA_FRMT_MW_LETTERA),
                                data_trasmissione = DateTime.Now.ToString(MessaggiString.DATA_FRMT_MW_LETTERA),
                                medico_inviante = new TornerixServiceMapper.medico_inviante()
                                {
                                    nome = ((IPdsUser)utenteInAttivita).Nome,
                                    cognome = ((IPdsUser)utenteInAttivita).Cognome,
                                    codice_fiscale = ((IPdsUser)utenteInAttivita).CodiceFiscale,
                                    email = ((IPdsUser)utenteInAttivita).Email,
                                    id_anonimizzazione = string.Empty
                                }
                            },
                            ListaPrestazioni = new TornerixServiceMapper.ListaPrestazioni()
                            {
                                Paziente = new List<TornerixServiceMapper.Paziente>()
                            }
                        }
                    };

                    // error is reset per row so one bad row does not mark the rows after it.
                    foreach (PrescriptionRow pazienteInLista in listaDati.FindAll(l => l.DaInviare))
                    {
                        error = false;
                        PPIP Pasto = (PPIP)pazienteInLista.GetPPIP();

                        // The last patient found is reused while the record's patient id matches,
                        // so a lookup is only done when the patient changes from one row to the
                        // next.
                        if (pazi == null || (pazi != null && !pazi.IdMw.Equals(Pasto.IdPaziente)))
                            pazi = FormEstrazioneProposte.GetInterfacciaPaziente().GetPatientFromId(Pasto.IdPaziente.IdStr);

                        commento = string.Empty;

                        try
                        {
                            // Each row needs a patient fiscal code of exactly 16 characters and a
                            // service id of at most 10 characters; a failure sets the row's
                            // Dettaglio to a timestamped message.
                            if (string.IsNullOrEmpty(pazi.CodiceFiscale))
                                throw new ArgumentNullException("CodiceFiscale", "Codice fiscale del paziente non valorizzato");

                            if (pazi.CodiceFiscale.Length != 16)
                                throw new ArgumentOutOfRangeException("CodiceFiscale");

                            if (string.IsNullOrEmpty(Pasto.IdPrestazioneOvisita))
                                throw new ArgumentNullException("AltroIdPrestazione", "Prestazione non valorizzata");

                            if (Pasto.IdPrestazioneOvisita.Length > 10)
                                throw new ArgumentOutOfRangeException("AltroIdPrestazione");
                        }
                        catch (Exception er)
                        {
                            error = true;
                            log.Error(this, er);
                            commento = DateTime.Now.ToString(MessaggiString.DATA_ORA) + MessaggiString.NON_VALORIZZATO + er.Message;
                            pazienteInLista.Dettaglio = commento;
                        }

                        // A failed row is saved back with its error comment and left out of the
                        // request; the other rows are still processed.
                        if (error)
                        {
                            Pasto = (PPIP)pazienteInLista.GetPPIP();
                            ((MilleBridge.Adapter.Interface.IPpipPrescrAdapter<PPIP>)new MilleBridge.Adapter.PpipPrescrAdapter(FormEstrazioneProposte.settings)).UpdateCommentoPPIP(pazi.IdMw, Pasto.Id, pazienteInLista.Dettaglio);

                            errori1 = true;
                        }
                        else
                        {
                            // Services for the same fiscal code go under one patient entry.
                            // Example: two rows for one fiscal code make one Paziente with two
                            // prestazioni_paziente.
                            TornerixServiceMapper.Paziente paz = richiesta.Publ_Prestazioni.ListaPrestazioni.Paziente.FirstOrDefault(p =>
                                                                    p.id_paziente.codice_fiscale == pazi.CodiceFiscale);

                            if (paz == null)
                            {
                                paz = new TornerixServiceMapper.Paziente();
                                paz.id_paziente = new TornerixServiceMapper.id_paziente
                                {
                                    nome = pazi.Nome,
                                    cognome = pazi.Cognome,
                                    codice_fiscale = pazi.CodiceFiscale,
                                    id_anonimizzazione = string.Empty
                                };

                                paz.prestazioni_paziente = new List<TornerixServiceMapper.prestazioni_paziente>();
                                richiesta.Publ_Prestazioni.ListaPrestazioni.Paziente.Add(paz);
                            }

                            // The service code is converted through the fetcher from the
                            // extraction, and dates use the same format as the header.
                            TornerixServiceMapper.prestazioni_paziente prestazione = new TornerixServiceMapper.prestazioni_paziente
                            {
                                id_prestazione_mw = Pasto.Id.StringToHex(),
                                data_esecuzione = Pasto.DataEffettuazione.ToString(MessaggiString.DATA_FRMT_MW_LETTERA),
                                codice_mw_pip = popolaDati.ConvertiIdPrestazMWxSTS(Pasto.IdPrestazioneOvisita, utenteInAttivita),
                                codice_mw_tipo_pip = Pasto.TipoContatto,
                                nome_prestazione = Pasto.Descrizione
                            };

                            paz.prestazioni_paziente.Add(prestazione);

                            // A new row holding only the patient and the record, kept so Send can
                            // write the result comment for it.
                            PrescriptionRow stornata = new PrescriptionRow()
                            {
                                Paziente = pazi
                            };
                            stornata.InserisciPPIP(Pasto);
                            pazientiDaStornare.Add(stornata);
                        }
                    }

                    // A request is returned only when at least one row passed the checks; when all
                    // failed, ret stays null.
                    if (pazientiDaStornare.Count > 0)
                        ret = richiesta;
                }
            }
            catch (Exception er)
            {
                // An unexpected exception ends the loop early and returns the ret value it had,
                // which is still null at this point.
                log.Error(this, er);
            }

            return ret;
        }

        /// <summary>
        /// Fetches a bearer token: it reads the endpoint and credentials from region properties,
        /// posts the credentials as JSON, and returns the token when the response reports success.
        /// </summary>
        private string InviaRicevi_Token()
        {
            // These ServicePointManager settings are global to the process: the callback accepts
            // only certificates with no policy errors, and the protocol mask allows TLS 1.0, 1.1
            // and 1.2.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Nulls and members unknown to the mapper classes are ignored, so extra response
            // fields do not make parsing fail.
            Newtonsoft.Json.JsonSerializerSettings SerializeSetting = new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
            };

            // The endpoint comes from a region property, and the built-in address is used only
            // when that property is empty.
            string urlAPITL = (string)DAO.Millewin.ManagerProxy
                                                .getInstance()
                                                .PropertiesManager
                                                .getResourceForRegion("TORNERIX.INVIO.CRP.URL.TOKEN", "", "");

            if (string.IsNullOrEmpty(urlAPITL))
            {
                urlAPITL = "https://tstinviatoken.legal.regione.tornerix.it//api/v2/token";
            }

            string username = "YOUR_USERNAME";
            string password = "YOUR_PASSWORD";

            // The property holds an encoded value that HexToString turns into text; after a split
            // on '|' with empty parts dropped, the first two parts become username and password.
            // With fewer than two parts the defaults above are kept. Example: "a||b" gives the
            // parts a and b.
            string usernamePassword = (string)DAO.Millewin.ManagerProxy
                                                                   .getInstance()
                                                                   .PropertiesManager
                                                                   .getResourceForRegion("TORNERIX.INVIO.CRP.ID.TOKEN", "", "");
            if (!string.IsNullOrEmpty(usernamePassword))
            {
                usernamePassword = usernamePassword.HexToString();
                string[] usernamePasswords = usernamePassword.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                if (usernamePasswords.Length >= 2)
                {
                    username = usernamePasswords[0];
                    password = usernamePasswords[1];
                }
            }

            // -------------------------------------

            var client = new RestSharp.RestClient(urlAPITL);

            RestSharp.RestRequest request = new RestSharp.RestRequest() { Method = RestSharp.Method.Post };

            // The credentials go as a JSON body built from a CredentialPair.
            request.AddJsonBody(new CredentialPair<string, string>(username, password));

            // -------------------------------------

            RestSharp.RestResponse response = client.Execute(request);

            try
            {
                // REQUEST / RESPONSE
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(urlAPITL, "INVIA TOKEN", "TOKEN CRP", "POST", false);
                // On success the response body holds the token, so a fixed placeholder is logged
                // instead; only failure bodies are logged in full.
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.IsSuccessful ? "[token omesso]" : response.Content, "INVIA TOKEN", "TOKEN CRP", "POST", false);

                TornerixServiceMapper.AccessToken res = Newtonsoft.Json.JsonConvert.DeserializeObject<TornerixServiceMapper.AccessToken>(response.Content, SerializeSetting);

                // The status flag in the parsed body decides: true returns data.token, false
                // throws with the service's message.
                if (res.status)
                    return res.data.token;
                else
                {
                    // CODICE DI ERRORE ...
                    throw new Exception(res.err_status_message);
                }
            }
            catch (Exception er)
            {
                // Any failure, in parsing or from the service, shows a message box, is logged, and
                // is rethrown so Send marks the send as failed.
                TopMostMessageBox.Show("Errore ottenimento token" + Environment.NewLine + er.Message);

                log.Error(er);
                throw er;
            }
        }

        /// <summary>
        /// Posts the request as JSON with the bearer token and throws when the parsed response
        /// reports a failure; a normal return means the service accepted it.
        /// </summary>
        private void InviaRichiesta(string token, TornerixServiceMapper.RequestPPIP dati)
        {
            ServicePointManager.ServerCertificateValidationCallback = delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            Newtonsoft.Json.JsonSerializerSettings SerializeSetting = new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore
            };

            // Like the token endpoint: a region property with a built-in address used when it is
            // empty.
            string url = (string)DAO.Millewin.ManagerProxy
                                .getInstance()
                                .PropertiesManager
                                .getResourceForRegion("TORNERIX.INVIO.CRP.URL.CRP", "", "");

            if (string.IsNullOrEmpty(url))
            {
                url = "https://tstinviacrp.legal.regione.tornerix.it//api/v2/crp";
            }

            var client = new RestSharp.RestClient(url);
            RestSharp.RestRequest request = new RestSharp.RestRequest() { Method = RestSharp.Method.Post };
            // The body is indented JSON; the debug log below records a compact copy of the same
            // object.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(dati, Newtonsoft.Json.Formatting.Indented);
            request.AddParameter("application/json", json, RestSharp.ParameterType.RequestBody);
            request.AddHeader("Authorization", "Bearer " + token);

            RestSharp.RestResponse response = client.Execute(request);

            try
            {
                // REQUEST / RESPONSE
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(Newtonsoft.Json.JsonConvert.SerializeObject(dati), "INVIO", "INVIO CRP", "POST", false);
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(response.Content, "RISPOSTA", "INVIO CRP", "POST", false);

                TornerixServiceMapper.Response res = Newtonsoft.Json.JsonConvert.DeserializeObject<TornerixServiceMapper.Response>(response.Content, SerializeSetting);

                // A false status becomes an exception carrying the error code and, when present,
                // the description; Send puts this message in risposta.
                if (!res.status)
                    throw new Exception("Errore minisiziano: " + res.err_status_message.code + " " +
                            (string.IsNullOrEmpty(res.err_status_message.description) ? string.Empty : res.err_status_message.description));
            }
            catch (Exception er)
            {
                log.Error(er);
                throw er;
            }
        }

        /// <summary>
        /// Builds an HTML report of listaDati and returns a title with a timestamp; on an empty
        /// list or any exception both the title and htmlPage are empty, and the finally block
        /// always restores the cursor.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;

                // With no rows a warning box is shown, and the empty returns tell the caller there
                // is nothing to print.
                if (listaDati.Count == 0)
                {
                    TopMostMessageBox.Show(MessaggiString.MESSAGGIO_NESSUN_DATO, MessaggiString.TITOLO_STAMPA, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }

                try
                {
                    string commonplayinfo = string.Empty;
                    List<string> dettagli = new List<string>();

                    // UTENTE * DATA IN* DATA OUT* OGGI****
                    string head = @"<br><b><u><center>" + "UTENTE: " + ((IPdsUser)utenteInAttivita).Cognome + MessaggiString.SPAZIO + ((IPdsUser)utenteInAttivita).Nome + "<br>PERIODO " +
                        FormEstrazioneProposte.dtpDataIn.Value.ToShortDateString() + " - " + FormEstrazioneProposte.dtpDataOut.Value.ToShortDateString() + "<br>DATA ELABORAZIONE " +
                        DateTime.Now.ToShortDateString() + "</center></u></b><br>";
                    // TUTTO DEL PAZI.
                    foreach (PrescriptionRow paz in listaDati)
                    {
                        // Each line starts with the empty commonplayinfo and a space followed by
                        // the name, so sorting these strings orders the report by name, then by
                        // fiscal code.
                        dettagli.Add(commonplayinfo + " " + paz.Nome + " - " + paz.CodiceFiscale + " " + paz.Prestazione + " " + paz.DataEffettuazione + "<br>");
                    }

                    if (dettagli.Count == 0)
                    {
                        TopMostMessageBox.Show(MessaggiString.MESSAGGIO_NESSUN_PAZIENTE, MessaggiString.TITOLO_STAMPA, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return "";
                    }

                    string totali = "<center>TOT. RECORDS " + listaDati.Count.ToString() + "</center>";

                    // Plain string sort of the lines, then joined; Aggregate needs at least one
                    // element, which the checks above ensure.
                    string elenco = dettagli.OrderBy(o => o).Aggregate((o1, o2) => o1 + o2);

                    htmlPage = @"<table border=1 width=100% cellpadding='1' cellspacing='1'" + ">" + @"<tr>" + @"<td>" + head + @"<br>" + elenco + totali + @"</tr></td></table>";
                }
                catch (Exception er)
                {
                    throw er;
                }

                // The title uses the DATA_ORA_SECONDI format, so two prints within one second get
                // the same title.
                return @"TRACCIAMENTO DEL " + DateTime.Now.ToString(MessaggiString.DATA_ORA_SECONDI);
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


        /// <summary>
        /// Only clicks on the link column act; the name of the clicked column is lower-cased before
        /// the comparison.
        /// </summary>
        public void GridCellClick(int dataGridViewColumnIndex)
        {
            if (FormEstrazioneProposte.dgvProposte.Columns[dataGridViewColumnIndex].Name.ToLower() == MessaggiString.NAMECOLONNA_LINK)
            {
                PortaAspaziente();
            }
        }
        
        /// <summary>
        /// Looks up the patient of the selected row when the row has none, then asks the dao to
        /// make that patient current and shows a message for the failure codes.
        /// </summary>
        private void PortaAspaziente()
        {
            // Takes the row of the first selected cell, so a cell must be selected when this runs.
            int rigaCorrente = FormEstrazioneProposte.dgvProposte.SelectedCells[0].RowIndex;

            PrescriptionRow me = (PrescriptionRow)FormEstrazioneProposte.dgvProposte.Rows[rigaCorrente].DataBoundItem;

            string idMillewin;

            if (me.Paziente == null)
            {
                // Lookup by fiscal code within the current doctor's id; the result is kept on the
                // row so the next click skips it.
                Beans.IPaziente pazi = ((MilleBridge.Adapter.Interface.IPatientAdapter<Beans.IPaziente>)new MilleBridge.Adapter.PazienteAdapter(FormEstrazioneProposte.settings)).GetPatientFromCF(utenteInAttivita.IdMw.IdStr, me.CodiceFiscale);
                me.Paziente = pazi;
            }

            idMillewin = me.Paziente.IdMw.IdStr;

            // A blank id stops here with an information box, before the window is minimized.
            if (string.IsNullOrWhiteSpace(idMillewin))
            {
                TopMostMessageBox.Show(MessaggiString.MESSAGGIO_PAZIENTE_ANAUTICO + Environment.NewLine + Environment.NewLine + MessaggiString.TENTARE_PIU_TARDI, FormEstrazioneProposte.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The window is minimized before the call, so it stays minimized after a failure too.
            FormEstrazioneProposte.WindowState = FormWindowState.Minimized;
            int ret = dao.SetCurrentPatient(new Beans.IdMwPatient(idMillewin), MessaggiString.TIPO_CHIAMANTE);

            // SetCurrentPatient returns 0 or -1 on failure, and each shows its own message; any
            // other value shows nothing.
            if (ret == 0)
            {
                TopMostMessageBox.Show(MessaggiString.MESSAGGIO_PASSWORD_ERRATA + Environment.NewLine + Environment.NewLine + MessaggiString.TENTARE_PIU_TARDI, FormEstrazioneProposte.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ret == -1)
            {
                TopMostMessageBox.Show(MessaggiString.MESSAGGIO_PASSWORD_SCADUTA + Environment.NewLine + Environment.NewLine + MessaggiString.TENTARE_PIU_TARDI, FormEstrazioneProposte.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Tells the caller this extractor works one patient at a time.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Nothing to do after sending; the body is empty.
        /// </summary>
        public void PostSend(bool envelopeFree)
        {
        }
    }
}
