/*
 * Drives an extraction screen that lists services recorded for patients, lets the user review them
 * in a grid and submits them to a remote service reached through a late-bound SistTelbelia object.
 * Init loads that object and must run before anything that uses sist; SetGUI then adds columns,
 * mode radio buttons, filters and menus to the shared frmExtractor. ExtractAndShowData loads
 * records through EdottoExtractor, and ShowData filters them by mode, send status and vaccine
 * checkboxes, merges duplicates and stores the rows in the list field, which the grid, Send and
 * Stampa all read. Send submits the rows marked DaInviare and writes a timestamped <OK> or <KO>
 * status back onto every underlying PPIP record, and later extractions filter on that status.
 */
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor.DataExtractors;
using MilleExtractor.Plugin.Edotto;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Net.Http;

namespace MilleExtractor
{
    public class TelbeliaEdotto : IExtractor
    {
        /// <summary>
        /// PAIs from the district list whose responsible doctors include the user's regional code.
        /// ShowData uses it to fill the PAI column and to decide DaInviare in home-visit mode, and
        /// GridCellClick uses it to find the plan to show.
        /// </summary>
        List<PAI> listPaiMedico = new List<PAI>();
        /// <summary>
        /// Every PAI returned for the user's ASL and district in the selected period. It also
        /// serves as the cache flag checked by RecuperaListaPAIMedico.
        /// </summary>
        List<PAI> listPaiDistretto = new List<PAI>();
        /// <summary>
        /// Rows currently bound to the grid. ShowData replaces it with the grouped rows, and Send
        /// and Stampa iterate it, so clearing it also means nothing is sent or printed.
        /// </summary>
        List<PPIPView> list = new List<PPIPView>();

        System.Windows.Forms.RadioButton rbPPIP = new System.Windows.Forms.RadioButton();
        System.Windows.Forms.RadioButton rbADI = new System.Windows.Forms.RadioButton();
        ComboBox cmbInviati = new ComboBox();
        private Utility.DBConnectionParams _connectionParams = Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString());
        /// <summary>
        /// Prestazione codes matched against IdPrestazioneOvisita by the "Escludi vaccini" and
        /// "Solo vaccini" filters in ShowData. They apply only in PIPP mode.
        /// </summary>
        List<string> vaccini = new List<string>()
        {
            "0000011", "0000018", "0000019", "0000020", "0000162", "0000248", "0000249", "0000314"
        };
        /// <summary>
        /// Holds the SistTelbelia.Main instance created by LoadServiceAssembly. Every member access
        /// on it is resolved at run time.
        /// </summary>
        dynamic sist;

        private frmExtractor mainFrm;
        private MilleExtractor.DataExtractors.IMillewinExtractor dataExtractor;
        Beans.IUser practitioner;
        /// <summary>
        /// Row that was right-clicked, stored by DgvExtractedData_RowContextMenuStripNeeded for the
        /// two menu handlers. It stays -1 until a row context menu has been opened.
        /// </summary>
        private int contextRowIndex = -1;

        public void Init(Beans.IUser practitionerUser, frmExtractor mainForm)
        {           
            // Both fields are set before the service is loaded because the initialisation call
            // below needs the practitioner's codes, and every later UI method uses mainFrm.
            practitioner = practitionerUser;
            mainFrm = mainForm;

            try
            {
                // Must run first: it creates sist, and the next line dereferences it. The casts to
                // IPdsUser throw for any other user type, and that exception is caught here as
                // well.
                LoadServiceAssembly();
                // SistTelbelia is late-bound through dynamic, so a misspelled member only fails at
                // run time. Load or initialisation errors are swallowed, which leaves sist null
                // and makes later calls throw.
                sist.InizializzaSistTelbelia(((Beans.IPdsUser)practitioner).CodiceFiscale, ((Beans.IPdsUser)practitioner).CodiceRegionale, ((Beans.IPdsUser)practitioner).CodiceAsl);
            }
            catch (Exception ex)
            {

            }
        }

        private void RecuperaListaPAIMedico()
        {
            // The cache check is on the district list, but both lists are filled in the same loop,
            // so either count works. ShowData clears the cache before each home-care extraction,
            // so the PAI list follows the current dates.
            if(listPaiDistretto.Count > 0)
            {
                return;
            }

            // The two date pickers are read at call time, so the cached lists reflect whatever
            // period was selected when they were first filled.
            var dtDa = mainFrm.dpDataDa.Value;
            var dtA = mainFrm.dpDataA.Value;
            // Both dates are formatted as dd/MM/yyyy. The district code is left-padded to two
            // characters, so "5" becomes "05", and the ASL code is prefixed with the literal
            // "160".
            var elenco = sist.Servizi.GetElencoPAIDomiciliare("160" + ((Beans.IPdsUser)practitioner).CodiceAsl, dtA.ToString("dd/MM/yyyy"), dtDa.ToString("dd/MM/yyyy"), ((Beans.IPdsUser)practitioner).CodiceDistretto.PadLeft(2,'0'));
            foreach (var elenco_pai in elenco.@return.elencoPAIDomiciliari)
            {
                //id medico responsabile
                var medici = ((string[])elenco_pai.elencoMediciResponsabili);

                var paiDist = new PAI()
                {
                    CodiceFiscale = elenco_pai.codiceFiscale,
                    CognomeAssistito = elenco_pai.cognomeAssistito,
                    Distretto = elenco_pai.distretto,
                    NomeAssistito = elenco_pai.nomeAssistito,
                    DataAutorizzazione = elenco_pai.dataAutorizzazione,
                    DataConcessioneAutorizzazione = elenco_pai.dataConcessioneAutorizzazione,
                    DataFineRiferimento = elenco_pai.dataFineRiferimento,
                    DataInizioRiferimento = elenco_pai.dataInizioRiferimento,
                    ElencoMediciResponsabili = ((string[])elenco_pai.elencoMediciResponsabili),
                    IdDocumentoFirmato = elenco_pai.idDocumentoFirmato,
                    IdPAI = elenco_pai.idPAI,
                    TipologiaAssistenzaAutorizzata = elenco_pai.tipologiaAssistenzaAutorizzata
                };

                // Exact, case-sensitive match of the user's regional code against the responsible
                // doctors. The same PAI object is added to both lists, so an entry in
                // listPaiMedico is always also in listPaiDistretto.
                if (medici.ToList().Contains(((Beans.IPdsUser)practitioner).CodiceRegionale))
                {
                    listPaiMedico.Add(paiDist);
                }

                listPaiDistretto.Add(paiDist);
            }
        }

