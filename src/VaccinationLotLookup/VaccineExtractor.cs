/*
 * Drives a vaccination extraction form. Init stores the user and form, tries to instantiate a type
 * from an assembly loaded at run time, and connects the Millewin client with the user's
 * credentials. SetGUI builds the result grid's columns, attaches the double-click and form-closed
 * handlers, and sets the default date range. SelectCurrentPatient looks up the patient for the
 * selected row and makes that patient current in the client. Closing the form warns about sends
 * that are in progress or still pending, may queue a sync for the user, and disconnects the
 * client.
 */
using DataAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace VaccinationLotLookup
{
	internal partial class VaccineExtractor : MilleExtractor.IExtractor
	{
		/// <summary>
		/// Set by LoadExtractorInstance. It stays null if loading fails on the first call.
		/// </summary>
		private object callerContext;

		private MilleExtractor.frmExtractor extractorForm;

		private VaccineSource dataSession;

		private Beans.IUser currentUser;

		/// <summary>
		/// Extracted rows. They are filtered with CallbackCache predicates to decide whether to
		/// auto-send and whether to warn when the form closes.
		/// </summary>
		private List<MilleExtractor.ImmunizationView> immunizationViews;

		private Millennium.Millewin.Contract.IMillewin millewinClient;

		private string defaultAdministrationRoute;

		private string defaultInjectionSite;

		private Dictionary<string, Tuple<string, string>> codeMap;

		/// <summary>
		/// Read by OnFormClosed. When it is true, the in-progress warning is shown instead of the
		/// pending-rows warning.
		/// </summary>
		private bool isSending;

		public static Dictionary<string, string> InjectionSiteNames;

		public static Dictionary<string, string> AdministrationRouteNames;

		public static Dictionary<string, string> DoseLabels;

		public void Init(Beans.IUser a, MilleExtractor.frmExtractor b)
		{
			currentUser = a;
			extractorForm = b;
			try
			{
				// Any exception here is caught and ignored, so the connection below is still
				// attempted.
				LoadExtractorInstance();
			}
			catch (Exception)
			{
			}
			// The user is cast to IPdsUser to get its username and password. An IUser of any other
			// type throws InvalidCastException here.
			millewinClient.Connetti(StringTable.StringDecoder.Resolve(946524327 ^ 946528835), string.Empty, ((Beans.IPdsUser)a).Username, ((Beans.IPdsUser)a).Password, null);
		}

		/// <summary>
		/// Runs whenever the garbage collector finalizes the object, on the finalizer thread.
		/// OnFormClosed also calls Disconnetti, so the client can receive both calls.
		/// </summary>
		~VaccineExtractor()
		{
			millewinClient.Disconnetti();
		}

		private void LoadExtractorInstance()
		{
			try
			{
				// If GetType returns null, Activator.CreateInstance throws ArgumentNullException.
				// That exception, like any load failure, is swallowed and callerContext keeps its
				// previous value.
				Type type = Assembly.LoadFrom(StringTable.StringDecoder.Resolve(unchecked(1958662090 - 1530846781) ^ 427803273)).GetType(StringTable.StringDecoder.Resolve(-711514183 ^ -711519075));
				callerContext = Activator.CreateInstance(type);
			}
			catch (Exception)
			{
			}
		}

		public void SetGUI()
		{
			// Eleven columns are appended in display order. A DataPropertyName that matches no
			// property of the bound row objects leaves its column unbound.
			DataGridViewColumn dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(-(1227524455)) ^ -1227536899);
			dataGridViewColumn.Name = "";
			dataGridViewColumn.Width = 50;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(529959839 ^ 529971431);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(595938989 ^ 595950911);
			dataGridViewColumn.Width = 70;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(-381691138 ^ -1853110879 ^ 2025073857);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(unchecked(-881478939 - 1607549428) ^ 1805937197);
			dataGridViewColumn.Width = 160;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(1538545386 ^ 1538549056);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(-1635031976 ^ -1635025078);
			dataGridViewColumn.Width = 120;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(90730769 - -1004570456) ^ 1095289761);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(1936924145 ^ 1936928275);
			dataGridViewColumn.Width = 430;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(2019667012 ^ 2019663792);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(-381691138 ^ -1853110879 ^ 2025073503);
			dataGridViewColumn.Width = 200;
			// The column is kept in the grid but hidden, so its value stays on the bound row
			// without being displayed.
			dataGridViewColumn.Visible = false;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(unchecked(1646806474 - -2020247579) ^ -627901961);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(-1680474105 ^ -1680460779);
			dataGridViewColumn.Width = 50;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(-1013895045 ^ -1013901159);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(unchecked(91447784 - 534483657) ^ -443029507);
			dataGridViewColumn.Width = 70;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewLinkColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(~-104199568 ^ 104193977);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(1683180065 ^ 1683185687);
			dataGridViewColumn.Width = 120;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewCheckBoxColumn();
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(-467511849 ^ -467508737);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(5608043 << 1 ^ 11210984);
			dataGridViewColumn.Width = 70;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			// Shown in red. Together with the wrap mode and row auto-sizing set below, long text
			// in this 450-wide column spans several lines.
			dataGridViewColumn.DefaultCellStyle.ForeColor = System.Drawing.Color.Red;
			dataGridViewColumn.DataPropertyName = StringTable.StringDecoder.Resolve(2019667012 ^ 2019661842);
			dataGridViewColumn.Name = StringTable.StringDecoder.Resolve(-682850004 ^ -682836614);
			dataGridViewColumn.Width = 450;
			extractorForm.dgvExtractedData.Columns.Add(dataGridViewColumn);
			// Every call to SetGUI adds another set of columns and another subscription, so
			// calling it twice doubles both.
			extractorForm.dgvExtractedData.CellDoubleClick += OnCellDoubleClick;
			extractorForm.FormClosed += OnFormClosed;
			// The range runs from the start date computed by DefaultExtractionDate up to now.
			extractorForm.dpDataDa.Value = DefaultExtractionDate();
			extractorForm.dpDataA.Value = DateTime.Now;
			extractorForm.Text = StringTable.StringDecoder.Resolve(unchecked(-(-1589040316)) ^ 1589043418);
			// Two checkboxes are unchecked before all four and their label are hidden, so none of
			// the hidden boxes is left checked.
			extractorForm.chkZoster.Checked = false;
			extractorForm.chkCovid.Checked = false;
			extractorForm.chkZoster.Visible = false;
			extractorForm.chkCovid.Visible = false;
			extractorForm.chkInfluenza.Visible = false;
			extractorForm.chkPneumo.Visible = false;
			extractorForm.lblVaccino.Visible = false;
			extractorForm.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
			extractorForm.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			extractorForm.msgError = StringTable.StringDecoder.Resolve(-1434597672 ^ -1434592750);
		}

		private DateTime DefaultExtractionDate()
		{
			// Picks September 1 of the current year when the month is September through December,
			// and of the previous year otherwise. For example, month 10 gives the current year and
			// month 8 gives the previous year.
			return new DateTime(DateTime.Now.Month > 8 ? DateTime.Now.Year : (DateTime.Now.Year - 1), 9, 1);
		}

		/// <summary>
		/// Runs the extract handler first, so the send step sees the freshly extracted rows.
		/// </summary>
		private void RunAutoExtraction(object a, EventArgs b)
		{
			extractorForm.btnEstrai_Click(null, null);
			// Each step is null-safe, so a null list or a null result counts as zero and nothing
			// is sent.
			if ((immunizationViews?.FindAll(CallbackCache.Instance.IsReadyToSend)?.Count ?? 0) > 0)
			{
				extractorForm.btnOk_Click(null, null);
			}
		}

		private void OnFormClosed(object a, FormClosedEventArgs b)
		{
			// An in-progress send takes precedence. The pending-rows warning appears only when no
			// send is running.
			if (isSending)
			{
				Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.Resolve(1292473776 ^ 1292476718), StringTable.StringDecoder.Resolve(-1757960083 ^ -1757962773), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else if (immunizationViews.FindAll(CallbackCache.Instance.IsMarkedToSend)?.Count > 0)
			{
				Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.Resolve(-2023452663 >> 3 ^ -252926059), StringTable.StringDecoder.Resolve(unchecked(-1996376280 + -655801064) ^ 1642777030), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			// The DAO is disposed by the using block right after one sync row is added for the
			// user's id.
			if (IsSyncEnabledForUser())
			{
				using (MilleBridge.QueueAdapter.SyncQueueDao syncQueueDao = new MilleBridge.QueueAdapter.SyncQueueDao(Utility.GenericUtils.GetParamsFromMillePs_dsn(Utility.GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(currentUser.IdMw);
				}
			}
			// Null-conditional, so closing the form does not throw when no client was set.
			millewinClient?.Disconnetti();
		}

		private void OnCellDoubleClick(object a, DataGridViewCellEventArgs b)
		{
			// The process scan runs first on every double-click and walks every process. A header
			// click has RowIndex -1 and is ignored.
			if (IsProcessRunning(StringTable.StringDecoder.Resolve(1696745044 ^ 1696756032)) && millewinClient != null && b.RowIndex >= 0)
			{
				SelectPatientFromRow();
			}
		}

		private void SelectCurrentPatient()
		{
			// The row comes from the first selected cell, not from the cell that was clicked.
			int rowIndex = extractorForm.dgvExtractedData.SelectedCells[0].RowIndex;
			MilleExtractor.ImmunizationView immunizationView = (MilleExtractor.ImmunizationView)extractorForm.dgvExtractedData.Rows[rowIndex].DataBoundItem;
			// The patient is looked up by fiscal code at most once per row and then cached on the
			// view. A failed lookup leaves it null, and the id read below is then null as well.
			if (immunizationView.Paziente == null)
			{
				Beans.IPaziente iPaziente = new MilleBridge.Adapter.PazienteAdapter(extractorForm._connectionParams).GetPatientFromCF(currentUser.IdMw.IdStr, immunizationView.CodiceFiscale);
				immunizationView.Paziente = iPaziente;
			}
			string idStr = ((Beans.Interface.IPazienteBase)immunizationView.Paziente)?.IdMw.IdStr;
			// A missing patient or a blank id shows a message and returns before the form is
			// minimized.
			if (string.IsNullOrWhiteSpace(idStr))
			{
				Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.Resolve(554513230 ^ 554506366) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.Resolve(-1578322137 ^ -1578328995), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				return;
			}
			// The form is minimized before the call and stays minimized whatever the result.
			extractorForm.WindowState = FormWindowState.Minimized;
			int num = millewinClient.SetCurrentPatient(new Beans.IdMwPatient(idStr), StringTable.StringDecoder.Resolve(unchecked(-(1610036175)) ^ -1610024167));
			// Only return values 0 and -1 produce a message, each a different one. Any other value
			// is taken as success.
			if (num == 0)
			{
				Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.Resolve(469912962 << 3 ^ -535667936) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.Resolve(-1908702942 ^ -1908689222), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else if (num == -1)
			{
				Eu.Dedalus.MilleCommons.Utility.TopMostMessageBox.Show(StringTable.StringDecoder.Resolve(~-104199568 ^ 104186559) + Environment.NewLine + Environment.NewLine + StringTable.StringDecoder.Resolve(-883077439 << 4 ^ -1244343154), extractorForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		internal static bool IsProcessRunning(string a)
		{
			// Matching is a case-insensitive substring test, so "Abc" matches a process named
			// "xabcd". An empty argument matches the first process in the list.
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				if (process.ProcessName.ToLower().Contains(a.ToLower()))
				{
					return true;
				}
			}
			return false;
		}
	}
}
