/*
 * Shows the send status of patient summary queue entries in the extractor form's grid, for a date
 * range and a set of status checkboxes. Init must run first: it stores the form and user, binds
 * and styles the grid and connects to Millewin. SetGUI then builds the columns, date pickers and
 * the status filter panel, and hooks the form so the first extraction runs when it is shown.
 * ExtractAndShowData loads queue rows, ShowData turns each row's XML payload into
 * PatientSummaryView items in the shared list, and GetFilteredList keeps those whose status text
 * matches a checked box. Send, PostSend and Stampa do no work here.
 */
using DAO.Millewin;
using MilleExtractor.Utils;
using Millennium.Millewin.Contract;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MilleExtractor
{
    class MilleFSE_SATPS : IExtractor
    {

        #region Costanti Colonne

        /// <summary>
        /// These names are passed to AddColumn and compared again in dgv_CellFormatting and
        /// GridCellClick, so a column's name and these constants must stay in step.
        /// </summary>
        private const string COL_DATA = "Data";
        private const string COL_NAME = "Cognome Nome";
        private const string COL_FISCAL_CODE = "Codice Fiscale";
        private const string COL_VISIBILITY = "Visibilità";
        private const string COL_STATUS = "Stato";
        private const string COL_ID = "Id";
        private const string COL_ERROR = "Errore";
        /// <summary>
        /// Text shown in the date column when the bound value is null or DBNull.
        /// </summary>
        private const string VALUE_FOR_EMPTY_DATE = "n.d.";

        #endregion

        private frmExtractor mainForm;
        private Beans.IUser practitioner;
        /// <summary>
        /// Replaced by a new instance on every extraction.
        /// </summary>
        private MilleExtractor.DataExtractors.IMillewinExtractor dataExtractor;

        /// <summary>
        /// Inizializza l'estrattore
        /// </summary>
        /// <param name="practitionerUser"></param>
        /// <param name="mainForm"></param>
        public void Init(Beans.IUser practitionerUser, frmExtractor mainForm)
        {
            this.mainForm = mainForm;
            this.practitioner = practitionerUser;
            // The grid reads from the form's binding source, which ExtractAndShowData refills
            // after each extraction.
            mainForm.dgvExtractedData.DataSource = mainForm.source;
            mainForm.dgvExtractedData.CellFormatting += dgv_CellFormatting;
            // The connection opened here is reused by GridCellClick and closed in
            // MainFrm_FormClosed.
            millewin.Connetti("MilleExtractor", string.Empty, practitionerUser.Username, practitionerUser.Password, null);
        }

        /// <summary>
        /// Imposta la gui per l'estrazione
        /// </summary>
        public void SetGUI()
        {
            mainForm.AddColumn("DataIns", COL_DATA, 120);
            mainForm.AddColumn("Nome", COL_NAME, 240);
            mainForm.AddColumn("CodiceFiscale", COL_FISCAL_CODE, 120);
            mainForm.AddColumn("Visibility", COL_VISIBILITY, 120);
            mainForm.AddColumn(COL_ID, COL_ID, 500);
            mainForm.AddColumn(COL_STATUS, COL_STATUS, 250);
            mainForm.AddColumn(COL_ERROR, COL_ERROR, 500);

            mainForm.dpDataDa.Visible = true;
            mainForm.dpDataA.Visible = true;
            mainForm.lblDataDa.Visible = true;
            mainForm.lblDataA.Visible = true;

            // The default range runs from one month ago up to now.
            mainForm.dpDataDa.Value = DateTime.Now.AddMonths(-1);
            mainForm.dpDataA.Value = DateTime.Now;

            mainForm.pnlVaccini.Visible = false;
            mainForm.Text = "Stato Invii Patient Summary";

            mainForm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            mainForm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;

            mainForm.btnSend.Visible = false;
            mainForm.btnStampa.Visible = false;
            mainForm.chkEstrai.Visible = false;

            // Showing the form starts the first extraction without a click.
            mainForm.Shown += MainFrm_Shown;
            mainForm.FormClosed += MainFrm_FormClosed;

            // GetFilteredList finds this panel by its Name, so renaming it turns filtering off and
            // shows every row.
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Name = "flpStatoInvio",
                Location = new Point(4, 60),
                AutoSize = true,
                Height = 22,
                WrapContents = false,
                Visible = true
            };
            flow.Controls.Add(new Label
            {
                Text = "Stato invio",
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                AutoSize = true,
                Margin = new Padding(2, 4, 0, 0)
            });

            ((DownloadStatus[])Enum.GetValues(typeof(DownloadStatus))).Cast<DownloadStatus>().Select(v => new CheckBox
            {
                Text = v.ToString().Replace("_", " "),
                AutoSize = true,
                Margin = new Padding(12, 4, 0, 0),
                Checked = true
            }).ToList().ForEach(chk =>
            {
                chk.CheckedChanged += (s, ev) => mainForm.btnEstrai_Click(null, null); // Ricarica la data grid quando cambia il filtro
                // Each box's text is an enum name with spaces for underscores, e.g. INVIO_FALLITO
                // becomes "INVIO FALLITO". That is the same Stato text ShowData builds, so
                // GetFilteredList can compare plain strings.
                flow.Controls.Add(chk);
            });

            mainForm.groupBox2.Controls.Add(flow);
            // Places the panel above any controls in groupBox2 that overlap it.
            flow.BringToFront();
        }

        private void MainFrm_Shown(object sender, EventArgs e)
        {
            mainForm.btnEstrai_Click(null, null);
        }

        /// <summary>
        /// Estrae i dati nell'intervallo di tempo specifico
        /// </summary>
        /// <param name="dpDataDa">inizio intervallo</param>
        /// <param name="dpDataA">fine intervallo</param>
        /// <param name="showMessage">mostra un messaggio nel caso di errore nell'esecuzione</param>
        public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
        {
            // With no start date there is in effect no lower bound.
            var dataDa = dpDataDa?.Date ?? new DateTime(1900, 1, 1);
            // Moves the end to the last tick of its day, so a given end date D becomes D
            // 23:59:59.9999999 and entries from all of that day are included.
            var dataA = (dpDataA?.Date ?? DateTime.Today).AddDays(1).AddTicks(-1);

            // Limits this view to queue entries of a single project name.
            dataExtractor = new DataExtractors.QueueConsumerExtractor
            {
                ExtraClauses = @"AND q_project_name='SARDEGNA_PS_2.0' "
            };

            dataExtractor.LoadData(this.mainForm.idPatient, this.practitioner, dataDa, dataA);
            // Clears the shared list before refilling it. Each checkbox toggle reruns extraction,
            // so without this rows would be duplicated.
            list.Clear();
            ShowData(dataExtractor);

            var filteredList = GetFilteredList();

            // Mostra la lista filtrata tramite la data grid
            mainForm.source.DataSource = null;
            // The table holds only the filtered rows.
            mainForm.source.DataSource = filteredList.ToDataTable();
            mainForm.source.ResetBindings(false);
            // The total counts all parsed rows, not only those visible after filtering.
            mainForm.lblTotali.Text = $"Totale Patient Summary: {list.Count()}";
            mainForm.btnStampa.Enabled = list.Count > 0;
        }

        /// <summary>
        /// Mostra i dati dell'estrazione
        /// </summary>
        private void ShowData(DataExtractors.IMillewinExtractor extractor)
        {
            // Maps queue status codes to enum names. A code not in the map is shown raw, matches
            // no checkbox and is therefore hidden whenever the filter panel exists.
            var status = new Dictionary<string, string>
            {
                { "S", DownloadStatus.INVIO_EFFETTUATO.ToString() },
                { "N", DownloadStatus.IN_ATTESA_DI_INVIO.ToString() },
                { "E", DownloadStatus.DISSERVIZIO_DI_RETE_TEMPORANEO.ToString() },
                { "W", DownloadStatus.INVIO_FALLITO.ToString() }
            };

            foreach (var item in extractor.GetData())
            {
                // Only lists of queue rows are read; other items from the extractor are ignored.
                if (item is List<Beans.QueueCRow> listQueueCRow)
                {
                    if (listQueueCRow != null)
                    {
                        foreach (var queueCRow in listQueueCRow)
                        {
                            Beans.IPaziente paziente = null;

                            try
                            {
                                // Collects every parameter element as name to value. A duplicate
                                // name, a missing IdAssistitoMw key or a null patient throws, and
                                // the catch below drops that row without notice.
                                var dict = System.Xml.Linq.XDocument.Parse(queueCRow.Q_data_send).Descendants("parameter").ToDictionary(x => (string)x.Attribute("name"), x => x.Value);
                                paziente = mainForm.patientAdapter.GetPatientFromId(dict["IdAssistitoMw"].esa2string());

                                // Visibility and Id become empty when their parameters are
                                // missing. Stato uses spaces for underscores, so code "W" is shown
                                // as "INVIO FALLITO".
                                var item_ = new PatientSummaryView
                                {
                                    Nome = paziente.Cognome + " " + paziente.Nome,
                                    CodiceFiscale = paziente.CodiceFiscale,
                                    DataIns = queueCRow.Date_ins.ToString("yyyy/MM/dd"),
                                    Visibility = dict.TryGetValue("Visibility", out var visibility) ? visibility : string.Empty,
                                    Stato = status.ContainsKey(queueCRow.Q_status) ? status[queueCRow.Q_status].Replace("_", " ") : queueCRow.Q_status,
                                    Id = dict.TryGetValue("CdaUniqueId", out var id) ? id : string.Empty,
                                    Errore = queueCRow.Q_response,
                                };

                                // Only rows that get through parsing and patient lookup are added.
                                list.Add(item_);
                            }
                            catch (Exception)
                            {
                                // Do nothing
                            }

                        }
                    }

                }


            }
        }

        /// <summary>
        /// Returns the shared list itself when the panel is missing. If every box is unchecked, it
        /// returns an empty list.
        /// </summary>
        private List<PatientSummaryView> GetFilteredList()
        {
            // Recupera le checkbox del filtro per stato
            var flow = mainForm.groupBox2.Controls.OfType<FlowLayoutPanel>().FirstOrDefault(flp => flp.Name == "flpStatoInvio");
            if (flow != null)
            {
                var statiSelezionati = flow.Controls.OfType<CheckBox>().Where(cb => cb.Checked).Select(cb => cb.Text).ToList();
                return list.Where(item => statiSelezionati.Contains(item.Stato)).ToList();
            }

            return list;
        }

        #region Events
        private void MainFrm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closes the connection opened in Init.
            millewin?.Disconnetti();
        }

        /// <summary>
        /// Apre la cartella del paziente selezionato
        /// </summary>
        /// <param name="columnIndex"></param>
        public void GridCellClick(int columnIndex)
        {
            // Compares names without regard to case; only a click on the name column opens a
            // patient.
            if (mainForm.dgvExtractedData.Columns[columnIndex].Name.ToLower() == COL_NAME.ToLower())
            {
                // Takes the fiscal code from the row of the grid's current cell.
                var codiceFiscale = (string)mainForm.dgvExtractedData.Rows[mainForm.dgvExtractedData.CurrentCell.RowIndex].Cells[COL_FISCAL_CODE].Value;
                mainForm.ApriPazienteInMillewinByCf(millewin, codiceFiscale, null);
            }
        }

        private void dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Rejects header and out-of-range row indexes before the column checks run.
            if (e.RowIndex < 0 || e.RowIndex >= mainForm.dgvExtractedData.Rows.Count)
            {
                return; // Evita il crash per righe non valide
            }
            else
            {
                if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == COL_DATA)
                {
                    if (e.Value == null || e.Value == DBNull.Value)
                    {
                        e.Value = VALUE_FOR_EMPTY_DATE;
                        // Marks the value as final so the grid does not format the placeholder any
                        // further.
                        e.FormattingApplied = true;
                    }
                }
                else if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == COL_NAME)
                {
                    // Styles patient names as links, matching the click handling in GridCellClick.
                    e.CellStyle.ForeColor = System.Drawing.Color.Blue;
                    e.CellStyle.Font = new System.Drawing.Font(e.CellStyle.Font, System.Drawing.FontStyle.Underline);
                }
                else if (mainForm.dgvExtractedData.Columns[e.ColumnIndex].Name == COL_STATUS)
                {
                    // Reverses ShowData's spacing, so "INVIO FALLITO" becomes "INVIO_FALLITO" and
                    // can be compared with the enum names. Raw unknown codes get no color.
                    var val = (e.Value?.ToString() ?? string.Empty).ToUpper().Replace(" ", "_");

                    System.Drawing.Color? backColor = null;

                    if (val.Equals(DownloadStatus.INVIO_EFFETTUATO.ToString()))
                    {
                        backColor = System.Drawing.Color.PaleGreen;
                    }
                    else if (val.Equals(DownloadStatus.IN_ATTESA_DI_INVIO.ToString()))
                    {
                        backColor = System.Drawing.Color.LightYellow;
                    }
                    else if (val.Equals(DownloadStatus.DISSERVIZIO_DI_RETE_TEMPORANEO.ToString()))
                    {
                        // A temporary network outage gets the same yellow as a pending send.
                        backColor = System.Drawing.Color.LightYellow;
                    }
                    else if (val.Equals(DownloadStatus.INVIO_FALLITO.ToString()))
                    {
                        backColor = System.Drawing.Color.LightSalmon;
                    }

                    if (backColor != null)
                    {
                        e.CellStyle.BackColor = (System.Drawing.Color)backColor;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Lo stato degli invii si consulta soltanto: non c'è nulla da inviare né da stampare
        /// (i pulsanti sono nascosti in SetGUI).
        /// </summary>
        public bool Send()
        {
            return false;
        }

        /// <summary>
        /// Has nothing to do, because Send never sends.
        /// </summary>
        public void PostSend(bool errors)
        {
        }

        public string Stampa(out string htmlPage)
        {
            // Printing produces neither a page nor a message for this view.
            htmlPage = string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Tutti i pazienti del medico, oppure un solo paziente scelto con la ricerca.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.SingleAndAll;
        }

        /// <summary>
        /// Created with the object, so Init can connect right away.
        /// </summary>
        private IMillewin millewin = new Millewin();
        /// <summary>
        /// Holds every parsed row of the last extraction before filtering; the total label and
        /// GetFilteredList read it.
        /// </summary>
        private List<PatientSummaryView> list = new List<PatientSummaryView>();
    }
}