        private void LoadServiceAssembly()
        {
            try //in caso la gui venga visualizzata più volte
            {
                // The path is relative and the type is looked up by its full name. If either is
                // not found, the exception is caught below and sist keeps its previous value.
                var asm = Assembly.LoadFrom("SistTelbelia.dll");

                var controllerType = asm.GetType("SistTelbelia.Main");

                sist = Activator.CreateInstance(controllerType);
            }
            catch (Exception ex)
            {

            }

        }

        public void SetGUI()
        {
            // Each DataPropertyName must match a PPIPView property for binding to work. The column
            // Names are looked up as strings later ("PAI" in RbADI_CheckedChanged, "pai" and
            // "cognome nome" in GridCellClick), so renaming a column breaks those handlers.
            DataGridViewColumn col = new DataGridViewLinkColumn();
            col.DataPropertyName = "Nome";
            col.Name = "Cognome Nome";
            col.Width = 160;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "CodiceFiscale";
            col.Name = "Codice Fiscale";
            col.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col);

            // Hidden at start because PIPP mode is the default. RbADI_CheckedChanged shows it only
            // in home-visit mode, where rows carry a PAI id.
            col = new DataGridViewLinkColumn();
            col.DataPropertyName = "PAI";
            col.Name = "PAI";
            col.Width = 40;
            col.Visible = false;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "DataEffettuazione";
            col.Name = "Data Effettuazione";
            col.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "Prestazione";
            col.Name = "Prestazione";
            col.Width = 250;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "Quantita";
            col.Name = "Q.tà";
            col.Width = 50;
            col.Visible = true;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "Nota";
            col.Name = "Nota";
            col.Width = 70;
            col.Visible = true;
            mainFrm.dgvExtractedData.Columns.Add(col);

            col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "Dettaglio";
            col.Name = "Dettaglio ultimo invio";
            col.Width = 480;
            mainFrm.dgvExtractedData.Columns.Add(col);

            // Bound to PPIPView.DaInviare; Send submits only the rows whose flag is true, so
            // unticking a box here excludes that row.
            col = new DataGridViewCheckBoxColumn();
            col.DataPropertyName = "DaInviare";
            col.Name = "Da Inviare";
            col.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(col);

            mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            mainFrm.dpDataA.Value = DateTime.Now;

            // The vaccine panel is reused to host the mode radio buttons, so its vaccine
            // checkboxes are hidden.
            mainFrm.lblVaccino.Text = "Tipo";
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.chkRSV.Visible = false;
            mainFrm.chkZoster.Visible = false;

            rbPPIP.Text = "PIPP";
            rbPPIP.Location = new System.Drawing.Point(66, 4); 
            rbPPIP.Width = 55;
            rbPPIP.Checked = true;
            // Both radio buttons share one handler and sit in the same panel, so switching mode
            // raises CheckedChanged twice, once for the button being cleared and once for the one
            // being set. The handler is idempotent, so the double call only repeats the reset.
            rbPPIP.CheckedChanged += new EventHandler(RbADI_CheckedChanged);
            rbADI.Text = "Accessi Domiciliari";
            rbADI.Width = 200;
            rbADI.Location = new System.Drawing.Point(125, 4);
            rbADI.CheckedChanged += new EventHandler(RbADI_CheckedChanged);

            mainFrm.pnlVaccini.Controls.Add(rbPPIP);
            mainFrm.pnlVaccini.Controls.Add(rbADI);

            mainFrm.grpFiltriCustom.Visible = true;
            mainFrm.chkFiltroCustom1.Text = "Escludi vaccini";
            mainFrm.chkFiltroCustom1.Checked = false;
            // Each custom checkbox clears the other when ticked, keeping the two vaccine filters
            // mutually exclusive.
            mainFrm.chkFiltroCustom1.CheckedChanged += new EventHandler(ChkFiltroCustom1_CheckedChanged);

            mainFrm.chkFiltroCustom2.Text = "Solo vaccini";
            mainFrm.chkFiltroCustom2.Checked = false;
            mainFrm.chkFiltroCustom2.CheckedChanged += new EventHandler(ChkFiltroCustom2_CheckedChanged);

            mainFrm.chkEstrai.Visible = false;

            // The grid's row menu is emptied and refilled with this screen's two items; both act
            // on the row stored in contextRowIndex.
            mainFrm.mnuGridRow.Items.Clear();

            ToolStripMenuItem tstmiUltimaSel = new ToolStripMenuItem();
            tstmiUltimaSel.Text = "Segna tutte come rendicontate";
            tstmiUltimaSel.Click += new EventHandler(ToolStripTutteRendicontate_Click);

