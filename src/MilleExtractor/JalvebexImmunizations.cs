/*
 * Lists a patient's vaccinations in a grid, sends the unsent ones to an external immunization
 * service, and records each outcome. The service is an assembly loaded at run time. Extraction
 * runs in one of two modes, chosen by the form's chkEstrai checkbox. In local mode, vaccinations
 * come from Millewin and each is matched against a per-patient JSON attachment that tracks service
 * ids, errors and pending deletions. In remote mode, the vaccinations already registered on the
 * service are listed instead. Send re-extracts, posts each pending row, writes the returned id
 * back to Millewin, then rewrites the JSON attachment, so the next extraction shows the row as
 * sent.
 */
using Beans;
using DAO.Millewin;
using Eu.Teltaza.MilleCommons;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Millennium.Millewin.Contract;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace MilleExtractor
{
    /// <summary>
    /// Extractor driven by frmExtractor: Init must run first, then SetGUI, then
    /// ExtractAndShowData/Send/PostSend through the form's buttons. The shared list of
    /// ImmunizationView rows is the grid's data source and the state every step reads and changes.
    /// </summary>
    internal class JalvebexImmunizations : IExtractor
    {
        /// <summary>
        /// Instance of the loaded service type held as dynamic. Its methods (RecuperoDatiVaccinali,
        /// NuovaVaccinazioneCore, ModificaVaccinazioneCore, CancellaVaccinazioneCore) are bound at
        /// run time, so a mismatched name or signature only fails when the call is made.
        /// </summary>
        private dynamic ImmunizationSrv;
        private frmExtractor mainFrm;
        private IMillewinExtractor dataExtractor;
        private IUser practitioner;
        /// <summary>
        /// Id of the per-patient JSON attachment that holds the send history. It is used both to
        /// read it and to store it back, so every method must use the same value.
        /// </summary>
        const string rowIdCartImmagini = "vacsici";
        /// <summary>
        /// Rows shown in the grid. Both extraction paths clear it and refill it; Send, Stampa and
        /// the close handler read it.
        /// </summary>
        private List<ImmunizationView> list = new List<ImmunizationView>();
        private IMillewin millewin = new Millewin();
        /// <summary>
        /// Route used during a send when the vaccination has none. It is cleared again after the
        /// call, so the local record is not left with it.
        /// </summary>
        string defaultViaDiSomministrazione = "IM";
        /// <summary>
        /// Site used during a send when the vaccination has none. It stays empty until PostSend
        /// gets a choice from the user; while it is empty, a missing site is sent as empty.
        /// </summary>
        string defaultSitoDiInoculo = "";
        /// <summary>
        /// Maps an old Millewin risk-category code to a (condition, category) pair, Item1 and
        /// Item2, used by RicodificaVecchieCategorieDiMillewin before the pair is resolved through
        /// GetRischioInfo.
        /// </summary>
        private  Dictionary<string, Tuple<string, string>> RicodificaCategorie = new Dictionary<string, Tuple<string, string>>
        {
            { "A01", new Tuple<string, string>("P00", "B9") },
            { "B9", new Tuple<string, string>("P00", "B9") },
            { "A03", new Tuple<string, string>("P00", "S15") },

            { "A04", new Tuple<string, string>("P00", "R35") },
            { "A05", new Tuple<string, string>("P00", "B21") },
            { "A07", new Tuple<string, string>("P00", "R25") },
            { "A09", new Tuple<string, string>("P00", "S16") },
            { "A10", new Tuple<string, string>("P00", "S21") },
            { "A11", new Tuple<string, string>("P00", "R13") },

            { "A13", new Tuple<string, string>("P00", "R00") },

            { "A20", new Tuple<string, string>("B24", "R00") },
            { "A21", new Tuple<string, string>("B25", "R00") },
            { "A22", new Tuple<string, string>("B26", "R00") },
            { "A23", new Tuple<string, string>("B28", "R00") },
            { "A25", new Tuple<string, string>("B27", "R00") },
            { "A26", new Tuple<string, string>("P33", "R00") },
            { "A27", new Tuple<string, string>("B30", "R00") },
            { "A28", new Tuple<string, string>("B31", "R00") },
            { "A29", new Tuple<string, string>("P20", "R00") },


            { "S31", new Tuple<string, string>("B25", "R00") },
            { "S32", new Tuple<string, string>("B24", "R00") },
            { "S33", new Tuple<string, string>("P12", "R00") },
            { "S34", new Tuple<string, string>("P01", "R00") },
            { "S35", new Tuple<string, string>("B26", "R00") },
            { "S37", new Tuple<string, string>("B29", "R00") },
            { "S38", new Tuple<string, string>("P29", "R00") },
            { "S39", new Tuple<string, string>("P02", "R00") },
            { "S40", new Tuple<string, string>("P22", "R00") },
            { "S41", new Tuple<string, string>("B27", "R00") },
            { "S44", new Tuple<string, string>("B28", "R00") },
            { "S45", new Tuple<string, string>("P14", "R00") },
            { "S46", new Tuple<string, string>("P13", "R00") },

            { "S68", new Tuple<string, string>("P00", "B09") },
        };

        /// <summary>
        /// Maps Millewin site codes to the codes passed to ModificaVaccinazioneCore. A site outside
        /// these keys, the empty string included, throws KeyNotFoundException at the lookup.
        /// </summary>
        public static Dictionary<string, string> SitoDiInoculo = new Dictionary<string, string>
        {
            { "LD", "DSX" },
            { "LG", "GSX" },
            { "LT", "QSX" },
            { "RD", "DDX" },
            { "RG", "GDX" },
            { "RT", "QDX" },
            { "ALTRO", "ALTRO" },
        };

        /// <summary>
        /// Maps Millewin route codes to the codes passed to ModificaVaccinazioneCore. As with the
        /// site map, a key that is not listed throws on lookup.
        /// </summary>
        public static Dictionary<string, string> ViaDiSomministrazione = new Dictionary<string, string>
        {
            { "ID", "ID"},
            { "IM", "IM"},
            { "PO", "OR"},
            { "SQ", "ST"},
            { "ALTRO", "AL"},
        };

        /// <summary>
        /// Maps the code chosen in frmInoculo to a Millewin site code. PostSend stores the result
        /// in defaultSitoDiInoculo.
        /// </summary>
        public static Dictionary<string, string> SitoDiInoculoMw = new Dictionary<string, string>
        {
            { "DELS", "LD" },
            { "GLS", "LG" },
            { "COS", "LT" },
            { "DELD", "RD" },
            { "GLD", "RG" },
            { "COD", "RT" },
            { "ALTRO", "ALTRO" },
        };
        /// <summary>
        /// Stores the user and form, checks that the FSE-INI project is active for the
        /// practitioner's fiscal code, loads the service assembly, and then connects to Millewin. A
        /// failed check or a failed load throws before the connection is opened.
        /// </summary>
        public void Init(IUser practitionerUser, frmExtractor mainForm)
        {
            practitioner = practitionerUser;
            mainFrm = mainForm;
            // The project list is looked up by the practitioner's fiscal code, and the check is a
            // Contains over the returned list, so an exact entry is required.
            if (!millewin.GetListaProgettiAttivi(practitioner.CodiceFiscale).Contains("integrazione_fse-ini"))
            {
                throw new Exception("Funzionalità non disponibile: integrazione non abilitata");
            }

            try
            {
                LoadServiceAssembly();
            }
            catch (Exception ex)
            {
                throw ex;
            }

            // The session opened here is closed in MainFrm_FormClosed and again in the finalizer.
            millewin.Connetti("MilleExtractor", string.Empty, practitioner.Username, practitioner.Password);
        }

        /// <summary>
        /// Disconnects when the object is finalized, in addition to the disconnect done on form
        /// close.
        /// </summary>
        ~JalvebexImmunizations()
        {
            millewin.Disconnetti();
        }

        /// <summary>
        /// Loads the service DLL by file name. Because the path is relative, it resolves against
        /// the process's current directory. The type is then created through its public
        /// parameterless constructor.
        /// </summary>
        private void LoadServiceAssembly()
        {
            try
            {
                // GetType returns null when the type name is not in the assembly; CreateInstance
                // then throws, and the exception is rethrown to Init.
                Type encoder = Assembly.LoadFrom("Jalvebex.FSE.dll").GetType("Jalvebex.FSE.JalvebexVaccinazioni");
                ImmunizationSrv = Activator.CreateInstance(encoder);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the grid columns and wires the form events. Each column's DataPropertyName binds
        /// it to an ImmunizationView property. The Name values "Dettaglio", "Id" and "Cognome Nome"
        /// are what GridCellClick compares against in lower case, so renaming a column breaks its
        /// click action.
        /// </summary>
        public void SetGUI()
        {
            DataGridViewColumn imgCol = new DataGridViewImageColumn();
            imgCol.DataPropertyName = "StatoImg";
            imgCol.Name = "";
            imgCol.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(imgCol);

            DataGridViewColumn col = new DataGridViewTextBoxColumn();
            col.DataPropertyName = "DataVaccino";
            col.Name = "Data";
            col.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(col);

            DataGridViewColumn col2 = new DataGridViewLinkColumn();
            col2.DataPropertyName = "Nome";
            col2.Name = "Cognome Nome";
            col2.Width = 160;
            mainFrm.dgvExtractedData.Columns.Add(col2);

            DataGridViewColumn col3 = new DataGridViewTextBoxColumn();
            col3.DataPropertyName = "CodiceFiscale";
            col3.Name = "Codice Fiscale";
            col3.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col3);

            DataGridViewColumn col4 = new DataGridViewTextBoxColumn();
            col4.DataPropertyName = "NomeVaccino";
            col4.Name = "Vaccino";
            col4.Width = 430;
            mainFrm.dgvExtractedData.Columns.Add(col4);

            DataGridViewColumn col5 = new DataGridViewTextBoxColumn();
            // The risk text stays bound but hidden. It is still read from the row by the detail
            // popup in GridCellClick.
            col5.DataPropertyName = "Dato";
            col5.Name = "Rischio";
            col5.Width = 200;
            col5.Visible = false;
            mainFrm.dgvExtractedData.Columns.Add(col5);

            DataGridViewColumn col6 = new DataGridViewImageColumn();
            col6.DataPropertyName = "Dettaglio";
            col6.Name = "Dettaglio";
            col6.Width = 50;
            mainFrm.dgvExtractedData.Columns.Add(col6);

            DataGridViewColumn col7 = new DataGridViewTextBoxColumn();
            col7.DataPropertyName = "Stato";
            col7.Name = "Stato";
            col7.Width = 70;
            mainFrm.dgvExtractedData.Columns.Add(col7);

            DataGridViewColumn col8 = new DataGridViewLinkColumn();
            col8.DataPropertyName = "Id";
            col8.Name = "Id";
            col8.Width = 120;
            mainFrm.dgvExtractedData.Columns.Add(col8);

            // Read-only, so the send flag can only be changed by the code, never by clicking the
            // checkbox.
            DataGridViewColumn col9 = new DataGridViewCheckBoxColumn();
            col9.DataPropertyName = "DaInviare";
            col9.Name = "Da Inviare";
            col9.Width = 70;
            col9.ReadOnly = true;
            mainFrm.dgvExtractedData.Columns.Add(col9);

            DataGridViewColumn errCol = new DataGridViewTextBoxColumn();
            errCol.DefaultCellStyle.ForeColor = Color.Red;
            errCol.DataPropertyName = "Errore";
            errCol.Name = "Errore";
            errCol.Width = 450;            
            mainFrm.dgvExtractedData.Columns.Add(errCol);

            // Double-click filters by patient; the close handler warns about pending rows. The
            // Shown handler subscribed below starts extraction automatically.
            mainFrm.dgvExtractedData.CellDoubleClick += DgvExtractedData_CellDoubleClick;
            mainFrm.FormClosed += MainFrm_FormClosed;

            // The default range starts at the first of September given by GetDataDa and ends now.
            mainFrm.dpDataDa.Value = GetDataDa();
            mainFrm.dpDataA.Value = DateTime.Now;

            mainFrm.Text = "Invio vaccinazioni (OnVAC)";
            mainFrm.chkZoster.Checked = false;
            mainFrm.chkCovid.Checked = false;
            mainFrm.chkZoster.Visible = false;
            mainFrm.chkCovid.Visible = false;
            mainFrm.chkInfluenza.Visible = false;
            mainFrm.chkPneumo.Visible = false;
            mainFrm.lblVaccino.Visible = false;

            mainFrm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainFrm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            mainFrm.msgError = "ATTENZIONE: si sono verificati degli errori nella fase di invio, verificare il dettaglio nella colonna Errore. Clicca sul nome del paziente per accedere in cartella ed apportare la modifica necessaria";
            mainFrm.Shown += MainFrm_Shown;
        }

        /// <summary>
        /// Start of the current season, which begins on 1 September. In October, Month is 10 (&gt;
        /// 8), so the result is 1 September of this year. In March, Month is 3, so it is 1
        /// September of last year. In August, Month is 8, which is not &gt; 8, so last year is
        /// still used.
        /// </summary>
        private DateTime GetDataDa()
        {
            return new DateTime(DateTime.Now.Month > 8 ? DateTime.Now.Year : DateTime.Now.Year - 1, 9, 1);
        }

        /// <summary>
        /// When the form first shows, the data is extracted. A send then starts automatically only
        /// if at least one row is both pending and not already in error.
        /// </summary>
        private void MainFrm_Shown(object sender, EventArgs e)
        {
            mainFrm.btnEstrai_Click(null, null);
            // The null-conditional operators make a null list count as no pending rows, so no send
            // starts.
            if (list?.FindAll(l => l.DaInviare && !l.InErrore)?.Count > 0)
            {
                mainFrm.btnOk_Click(null, null);                
            }
        }

        /// <summary>
        /// Set by Send for the length of its loop. Closing the form mid-send then shows the
        /// "complete at next start" message instead of the generic reminder.
        /// </summary>
        bool isSending = false;
        /// <summary>
        /// Chooses one of the two warnings: the send is still running, or some rows are still
        /// flagged DaInviare. It then closes the Millewin session.
        /// </summary>
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (isSending)
            {
                TopMostMessageBox.Show("Sono ancora presenti vaccinazioni da inviare. Sarà possibile completare l'operazione al prossimo avvio di Millewin", "OnVAC", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else if (list.FindAll(l => l.DaInviare)?.Count > 0)
            {
                TopMostMessageBox.Show("ATTENZIONE: sono presenti vaccinazioni ancora da inviare. Potrai accedere al report Invio Vaccinazioni da Scambio dati-->Integrazione FSE-INI-->Servizi Aggiuntivi-->Invio vaccinazioni (OnVAC)", "OnVAC", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            if (millewin != null)
                millewin.Disconnetti();
        }

        /// <summary>
        /// RowIndex is -1 on the header row, so header double-clicks are ignored. Filtering also
        /// needs some process whose name contains "millewin".
        /// </summary>
        private void DgvExtractedData_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (IsProcessRunning("millewin"))
            {
                if (millewin != null && e.RowIndex >= 0)
                {
                    FiltraPaziente();
                }
            }
        }

        /// <summary>
        /// Returns the Millewin id of the patient in the selected row. When the row has no patient
        /// yet, as with rows from remote mode, it looks the patient up by fiscal code within the
        /// practitioner's scope and caches the result on the row. Later calls and FiltraPaziente
        /// rely on that cached value.
        /// </summary>
        private string GetIdPazientePerMillewin()
        {
            int rowIndex = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView model  = (ImmunizationView)mainFrm.dgvExtractedData.Rows[rowIndex].DataBoundItem;

            if (model.Paziente == null)
            {
                IPatientAdapter<IPaziente> patAdapter = new PazienteAdapter(mainFrm._connectionParams);
                IPaziente paziente = patAdapter.GetPatientFromCF(practitioner.IdMw.IdStr, model.CodiceFiscale);
                model.Paziente = paziente;
            }
            return model.Paziente.IdMw.IdStr;
        }

        /// <summary>
        /// Case-insensitive substring match over all process names. "millewin" therefore also
        /// matches any longer name that contains it, and the first match returns true.
        /// </summary>
        internal static bool IsProcessRunning(string name)
        {
            Process[] pList = Process.GetProcesses();
            foreach (Process p in pList)
            {
                if (p.ProcessName.ToLower().Contains(name.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills the grid in one of two modes. With chkEstrai off, it reads local vaccinations for
        /// the date range and adds rows for pending deletions. With it on, it lists what the
        /// service already holds for the selected patient. Both paths end with the same sort,
        /// binding and totals.
        /// </summary>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            // The time of day is dropped from both limits, so the local extraction works on whole
            // days. A null date throws InvalidOperationException at .Value.
            if (!mainFrm.chkEstrai.Checked)
            {
                DateTime dataDa = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
                DateTime dataA = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);

                // ShowData consumes the loaded extractor and rebuilds list. The deletion rows
                // added below are appended after it.
                dataExtractor = new VacciniExtractor();
                dataExtractor.LoadData(mainFrm.idPatient, practitioner, dataDa, dataA);
                ShowData(dataExtractor);

                using (MilleDbStorage milleConn = new MilleDbStorage(mainFrm._connectionParams))
                {
                    // Each id returned here is used both as the attachment owner and as a patient
                    // id in GetPatientFromId, so each one stands for one patient's JSON history.
                    List<string> allegati = milleConn.GetAllegatiVaccinazioni(practitioner.IdMw.IdStr, rowIdCartImmagini);
                    foreach (string id in allegati)
                    {
                        JsonReference data = null;
                        IAllegatiAdapter<Allegato> alladapter = new AllegatiAdapter(mainFrm._connectionParams);
                        var al = alladapter.GetAllegatoByID(id, rowIdCartImmagini, 0, TipoAllegato.Input);

                        if (al != null)
                        {
                            // Malformed JSON does not throw: the error handler marks each error
                            // handled, so the result may be partial or null. A null result then
                            // yields no deletion rows.
                            data = JsonConvert.DeserializeObject<JsonReference>(al.Testo,
                                new JsonSerializerSettings()
                                {
                                    Error = delegate (object se, ErrorEventArgs ev)
                                    {
                                        ev.ErrorContext.Handled = true;
                                    }
                                });
                        }

                        // Only entries flagged ToBeDeleted that still carry a service id become
                        // rows. They are marked Da_eliminare with no Vaccino, so Send's filter
                        // skips them, and their date is today because the entry stores no date.
                        foreach (var dat in data?.Data?.FindAll(d => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId)) ?? new List<JsonImmunization>())
                        {
                            var paz = mainFrm.patientAdapter.GetPatientFromId(id);
                            list.Add(new ImmunizationView()
                            {
                                StatoImg = mainFrm.imageList1.Images[3],
                                DataVaccino = DateTime.Now.ToShortDateString(),
                                Dettaglio = null,
                                Nome = paz.Cognome + " " + paz.Nome,
                                CodiceFiscale = paz.CodiceFiscale,
                                NomeVaccino = dat.ImmuDescription,
                                Id = dat.ImmunizationId,
                                Stato = "Da Eliminare",
                                DaInviare = true,
                                Elimina = mainFrm.imageList1.Images[14],
                                InErrore = false,
                                StatoVaccino = enStati.Da_eliminare,
                                Paziente = paz
                            });
                        }
                    }
                }
            }
            else
            {
                // Remote mode: the grid is cleared and rebound before the service call, so on
                // failure it stays empty and is not left showing stale rows.
                mainFrm.source.Clear();
                mainFrm.source.ResumeBinding();
                list.Clear();
                mainFrm.dgvExtractedData.DataSource = mainFrm.source;

                IPaziente pp = mainFrm.patientAdapter.GetPatientFromId(mainFrm.idPatient.IdStr);
                // The patient's and the practitioner's fiscal codes are passed, with the
                // practitioner's twice. The result is a JSON string; an empty result adds no rows.
                var result = ImmunizationSrv.RecuperoDatiVaccinali(pp.CodiceFiscale, practitioner.CodiceFiscale, practitioner.CodiceFiscale, "");

                if (!string.IsNullOrEmpty(result))
                {
                    DatiVaccinaliExportCalsavio jsonElenco = JsonConvert.DeserializeObject<DatiVaccinaliExportCalsavio>(
                                result,
                                new JsonSerializerSettings
                                {
                                    NullValueHandling = NullValueHandling.Ignore
                                });

                    // Each item is wrapped in its own try, so one malformed entry is skipped and
                    // the others still show. DoEvents keeps the UI responsive during long lists.
                    foreach (var vaccinoTrovato in jsonElenco.DatiVaccinali)
                    {
                        try
                        {
                            Application.DoEvents();
                            bool err = false;
                            list.Add(new ImmunizationView()
                            {
                                StatoImg = mainFrm.imageList1.Images[1],
                                DataVaccino = vaccinoTrovato.DataEffettuazione,
                                Dettaglio = mainFrm.imageList1.Images[4],
                                Nome = pp.Cognome + " " + pp.Nome,
                                CodiceFiscale = pp.CodiceFiscale,
                                NomeVaccino = vaccinoTrovato.Vaccinazioni?[0]?.DescrizioneVaccinazione + " - " + vaccinoTrovato.DescrizioneNomeCommerciale + " Lotto " + vaccinoTrovato.CodiceLotto,
                                Dato = "",
                                Id = vaccinoTrovato.IdAssociazione,
                                Stato = "Inviato",
                                DaInviare = false,
                                Elimina = mainFrm.imageList1.Images[14],
                                InErrore = err
                            });
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Sort order: rows in error first (descending puts true first), then rows to update,
            // then pending rows, then by fiscal code. Within a patient the order is by date; an
            // unparsable date sorts last as DateTime.MaxValue.
            list = list.OrderByDescending(ord => ord.InErrore)
                        .ThenByDescending(ord => ord.StatoVaccino == enStati.Da_aggiornare)
                        .ThenByDescending(ord => ord.DaInviare)
                        .ThenBy(ord => ord.CodiceFiscale)
                        .ThenBy(ord => DateTime.TryParse(ord.DataVaccino, out DateTime d) ? d : DateTime.MaxValue)
                        .ToList();
            
            mainFrm.source.DataSource = list;
            mainFrm.btnSend.Enabled = list.Count > 0;
            // Sent and pending counts come from DaInviare alone, so together they always add up to
            // the total.
            mainFrm.lblTotali.Text = string.Format("Totale Vaccini: {0} (Inviati: {1}, Da Inviare: {2})", list.Count().ToString(), list.Count(v => !v.DaInviare), list.Count(v => v.DaInviare));
            mainFrm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Turns each local vaccination into a grid row. For each one it loads the patient,
        /// resolves the risk texts from the vaccino_ext value, and finds the last matching entry in
        /// the patient's JSON history. From these it decides whether the row is sent or pending and
        /// which error text to show.
        /// </summary>
        private void ShowData(IMillewinExtractor extractor)
        {
            int index = 0;
            mainFrm.source.Clear();
            mainFrm.source.ResumeBinding();
            list.Clear();
            mainFrm.dgvExtractedData.DataSource = mainFrm.source;
            foreach (object genericExtracted in extractor.GetData())
            {
                // GetData can return several kinds of objects; only lists of Vaccino are used, and
                // anything else is ignored.
                if (genericExtracted is List<Vaccino>)
                {
                    foreach (Vaccino vaccinoMillewin in ((List<Vaccino>)genericExtracted))
                    {
                        IPaziente paziente = null;
                        try
                        {
                            int error = 0;
                            bool inerrore = false;
                            string condizioneRischioInfo = string.Empty;
                            string categoriaRischioInfo = string.Empty;

                            error = 0;
                            paziente = mainFrm.patientAdapter.GetPatientFromId(vaccinoMillewin.IdPazienteMw.IdStr);

                            string r = string.Empty;
                            // vaccino_ext is read positionally: character 0 is a flag, characters
                            // 1–3 are the condition code, and characters 4–6 are the category
                            // code.
                            r = GetVaccineExt(vaccinoMillewin);
                             
                            try
                            {
                                if (r.Length >= 2)
                                {
                                    // Worked cases: for "XAB" the condition is "AB" (padded to "AB
                                    // ", then trimmed) and there is no category because the length
                                    // is < 5. For "XABCDEF" the condition is "ABC" and the
                                    // category is "DEF". For "XABC" the condition is "ABC" and the
                                    // category is skipped.
                                    string idc = r.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    condizioneRischioInfo = GetRischioInfo(vaccinoMillewin.CodiceVaccino, idc, "cond");
                                }
                                if (r.Length >= 5)
                                {
                                    string idc = r.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                    categoriaRischioInfo = GetRischioInfo(vaccinoMillewin.CodiceVaccino, idc, "cat");
                                }
                            }
                            catch (Exception) { }                            

                            JsonReference data = null;
                            IAllegatiAdapter<Allegato> alladapter = new AllegatiAdapter(mainFrm._connectionParams);
                            // The history attachment is read per vaccination, not per patient, so
                            // a patient with several vaccinations is read several times.
                            var al = alladapter.GetAllegatoByID(paziente.IdMw.IdStr, rowIdCartImmagini, 0, TipoAllegato.Input);

                            if (al != null)
                            {
                                data = JsonConvert.DeserializeObject<JsonReference>(al.Testo, 
                                    new JsonSerializerSettings() 
                                    { 
                                        Error = delegate (object se, ErrorEventArgs ev) 
                                        {
                                            ev.ErrorContext.Handled = true;
                                        }
                                    });
                            }


                            // When entries share this MwId, the last one wins. Entries renamed
                            // with "_del" by AggiornaListaVacciniPaziente no longer match.
                            var last = data?.Data?.LastOrDefault(d => d.MwId == vaccinoMillewin.Id);
                            // A row counts as sent if either the JSON history or the local record
                            // holds a service id. Otherwise it is pending.
                            var stato = !string.IsNullOrEmpty(last?.ImmunizationId) || !string.IsNullOrEmpty(vaccinoMillewin.IdEsterno) ? enStati.Inviato : enStati.Da_inviare;
                            bool inviare;
                            if (!string.IsNullOrEmpty(last?.ImmunizationId) || !string.IsNullOrEmpty(vaccinoMillewin.IdEsterno))
                            {
                                if (stato != enStati.Da_aggiornare)
                                {
                                    inviare = false;
                                }
                                else
                                {
                                    inviare = true;
                                }
                            }
                            else
                            {
                                inviare = true;
                            }
                            // The error comes from the last history entry. For rows that won't be
                            // sent it is cleared, unless the local external id is the
                            // "id_vaccino_registrato" marker set by InviaVaccino for the "already
                            // registered" reply, which keeps that message visible.
                            string err = last?.Error;
                            string statoVaccino = stato.ToString();
                            if (!inviare)
                            {
                                inerrore = false;
                                if (vaccinoMillewin.IdEsterno != "id_vaccino_registrato")
                                {
                                    err = string.Empty;
                                }
                            }

                            // Pending rows take image 0 (error is still 0), and sent rows take
                            // image 1. A trailing CRLF on the error is dropped, so "abc\r\n" shows
                            // as "abc". DataEsecuzione.Value throws on a missing date, and the
                            // per-row catch then drops the row.
                            list.Add(new ImmunizationView()
                            {
                                StatoImg = stato == enStati.Da_inviare ? mainFrm.imageList1.Images[error] : mainFrm.imageList1.Images[1],
                                DataVaccino = vaccinoMillewin.DataEsecuzione.Value.ToShortDateString(),
                                Dettaglio = mainFrm.imageList1.Images[4],
                                Nome = paziente.Cognome + " " + paziente.Nome,
                                CodiceFiscale = paziente.CodiceFiscale,
                                NomeVaccino = vaccinoMillewin.Nome + " - " + vaccinoMillewin.Descrizione + " Lotto " + vaccinoMillewin.Lotto,
                                Dato = categoriaRischioInfo + " - " + condizioneRischioInfo,
                                Id = vaccinoMillewin.IdEsterno,
                                Stato = statoVaccino,
                                DaInviare = inviare,
                                Elimina = mainFrm.imageList1.Images[14],
                                InErrore = inerrore,
                                Errore = err?.EndsWith("\r\n") == true ? err.Substring(0, err.Length - 2) : (err ?? string.Empty),
                                StatoVaccino = stato,
                                Vaccino = vaccinoMillewin,
                                Paziente=paziente
                            });
                            index++;
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns "4" when the practitioner's contract is MedicoMmg, and "3" for every other
        /// contract.
        /// </summary>
        string GetTipoErogatore()
        {
            if (practitioner.Contratto == TipoContratto.MedicoMmg)
                return "4";
            else
                return "3";
        }

        /// <summary>
        /// Resolves a risk code into the value sent to the service, through the Millewin database.
        /// tipo selects "cond" or "cat". A new storage connection is opened and disposed on each
        /// call.
        /// </summary>
        private string GetRischioInfo(string mwCodiceVaccino, string mwCategoriaRischio, string tipo)
        {
            using (MilleDbStorage milleConn = new MilleDbStorage(mainFrm._connectionParams))
            {
                return milleConn.GetRischioVaccino(mwCodiceVaccino, mwCategoriaRischio, "190", tipo);
            }
        }

        /// <summary>
        /// Returns the first stored "vaccino_ext" value for this vaccination's id, or "" when none
        /// exists. Callers rely on the "" case to skip both risk lookups.
        /// </summary>
        public string GetVaccineExt(Vaccino vac)
        {
            MilleDbStorage milleConn = new MilleDbStorage(mainFrm._connectionParams);
            var vaccinoadapter = new CartVirtualAdapter(mainFrm._connectionParams);
            var res = vaccinoadapter.GetValoreFromId(milleConn, "vaccino", "vaccino_ext", "", vac.Id, "");
            if (res.Count > 0)
                return res[0].valore;

            return "";
        }

        /// <summary>
        /// Age in whole years on dateToCompare: the difference in years, minus one when the
        /// comparison day of the year falls before the birthday's. Example: born on day 167,
        /// compared on day 166 sixty years later, gives 60 - 1 = 59.
        /// </summary>
        static int CalculateAge(DateTime dateOfBirth, DateTime dateToCompare)
        {
            int age = 0;
            age = dateToCompare.Year - dateOfBirth.Year;
            if (dateToCompare.DayOfYear < dateOfBirth.DayOfYear)
                age = age - 1;
            return age;
        }

        /// <summary>
        /// Re-extracts, posts every pending row that has a local vaccination, and then rewrites the
        /// patient's JSON history. It returns true when any row failed or could not be posted.
        /// Extraction errors are swallowed, so an extraction failure still lets the loop run on
        /// whatever list holds.
        /// </summary>
        public bool Send()
        {
            try
            {
                ExtractAndShowData(mainFrm.dpDataDa.Value, mainFrm.dpDataA.Value);
            }
            catch (Exception) { }
            
            // Set by a failed post, by a row already in error, by a row not in Da_inviare state
            // (the post is skipped, so the result stays false), or by any exception in the row.
            bool errorFound = false;
            isSending = true;
            // Extraction is repeated first so the send works from current data rather than from
            // the grid. Rows to delete (from ELIMINA_VACCINO) have no local vaccination: not sent here.
            foreach (ImmunizationView v in list.FindAll(l => l.DaInviare && l.Vaccino != null))
            {
                try
                {
                    Application.DoEvents();
                    Vaccino vaccino = null;
                    string condizioneRischio = string.Empty;
                    string categoriaRischio = string.Empty;
                    string lotto = string.Empty;
                    string expDate = string.Empty;
                    string expDateVaccino = string.Empty;
                    string r = string.Empty;
                    IPaziente paziente = null;
                    // Passed to AggiornaListaVacciniPaziente, which does not read it.
                    Tuple<string, string> categoria = new Tuple<string, string>("", "Nessuna indicazione");
                    if (v.Vaccino != null)
                    {                        
                        vaccino = v.Vaccino;
                        r = GetVaccineExt(vaccino);                        

                        try
                        {
                            if (r.Length >= 2)
                            {
                                string id = r.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                condizioneRischio = GetRischioInfo(vaccino.CodiceVaccino, id, "cond");
                            }
                            if (r.Length >= 5)
                            {
                                string id = r.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                categoriaRischio = GetRischioInfo(vaccino.CodiceVaccino, id, "cat");
                            }
                        }
                        catch (Exception) { }                        

                        // Lots longer than 14 characters carry an expiry: the first 14 characters
                        // are the lot, and the rest is parsed as yyMMdd and reformatted as
                        // yyyy-MM-dd. A suffix that does not parse throws, and the row's catch
                        // counts it as an error.
                        lotto = vaccino.Lotto;
                        if (!string.IsNullOrEmpty(lotto))
                        {
                            if (vaccino.Lotto.Length > 14)
                            {
                                lotto = vaccino.Lotto?.Substring(0, 14).Trim();
                                expDate = vaccino.Lotto?.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(expDate))
                                {
                                    expDate = DateTime.ParseExact(expDate, "yyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                                }
                            }
                            else
                            {
                                lotto = vaccino.Lotto;
                            }
                        }

                        paziente = mainFrm.patientAdapter.GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        if (paziente.Sesso == Sesso.F)
                        {
                            // For female patients only, the first character of vaccine_ext is passed
                            // on. InviaVaccino receives it as its gravidanza parameter, so for
                            // everyone else that argument is empty.
                            expDateVaccino = r;
                            if (expDateVaccino.Length >= 1)
                                expDateVaccino = expDateVaccino.Substring(0, 1).Trim();
                        }                        
                    }

                    bool inerrore = false;
                    bool inviare = false;
                    bool error1 = false, error2 = false;
                    // Missing site and route are filled with the defaults for the duration of the
                    // post. The flags record which ones were filled so they can be cleared again
                    // below.
                    if (string.IsNullOrEmpty(vaccino.SitoInoculo))
                    {
                        error1 = true;
                        vaccino.SitoInoculo = defaultSitoDiInoculo;
                    }
                    if (string.IsNullOrEmpty(vaccino.ViaDiSomministrazione))
                    {
                        error2 = true;
                        vaccino.ViaDiSomministrazione = defaultViaDiSomministrazione;
                    }
                    // Only rows in Da_inviare state are posted. The return value is true on
                    // success, despite the variable's name.
                    if (v.StatoVaccino == enStati.Da_inviare)
                    {
                        inerrore = InviaVaccino(v, vaccino, condizioneRischio, categoriaRischio, lotto, expDate, paziente, inviare, expDateVaccino);
                    }
                    // A row already in error before this pass counts as a failure even when the
                    // new post succeeded.
                    if (v.InErrore || !inerrore)
                    {
                        errorFound = true;
                    }
                    // The defaults are removed again after the post, so the in-memory Vaccino
                    // keeps its real empty values. The ImmuCheckData saved next therefore shows
                    // them as empty.
                    if (error2)
                    {
                        vaccino.ViaDiSomministrazione = string.Empty;
                    }
                    if (error1)
                    {
                        vaccino.SitoInoculo = string.Empty;
                    }

                    // The history is written even when the post failed, so the row's error text is
                    // saved for the next extraction.
                    AggiornaListaVacciniPaziente(v, vaccino, categoria, false, lotto);
                }
                catch (Exception) 
                {
                    errorFound = true;
                }

                // The optional per-row pause is read on each iteration from the
                // "SARDEGNA_delay_invio_ms" resource. Convert.ToInt16 limits it to 32767 ms, and
                // text that is not a whole number makes it throw.
                string delay_invio = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "SARDEGNA_delay_invio_ms");
                if (!string.IsNullOrEmpty(delay_invio))
                    Thread.Sleep(Convert.ToInt16(delay_invio));
            }

            isSending = false;
            return errorFound;
        }
                       
        /// <summary>
        /// Replaces the risk codes using the RicodificaCategorie table and an age rule for "VD5".
        /// It then resolves both codes through GetRischioInfo with no vaccine code. Any exception,
        /// such as a null category code in ContainsKey or a missing birth date, leaves the ref
        /// values as they were at that point.
        /// </summary>
        private void RicodificaVecchieCategorieDiMillewin(Vaccino vaccino, ref string condizioneRischio, ref string categoriaRischio, IPaziente paziente)
        {
            try
            {
                if (RicodificaCategorie.ContainsKey(vaccino.CodiceCatRischio))
                {
                    condizioneRischio = RicodificaCategorie[vaccino.CodiceCatRischio].Item1;
                    categoriaRischio = RicodificaCategorie[vaccino.CodiceCatRischio].Item2;
                }
                // For "VD5", the condition becomes "P00" only at ages 60 to 64 on the vaccination
                // date. Age exactly 60 gives category "R32", and ages 61 to 64 give "T35". Outside
                // that range the mapped or incoming values stay.
                if (vaccino.CodiceCatRischio == "VD5")
                {
                    if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60)
                    {
                        if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65)
                        {
                            condizioneRischio = "P00";
                            if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60)
                            {
                                categoriaRischio = "R32";
                            }
                            if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60)
                            {
                                categoriaRischio = "T35";
                            }
                        }
                    }
                }
                // Resolution runs even when nothing was remapped, so the incoming codes are also
                // passed through the lookup.
                condizioneRischio = GetRischioInfo("", condizioneRischio, "cond");
                categoriaRischio = GetRischioInfo("", categoriaRischio, "cat");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads the patient's JSON history (or starts an empty one), adds or updates the entries
        /// for this vaccination, and stores it back under the same attachment id. forceAsDeleted
        /// marks the entry as deleted, as used after a remote deletion.
        /// </summary>
        private void AggiornaListaVacciniPaziente(ImmunizationView v, Vaccino vaccino, Tuple<string, string> categoria, bool forceAsDeleted, string lotto)
        {
            JsonReference data = null;
            IAllegatiAdapter<Allegato> alladapter = new AllegatiAdapter(mainFrm._connectionParams);
            var al = alladapter.GetAllegatoByID(v.Paziente.IdMw.IdStr, rowIdCartImmagini, 0, TipoAllegato.Input);
            if (al != null)
            {
                data = JsonConvert.DeserializeObject<JsonReference>(al.Testo, 
            new JsonSerializerSettings() { Error = delegate (object se, ErrorEventArgs ev) {
                ev.ErrorContext.Handled = true;
            } });                
            }

            // Covers a missing attachment, unreadable JSON and a JSON object without a Data list,
            // so the list is always usable below.
            if (data?.Data == null)
            {
                data = new JsonReference();
                data.Data = new List<JsonImmunization>();
            }

            string condizioneRischio = string.Empty;
            string categoriaRischio = string.Empty;
            string gravidanza = string.Empty;

            try
            {
                string r = GetVaccineExt(vaccino);
                if (r.Length >= 2)
                {
                    string id = r.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    condizioneRischio = GetRischioInfo(vaccino.CodiceVaccino, id, "cond");
                }
                if (r.Length >= 5)
                {
                    string id = r.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    categoriaRischio = GetRischioInfo(vaccino.CodiceVaccino, id, "cat");
                }
                // "1" is stored when the vaccination was given in another ASL, otherwise "". Risk
                // codes are recomputed here from vaccino_ext, not taken from Send.
                gravidanza = vaccino.Luogo==LuogoEsecuzioneVaccino.AltraASL ? "1" : "";
            }
            catch (Exception) { }

            // The first save for a vaccine appends a new entry, marked deleted when forced. Later
            // saves update every entry with the same MwId in place.
            if (data.Data.FindAll(d => d.MwId == vaccino.Id).Count == 0)
            {
                // ImmuCheckData joins eleven fields with '|' in a fixed order, so readers depend
                // on that position order. A forced deletion stores no service id and appends
                // "_del" to MwId, so later lookups by the vaccination's id no longer find it.
                data.Data.Add(new JsonImmunization
                {
                    Deleted = forceAsDeleted,                    
                    ImmuCheckData = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", vaccino.Gravidanza, gravidanza, vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, condizioneRischio, categoriaRischio, lotto, vaccino.LottoScadenza, vaccino.CodiceCodifa, vaccino.PregressoCovid, vaccino.TamponeCovid),
                    ImmunizationId = forceAsDeleted ? "" : v.Id,
                    ImmuDescription = vaccino.Nome + " - " + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = forceAsDeleted ? vaccino.Id + "_del" : vaccino.Id,
                    ToBeDeleted = false,
                    Error = v.Errore
                });
            }
            else
            {
                // Every entry with this MwId is updated. The id is filled only when it is empty,
                // so an existing service id is never overwritten.
                foreach (var d in data.Data.FindAll(d => d.MwId == vaccino.Id))
                {
                    try
                    {
                        d.Error = v.Errore;
                        if (string.IsNullOrEmpty(d.ImmunizationId))
                        {
                            d.ImmunizationId = v.Id;
                        }
                        d.MwId = vaccino.Id;
                    }
                    catch (Exception) { }
                    // Deletion handling and the check-data refresh are skipped while the row is in
                    // error, so an entry pending deletion stays pending until a clean pass.
                    if (!v.InErrore)
                    {
                        if (d.ToBeDeleted || forceAsDeleted)
                        {
                            d.ToBeDeleted = false;
                            d.Deleted = true;
                            d.ImmunizationId = "";
                            // The "_del" suffix takes the entry out of every later MwId match.
                            // ShowData then treats the vaccination as having no history.
                            d.MwId = d.MwId + "_del";
                        }
                        else
                        { 
                            d.ImmuCheckData = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}", vaccino.Gravidanza, gravidanza, vaccino.ViaDiSomministrazione, vaccino.SitoInoculo, condizioneRischio, categoriaRischio, lotto, vaccino.LottoScadenza, vaccino.CodiceCodifa, vaccino.PregressoCovid, vaccino.TamponeCovid);
                        }
                    }
                }
            }

            // The whole history is written as a single attachment on page 0, with the practitioner
            // as owner and the current time as both the insertion and update time.
            List<Allegato> allegati = new List<Allegato> {
                new Allegato {
                    IdPazienteMw = v.Paziente.IdMw,
                    IdMedico = practitioner.IdMw,
                    Id = rowIdCartImmagini,
                    Testo = JsonConvert.SerializeObject(data),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.Input,
                    Pagina = 0,
                    Riferimento = "paziente"
                }
            };

            alladapter.Store(allegati, false);
        }

        /// <summary>
        /// Posts one vaccination through NuovaVaccinazioneCore. On success, or on the "already
        /// registered on the same date" reply, it hands the returned id to SetInformazioniVaccino
        /// and returns true. Otherwise it puts the error on the row, keeps it pending and returns
        /// false. The gravidanza parameter receives what Send called expDateVaccino.
        /// </summary>
        private bool InviaVaccino(ImmunizationView v, Vaccino vaccino, string condizioneRischio, string categoriaRischio, string lotto, string expdate, IPaziente paziente,  bool oscurato, string gravidanza)
        {
            IUser medico = null;
            dynamic result;
            try
            {
                IUserAdapter<IUser> userAdapter = new UserAdapter(mainFrm._connectionParams);
                // The responsible doctor is preferred over the recording doctor. A failed lookup
                // leaves medico null, so the call below throws and is turned into an error result.
                medico = userAdapter.GetUserFromId(vaccino.IdMedicoResponsabile == null ? vaccino.IdMedico.IdStr : vaccino.IdMedicoResponsabile.IdStr);
            }
            catch (Exception) { }

            result = null;
            try
            {
                // Dates go out as yyyy/MM/dd. ASL supply becomes "1"/"0", and a PregressoCovid of
                // "2" is sent as "9", with every other value passed unchanged.
                result = ImmunizationSrv.NuovaVaccinazioneCore(paziente.CodiceFiscale,
                                                                                            medico.IdMw.IdStr,
                                                                                            paziente.IDTitolare.IdStr,
                                                                                            vaccino.CodiceCodifa,
                                                                                            vaccino.DataEsecuzione?.ToString("yyyy/MM/dd"),
                                                                                            vaccino.CodiceIstatLuogoVaccinazione,
                                                                                            vaccino.FornitoDaAsl.GetValueOrDefault() ? "1":"0",
                                                                                            gravidanza
                                                                                            , "1"
                                                                                            , vaccino.ViaDiSomministrazione
                                                                                            , vaccino.SitoInoculo
                                                                                            , condizioneRischio
                                                                                            , categoriaRischio
                                                                                            , lotto
                                                                                            , vaccino.LottoScadenza?.ToString("yyyy/MM/dd")
                                                                                            , vaccino.PregressoCovid=="2"?"9":vaccino.PregressoCovid
                                                                                            , vaccino.TamponeCovid);

            }
            catch (Exception ex)
            {
                // Exceptions are turned into the same "[ERROR] ..." string form the service
                // returns, so the checks below treat both alike.
                result = "[ERROR] " + ex.Message;
            }
            string err = string.Empty;
            // The duplicate reply counts as success. Its cleaned message is kept as info, and the
            // marker "id_vaccino_registrato" is stored as the id. ShowData keys off that marker to
            // keep the message visible.
            if (result.Contains("associazione specificata è già stata registrata al paziente, nella stessa data"))
            {
                err = ((string)result).Replace("[ERROR]", "").Replace("Salvataggio non effettuato. ", string.Empty).Replace("Sono stati rilevati i seguenti errori: ", string.Empty);
                result = "id_vaccino_registrato";
            }
            // Success means a non-empty result without the "[ERROR]" tag. The result is then the
            // service id of the new vaccination.
            if (!string.IsNullOrEmpty(result) && !((string)result).Contains("[ERROR]"))
            {
                return (SetInformazioniVaccino(v, vaccino, result, err));
            }

            string erroreRestituito = ((string)result)?.Replace("[ERROR]", "");

            // The error is shown with a " - " prefix. Image 2 marks the row, and the row stays
            // pending so the next Send retries it.
            v.Errore = "";
            if (!string.IsNullOrEmpty(erroreRestituito))
                v.Errore = " - " + erroreRestituito;
            v.InErrore = true;
            v.StatoImg = mainFrm.imageList1.Images[2];
            v.DaInviare = true;
            return false;
        }
                
        /// <summary>
        /// Writes the service id and the vaccination's extra fields back to the Millewin record,
        /// then marks the row as sent. Because the id is stored as the record's external id, the
        /// next extraction reads the vaccination as Inviato.
        /// </summary>
        private bool SetInformazioniVaccino(ImmunizationView v, Vaccino vaccino,string idVaccino, string info = "")
        {
            IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(mainFrm._connectionParams);
            // Only the first reason is used, cut at its first '|'. For example, "A|B" sends "A",
            // and no reasons send "".
            string motivo = vaccino.MotivoVaccinazione.Count > 0 ? vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(vaccino.IdPazienteMw.IdStr, vaccino.Id, vaccino.SitoInoculo, vaccino.ViaDiSomministrazione, vaccino.CampagnaVaccinale.GetValueOrDefault() ? "1" : "0", vaccino.PercorsoVaccinale.GetValueOrDefault() ? "1" : "0", idVaccino, motivo, vaccino.CodicePip, vaccino.CodiceIstatLuogoVaccinazione, vaccino.CodiceDistrettoLuogoVaccinazione, vaccino.Oscurato.GetValueOrDefault());

            // The row is updated in place, so the bound grid shows the new state without a new
            // extraction.
            v.Id = idVaccino;
            v.DaInviare = false;
            v.StatoImg = mainFrm.imageList1.Images[1];
            v.StatoVaccino = enStati.Inviato;
            v.Stato = v.StatoVaccino.ToString();
            v.InErrore = false;
            v.Errore = info;
            return true;
        }

        /// <summary>
        /// Builds an HTML summary of the current rows in htmlPage and returns a name stamped with
        /// yyyyMMdd_HHmm. It returns "" with an empty page when there are no rows or when building
        /// fails. The wait cursor is always reset in finally.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                htmlPage = string.Empty;
                // With no rows, the warning is shown and "" is returned before any HTML is built.
                if (list.Count == 0)
                {
                    TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    string htmlStyle = "<style type=\"text/css\">\r\n" +
                                      "                                      \r\n" +
                                        "                                        .tftable {font-size:12px;color:#333333;width:100%;border-width: 1px;border-color: #729ea5;border-collapse: collapse;}\r\n" +
                                        "                                        .tftable th {font-size:12px;background-color:#acc8cc;border-width: 1px;padding: 8px;border-style: solid;border-color: #729ea5;text-align:left;}\r\n" +
                                        "                                        .tftable tr {background-color:#ffffff;}\r\n" +
                                        "                                        .tftable td {font-size:10px;border-width: 1px;padding: 4px;border-style: solid;border-color: #729ea5;}\r\n" +
                                    "                                    </style>";
                    List<string> tpRows = new List<string>();
                    string titles = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">" +
                              "Dott. " +
                              practitioner.Cognome + " " + practitioner.Nome +
                              "<br>Riepilogo estrazione dal " + mainFrm.dpDataDa.Value.ToShortDateString() + " al " + mainFrm.dpDataA.Value.ToShortDateString() +
                              " - Estrazione del " + DateTime.Now.ToShortDateString() + "</p>";

                    foreach (ImmunizationView v in list)
                    {
                        bool inviare = v.DaInviare;
                        tpRows.Add("<tr>" +
                            "<td>" + (inviare ? "DaInviare" : v.Id) + "</td>" +
                            "<td>" + v.Nome + "</td>" +
                            "<td>" + v.CodiceFiscale + "</td>" +
                            "<td>" + v.NomeVaccino + "</td>" +
                            "</tr>");
                    }
                    if (tpRows.Count == 0)
                    {
                        TopMostMessageBox.Show("Nessun dato da visualizzare!", "Riepilogo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "";
                    }
                    else
                    {
                        string htmlEmptyRows = "<p style=\"border: 3px; border - style:solid; padding: 1em;\">" +
                            "Totali: <br/>" +
                            "</p>" +
                            "<table class=\"tftable\" border=\"1\">" +
                                "<tr>" +
                                    "<td>VACCINI: " + (list.Count).ToString() + "</td>" +
                                    "<td></td>" +
                                    "<td></td>" +
                                    "<td></td>" +
                                "</tr>" +
                                "<tr>" +
                                    "<td></td>" +
                                    "<td></td>" +
                                    "<td></td>" +
                                    "<td></td>" +
                                "</tr>" +
                            "</table>";
                        // Rows are sorted by their full HTML text, which effectively orders them
                        // by the first cell: "DaInviare" or the service id.
                        string htmlRows = tpRows.OrderBy(o => o).Aggregate((a, b) => a + b);
                        htmlPage = "<html><head><title>Elenco vaccinazioni</title>" + htmlStyle + "</head><body style=\"margin: 10px;\">" + titles +
                            "<table class=\"tftable\" border=\"1\">" +
                                "<tr>" +
                                    "<th width=\"50px\">Codice Invio</th>" +
                                    "<th width=\"170px\">Paziente</th>" +
                                    "<th  width=\"130px\">Codice Fiscale</th>" +
                                    "<th width=\"110px\">Vaccino</th>" +
                                    "" +
                                "</tr>" + htmlRows + "</table>" + htmlEmptyRows + "</body></html>";
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // The name is built from the current time, so two reports in the same minute get
                // the same name.
                return "VACCINAZIONI_" + DateTime.Now.ToString("yyyyMMdd_HHmm");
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
        /// Asks the service to delete the row's vaccination by service id and fiscal code. Only a
        /// result equal to true marks the row Eliminato and returns true. An exception puts the
        /// message on the row and returns false.
        /// </summary>
        private bool EliminaVaccino(ImmunizationView v)
        {
            dynamic result = null;
            try
            {
                result = ImmunizationSrv.CancellaVaccinazioneCore("", "", v.Id, v.CodiceFiscale, practitioner.CodiceFiscale);
            }
            catch (Exception e)
            {
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = e.Message;
                v.InErrore = true;
            }
            // After an exception result is still null; the dynamic comparison with true is then
            // false, so the error state set above stands.
            if (result == true)
            {
                v.StatoVaccino = enStati.Eliminato;
                v.DaInviare = false;
                v.InErrore = false;
                v.Errore = "";
                v.Stato = v.StatoVaccino.ToString();
                return true;                
            }
            return false;
        }

        /// <summary>
        /// Sends changes for a vaccination that is already registered, through
        /// ModificaVaccinazioneCore. It reports the outcome on the row the same way InviaVaccino
        /// does, but without the "already registered" case.
        /// </summary>
        private bool AggiornaVaccino(ImmunizationView v, Vaccino vaccino, string condizioneRischio, string categoriaRischio, string lotto, string expdate, IPaziente paziente, bool oscurato, string gravidanza)
        {
            dynamic result = null;
            string expDateVaccino = string.Empty;
            // With PregressoCovid "1", the swab date is read as yyyy-MM-dd and sent with a time
            // part. A date that does not parse gives DateTime.MinValue, "0001-01-01T00:00:00".
            if (vaccino.PregressoCovid == "1")
            {
                DateTime.TryParseExact(vaccino.TamponeCovid, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dat);
                expDateVaccino = dat.ToString("yyyy-MM-dd'T'HH:mm:ss");
            }

            // A configured test provider code takes precedence; only when it is empty is the
            // practitioner's fiscal code used.
            string codiceFiscaleUE = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "JALVEBEX_unita_erogatrice_test");
            if (string.IsNullOrEmpty(codiceFiscaleUE))
            {
                codiceFiscaleUE = practitioner.CodiceFiscale ?? "";
            }

            try
            {
                // The "P" and "C" letters are removed from the risk codes. Site and route are
                // mapped through the static tables, so an unmapped or empty code throws here and
                // is caught as an error on the row.
                result = ImmunizationSrv.ModificaVaccinazioneCore(v.Id,
                                                                                            condizioneRischio?.Replace("P", ""),
                                                                                            categoriaRischio?.Replace("C", ""),
                                                                                            vaccino.PregressoCovid == "2" ? "9" : vaccino.PregressoCovid,
                                                                                            lotto,
                                                                                            vaccino.Luogo == LuogoEsecuzioneVaccino.AltraASL ? "1" : "",
                                                                                            SitoDiInoculo[vaccino.SitoInoculo],
                                                                                            ViaDiSomministrazione[vaccino.ViaDiSomministrazione],
                                                                                            gravidanza,
                                                                                            expDateVaccino,
                                                                                            paziente.CodiceFiscale,
                                                                                            vaccino.LottoScadenza.GetValueOrDefault(),
                                                                                            codiceFiscaleUE,
                                                                                            vaccino.CodiceCodifa,
                                                                                            mainFrm.username,
                                                                                            mainFrm.password);

            }
            catch (Exception e)
            {
                v.StatoImg = mainFrm.imageList1.Images[2];
                v.Errore = e.Message;
                v.InErrore = true;
            }
            // The success path stores the returned id through SetInformazioniVaccino, so the row
            // becomes Inviato.
            if (!string.IsNullOrEmpty(result) && !((string)result).Contains("[ERROR]"))
            {
                return (SetInformazioniVaccino(v, vaccino, result));
            }
            string erroreRestituito = null;
            if (result != null)
            {
                erroreRestituito = ((string)result)?.Replace("[ERROR]", "");
            }                
            v.Errore="";
            if (!string.IsNullOrEmpty(erroreRestituito))
                v.Errore = " - " + erroreRestituito;
            v.InErrore = true;
            v.StatoImg = mainFrm.imageList1.Images[2];
            v.DaInviare = true;
            return false;
        }

        /// <summary>
        /// Dispatches a grid click by the clicked column's lower-cased name: "dettaglio" shows the
        /// details, "id" in remote mode offers deletion, and "cognome nome" opens the patient in
        /// Millewin. The selected row is read from the first selected cell.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "dettaglio")
            {
                int rigaSelezionata = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView v = (ImmunizationView)mainFrm.dgvExtractedData.Rows[rigaSelezionata].DataBoundItem;

                // Local rows with a vaccination show the coded details through GetInoculo and
                // GetViaDiSomministrazione. Remote and deletion rows only show the description and
                // the risk text.
                if (!mainFrm.chkEstrai.Checked && v.Vaccino != null)
                    TopMostMessageBox.Show("Vaccino: " + v.Vaccino.Nome
                        + "\r\n" + "AIC: " + v.Vaccino.CodiceCodifa
                        + "\r\n" + "Categoria/Condizione di rischio: " + v.Dato.ToUpper()
                        + "\r\n" + "Sito di inoculo: " + GetInoculo(v.Vaccino).Item2.ToUpper()
                        + "\r\n" + "Via di somministrazione: " + GetViaDiSomministrazione(v.Vaccino).Item2.ToUpper()
                        + "\r\n", "INFO");
                else
                    TopMostMessageBox.Show("Vaccino: " + v.NomeVaccino
                        + "\r\n" + v.Dato?.ToUpper()
                        + "\r\n", "INFO");
            }
            // Deletion is offered only in remote mode and only for rows that have a service id.
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "id" && mainFrm.chkEstrai.Checked)
            {
                int rigaSelezionata = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
                ImmunizationView v = (ImmunizationView)mainFrm.dgvExtractedData.Rows[rigaSelezionata].DataBoundItem;
                if (string.IsNullOrEmpty(v.Id))
                {
                    return;
                }
                if (TopMostMessageBox.Show("Eliminare la vaccinazione con ID " + v.Id + "?", "Elimina vaccinazione", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    if (EliminaVaccino(v))
                    {
                        IVaccinoAdapter<Vaccino> vaccinoAdapter = new VaccinoAdapter(mainFrm._connectionParams);

                        // Remote rows have no patient or vaccination yet, so both are resolved
                        // here before the history can be updated.
                        if (v.Paziente == null)
                        {
                            IPatientAdapter<IPaziente> patAdapter = new PazienteAdapter(mainFrm._connectionParams);
                            IPaziente paziente = patAdapter.GetPatientFromCF(practitioner.IdMw.IdStr, v.CodiceFiscale);
                            v.Paziente = paziente;
                        }

                        // The local vaccination is found by matching its CodiceInvio to the
                        // deleted service id. The first match is used.
                        if (v.Vaccino == null)
                        {
                            var vaccinifrompaz = vaccinoAdapter.GetVaccinoByPatient(v.Paziente.IdMw.IdStr, null, TipoEstrazioneVaccino.TutteLeDoseDelVaccino);
                            var vac = vaccinifrompaz.FindAll(v1 => v1.CodiceInvio == v.Id);
                            if (vac.FirstOrDefault() != null)
                            {
                                v.Vaccino = vac.FirstOrDefault();
                            }
                        }
                        if (v.Vaccino != null)
                        {
                            // Marks the history entry deleted, so the next local extraction no
                            // longer sees a service id from the JSON.
                            AggiornaListaVacciniPaziente(v,v.Vaccino, null, true, "");
                        }
                        try
                        {
                            // Clears the external id on the local record by passing "". When no
                            // local vaccination was found, v.Vaccino is null, the call throws and
                            // the catch ignores it.
                            string motivo = v.Vaccino?.MotivoVaccinazione?.Count > 0 ? v.Vaccino.MotivoVaccinazione[0].Split('|')[0] : "";
                            vaccinoAdapter.SetInformazioniAggiuntiveVaccino(v.Vaccino.IdPazienteMw.IdStr, v.Vaccino.Id, v.Vaccino.SitoInoculo, v.Vaccino.ViaDiSomministrazione, v.Vaccino.CampagnaVaccinale.GetValueOrDefault()?"1":"0", v.Vaccino.PercorsoVaccinale.GetValueOrDefault()?"1":"0", "", motivo, v.Vaccino.CodicePip, v.Vaccino.CodiceIstatLuogoVaccinazione, v.Vaccino.CodiceDistrettoLuogoVaccinazione, v.Vaccino.Oscurato.GetValueOrDefault());
                        }
                        catch (Exception) { }
                    }
                    mainFrm.dgvExtractedData.Refresh();
                }
            }
            // The patient is resolved by GetIdPazientePerMillewin, which fills in a missing
            // patient from the fiscal code first.
            if (mainFrm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "cognome nome")
            {
                string idPaziente = GetIdPazientePerMillewin();
                mainFrm.ApriPazienteInMillewin(millewin, idPaziente, "13");
            }
        }

        /// <summary>
        /// After confirmation, restricts extraction to the selected row's patient and re-runs it.
        /// Both idPatient and the form's single-patient radio button are set before extracting.
        /// </summary>
        private void FiltraPaziente()
        {
            int rigaSelezionata = mainFrm.dgvExtractedData.SelectedCells[0].RowIndex;
            ImmunizationView v = (ImmunizationView)mainFrm.dgvExtractedData.Rows[rigaSelezionata].DataBoundItem;
            // Called for its side effect: it fills v.Paziente, which the prompt below reads. The
            // returned id is not needed.
            GetIdPazientePerMillewin();
            if (TopMostMessageBox.Show("Filtrare la lista sull'assistito " + v.Paziente.Cognome + " " + v.Paziente.Nome + "?", "Filtro", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                mainFrm.idPatient = v.Paziente.IdMw;
                mainFrm.radioButton2.Checked = true;
                mainFrm.radioButton2.Text = v.Paziente.Cognome + " " + v.Paziente.Nome;

                mainFrm.btnEstrai_Click(null, null);
            }
        }

        /// <summary>
        /// Returns a (code, label) pair for the vaccination's route, used in the detail popup.
        /// "NASINHL" and "ALTRO" share one entry.
        /// </summary>
        private static Tuple<string, string> GetViaDiSomministrazione(Vaccino vaccino)
        {
            switch (vaccino.ViaDiSomministrazione)
            {
                case "IM":
                    return new Tuple<string, string>("01", "Intramuscolare");
                case "ID":
                    return new Tuple<string, string>("02", "Intradermica");
                case "SQ":
                    return new Tuple<string, string>("03", "Sottocutanea");
                case "PO":
                    return new Tuple<string, string>("04", "Orale");
                case "NASINHL":
                case "ALTRO":
                    return new Tuple<string, string>("05", "Altra via");
                // An unknown or empty route is shown as intramuscular.
                default:
                    return new Tuple<string, string>("01", "Intramuscolare");
            }
        }

        /// <summary>
        /// Returns a (code, label) pair for the injection site, used in the detail popup.
        /// </summary>
        private static Tuple<string, string> GetInoculo(Vaccino vaccino)
        {
            switch (vaccino.SitoInoculo)
            {
                case "LD":
                    return new Tuple<string, string>("01", "deltoide sinistro");
                case "RD":
                    return new Tuple<string, string>("02", "deltoide destro");
                case "LT":
                    return new Tuple<string, string>("03", "quadricipite della coscia sinistra");
                case "RT":
                    return new Tuple<string, string>("04", "quadricipite della coscia destra");
                case "LG":
                    return new Tuple<string, string>("05", "gluteo sinistro");
                case "RG":
                    return new Tuple<string, string>("06", "gluteo destro");
                case "ALTRO":
                    return new Tuple<string, string>("07", "deltoide sinistro");
                // With no recognised site, three vaccine codes get a fixed deltoid; any other code
                // returns an empty pair.
                default:
                    if (vaccino.CodiceVaccino == "ai")
                    {
                        return new Tuple<string, string>("02", "deltoide destro");
                    }
                    if (vaccino.CodiceVaccino == "ap")
                    {
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    }
                    if (vaccino.CodiceVaccino == "az")
                    {
                        return new Tuple<string, string>("01", "deltoide sinistro");
                    }
                    return new Tuple<string, string>("", "");
            }
        }

        /// <summary>
        /// This extractor always works on a single patient.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }

        /// <summary>
        /// Runs after a send. When no default site is set and some row's error mentions
        /// "CodiceSitoInoculazione", it asks the user for a site and sends again with that default.
        /// All exceptions are swallowed.
        /// </summary>
        public void PostSend(bool errors)
        {
            try
            {
                if (list != null && list.Count > 0 && string.IsNullOrEmpty(defaultSitoDiInoculo))
                {
                    // Only when no default site exists yet and some row failed on the site field
                    // is the user asked for one. A choice triggers a new send; cancelling leaves
                    // things as they are. Rows to delete carry no error text (null).
                    if (list.FindAll(v => v.Errore?.Contains("CodiceSitoInoculazione") == true).Count > 0)
                    {
                        mainFrm.BringToFront();
                        mainFrm.Activate();
                        Application.DoEvents();
                        frmInoculo frm = new frmInoculo();
                        frm.StartPosition = FormStartPosition.CenterParent;
                        frm.ShowDialog();
                        if (!string.IsNullOrEmpty(frm.sitoInoculo))
                        {
                            // The chosen code is mapped through SitoDiInoculoMw, and an unknown
                            // key throws into the outer catch. Once the default is set, the check
                            // above stops asking again, and the new send fills empty sites with
                            // it.
                            defaultSitoDiInoculo = SitoDiInoculoMw[frm.sitoInoculo];
                            mainFrm.btnOk_Click(null, null);
                        }
                    }
                }
            }
            catch (Exception) {}            
        }
    }
}
