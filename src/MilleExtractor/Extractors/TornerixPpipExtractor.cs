/*
 * Extracts PPIP service records for one patient over a date range, shows them in the host form's
 * grid, and posts the rows marked to send as one JSON request to a remote REST service. Init
 * connects the _millewin client and checks the user's access. SetGUI builds the grid and the
 * default month. ExtractAndShowData fills _rows through LoadRows. Send calls BuildRequest,
 * GetAccessToken and SendRequest in that order, then writes one outcome comment back to every row
 * in _sentRows through PpipPrescrAdapter. Stampa renders _rows as a printable page, and
 * GridCellClick opens a row's patient in the connected client.
 */
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor.Plugin.Tornerix.StruttureDati;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;

namespace MilleExtractor.Extractors
{
    /// <summary>
    /// Implements IExtractor. Init needs the _millewin client created by the constructor, and
    /// SetGUI needs the form stored by Init, so construction, Init and SetGUI must run in that
    /// order before extraction, sending or printing.
    /// </summary>
    internal class TornerixPpipExtractor : IExtractor
    {
        /// <summary>
        /// Host form stored by Init; every grid, date picker, label and button this class touches
        /// belongs to it.
        /// </summary>
        private frmExtractor _form;
        /// <summary>
        /// Replaced on each extraction and used only as the source that LoadRows reads.
        /// </summary>
        private Rnfh87cJEHkHEK8AMwS.t2gHHNc8fuPJlcSy6rN _retriever;
        private Beans.IUser _user;
        /// <summary>
        /// Rows shown in the grid through _form.source. LoadRows clears and refills this list, and
        /// ExtractAndShowData then replaces it with a sorted copy.
        /// </summary>
        private List<h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK> _rows;
        private log4net.ILog _log;
        /// <summary>
        /// Rows that passed validation in the last BuildRequest call; Send updates the stored
        /// comment of exactly these rows.
        /// </summary>
        private List<h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK> _sentRows;
        private Millennium.Millewin.Contract.IMillewin _millewin;
        /// <summary>
        /// Month picked by SetGUI for the default period; ConfirmPeriod compares the chosen range
        /// against it.
        /// </summary>
        private int _month;
        /// <summary>
        /// Connects _millewin with the user's username and password, then throws unless two things
        /// hold: the active project list for the user's fiscal code contains the required code, and
        /// the contract is not BASE. The casts to Beans.IPdsUser throw InvalidCastException if user
        /// is another kind of IUser.
        /// </summary>
        public void Init(Beans.IUser user, frmExtractor form)
        {
            _user = user;
            _form = form;
            _millewin.Connetti(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1043390187)) ^ -1043393731), string.Empty, ((Beans.IPdsUser)user).Username, ((Beans.IPdsUser)user).Password, null);
            if (!_millewin.GetListaProgettiAttivi(((Beans.IPdsUser)user).CodiceFiscale).Contains(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-332906270 - 169563044) ^ -502481916)) || user.Contratto.Equals(Eu.Teltaza.MilleCommons.Beans.TipoContratto.BASE))
            {
                throw new Exception(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1554381865)) ^ -1554361665));
            }
        }
        /// <summary>
        /// Finalizer that disconnects _millewin when the object is collected; it runs on the
        /// finalizer thread, not the UI thread.
        /// </summary>
        ~TornerixPpipExtractor()
        {
            _millewin.Disconnetti();
        }
        /// <summary>
        /// Subscribed by SetGUI, so it only fires for forms that went through SetGUI.
        /// </summary>
        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (_millewin != null)
            {
                _millewin.Disconnetti();
            }
        }
        public void SetGUI()
        {
            // Nine columns are added in order, the first as a link column and the rest as text
            // columns. Each DataPropertyName must match a property of the row type, or the binding
            // through _form.source leaves that cell empty. GridCellClick matches clicked columns
            // by Name, so renaming a column changes which clicks open a patient.
            System.Windows.Forms.DataGridViewColumn column = new System.Windows.Forms.DataGridViewLinkColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-1093559248 ^ 1093554477);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1254193921 ^ 1254187297);
            column.Width = 160;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(532287618 ^ 532300126);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1044571062)) ^ -1044558404);
            column.Width = 70;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1619992779 ^ 1620013785);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1330676502 ^ -1330696456);
            column.Width = 70;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1916903728 ^ 1916900318);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-816327910 ^ -816330420);
            column.Width = 120;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(1447851081 + -849585150) ^ 598245995);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(555888181 ^ 555908107);
            column.Width = 70;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(582221394 >> 5 ^ 18206124);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1402093563 ^ 1402105215);
            column.Width = 70;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1102524498 ^ 1102537470);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1448985912 << 5 ^ -877070932);
            column.Width = 250;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-160732181 - 372836951) ^ -533580974);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-649559067 ^ -649539293);
            column.Width = 70;
            column.Visible = true;
            _form.dgvExtractedData.Columns.Add(column);
            column = new System.Windows.Forms.DataGridViewTextBoxColumn();
            column.DataPropertyName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1554381865)) ^ -1554370431);
            column.Name = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1270543659 ^ 1270523897);
            column.Width = 500;
            _form.dgvExtractedData.Columns.Add(column);
            // Default period: before day 5 it is the whole previous month; otherwise it is the
            // whole current month. On day 3 of month 1, AddMonths(-1) gives month 12 of the
            // previous year, so _month and year roll back together. On day 20 of month 2 in a leap
            // year, the range runs from day 1 to day 29 of month 2.
            int year;
            DateTime dateTime = DateTime.Now;
            year = dateTime.Year;
            dateTime = DateTime.Now;
            if (dateTime.Day < 5)
            {
                dateTime = DateTime.Now;
                dateTime = dateTime.AddMonths(-1);
                _month = dateTime.Month;
                dateTime = DateTime.Now;
                dateTime = dateTime.AddMonths(-1);
                year = dateTime.Year;
            }
            else
            {
                dateTime = DateTime.Now;
                _month = dateTime.Month;
                dateTime = DateTime.Now;
                year = dateTime.Year;
            }
            // DaysInMonth gives the last day, so the default range always covers one full month,
            // which is exactly the shape ConfirmPeriod accepts without asking.
            _form.dpDataDa.Value = new DateTime(year, _month, 1);
            _form.dpDataA.Value = new DateTime(year, _month, DateTime.DaysInMonth(year, _month));
            // Hides and unchecks controls of the shared form that this extractor never reads.
            _form.chkOnlyOnline.Visible = false;
            _form.lblVaccino.Visible = false;
            _form.Text = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(158713343 >> 2 ^ 39658109);
            _form.chkZoster.Checked = false;
            _form.chkCovid.Checked = false;
            _form.chkZoster.Visible = false;
            _form.chkCovid.Visible = false;
            _form.chkInfluenza.Visible = false;
            _form.chkPneumo.Visible = false;
            _form.flowLayoutPanel1.Visible = false;
            // Cell wrapping plus automatic row height lets long detail text spread over several
            // lines instead of being cut off.
            _form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            _form.dgvExtractedData.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            _form.msgError = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1044571062)) ^ -1044578236);
            // Each call to SetGUI adds one more FormClosed handler.
            _form.FormClosed += OnFormClosed;
            _form.lblTotali.Text = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-134508567 << 6 ^ -18634406);
            _form.WindowState = System.Windows.Forms.FormWindowState.Normal;
        }
        /// <summary>
        /// from and to must both have values, because .Value on a null one throws
        /// InvalidOperationException. Only the date parts are kept, so any time of day on the
        /// pickers does not narrow the range. The method returns without touching the grid when the
        /// user declines the confirmation.
        /// </summary>
        public void ExtractAndShowData(DateTime? from, DateTime? to, bool askConfirmation = true)
        {
            DateTime dateFrom = new DateTime(from.Value.Year, from.Value.Month, from.Value.Day);
            DateTime dateTo = new DateTime(to.Value.Year, to.Value.Month, to.Value.Day);
            if (askConfirmation)
            {
                string message = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-614005099 + -503391398) ^ -1117408595) + Environment.NewLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-41584007 ^ -41603573);
                if (!ConfirmPeriod(dateFrom, dateTo, message))
                {
                    return;
                }
            }
            // A fresh retriever is created for each call and loads data for the single patient in
            // _form.idPatient, which matches GetRetrieveType.
            _retriever = new Rnfh87cJEHkHEK8AMwS.t2gHHNc8fuPJlcSy6rN();
            _retriever.LoadData(_form.idPatient, _user, dateFrom, dateTo);
            LoadRows(_retriever);
            // Sort keys: the value of wBDlvs9lFD() descending, then DaInviare descending, then
            // Nome ascending. Because false sorts before true, descending puts rows still to send
            // first. ToList builds a new list, so _rows no longer refers to the instance LoadRows
            // filled.
            _rows = Enumerable.ToList(Enumerable.ThenBy(Enumerable.ThenByDescending(Enumerable.OrderByDescending(_rows, ord => ord.wBDlvs9lFD()), ord => ord.DaInviare), ord => ord.Nome));
            // Rebinding to the new list refreshes the grid. Send and print are enabled only when
            // there is at least one row.
            _form.source.DataSource = _rows;
            _form.btnSend.Enabled = _rows.Count > 0;
            _form.lblTotali.Text = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-125053895 ^ -125075327) + _rows.Count().ToString();
            _form.btnStampa.Enabled = _rows.Count > 0;
        }
        /// <summary>
        /// Returns true without asking when the range runs exactly from day 1 to the last day of
        /// month _month. Any other range shows a Yes/No box, and only No returns false. For
        /// example, with _month 5, day 1 to day 31 of month 5 passes silently, while day 2 to day
        /// 31 asks.
        /// </summary>
        private bool ConfirmPeriod(DateTime from, DateTime to, string message)
        {
            bool notCurrentMonth = from.Day != 1 || to.Day != DateTime.DaysInMonth(to.Year, to.Month);
            if (!notCurrentMonth)
            {
                // Reached only for full-month ranges. A full month other than _month, or a range
                // spanning several months such as day 1 of month 4 to day 31 of month 5, still
                // asks.
                notCurrentMonth = from.Month != _month || to.Month != _month;
            }
            if (notCurrentMonth && Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(message, VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(31241218 ^ 31254272), System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears the bound source and _rows before refilling, so rows from a previous extraction
        /// never mix with new ones. Only items from GetData that are a List&lt;Beans.PPIP&gt; are
        /// read; items of any other kind are skipped.
        /// </summary>
        private void LoadRows(X0vVjjcNYCTqKDp0rgK.IMillewinExtractor retriever)
        {
            _form.source.Clear();
            // ResumeBinding lets the source raise list change events again, so the grid reflects
            // the refill once it is attached.
            _form.source.ResumeBinding();
            _rows.Clear();
            _form.dgvExtractedData.DataSource = _form.source;
            foreach (object item in retriever.GetData())
            {
                if (!(item is List<Beans.PPIP>))
                {
                    continue;
                }
                List<Beans.PPIP> list = (List<Beans.PPIP>)item;
                if (list == null)
                {
                    continue;
                }
                foreach (Beans.PPIP ppip in list)
                {
                    // An exception while reading the patient or formatting a field drops only that
                    // entry, and the remaining entries still load.
                    Beans.IPaziente patient = null;
                    try
                    {
                        // The patient is looked up by the visit's patient id. The PPIP is cast to
                        // Beans.Visita to read its visit fields.
                        patient = _form.GetPatientAdapter().GetPatientFromId(((Beans.Visita)ppip).IdPaziente.IdStr);
                        h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK row = new h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK
                        {
                            Nome = ((Beans.Interface.IPazienteBase)patient).Cognome + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1848059706 ^ -1848063682) + ((Beans.Interface.IPazienteBase)patient).Nome
                        };
                        // A missing birth date leaves DataNascita null instead of formatting a
                        // default date.
                        DateTime? dataNascita = ((Beans.Interface.IPazienteBase)patient).DataNascita;
                        string birthDate;
                        if (!dataNascita.HasValue)
                        {
                            birthDate = null;
                        }
                        else
                        {
                            birthDate = dataNascita.GetValueOrDefault().ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-125053895 ^ -125075235));
                        }
                        row.DataNascita = birthDate;
                        row.Sesso = ((Beans.Interface.IPazienteBase)patient).Sesso.ToString();
                        row.CodiceFiscale = ((Beans.Interface.IPazienteBase)patient).CodiceFiscale;
                        row.ComuneNascita = ((Beans.Interface.IPazienteBase)patient).ComuneNascita;
                        row.DataEffettuazione = ((Beans.Visita)ppip).DataEffettuazione.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1040612295 ^ -1040592675));
                        row.Prestazione = ppip.Descrizione;
                        row.Nota = ((Beans.Visita)ppip).Nota;
                        row.Dettaglio = ppip.Stato;
                        // Keeps the source PPIP on the row. Send and BuildRequest read it back
                        // through GetPPIP to get the ids needed to write the comment.
                        row.InserisciPPIP(ppip);
                        row.Paziente = patient;
                        // Every loaded row starts marked to send, and BuildRequest selects rows by
                        // this flag.
                        row.DaInviare = true;
                        _rows.Add(row);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the send failed or any row was rejected, and also when the user
        /// declines the period confirmation. It returns false only when the request was built and
        /// sent and the comments were written without error. The flow runs BuildRequest, then
        /// GetAccessToken, then SendRequest, and ends with one shared comment written to each sent
        /// row.
        /// </summary>
        public bool Send()
        {
            _form.msgError = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1717758271 - -1522377448) ^ -195385945);
            DateTime dateFrom = new DateTime(_form.dpDataDa.Value.Year, _form.dpDataDa.Value.Month, _form.dpDataDa.Value.Day);
            DateTime dateTo = new DateTime(_form.dpDataA.Value.Year, _form.dpDataA.Value.Month, _form.dpDataA.Value.Day);
            string message = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1586959100 ^ -1586972168) + Environment.NewLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-2073468657 ^ -2073479199);
            if (!ConfirmPeriod(dateFrom, dateTo, message))
            {
                // Clears the message set above so the caller shows no error after a cancel.
                _form.msgError = string.Empty;
                return true;
            }
            bool hasErrors;
            // Starts as failed and turns false only after SendRequest returns, so a null request
            // also counts as failed.
            bool failed = true;
            TornerixServiceMapper.RequestPPIP requestPPIP = BuildRequest(out hasErrors);
            string comment = string.Empty;
            try
            {
                if (requestPPIP != null)
                {
                    // A new token is fetched for every send. GetAccessToken and SendRequest both
                    // rethrow, so their errors land in the catch below.
                    string accessToken = GetAccessToken();
                    SendRequest(accessToken, requestPPIP);
                    failed = false;
                    // On success, the comment is a timestamp plus a fixed suffix.
                    comment = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(158713343 >> 2 ^ 39659105)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-134508567 << 6 ^ -18633468);
                }
            }
            catch (Exception ex)
            {
                _log.Error(this, ex);
                // On failure, the comment starts as the exception message; it is saved to a file
                // below and then replaced.
                comment = ex.Message;
                failed = true;
            }
            try
            {
                // When no row reached the request, nothing more is written back here; BuildRequest
                // already stored comments for the rows it rejected.
                if (_sentRows.Count <= 0)
                {
                    return failed | hasErrors;
                }
                if (failed)
                {
                    Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1062302173 ^ 1753761605 ^ -1473864138));
                    // The default path sits under the application base directory with the current
                    // time in the file name; it is kept when the folder dialog is cancelled.
                    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1044571062)) ^ -1044560790), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1877171617 + 1336390323) ^ -540799650) + DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(31241218 ^ 31255652)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-933853092 << 4 ^ -2056725178));
                    using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            path = Path.Combine(folderBrowserDialog.SelectedPath, VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(265263444 ^ 265273624) + DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-1109419333 ^ 1109409058)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(705281486 + -1773131293) ^ -1067860169));
                        }
                    }
                    // WriteAllText overwrites an existing file and throws if the folder does not
                    // exist. That exception is caught below and marks the send failed.
                    File.WriteAllText(path, comment);
                    // The stored comment then becomes a timestamped line that points at the saved
                    // file, so each record keeps the path rather than the full error text.
                    comment = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(957079957 ^ 450182304 ^ 601786923)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(944162968 ^ 944148490) + path;
                    if (Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1637366700 ^ 1637376774), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1913366868 ^ 1913387606), System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                    {
                        // UseShellExecute opens the file with the application associated with its
                        // type.
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    }
                }
                // Writes the same comment to every sent row, identified by the patient's IdMw and
                // the PPIP's Id; a new adapter is created for each row.
                foreach (h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK item in _sentRows)
                {
                    ((IPpipPrescrAdapter<Beans.PPIP>)new PpipPrescrAdapter(_form._connectionParams)).UpdateCommentoPPIP(((Beans.Interface.IPazienteBase)item.Paziente).IdMw, ((Beans.Visita)(Beans.PPIP)item.GetPPIP()).Id, comment);
                }
            }
            catch (Exception ex2)
            {
                _log.Error(this, ex2);
                failed = true;
            }
            // The bitwise OR evaluates both flags. A write-back failure sets failed even after a
            // successful send.
            return failed | hasErrors;
        }
        /// <summary>
        /// Returns a request holding every row marked DaInviare that passes validation. It returns
        /// null when no row passes or when the doctor's data is incomplete. hasErrors becomes true
        /// whenever the doctor's data or at least one row is rejected. Each rejected row gets a
        /// timestamped Dettaglio, which is also stored as its comment.
        /// </summary>
        private TornerixServiceMapper.RequestPPIP BuildRequest(out bool hasErrors)
        {
            Beans.IPaziente currentPatient = null;
            hasErrors = false;
            bool failed = false;
            TornerixServiceMapper.RequestPPIP result = null;
            // Cleared first so that _sentRows reflects only this call.
            _sentRows.Clear();
            try
            {
                string detail = string.Empty;
                try
                {
                    // The doctor's fiscal code and email go into the header, and if either is
                    // empty the whole batch is rejected.
                    if (string.IsNullOrEmpty(((Beans.IPdsUser)_user).CodiceFiscale))
                    {
                        throw new ArgumentNullException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1254193921 ^ 1254171161), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(582221394 >> 5 ^ 18204378));
                    }
                    if (string.IsNullOrEmpty(((Beans.IPdsUser)_user).Email))
                    {
                        throw new ArgumentNullException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1013324075 << 3 ^ 483356626), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-2010999392 ^ -2010985424));
                    }
                }
                catch (Exception ex)
                {
                    failed = true;
                    _log.Error(this, ex);
                    detail = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-1109419333 ^ 1109406298)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-675788972 + -1114610131) ^ -1790380975) + ex.Message;
                    // Every displayed row shows the error, not only the rows marked to send.
                    _rows.ForEach(x => x.Dettaglio = detail);
                }
                if (failed)
                {
                    // Only rows marked to send get the error stored as their comment.
                    foreach (h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK item in _rows.FindAll(l => l.DaInviare))
                    {
                        Beans.PPIP ppip = (Beans.PPIP)item.GetPPIP();
                        ((IPpipPrescrAdapter<Beans.PPIP>)new PpipPrescrAdapter(_form._connectionParams)).UpdateCommentoPPIP(((Beans.Visita)ppip).IdPaziente, ((Beans.Visita)ppip).Id, item.Dettaglio);
                    }
                    hasErrors = true;
                    return result;
                }
                // One header serves the whole batch. Patients are added below, each with its own
                // list of services.
                TornerixServiceMapper.RequestPPIP request = new TornerixServiceMapper.RequestPPIP
                {
                    Publ_Prestazioni = new TornerixServiceMapper.Publ_Prestazioni
                    {
                        Intestazione = new TornerixServiceMapper.Intestazione
                        {
                            id_destinatario = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-339515773 ^ -339525793),
                            data_compilazione = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(-1548981558)) ^ 1548977794)),
                            data_trasmissione = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1148013970 ^ -1148018214)),
                            medico_inviante = new TornerixServiceMapper.medico_inviante
                            {
                                nome = ((Beans.IPdsUser)_user).Nome,
                                cognome = ((Beans.IPdsUser)_user).Cognome,
                                codice_fiscale = ((Beans.IPdsUser)_user).CodiceFiscale,
                                email = ((Beans.IPdsUser)_user).Email,
                                id_anonimizzazione = ""
                            }
                        },
                        ListaPrestazioni = new TornerixServiceMapper.ListaPrestazioni
                        {
                            Paziente = new List<TornerixServiceMapper.Paziente>()
                        }
                    }
                };
                // failed is reset for each row, so one rejected row does not affect the next.
                foreach (h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK item2 in _rows.FindAll(l => l.DaInviare))
                {
                    failed = false;
                    Beans.PPIP ppip2 = (Beans.PPIP)item2.GetPPIP();
                    // The patient is looked up again only when the PPIP's patient id differs from
                    // the previous row's, so consecutive rows for the same patient share one
                    // lookup.
                    if (currentPatient == null || (currentPatient != null && !((Beans.Interface.IPazienteBase)currentPatient).IdMw.Equals(((Beans.Visita)ppip2).IdPaziente)))
                    {
                        currentPatient = _form.GetPatientAdapter().GetPatientFromId(((Beans.Visita)ppip2).IdPaziente.IdStr);
                    }
                    detail = string.Empty;
                    try
                    {
                        // Checks run in this order: fiscal code present, fiscal code exactly 16
                        // characters, service id present, service id at most 10 characters. A
                        // 15-character code or an 11-character service id is rejected. The message
                        // of the first failing check becomes the detail.
                        if (string.IsNullOrEmpty(((Beans.Interface.IPazienteBase)currentPatient).CodiceFiscale))
                        {
                            throw new ArgumentNullException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1619992779 ^ 1620015415), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1427853120 ^ -1427838260));
                        }
                        if (((Beans.Interface.IPazienteBase)currentPatient).CodiceFiscale.Length != 16)
                        {
                            throw new ArgumentOutOfRangeException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~986378845 ^ -986359816));
                        }
                        if (string.IsNullOrEmpty(((Beans.Visita)ppip2).IdPrestazioneOvisita))
                        {
                            throw new ArgumentNullException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-916451830 + -1547352295) ^ 1831145391), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1052460537 << 6 ^ 1362025318));
                        }
                        if (((Beans.Visita)ppip2).IdPrestazioneOvisita.Length > 10)
                        {
                            throw new ArgumentOutOfRangeException(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1649939283 + -1358388246) ^ 1286654491));
                        }
                    }
                    catch (Exception ex)
                    {
                        failed = true;
                        _log.Error(this, ex);
                        detail = DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(634428062 ^ 634441088)) + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1619992779 ^ 1620015387) + ex.Message;
                        item2.Dettaglio = detail;
                    }
                    // A rejected row has its comment stored right away and is left out of both the
                    // request and _sentRows.
                    if (failed)
                    {
                        ppip2 = (Beans.PPIP)item2.GetPPIP();
                        ((IPpipPrescrAdapter<Beans.PPIP>)new PpipPrescrAdapter(_form._connectionParams)).UpdateCommentoPPIP(((Beans.Interface.IPazienteBase)currentPatient).IdMw, ((Beans.Visita)ppip2).Id, item2.Dettaglio);
                        hasErrors = true;
                        continue;
                    }
                    // Services are grouped under one Paziente entry per fiscal code, so rows with
                    // the same code join the existing entry even when they are not adjacent.
                    TornerixServiceMapper.Paziente paziente = Enumerable.FirstOrDefault(request.Publ_Prestazioni.ListaPrestazioni.Paziente, pazi => pazi.id_paziente.codice_fiscale == ((Beans.Interface.IPazienteBase)currentPatient).CodiceFiscale);
                    if (paziente == null)
                    {
                        paziente = new TornerixServiceMapper.Paziente
                        {
                            id_paziente = new TornerixServiceMapper.id_paziente
                            {
                                nome = ((Beans.Interface.IPazienteBase)currentPatient).Nome,
                                cognome = ((Beans.Interface.IPazienteBase)currentPatient).Cognome,
                                codice_fiscale = ((Beans.Interface.IPazienteBase)currentPatient).CodiceFiscale,
                                id_anonimizzazione = ""
                            },
                            prestazioni_paziente = new List<TornerixServiceMapper.prestazioni_paziente>()
                        };
                        request.Publ_Prestazioni.ListaPrestazioni.Paziente.Add(paziente);
                    }
                    TornerixServiceMapper.prestazioni_paziente item3 = new TornerixServiceMapper.prestazioni_paziente
                    {
                        id_prestazione_mw = Eu.Teltaza.MilleCommons.Beans.Beans.GenericExtensionMethods.StringToHex(((Beans.Visita)ppip2).Id),
                        data_esecuzione = ((Beans.Visita)ppip2).DataEffettuazione.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-1711806695 ^ 1711803218)),
                        codice_mw_pip = ((Beans.Visita)ppip2).IdPrestazioneOvisita,
                        codice_mw_tipo_pip = ((Beans.Visita)ppip2).TipoContatto,
                        nome_prestazione = ppip2.Descrizione
                    };
                    paziente.prestazioni_paziente.Add(item3);
                    // This row object holds only the patient and the PPIP, the only two things
                    // Send reads from it.
                    h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK sentRow = new h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK
                    {
                        Paziente = currentPatient
                    };
                    sentRow.InserisciPPIP(ppip2);
                    _sentRows.Add(sentRow);
                }
                // A request is returned only when at least one row passed; otherwise Send receives
                // null.
                if (_sentRows.Count > 0)
                {
                    result = request;
                }
            }
            catch (Exception ex2)
            {
                // Errors from patient lookups or the comment adapter end here. result stays null,
                // and hasErrors keeps whatever was set before the error.
                _log.Error(this, ex2);
            }
            return result;
        }
        /// <summary>
        /// Posts credentials to the configured login URL and returns the token from the JSON reply.
        /// On any failure it shows a message box, logs the error and rethrows.
        /// </summary>
        private string GetAccessToken()
        {
            // Enables TLS 1.0, 1.1 and 1.2 for ServicePointManager connections across the whole
            // application domain.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            // A configured URL is used when present; an empty or missing one falls back to the
            // built-in default.
            string url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1216464215 ^ -1216465325), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1472340012 - -287472779) ^ -1184889175), "");
            if (string.IsNullOrEmpty(url))
            {
                url = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1747355471 ^ -1747377267);
            }
            string userName = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-263643923 << 4 ^ 76649734);
            string password = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(291892774 ^ 291878348);
            // Configured credentials are hex text that decodes to a user name and password
            // separated by '|'. RemoveEmptyEntries drops blanks, so 'a||b' gives two parts, while
            // 'a|' gives one part and keeps the defaults. Parts beyond the second are ignored.
            string credentials = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1775680393 >> 5 ^ 55490854), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-464065409 ^ -464080771), "");
            if (!string.IsNullOrEmpty(credentials))
            {
                credentials = Eu.Teltaza.MilleCommons.Beans.Beans.GenericExtensionMethods.HexToString(credentials);
                string[] array = credentials.Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (array.Length >= 2)
                {
                    userName = array[0];
                    password = array[1];
                }
            }
            RestClient client = new RestClient(url, null, null, null);
            RestRequest restRequest = new RestRequest
            {
                Method = Method.Post
            };
            restRequest.AddJsonBody(new i<string, string>(userName, password));
            // Execute reports HTTP errors in the response rather than throwing, so failures
            // surface only through the deserialization and status check below.
            RestResponse restResponse = client.Execute(restRequest);
            try
            {
                unchecked
                {
                    DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(url, VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-916451830 + -1547352295 ^ 1831143783), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1472340012 - -287472779 ^ -1184890871), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1619992779 ^ 1619996413), false);
                }
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.Content, VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1210258992 ^ -1210272364), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1479104804 >> 6 ^ 23132466), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(582221394 >> 5 ^ 18190788), false);
                TornerixServiceMapper.AccessToken accessToken = JsonConvert.DeserializeObject<TornerixServiceMapper.AccessToken>(restResponse.Content, jsonSerializerSettings);
                // A true status returns the token; otherwise the service's error message becomes
                // the exception text.
                if (accessToken.status)
                {
                    return accessToken.data.token;
                }
                throw new Exception(accessToken.err_status_message);
            }
            catch (Exception ex)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(496619625 ^ 496602341) + ex.Message);
                _log.Error(ex);
                throw ex;
            }
        }
        /// <summary>
        /// Posts the request as indented JSON, with the token in a header value built from a fixed
        /// prefix. Returns normally only when the reply's status is true.
        /// </summary>
        private void SendRequest(string accessToken, TornerixServiceMapper.RequestPPIP request)
        {
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            string url = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForRegion(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-332906270 - 169563044) ^ -502472252), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1106530499 ^ -1736058449 ^ -646851146), "");
            if (string.IsNullOrEmpty(url))
            {
                url = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1448985912 << 5 ^ -877069794);
            }
            RestClient client = new RestClient(url, null, null, null);
            RestRequest restRequest = new RestRequest
            {
                Method = Method.Post
            };
            // The indented text is the body that is sent; the log call below records a compact
            // serialization of the same object.
            string value = JsonConvert.SerializeObject(request, Formatting.Indented);
            restRequest.AddParameter(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~271352918 ^ -271357005), value, ParameterType.RequestBody, true);
            restRequest.AddHeader(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-745108635 ^ 745103800), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-464065409 ^ -464063825) + accessToken);
            RestResponse restResponse = client.Execute(restRequest);
            try
            {
                DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(JsonConvert.SerializeObject(request), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1402093563 ^ 1402102719), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-649559067 ^ -649535947), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-2078376980 ^ -2078378534), false);
                unchecked
                {
                    DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.Content, VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1936216455 - -400967590 ^ -1535268261), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1812879401 + 1154811229 ^ -658050844), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(634428062 ^ 634426536), false);
                }
                TornerixServiceMapper.Response response = JsonConvert.DeserializeObject<TornerixServiceMapper.Response>(restResponse.Content, jsonSerializerSettings);
                if (!response.status)
                {
                    // The message joins the error code with the description when one is present.
                    // Send stores this message as the content of the error file.
                    throw new Exception(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-263643923 << 4 ^ 76649260) + response.err_status_message.code + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1216464215 ^ -1216453461) + (string.IsNullOrEmpty(response.err_status_message.description) ? string.Empty : response.err_status_message.description));
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // Rethrown to Send, whose catch marks the send failed.
                throw ex;
            }
        }
        /// <summary>
        /// Builds a printable page from _rows into htmlPage and returns a timestamped string. It
        /// returns empty strings and an empty page when there are no rows or when any step throws.
        /// The finally block resets the wait cursor on every path.
        /// </summary>
        public string Stampa(out string htmlPage)
        {
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                htmlPage = string.Empty;
                // Printing uses all displayed rows, not only the rows marked to send.
                if (_rows.Count == 0)
                {
                    Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(496619625 ^ 496603625), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-332906270 - 169563044) ^ -502485886), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    htmlPage = string.Empty;
                    return "";
                }
                try
                {
                    string header = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1272793751 ^ 1272777541);
                    List<string> list = new List<string>();
                    string doctorLine = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-346588734 ^ -346603808) + ((Beans.IPdsUser)_user).Cognome + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1043390187)) ^ -1043386131) + ((Beans.IPdsUser)_user).Nome + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~271352918 ^ -271369213) + _form.dpDataDa.Value.ToShortDateString() + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1950616776 ^ -1950632752) + _form.dpDataA.Value.ToShortDateString() + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1812879401 + 1154811229) ^ -658052416) + DateTime.Now.ToShortDateString() + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1950616776 ^ -1950631132);
                    foreach (h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK item in _rows)
                    {
                        // Each row becomes one line built from its name, fiscal code, service and
                        // date, wrapped in fixed markup.
                        list.Add(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-(1554381865)) ^ -1554363393) + item.Nome + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-8899612 ^ -8881192) + item.CodiceFiscale + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(957079957 ^ 450182304 ^ 601789705) + item.Prestazione + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-539763248 >> 1 ^ -269900076) + item.DataEffettuazione + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(635985169 ^ 635966787));
                    }
                    if (list.Count == 0)
                    {
                        Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-745108635 ^ 745092378), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(397713795 + 1438786279) ^ 1836484054), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        return "";
                    }
                    // The total counts every row in _rows.
                    string totalLine = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1775245362 ^ -1775257148) + _rows.Count.ToString() + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1212672840 ^ -1212654122);
                    // Every line starts with the same prefix, so sorting the strings orders them
                    // by name first; Aggregate then joins them with no separator.
                    string body = Enumerable.OrderBy(list, o => o).Aggregate((a, b) => a + b);
                    htmlPage = VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(448109088 ^ 448120118) + header + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(~-1109419333 ^ 1109405634) + doctorLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(705281486 + -1773131293) ^ -1067861819) + body + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1649939283 + -1358388246) ^ 1286659235) + totalLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-222686148 - -459219570) ^ 236550886);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                // The returned text is a fixed prefix followed by the current time in a fixed
                // format.
                return VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1103631644 ^ -1103656396) + DateTime.Now.ToString(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(-1936216455 - -400967590) ^ -1535264103));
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
        /// Compares the clicked column's name, lower-cased, with a fixed value; only that column
        /// opens the patient.
        /// </summary>
        public void GridCellClick(int columnIndex)
        {
            if (_form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(1775680393 >> 5 ^ 55507874))
            {
                OpenSelectedPatient();
            }
        }
        private void OpenSelectedPatient()
        {
            // Uses the row of the first selected cell. The grid is bound to row objects, so
            // DataBoundItem returns the row directly.
            int index = _form.dgvExtractedData.SelectedCells[0].RowIndex;
            h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK row = (h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK)_form.dgvExtractedData.Rows[index].DataBoundItem;
            string patientId;
            // A row without a patient is resolved by fiscal code under the user's id, and the
            // result is cached on the row for later clicks.
            if (row.Paziente == null)
            {
                Beans.IPaziente paziente = ((IPatientAdapter<Beans.IPaziente>)new PazienteAdapter(_form._connectionParams)).GetPatientFromCF(_user.IdMw.IdStr, row.CodiceFiscale);
                row.Paziente = paziente;
            }
            patientId = ((Beans.Interface.IPazienteBase)row.Paziente).IdMw.IdStr;
            // An empty or whitespace id shows a message and leaves the form's window state
            // unchanged.
            if (string.IsNullOrWhiteSpace(patientId))
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1775245362 ^ -1775252038) + Environment.NewLine + Environment.NewLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1775245362 ^ -1775252112), _form.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // The form stays minimized whatever SetCurrentPatient returns.
            _form.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            int result = _millewin.SetCurrentPatient(new Beans.IdMwPatient(patientId), VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1330676502 ^ -1330689402));
            // Results 0 and -1 each show their own message; any other value shows nothing.
            if (result == 0)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1148013970 ^ -1148025830) + Environment.NewLine + Environment.NewLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-464065409 ^ -464069981), _form.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            else if (result == -1)
            {
                Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show(VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(-1775245362 ^ -1775251014) + Environment.NewLine + Environment.NewLine + VJf8VZsfKqQGrZ4LL9p.Ebc3fMsrTAZdo8AqasX.CMLvlGr7RP(unchecked(1447851081 + -849585150) ^ 598271913), _form.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }
        /// <summary>
        /// Single-patient mode, which matches LoadData being called with _form.idPatient.
        /// </summary>
        public enRetrieveType GetRetrieveType()
        {
            return enRetrieveType.OnlySinglePAtient;
        }
        /// <summary>
        /// Nothing to do after sending, because Send already writes the comments back.
        /// </summary>
        public void PostSend(bool sent)
        {
        }
        /// <summary>
        /// Creates the lists, the logger and the _millewin client; the connection itself is opened
        /// later by Init.
        /// </summary>
        public TornerixPpipExtractor()
        {
            _rows = new List<h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK>();
            _log = LogManager.GetLogger(typeof(TornerixPpipExtractor));
            _sentRows = new List<h2bacElZQvgSIJUVtFu.pfsqEmlyb7FaGT9lyNK>();
            _millewin = new DAO.Millewin.Millewin();
        }
    }
}