            ToolStripMenuItem tstmiUltimaDeSel = new ToolStripMenuItem();
            tstmiUltimaDeSel.Text = "Segna una come rendicontata";
            tstmiUltimaDeSel.Click += new EventHandler(ToolStripRendicontata_Click);

            mainFrm.mnuGridRow.Items.Add(tstmiUltimaSel);
            mainFrm.mnuGridRow.Items.Add(tstmiUltimaDeSel);

            mainFrm.dgvExtractedData.RowContextMenuStripNeeded += new DataGridViewRowContextMenuStripNeededEventHandler(DgvExtractedData_RowContextMenuStripNeeded);

            // The item texts are compared literally in ShowData, and ShowData treats any item
            // starting with "Inviati" as a sent-status filter, so these strings and their prefixes
            // must stay in step with that method.
            cmbInviati.Items.Add("Tutti");
            cmbInviati.Items.Add("Non inviati");            
            cmbInviati.Items.Add("Inviati");
            cmbInviati.Items.Add("Inviati con successo");
            cmbInviati.Items.Add("Inviati con errore");
            cmbInviati.DropDownStyle = ComboBoxStyle.DropDownList;  
            cmbInviati.Location = new System.Drawing.Point(1153, 64);   
            cmbInviati.Width = 243;
            cmbInviati.SelectedIndex = 0;
            cmbInviati.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            mainFrm.panelFiltri.Controls.Add(cmbInviati);

            // Overrides the defaults set above with the whole previous month. Extracted on the
            // 15th of a month, for example, the range becomes the 1st to the last day of the month
            // before.
            mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1);
            mainFrm.dpDataA.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddDays(-1);

            mainFrm.Text = "Estrazioni EDOTTO";

            MainMenu mnu = new MainMenu();
            MenuItem mi = new MenuItem();
            mi.Text = "Elenco &Pai";
            MenuItem mi1 = new MenuItem();
            mi1.Text = "Visualizza Elenco Pai del Distretto";
            mi1.Click += mnuPaiDistretto_Click;
            MenuItem mi2 = new MenuItem();
            mi2.Text = "Visualizza Elenco Pai Personali";
            mi2.Click += mnuPaiPersonali_Click;
            mi.MenuItems.Add(mi1);
            mi.MenuItems.Add(mi2);
            mnu.MenuItems.Add(mi);
            // Replaces any existing main menu on the form with the single "Elenco Pai" menu.
            mainFrm.Menu = mnu;

            mainFrm.Shown += new EventHandler(MainFrm_Shown);
        }


        private void MainFrm_Shown(object sender, EventArgs e)
        {
        }
        private void mnuPaiPersonali_Click(object sender, EventArgs e)
        {
            try
            {
                // Uses the cached lists if already filled; otherwise it queries the service with
                // the current picker dates. Any failure, including an uninitialised sist, ends in
                // the error message below.
                RecuperaListaPAIMedico();
                
                // Both menu handlers pass the district list and the user's regional code; they
                // differ only in the boolean given to ListaPai.
                var pai = new ListaPai(listPaiDistretto, ((Beans.IPdsUser)practitioner).CodiceRegionale, true);
                pai.ShowDialog();
            }
            catch (Exception ex)
            {
                TopMostMessageBox.Show("Si è verificato un problema nel recupero della lista PAI.", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void mnuPaiDistretto_Click(object sender, EventArgs e)
        {            
            try
            { 
                RecuperaListaPAIMedico();
                
                var pai = new ListaPai(listPaiDistretto, ((Beans.IPdsUser)practitioner).CodiceRegionale, false);
                pai.ShowDialog();
            }
            catch (Exception ex)
            {
                
                TopMostMessageBox.Show("Si è verificato un problema nel recupero della lista PAI.", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ToolStripTutteRendicontate_Click(object sender, EventArgs e)
        {
            // The row is the one that was right-clicked to open the menu.
            int rowIndex = contextRowIndex;

            // After ShowData's grouping, Object holds a List<object> of the merged PPIP records; a
            // single PPIP is handled in the else branch.
            var v = (PPIPView)mainFrm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

            // The status has the form "dd-MM-yy HH:mm:ss<OK>". ShowData reads the <OK> marker to
            // show the row as sent successfully and to clear DaInviare.
            var commento = DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + "<OK>";
            if(v.Object is List<object>)
            {
                var lst = (List<object>)v.Object;

                // Marks every merged record that is not already <OK>, so existing successful
                // statuses keep their original timestamp.
                DisattivaTutteLePpip(v.Paziente.IdMw, commento, lst);
            }
            else
            {
                DisattivaPPIP(v.Paziente.IdMw, ((Beans.PPIP)v.Object).Id, commento);
            }
        }

        private void DisattivaTutteLePpip(Beans.IdMwPatient idMwPatient, string commento, List<object> ppips)
        {
            // A null or empty list does nothing.
            if(ppips != null && ppips.Count > 0)
            {
                foreach (var item in ppips)
                {
                    // Records with no status and those whose status holds <KO> are rewritten;
                    // records already marked <OK> are left as they are.
                    if(string.IsNullOrEmpty(((Beans.PPIP)item).Stato) || !((Beans.PPIP)item).Stato.Contains("<OK>"))
                    {
                        DisattivaPPIP(idMwPatient, ((Beans.PPIP)item).Id, commento);
                    }
                }
            }
        }

        private void ToolStripRendicontata_Click(object sender, EventArgs e)
        {            
            int rowIndex = contextRowIndex;
            var v = (PPIPView)mainFrm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

            var commento = DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + "<OK>";
            if (v.Object is List<object>)
            {
                var lst = (List<object>)v.Object;

                // Picks the first merged record that has never been sent. Records with a <KO>
                // status are skipped, and if none has an empty status nothing is changed.
                var to = (Beans.PPIP)lst.FirstOrDefault(pp => string.IsNullOrEmpty(((Beans.PPIP)pp).Stato));

                if (to != null)
                {
                    DisattivaPPIP(v.Paziente.IdMw, to.Id, commento);
                }
            }
            else
            {
                DisattivaPPIP(v.Paziente.IdMw, ((Beans.PPIP)v.Object).Id, commento);
            }
        }

        public void DisattivaPPIP(Beans.Interface.IIdMw idPaziente, string IdIprestazione, string commento)
        {
            try
            {
                // Uses the connection parameters read from the DSN at construction time, not the
                // form's parameters used by the category lookups.
                PpipPrescrAdapter pp = new PpipPrescrAdapter(_connectionParams);
                // Reloads the stored record by patient and id, changes only its Stato and writes
                // it back through Insert. Any exception, including a record that is not found, is
                // caught and ignored, so callers get no sign that the status was not saved.
                Beans.PPIP ppip = pp.GetPpipByID(idPaziente, IdIprestazione);

                ppip.Stato = commento;
                List<Beans.PPIP> lista = new List<Beans.PPIP>() { ppip };
                pp.Insert(lista, false);                          
            }
            catch (Exception ex)
            {
                
            }            
        }

        private void DgvExtractedData_RowContextMenuStripNeeded(object sender, DataGridViewRowContextMenuStripNeededEventArgs e)
        {
            // Stored here because the menu item Click handlers receive no row information of their
            // own.
            contextRowIndex = e.RowIndex;
            e.ContextMenuStrip = mainFrm.mnuGridRow;
        }

        private void RbADI_CheckedChanged(object sender, EventArgs e)
        {
            // Clears both the binding source and the list so rows from the previous mode cannot be
            // shown or sent in the new one; the user must extract again.
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            // The vaccine filters apply only to PIPP rows, so the group is hidden in home-visit
            // mode, while the PAI column appears only there.
            mainFrm.grpFiltriCustom.Visible = rbADI.Checked ? false : true;
            mainFrm.dgvExtractedData.Columns["PAI"].Visible = rbADI.Checked;
        }

        private void ChkFiltroCustom2_CheckedChanged(object sender, EventArgs e)
        {
            if (mainFrm.chkFiltroCustom2.Checked && mainFrm.chkFiltroCustom1.Checked)
            {
                mainFrm.chkFiltroCustom1.Checked = false;
            }
        }

        private void ChkFiltroCustom1_CheckedChanged(object sender, EventArgs e)
        {
            if (mainFrm.chkFiltroCustom1.Checked && mainFrm.chkFiltroCustom2.Checked)
            {
                mainFrm.chkFiltroCustom2.Checked = false;
            }
        }

        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            // Drops the time of day from both pickers. The nullable values are read with .Value,
            // so a null argument throws InvalidOperationException.
            DateTime dtDa = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
            DateTime dtA = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);
            // A new extractor is created on each extraction, so no data carries over between runs.
            dataExtractor = new EdottoExtractor();
            dataExtractor.LoadData(mainFrm.idPatient, practitioner, dtDa, dtA);
            ShowData(dataExtractor);


            // ShowData has replaced list with the grouped rows by now, so the binding, the total
            // label and the enabled state of send and print all reflect the filtered, merged rows.
            mainFrm.source.DataSource = list;
            mainFrm.btnSend.Enabled = list.Count > 0;
            mainFrm.lblTotali.Text = "Totale Prestazioni: " + list.Count();
            mainFrm.btnStampa.Enabled = list.Count > 0 ? true : false;
        }

        private void ShowData(IMillewinExtractor extractor)
        {
            // In home-visit mode the PAI cache is cleared and reloaded for the current dates
            // before rows are built, because DaInviare and the PAI column depend on it. A failure
            // shows a message and continues with empty lists, which leaves every home-visit row
            // with DaInviare false.
            if(rbADI.Checked)
            {
                try
                {
                    listPaiMedico.Clear();
                    listPaiDistretto.Clear();
                    RecuperaListaPAIMedico();                    
                }
                catch (Exception ex)
                {

                    TopMostMessageBox.Show("Si è verificato un problema nel recupero della lista PAI.", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }                
            }

            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;

            foreach (var record in extractor.GetData())
            {
                // Only records that are List<PPIP> are used; any other record type returned by the
                // extractor is skipped.
                if (record is List<Beans.PPIP>)
                {
                    var prestazioni = (List<Beans.PPIP>)record;
                    if (prestazioni != null)
                    {
                        foreach (var row in prestazioni)
                        {                            
                            // The ten codes below are the ones shown in home-visit mode; all other
                            // codes belong to PIPP mode. Each mode drops the other's rows.
                            switch (row.IdPrestazioneOvisita)
                            {
                                case "0000024":
                                case "0000197":
                                case "0000198":
                                case "0000199":
                                case "0000201":
                                case "0000195":
                                case "0000265":
                                case "0000196":
                                case "0000023":
                                case "0000200":
                                    if (rbPPIP.Checked) continue;
                                    break;
                                default:
                                    if (rbADI.Checked) continue;
                                    break;
                            }

                            // Status filter: an empty Stato means never sent, a Stato with <OK> a
                            // successful send and one with <KO> a failed send. "Tutti" keeps every
                            // row.
                            if (cmbInviati.SelectedItem == "Non inviati")
                            {
                                if (!string.IsNullOrEmpty(row.Stato))
                                    continue;
                            }
                            else if (cmbInviati.SelectedItem.ToString().StartsWith("Inviati"))
                            {
                                if (string.IsNullOrEmpty(row.Stato))
                                    continue;
                                else if (cmbInviati.SelectedItem == "Inviati con successo")
                                {
                                    if (!string.IsNullOrEmpty(row.Stato) && row.Stato.Contains("<KO>"))
                                        continue;
                                }
                                else if (cmbInviati.SelectedItem == "Inviati con errore")
                                {
                                    if (!string.IsNullOrEmpty(row.Stato) && row.Stato.Contains("<OK>"))
                                        continue;
                                }
                            }
                            
                            // The vaccine checkboxes are mutually exclusive; with neither ticked
                            // every PIPP row passes.
                            if(rbPPIP.Checked && mainFrm.chkFiltroCustom1.Checked && vaccini.Contains(row.IdPrestazioneOvisita))
                            {
                                continue;
                            }
                            if (rbPPIP.Checked && mainFrm.chkFiltroCustom2.Checked && !vaccini.Contains(row.IdPrestazioneOvisita))
                            {
                                continue;
                            }
                            Beans.IPaziente mwPatient = null;
                            try
                            {                                
                                var dtDa = new DateTime(mainFrm.dpDataDa.Value.Year, mainFrm.dpDataDa.Value.Month, 1).ToShortDateString();
                                // Patient lookup failures, or any other exception while building
                                // the row, drop just this record through the catch below.
                                mwPatient = mainFrm.patientAdapter.GetPatientFromId(row.IdPaziente.IdStr);
                                // Matches the PAI by fiscal code; when a patient has several plans
                                // the first one in listPaiMedico wins.
                                var o = listPaiMedico.FirstOrDefault(p => p.CodiceFiscale == mwPatient.CodiceFiscale);
                                var showEditBtn = false;
                                if (rbADI.Checked)
                                {
                                    // In home-visit mode a row is to be sent only if it is unsent
                                    // or failed and the patient has a PAI of the current user;
                                    // without one there is no plan to attach the visit to.
                                    showEditBtn = (string.IsNullOrEmpty(row.Stato) || row.Stato.Contains("<KO>")) && o != null;
                                }
                                else
                                {
                                    showEditBtn = string.IsNullOrEmpty(row.Stato) || row.Stato.Contains("<KO>");
                                }

                                var item = new PPIPView
                                {
                                    Nome = $"{mwPatient.Cognome} {mwPatient.Nome}",
                                    DataNascita = mwPatient.DataNascita?.ToString("dd/MM/yyyy"),
                                    Sesso = mwPatient.Sesso.ToString(),
                                    CodiceFiscale = mwPatient.CodiceFiscale,
                                    ComuneNascita = mwPatient.ComuneNascita,
                                    DataEffettuazione = row.DataEffettuazione.ToString("dd/MM/yyyy"),
                                    Prestazione = row.Descrizione,
                                    CodicePrestazione = row.IdPrestazioneOvisita,
                                    Orario = row.DataEffettuazione.ToShortTimeString(),
                                    Quantita = "1",
                                    PAI = o?.IdPAI.ToString(),
                                    Nota = row.Nota,
                                    Dettaglio = row.Stato,
                                    Object = row,
                                    Paziente = mwPatient,
                                    DaInviare = showEditBtn
                                };
                                list.Add(item);
                            }
                            catch (Exception ex)
                            {
                                continue;
                            }                            
                        }

                        // Sorting first puts rows to send on top, then by fiscal code and date.
                        // GroupBy keeps the order of each key's first occurrence, so groups follow
                        // that sort and g.First() is the first row of each group in sorted order.
                        var grp = list.OrderByDescending(o => o.DaInviare)
                            .ThenBy(ord => ord.CodiceFiscale)
                            .ThenByDescending(ord2 => ord2.DataEffettuazione)
                            .GroupBy(p => new { p.DataEffettuazione, p.CodicePrestazione, p.DaInviare, p.CodiceFiscale })                            
                            .Select(g=> new PPIPView
                            {
                                DataEffettuazione = g.Key.DataEffettuazione,
                                CodicePrestazione = g.Key.CodicePrestazione, 
                                DaInviare = g.Key.DaInviare,
                                Quantita = g.Sum(x=> {
                                    // A Quantita that does not parse as an integer counts as 0 in
                                    // the sum.
                                    return int.TryParse(x.Quantita, out var qta) ? qta : 0; }).ToString(),
                                PAI = g.First().PAI, 
                                Prestazione = g.First().Prestazione, 
                                Nome = g.First().Nome, 
                                DataNascita = g.First().DataNascita, 
                                Orario = g.First().Orario, 
                                Sesso = g.First().Sesso, 
                                CodiceFiscale = g.First().CodiceFiscale, 
                                ComuneNascita = g.First().ComuneNascita, 
                                Nota = g.First().Nota, 
                                Dettaglio = g.First().Dettaglio, 
                                InErrore = g.First().InErrore, 
                                Object = g.Select(x=> x.Object).ToList(), 
                                Paziente = g.First().Paziente
                            }).ToList();

                        // Replaces the list built above. The grouping runs inside the loop, so a
                        // second list record from the extractor adds rows to the grouped list and
                        // the whole list is grouped again.
                        list = grp;
                    }
                }
            }
        }

        string GetTipoErogatore()
        {
            // Returns "4" only for the PLS contract and "3" for every other contract type.
            if (practitioner.Contratto == TipoContratto.PLS)
                return "4";
            return "3";
        }

        static string SqlText(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal: a'b
            // becomes a''b. A null input returns null, which concatenates as an empty string.
            return value?.Replace("'", "''");
        }

        Tuple<string, string> GetCategoriaRischio(Beans.Vaccino vac, Tuple<string, string> categoria)
        {
            // Returns the value and description of the first matching row, or the categoria passed
            // in when no row matches.
            using (MilleDbStorage storage = new MilleDbStorage(mainFrm._connectionParams))
            {
                var dbFactory = storage.ProviderFactory;
                using (var con = mainFrm.CreateConnection(dbFactory, mainFrm._connectionParams))
                {
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT valore, descrizione FROM tbl_attributi WHERE tabella = 'categoria_rischio' AND attributo = 'cod_reg' AND regione='160' AND codice= '"
                            + SqlText(vac.CodiceCatRischio) + "'";
                        using (var reader = cmd.ExecuteReader())
                        {
                            // The loop exits after one row, so only the first match is used.
                            while (reader.Read())
                            {
                                categoria = new Tuple<string, string>(reader[0].ToString(), reader[1].ToString());
                                break;
                            }
                        }
                    }
                }
            }
            return categoria;
        }

        /// <summary>
        /// Metodo utile per il reperimento del codice della categoria di rischio
        /// in base alla traslation table tbl_attributi
        /// </summary>
        string GetCategoriaRischio(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string categoria = string.Empty;

            using (MilleDbStorage storage = new MilleDbStorage(mainFrm._connectionParams))
            {
                var dbFactory = storage.ProviderFactory;
                using (var con = mainFrm.CreateConnection(dbFactory, mainFrm._connectionParams))
                {
                    if (con.State != ConnectionState.Open) con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        // First tries the combined key "vaccine code_risk category".
                        cmd.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + SqlText(mwCodiceVaccino) + "_" + SqlText(mwCategoriaRischio) + "'";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // If several rows match, the last one read wins.
                                categoria = reader[0].ToString();
                            }
                        }

                        // Falls back to the risk category code alone when the combined key finds
                        // nothing or an empty value.
                        if (string.IsNullOrEmpty(categoria))
                        {
                            cmd.CommandText = "SELECT valore from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + SqlText(mwCategoriaRischio) + "'";
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    categoria = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            // Removes every "CR" and "CS" substring from the result, so a stored value "CR05" is
            // returned as "05". When neither query finds anything the result is an empty string.
            return categoria.Replace("CR", "").Replace("CS", "");
        }

        /// <summary>
        /// Same two-step lookup as GetCategoriaRischio(string, string), returning the descrizione
        /// column unchanged, or an empty string when nothing matches.
        /// </summary>
        string GetCategoriaRischioDescrizione(string mwCodiceVaccino, string mwCategoriaRischio)
        {
            string categoria = string.Empty;

            using (MilleDbStorage storage = new MilleDbStorage(mainFrm._connectionParams))
            {
                var dbFactory = storage.ProviderFactory;
                using (var con = mainFrm.CreateConnection(dbFactory, mainFrm._connectionParams))
                {
                    if (con.State != ConnectionState.Open) con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + SqlText(mwCodiceVaccino) + "_" + SqlText(mwCategoriaRischio) + "'";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                categoria = reader[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(categoria))
                        {
                            cmd.CommandText = "SELECT descrizione from tbl_attributi where tabella = 'categoria_rischio' and attributo = 'cod_reg' and regione ='160' and codice = '"
                            + SqlText(mwCategoriaRischio) + "'";
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    categoria = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return categoria;
        }

        public bool Send()
        {
            // True once any row fails, either by throwing or by the service returning false. The
            // caller therefore gets true when there were errors.
            bool Errori = false;

            // Only rows with DaInviare ticked are sent; each is sent once even if it merges
            // several records.
            foreach (var row in list.FindAll(l => l.DaInviare))
            {
                string esito = string.Empty;
                bool res = false;
                try
                {                                        
                    if (rbPPIP.Checked)
                    {
                        // The local code is transcoded and padded to three digits, so a transcoded
                        // "7" or "07" is sent as "007". A transcoded value that is not numeric
                        // throws and the row is marked <KO>.
                        var code = Convert.ToInt16(TranscodeEdotto.MwToPpipMMG(row.CodicePrestazione));
                        res = sist.Servizi.SetInsertPrestazioneAggiuntivaMedicoBase(code.ToString().PadLeft(3,'0'), row.Quantita, row.DataEffettuazione, row.CodiceFiscale);
                    }
                    else
                    {
                        var prest = new List<int>();                        
                        // row.PAI is the IdPAI set in ShowData. A row without a PAI id has
                        // DaInviare false and does not reach this point.
                        dynamic PAI = sist.Servizi.GetPianoAssistenzialeDomiciliare(row.PAI);
                        
                        if (PAI != null)
                        {
                            // The dynamic result is converted to a typed InterventoPAI by a JSON
                            // round trip, so its property names must match those of the returned
                            // object.
                            dynamic t = Newtonsoft.Json.JsonConvert.SerializeObject(PAI);
                            InterventoPAI ob = Newtonsoft.Json.JsonConvert.DeserializeObject<InterventoPAI>(t);

                            // DataEffettuazione was formatted as dd/MM/yyyy in ShowData, and this
                            // parse relies on that format.
                            res = sist.Servizi.SetAccessoDomiciliare(DateTime.ParseExact(row.DataEffettuazione, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), row.Nota, ob.IdentificativoIntervento, ob.ElencoPrestazioni.ToArray(), row.Orario);
                        }
                        else
                        {
                            throw new Exception("Nessun Intervento PAI per la categoria operatore MMG.");
                        }                       
                    }
                }
                catch (Exception ex)
                {
                    // An exception's message is appended after the <KO> marker, and that text then
                    // shows in the "Dettaglio ultimo invio" column.
                    esito = DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + "<KO>" + ex.Message;
                    Errori = true;
                }
                
                if (string.IsNullOrEmpty(esito))
                {
                    if (res)
                    {
                        esito = DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + "<OK>";
                    }
                    else
                    {
                        esito = DateTime.Now.ToString("dd-MM-yy HH:mm:ss") + "<KO>";
                        Errori = true;
                    }
                }

                // The status is written to every underlying record not already <OK>, whether the
                // send succeeded or failed.
                if (row.Object is List<object>)
                {
                    var lst = (List<object>)row.Object;

                    DisattivaTutteLePpip(row.Paziente.IdMw, esito, lst);
                }
                else
                {
                    var lst = new List<object>() { row.Object};
                    DisattivaTutteLePpip(row.Paziente.IdMw, esito, lst);
                }
            } //end for

            return Errori;
        }

        public string Stampa(out string htmlPage)
        {
            try
            {
                htmlPage = string.Empty;
                // The wait cursor is restored in the finally block on every exit path, including
                // the early returns.
                Cursor.Current = Cursors.WaitCursor;
                
                if (list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return "";
                }

                try
                {
                    string stile = string.Empty;
                    stile = "<style type=\"text/css\">\r\n" +
                        "                                      \r\n" +
                        "                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}\r\n" +
                        "                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}\r\n" +
                        "                                        .tftable tr {background-color:#ffffff;}\r\n" +
                        "                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}\r\n" +
                        "                                    </style>";
                    List<string> righe = new List<string>();
                    string nominativo = string.Empty;
                    // The title reflects the current mode and the status filter chosen in the
                    // combo box.
                    string titolo = rbADI.Checked ? "Elenco delle visite domiciliari" : "Elenco delle PPIP"; 
                    
                    titolo += " - " + cmbInviati.SelectedItem.ToString() + "<br>";
                    titolo += "Utente: " + ((Beans.IPdsUser)practitioner).Cognome + ", " + ((Beans.IPdsUser)practitioner).Nome + " -- Codice Regionale: " + ((Beans.IPdsUser)practitioner).CodiceRegionale + " -- ASL: " + ((Beans.IPdsUser)practitioner).CodiceAsl + " -- Distretto: " + ((Beans.IPdsUser)practitioner).CodiceDistretto + "<br>";
                    titolo += "Periodo di riferimento: " + mainFrm.dpDataDa.Value.ToShortDateString() + " -- " + mainFrm.dpDataA.Value.ToShortDateString() + "<br>";

                    string header = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">" + titolo + "</p>";
                    string nominativoCurr = string.Empty;

                    foreach (var row in list)
                    {
                        // Patient columns are filled only when the fiscal code differs from the
                        // previous row's. Because list is sorted by DaInviare before fiscal code,
                        // one patient can start a new block in each DaInviare section.
                        if (!row.Paziente.CodiceFiscale.Equals(nominativoCurr))
                        {
                            righe.Add("<tr><td>" + 
                                row.Paziente.Cognome + "</td><td>" + 
                                row.Paziente.Nome + "</td><td>" + 
                                row.Paziente.CodiceFiscale + "</td><td>" + 
                                row.DataEffettuazione + "</td><td>" + 
                                row.Prestazione + "</td><td>" + 
                                row.Quantita + "</td><td>" + 
                                row.Dettaglio + "</td></tr>");
                        }
                        else
                        {
                            righe.Add("<tr><td colspan=\"3\"></td><td>" + 
                                row.DataEffettuazione + "</td><td>" + 
                                row.Prestazione + "</td><td>" + 
                                row.Quantita + "</td><td>" + 
                                row.Dettaglio + "</td></tr>");
                        }
                        nominativoCurr = row.Paziente.CodiceFiscale;
                    }

                    // list was already checked to be non-empty and each of its rows adds one line,
                    // so this branch is reached only if list is emptied in the meantime.
                    if (righe.Count == 0)
                    {

                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }

                    var tab = righe.Aggregate((a, b) => a + b);
                    htmlPage = "<html><head><meta charset=\"UTF-8\"><title></title>" + stile +
                        "</head><body style=\"margin: 10px;\">" + header +
                        "<table class=\"tftable\" border=\"1\"><tr><th width=\"80px\">Cognome</th><th width=\"80px\">Nome</th><th  width=\"100px\">Codice Fiscale</th><th  width=\"80px\">Data Prestaz.</th><th width=\"100px\">Prestazione</th><th width=\"20px\">Qtà</th><th width=\"220px\">Data invio - Esito</th></tr>" + tab +
                        "</table></body></html>";
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The returned name is the mode prefix plus a yyyyMMdd_HHmm timestamp; the HTML is
                // returned through htmlPage.
                return (rbADI.Checked ? "Visite_domiciliari" : "PPIP") + DateTime.Now.ToString("yyyyMMdd_HHmm");
            }
            catch (Exception ex)
            {
                htmlPage = "";
                return "";
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        static bool SetAsDeleted(ImmunizationView v)
        {
            // Marks the view as deleted and clears its send and error state; it returns true in
            // every case.
            v.StatoVaccino = enStati.Eliminato;
            v.DaInviare = false;
            v.InErrore = false;
            v.Errore = "";
            v.Stato = v.StatoVaccino.ToString();
            return true;
        }


        public void GridCellClick(int columnIndex)
        {
            // The column Name is compared in lower case, so it must match "PAI" as set in SetGUI.
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "pai")
            {
                try
                {
                    // The row comes from the first selected cell, not from columnIndex, so it
                    // depends on the grid having selected the clicked cell.
                    var rowIndex = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;

                    var info = (PPIPView)mainFrm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

                    // Looks the plan up again by fiscal code in listPaiMedico, so in PIPP mode, or
                    // before the cache is filled, no details are shown.
                    var pai = listPaiMedico.FirstOrDefault(p => p.CodiceFiscale == info.CodiceFiscale);

                    if (pai != null)
                    {
                        dynamic PAI = sist.Servizi.GetPianoAssistenzialeDomiciliare(pai.IdPAI.ToString());

                        if (PAI != null)
                        {
                            dynamic t = Newtonsoft.Json.JsonConvert.SerializeObject(PAI);
                            InterventoPAI ob = Newtonsoft.Json.JsonConvert.DeserializeObject<InterventoPAI>(t);

                            TopMostMessageBox
                                .Show("Identificativo Intervento: " + ob.IdentificativoIntervento + "\r\n" +
                                "Numero accessi: " + ob.NumeroAccessi + "\r\n" + 
                                "Tipo frequenza: " + ob.TipoFrequenza + "\r\n" +
                                "Data Inizio: " + pai.DataInizioRiferimento + "\r\n" +
                                "Data Fine: " + pai.DataFineRiferimento + "\r\n", 
                                "Dettaglio PAI");
                        }
                    }
                }
                catch (Exception ex)
                {
                    TopMostMessageBox.Show(ex.Message);
                }                
            }

            // Clicking the name offers to restrict the extraction to that patient: it sets the
            // form's patient id and radio button, then reruns the extraction through the form's
            // button handler.
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "cognome nome")
            {
                var rowIndex = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                var info = (PPIPView)mainFrm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

                if(TopMostMessageBox.Show("Filtrare la lista sull'assistito " + info.Paziente.Cognome + " " + info.Paziente.Nome + "?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    mainFrm.idPatient = info.Paziente.IdMw;
                    mainFrm.radioButton2.Checked = true;
                    mainFrm.radioButton2.Text = info.Paziente.Cognome + " " + info.Paziente.Nome;
                    mainFrm.btnEstrai_Click(null, null);
                }
            }
        }

        private bool GetOscuramentoFSE(ImmunizationView v, bool oscurato)
        {
            using (MilleDbStorage storage = new MilleDbStorage(mainFrm._connectionParams))
            {
                var dbFactory = storage.ProviderFactory;
                using (var con = mainFrm.CreateConnection(dbFactory, mainFrm._connectionParams))
                {
                    using (var cmd = con.CreateCommand())
                    {
                        // Looks up the FSE authorisation for this patient and user.
                        cmd.CommandText = "SELECT attivata FROM autorizzazioni where tipo like 'TELBELIA_fse_2' and  codice ='"
                            + SqlText(v.Paziente.IdMw.IdStr) + "' and userid = '" + SqlText(practitioner.IdMw.IdStr) + "'";

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only the text "1" counts as true; with several rows the last one
                                // wins.
                                oscurato = (reader[0].ToString() == "1") ? true : false;
                            }
                        }
                    }
                }
            }
            // Returns the value passed in when no authorisation row exists.
            return oscurato;
        }

        static Tuple<string, string> GetViaDiSomministrazione(Beans.Vaccino vaccino)
        {
            // Maps the local route code to a regional code and label; NASINHL and ALTRO share one
            // entry, and any other value falls back to the IM pair.
            switch (vaccino.ViaDiSomministrazione)
            {
                case "IM"://Intramuscolare
                    return new Tuple<string, string>("01", "Intramuscolare");
                case "SQ"://Sottocutanea
                    return new Tuple<string, string>("03", "Sottocutanea");
                case "ID"://Intradermica
                    return new Tuple<string, string>("02", "Intradermica");
                case "PO"://Orale
                    return new Tuple<string, string>("04", "Orale");
                case "NASINHL"://Altra via
                case "ALTRO"://Altra via
                    return new Tuple<string, string>("05", "Altra via");
                default:
                    return new Tuple<string, string>("01", "Intramuscolare");
            }
        }
        
        static Tuple<string, string> GetInoculo(Beans.Vaccino vaccino)
        {
            // Maps the injection site code to a regional code and label; for an unknown site the
            // choice falls back to the vaccine code.
            switch (vaccino.SitoInoculo)
            {
                case "LD"://sx
                    return new Tuple<string, string>("01", "deltoide sinistro");
                case "RD"://dx
                    return new Tuple<string, string>("02", "deltoide destro");
                case "LT"://s
                    return new Tuple<string, string>("03", "quadricipite della coscia sinistra");
                case "RT"://d
                    return new Tuple<string, string>("04", "quadricipite della coscia destra");
                case "LG"://s
                    return new Tuple<string, string>("05", "gluteo sinistro");
                case "RG"://d
                    return new Tuple<string, string>("06", "deltoide sinistro");
                case "ALTRO":
                    return new Tuple<string, string>("07", "deltoide sinistro");
                default:

                    if (vaccino.CodiceVaccino == "ai")
                        return new Tuple<string, string>("02", "deltoide destro");

                    else if (vaccino.CodiceVaccino == "ap") //Anti Pneumococco SYNFLORIX
                        return new Tuple<string, string>("01", "deltoide sinistro");

                    else if (vaccino.CodiceVaccino == "az") //AstraZeneca
                        return new Tuple<string, string>("01", "deltoide sinistro");

                    // Any other vaccine with an unknown site gets an empty code and label.
                    return new Tuple<string, string>("", "");
            }
        }

        public enRetrieveType GetRetrieveType()
        {
            // Always returns None.
            return enRetrieveType.None;
        }

        /// <summary>
        /// Does nothing after a send.
        /// </summary>
        public void PostSend(bool errors)
        {
        }
    }
}
