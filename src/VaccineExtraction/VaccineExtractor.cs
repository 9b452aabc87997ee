/*
 * Fetches a user's screening subscriptions from a REST service, shows them in the host form's
 * grid, and downloads signed receipt PDFs for single rows. Init stores the user and form, then
 * SetGUI builds the grid columns and hooks the form's events, so showing the form runs the first
 * extraction on its own. ExtractAndShowData calls FetchSchedeJson with the user's fiscal code and
 * deserializes the reply into the shared schede list. It can narrow that list to one patient,
 * fills each row's name from the local ODBC database, sorts the rows and binds them. Each HTTP
 * call gets its own client-credentials token from GetAccessToken. The remaining static helpers
 * build contact lists and map vaccine codes to labels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using DAO.Millewin;
using DAO.Millewin.DaoTools;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using MilleExtractor;
using Newtonsoft.Json;
using RestSharp;
using Utility;
using Utility.Tools;

namespace VaccineExtraction
{
	/// <summary>
	/// The default constructor prepares dbParams and an empty schede list. Init must run before
	/// SetGUI or any grid handler, because those read the form field it sets.
	/// </summary>
	internal class VaccineExtractor : IExtractor
	{
		private IPatientAdapter<IPaziente> patientAdapter;

		private frmExtractor form;

		private IUser user;

		/// <summary>
		/// Rows bound to the grid. It starts empty in the constructor and is cleared and rebuilt by
		/// each ExtractAndShowData call.
		/// </summary>
		private List<Scheda> schede;

		/// <summary>
		/// Only Init writes this field. Each request method calls GetAccessToken again rather than
		/// reading it.
		/// </summary>
		private string accessToken;

		/// <summary>
		/// ODBC parameters derived from the program's DSN in the constructor. GetPatientName uses
		/// them for every row's name lookup.
		/// </summary>
		private DBConnectionParams dbParams;

		private bool isBusy;

		/// <summary>
		/// Static and filled once by the static constructor. Several two-digit codes map to the
		/// same "Altro" label, so the values are not unique.
		/// </summary>
		public static Dictionary<string, string> lookupTable;

		/// <summary>
		/// Any failure while getting the token is swallowed, so the form still opens and
		/// accessToken stays null.
		/// </summary>
		public void Init(IUser user, frmExtractor form)
		{
			this.user = user;
			this.form = form;
			patientAdapter = new PazienteAdapter(this.form._connectionParams);
			try
			{
				accessToken = GetAccessToken();
			}
			catch (Exception)
			{
			}
		}

		~VaccineExtractor()
		{
		}

		/// <summary>
		/// Client-credentials token request. It returns the "access_token" field, null when that
		/// field is an empty string, and "" when the body is null, not JSON, or lacks the field,
		/// because the indexer or deserializer throws into the empty catch.
		/// </summary>
		private string GetAccessToken()
		{
			// The URL, client id and secret each come from regional properties; each falls back to
			// its default only when the property is null or empty.
			string text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("WippLoginUrl", "Region", "");
			if (string.IsNullOrEmpty(text))
			{
				text = "https://login.example";
			}
			string text2 = "YOUR_CLIENT_ID";
			string text3 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("ClientIdScreening", "Region", "");
			if (!string.IsNullOrEmpty(text3))
			{
				text2 = text3;
			}
			string text4 = "YOUR_CLIENT_SECRET";
			string text5 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("SecretScreening", "Region", "");
			if (!string.IsNullOrEmpty(text5))
			{
				text4 = text5;
			}
			RestClient restClient = new RestClient(text);
			RestRequest restRequest = new RestRequest
			{
				Method = Method.Post
			};
			restRequest.AddHeader("Accept", "application/json");
			restRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
			// The credentials go as form-encoded body parameters, matching the Content-Type header
			// set above.
			restRequest.AddParameter("client_id", text2, true);
			restRequest.AddParameter("client_secret", text4, true);
			restRequest.AddParameter("grant_type", "client_credentials", true);
			RestResponse restResponse = restClient.Execute(restRequest);
			string content = restResponse.Content;
			try
			{
				ManagerProxy.getInstance().DebugLogManager.LogRequest(text, "application/json", "Accept: application/json;Content-Type: application/x-www-form-urlencoded;", "Accept:application/json", false);
				// Any body containing "access_token" is logged as a mask, so the token never
				// reaches the debug log.
				ManagerProxy.getInstance().DebugLogManager.LogResponse((content != null && content.Contains("access_token")) ? "**TOKEN**" : content, "application/json", "Accept: application/json;Content-Type: application/x-www-form-urlencoded;", "Accept:application/json", false);
				// For example, a body {"access_token":"abc","expires_in":300} yields "abc"; a
				// non-string value is turned into text by ToString.
				string result = JsonConvert.DeserializeObject<Dictionary<string, object>>(content)["access_token"].ToString();
				if (result.Length > 0)
				{
					return result;
				}
				return null;
			}
			catch (Exception)
			{
			}
			return "";
		}

		/// <summary>
		/// The DataPropertyName of each column must match a Scheda property name for data binding
		/// to fill it. The grid code reads columns by their Name values, such as "ic1" and
		/// "Programma", so renaming one breaks those lookups.
		/// </summary>
		public void SetGUI()
		{
			DataGridViewColumn dataGridViewColumn;
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "nome";
			dataGridViewColumn.Name = "NomeCognome";
			dataGridViewColumn.Width = 240;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "nomeProgramma";
			dataGridViewColumn.Name = "Programma";
			dataGridViewColumn.Width = 120;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "nomeScreening";
			dataGridViewColumn.Name = "Screening";
			dataGridViewColumn.Width = 300;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "stato";
			dataGridViewColumn.Name = "Stato";
			dataGridViewColumn.Width = 120;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "dataCreazione";
			dataGridViewColumn.Name = "Creazione";
			dataGridViewColumn.Width = 120;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "dataSottoscrizione";
			dataGridViewColumn.Name = "Attiva";
			dataGridViewColumn.Width = 180;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "dataScadenza";
			dataGridViewColumn.Name = "Fine";
			dataGridViewColumn.Width = 180;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			dataGridViewColumn = new DataGridViewTextBoxColumn();
			dataGridViewColumn.DataPropertyName = "efferenza";
			dataGridViewColumn.Name = "E";
			dataGridViewColumn.Width = 40;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			// The URL bound to this column is never displayed, because OnCellFormatting swaps
			// every value in it for a fixed icon.
			dataGridViewColumn = new DataGridViewImageColumn();
			dataGridViewColumn.DataPropertyName = "pdfDownloadUrl";
			dataGridViewColumn.Name = "ic1";
			dataGridViewColumn.Width = 50;
			form.dgvExtractedData.Columns.Add(dataGridViewColumn);
			form.dgvExtractedData.CellDoubleClick += OnCellDoubleClick;
			form.dgvExtractedData.CellFormatting += OnCellFormatting;
			form.FormClosed += OnFormClosed;
			form.dpDataDa.Visible = false;
			form.dpDataA.Visible = false;
			form.lDataDa.Visible = false;
			form.lblAl.Visible = false;
			form.lblVaccino.Visible = false;
			form.Text = "Hypr360 - Azione7.2";
			form.chkZoster.Checked = false;
			form.chkCovid.Checked = false;
			form.chkZoster.Visible = false;
			form.chkCovid.Visible = false;
			form.chkInfluenza.Visible = false;
			form.chkPneumo.Visible = false;
			// Wrapping plus auto-sized rows lets long screening names grow rows in height instead
			// of being cut off.
			form.dgvExtractedData.RowsDefaultCellStyle.WrapMode = DataGridViewTriState.True;
			form.dgvExtractedData.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			form.msgError = "Nessun programma di screening disponibile";
			form.chkEstrai.Visible = false;
			form.lblTotali.Text = "Totale screening: 0";
			form.btnSend.Visible = false;
			form.btnStampa.Visible = false;
			// Hooked last, so the automatic first extraction runs only after the columns and
			// handlers above are in place.
			form.Shown += OnFormShown;
		}

		/// <summary>
		/// Every cell in the "ic1" column shows image index 12 of the form's image list, so that
		/// list must hold at least 13 images.
		/// </summary>
		private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (form.dgvExtractedData.Columns[e.ColumnIndex].Name == "ic1")
			{
				e.Value = form.imageList1.Images[12];
			}
		}

		/// <summary>
		/// The returned connection is closed. The caller must open and dispose it.
		/// </summary>
		private static DbConnection CreateConnection(string connectionString)
		{
			DbConnection dbConnection = DbProviderFactories.GetFactory("System.Data.Odbc").CreateConnection();
			dbConnection.ConnectionString = connectionString;
			return dbConnection;
		}

		/// <summary>
		/// Runs one parameterized query and returns the first row's "surname name"; for cognome "X"
		/// and nome "Y" it returns "X Y". It returns an empty string when nothing matches, and
		/// query errors reach the caller.
		/// </summary>
		public static string GetPatientName(string patientKey, DBConnectionParams connectionParams)
		{
			using (DbConnection dbConnection = CreateConnection(connectionParams.ConnectionString()))
			{
				dbConnection.Open();
				// ODBC binds parameters by position, so the single "?" takes the one parameter
				// added below.
				string commandText = "Select concat(p.cognome, ' ', p.nome) as n From m1_Paziente p where p.paziente_e = ? limit 1";
				using (DbCommand dbCommand = dbConnection.CreateCommand())
				{
					dbCommand.CommandText = commandText;
					DbParameter dbParameter = dbCommand.CreateParameter();
					// A null key is sent as an empty string, so the parameter always carries a
					// value.
					dbParameter.Value = patientKey ?? string.Empty;
					dbCommand.Parameters.Add(dbParameter);
					dbCommand.Prepare();
					using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
					{
						while (dbDataReader.Read())
						{
							return (string)dbDataReader["n"];
						}
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Runs the form's extract handler as if the button had been clicked, so data loads as soon
		/// as the form appears.
		/// </summary>
		private void OnFormShown(object sender, EventArgs e)
		{
			form.btnEstrai_Click(null, null);
		}

		/// <summary>
		/// When sync is enabled for this user, adds a sync-queue row on close. The using block
		/// disposes the DAO even if the insert throws.
		/// </summary>
		private void OnFormClosed(object sender, FormClosedEventArgs e)
		{
			if (IsSyncEnabled())
			{
				using (SyncQueueDao syncQueueDao = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
				{
					syncQueueDao.AddRowForNewSync(user.IdMw);
				}
			}
		}

		private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
		}

		/// <summary>
		/// Resolves the patient on the first selected row by fiscal code, only if none is cached
		/// yet, and stores the result on the row's view. It then tells the user when the patient
		/// has no identifier.
		/// </summary>
		private void CheckPatientAssociation()
		{
			int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
			ContactsView contactsView = (ContactsView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
			if (contactsView.Paziente == null)
			{
				IPaziente patientFromCF = new PazienteAdapter(form._connectionParams).GetPatientFromCF(user.IdMw.IdStr, contactsView.CodiceFiscale);
				contactsView.Paziente = patientFromCF;
			}
			if (string.IsNullOrWhiteSpace(contactsView.Paziente.IdMw.IdStr))
			{
				TopMostMessageBox.Show("Nessun paziente associato alla scheda." + Environment.NewLine + Environment.NewLine + "Eseguire una ricerca paziente da cartella per associarlo", form.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		/// <summary>
		/// Case-insensitive substring match against every running process name, so "note" matches
		/// "notepad" and "Notepad++".
		/// </summary>
		internal static bool IsProcessRunning(string processName)
		{
			Process[] processes = Process.GetProcesses();
			foreach (Process process in processes)
			{
				if (process.ProcessName.ToLower().Contains(processName.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Clears the old results first, so an empty or failed fetch leaves the grid empty and the
		/// buttons disabled rather than showing stale rows.
		/// </summary>
		public void ExtractAndShowData(DateTime? fromDate, DateTime? toDate, bool reload = true)
		{
			form.source.Clear();
			form.source.ResumeBinding();
			schede.Clear();
			form.dgvExtractedData.DataSource = form.source;
			// The user must implement IPdsUser, or this cast throws.
			string cf = ((IPdsUser)user).CodiceFiscale;
			string codiceFiscale = cf;
			string text = FetchSchedeJson(codiceFiscale);
			// An empty or null body skips parsing, and schede stays as the list cleared above.
			if (!string.IsNullOrEmpty(text))
			{
				schede = JsonConvert.DeserializeObject<List<Scheda>>(text, new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore
				});
				// With a patient chosen on the form, only rows whose idAssistito equals that
				// patient's fiscal code are kept.
				if (form.idPatient != null)
				{
					IPaziente p = form.GetPatientAdapter().GetPatientFromId(form.idPatient.IdStr);
					schede = schede.FindAll((Scheda s) => s.idAssistito == p.CodiceFiscale);
				}
				foreach (Scheda item in schede)
				{
					// A failed name lookup for one row is swallowed and leaves that row's nome
					// unchanged, so the other rows still load.
					try
					{
						string patientName = GetPatientName(item.idAssistito, dbParams);
						item.nome = (!string.IsNullOrEmpty(patientName)) ? patientName : "Errore durante l'acquisizione del paziente";
					}
					catch (Exception)
					{
					}
				}
			}
			// OrderBy keeps ties in their original order and puts null names first under the
			// default string comparer.
			schede = schede.OrderBy((Scheda ord) => ord.nome).ToList();
			form.source.DataSource = schede;
			form.btnSend.Enabled = schede.Count() > 0;
			// For example, three rows show "Totale screening: 3", and both buttons are enabled.
			form.lblTotali.Text = "Totale screening: " + schede.Count();
			form.btnStampa.Enabled = schede.Count() > 0;
		}

		/// <summary>
		/// Returns the raw response body whatever the HTTP status, and logging failures are
		/// swallowed. For example, with a base URL ".../subscriptions/" and code "ABC", the request
		/// goes to ".../subscriptions/search?cf=ABC".
		/// </summary>
		public string FetchSchedeJson(string codiceFiscale)
		{
			// ServicePointManager settings are process-wide, so this callback and protocol set
			// apply to every later HTTPS call made through it. The callback accepts a certificate
			// only when there are no policy errors.
			ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			string text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("screeningsUrl", "Region", "");
			if (string.IsNullOrEmpty(text))
			{
				text = "https://api.example/screening/v2/subscriptions/";
			}
			// The fiscal code is added to the URL exactly as given, with no encoding.
			text = text + "search?cf=" + codiceFiscale;
			RestClient restClient = new RestClient(text);
			RestRequest restRequest = new RestRequest
			{
				Method = Method.Get
			};
			restRequest.AddHeader("Accept", "application/json");
			restRequest.AddHeader("Authorization", "Bearer " + GetAccessToken());
			RestResponse restResponse = restClient.Execute(restRequest);
			string content = restResponse.Content;
			try
			{
				ManagerProxy.getInstance().DebugLogManager.LogRequest(text, "application/json", "Accept: application/json;Authorization: Bearer  **TOKEN**;", "Accept:application/json", false);
				ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + ": " + restResponse.Content, "application/json", "Accept: application/json;Authorization: Bearer  **TOKEN**;", "Accept:application/json", false);
			}
			catch (Exception)
			{
			}
			return content;
		}

		public bool Send()
		{
			return true;
		}

		/// <summary>
		/// The nation-level flag is parsed as a bool. A missing or unparseable value becomes false,
		/// and the flag is passed to the storage together with the user's id.
		/// </summary>
		private bool IsSyncEnabled()
		{
			using (MilleDbStorage milleDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
			{
				if (!bool.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "MCureMonAutoSync"), out var result))
				{
					result = false;
				}
				return milleDbStorage.IsSyncEnabled(user.IdMw.IdStr, result);
			}
		}

		public string Stampa(out string htmlPage)
		{
			htmlPage = string.Empty;
			return "";
		}

		/// <summary>
		/// Acts only on the "ic1" column, compared case-insensitively. Any failure is swallowed,
		/// including a missing cell or a null PDF passed to WriteAllBytes, and the finally block
		/// always restores the cursor.
		/// </summary>
		public void GridCellClick(int columnIndex)
		{
			if (form.dgvExtractedData.Columns[columnIndex].Name.ToLower() == "ic1")
			{
				try
				{
					Cursor.Current = Cursors.WaitCursor;
					// A program name containing "Pneumococcica" sends the request to the refusal
					// endpoint instead of the receipt endpoint.
					bool flag = form.dgvExtractedData.CurrentRow.Cells["Programma"].Value.ToString()
						.Contains("Pneumococcica");
					string text = form.dgvExtractedData.CurrentRow.Cells["idAssistito"].Value.ToString();
					string text2 = form.dgvExtractedData.CurrentRow.Cells["idProgramma"].Value.ToString();
					string idScheda = form.dgvExtractedData.CurrentRow.Cells["idSchedaScreening"].Value.ToString();
					byte[] array = RicevutaArruolamento(((IPdsUser)form.practitioner).CodiceFiscale, text, text2, idScheda, flag);
					// A GUID file name avoids clashes between repeated downloads. The file opens
					// with the system's default handler for .pdf.
					string text3 = Path.GetTempPath() + Guid.NewGuid().ToString() + ".pdf";
					File.WriteAllBytes(text3, array);
					Process.Start(text3);
					return;
				}
				catch (Exception)
				{
					return;
				}
				finally
				{
					Cursor.Current = Cursors.Default;
				}
			}
		}

		/// <summary>
		/// Posts the row's identifiers, signed with a certificate key, and returns the decoded PDF
		/// bytes. It returns null when the body is null or does not contain "pdf".
		/// </summary>
		private byte[] RicevutaArruolamento(string cfArruolatore, string cfPaziente, string idProgramma, string idScheda, bool rinuncia = false)
		{
			ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
			string text = string.Empty;
			JsonSerializerSettings settings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				MissingMemberHandling = MissingMemberHandling.Ignore
			};
			if (!rinuncia)
			{
				text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("serviceRicevutaArruolamentoUrl", "Region", "");
				if (string.IsNullOrEmpty(text))
				{
					text = "http://services.example/api/CR/ricevuta";
				}
			}
			else
			{
				text = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("serviceRicevutaRifiutoUrl", "Region", "");
				if (string.IsNullOrEmpty(text))
				{
					text = "http://services.example/api/CR/rifiuto";
				}
			}
			RestClient restClient = new RestClient(text);
			RestRequest restRequest = new RestRequest
			{
				Method = Method.Post
			};
			restRequest.AddHeader("Accept", "application/json");
			restRequest.AddHeader("Authorization", "Bearer " + GetAccessToken());
			// The role value is fixed for every request.
			RicevutaRequest body = new RicevutaRequest
			{
				idAssistito = cfPaziente,
				idProgramma = idProgramma,
				cfUtente = cfArruolatore,
				idSchedaScreening = idScheda,
				ruolo = "ROLE_SCRIVANIA"
			};
			// The signature below is computed from Newtonsoft's serialization of this same object,
			// separately from the JSON that AddJsonBody serializes and sends.
			restRequest.AddJsonBody(body);
			string text2 = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("keystorepath", "Region", "");
			if (string.IsNullOrEmpty(text2))
			{
				text2 = "pugliaseinterno.pem";
			}
			// The certificate path is a fixed prefix plus the configured or default file name. Its
			// password comes from regional properties.
			X509Certificate2 cert = new X509Certificate2("MilleExtractor.MilleExtractor." + text2, (string)ManagerProxy.getInstance().PropertiesManager.getResourceForRegion("keystorepassword", "Region", ""));
			byte[] o = SignWithCertificate(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), cert);
			restRequest.AddHeader("X-Hmac-Signature", Convert.ToBase64String(o));
			RestResponse restResponse = restClient.Execute(restRequest);
			string content = restResponse.Content;
			try
			{
				// The logged type is "application/json" for a receipt and "application/pdf" for a
				// refusal.
				string text3 = ((!rinuncia) ? "application/json" : "application/pdf");
				ManagerProxy.getInstance().DebugLogManager.LogRequest(text, "application/json", text3, "Accept:application/json", false);
				ManagerProxy.getInstance().DebugLogManager.LogResponse(restResponse.StatusCode.ToString() + ": " + restResponse.Content, "application/json", text3, "Accept:application/json", false);
			}
			catch (Exception)
			{
			}
			if (content != null && content.Contains("pdf"))
			{
				// The pdf field must be valid Base64, or FromBase64String throws to the caller.
				return Convert.FromBase64String(JsonConvert.DeserializeObject<ResponseInvio>(content, settings).pdf);
			}
			return null;
		}

		/// <summary>
		/// The patient's own "Self" contact comes first. After it, in order, a "Parents" contact
		/// follows for the father, mother, first and second guardian, and caregiver, but only when
		/// that relative has an IdEsa, resolves to a patient and has a mobile number.
		/// </summary>
		private static List<Contact> BuildMobileContacts(IPatientAdapter<IPaziente> adapter, ContactsView view, Dictionary<ContactAddressType, string> addresses)
		{
			List<Contact> list = new List<Contact>();
			IPaziente paziente = adapter.GetPatientFromId(new IdMwPatient(view.PatientId).IdStr);
			List<Contact> list2 = list;
			Contact obj = new Contact();
			Dictionary<ContactAddressType, string> dictionary;
			// ProprietarioCellulare must not be null, since Equals is called on it. Any value
			// other than "T" uses the patient's stored mobile, and "T" uses the addresses passed
			// in.
			if (!view.ProprietarioCellulare.Equals("T"))
			{
				dictionary = new Dictionary<ContactAddressType, string>();
				dictionary.Add(ContactAddressType.MOBILE, paziente.Cellulare);
			}
			else
			{
				dictionary = addresses;
			}
			obj.contactAddresses = dictionary;
			obj.fullName = view.Nome;
			obj.idMw = view.PatientId;
			// Underage means under 18 as computed by GetAgeInYears.
			obj.isUnderage = GetAgeInYears(view.DataNascita) < 18;
			obj.role = "Self";
			list2.Add(obj);
			if (!string.IsNullOrEmpty(view.Padre?.IdEsa))
			{
				IPaziente patientFromId = adapter.GetPatientFromId(view.Padre?.IdStr);
				if (patientFromId != null && !string.IsNullOrEmpty(patientFromId.Cellulare))
				{
					// Relatives' names are "Cognome_Nome"; surname "X" and name "Y" give "X_Y".
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MOBILE,
								patientFromId.Cellulare
							}
						},
						fullName = patientFromId.Cognome + "_" + patientFromId.Nome,
						idMw = patientFromId.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Madre?.IdEsa))
			{
				IPaziente patientFromId2 = adapter.GetPatientFromId(view.Madre?.IdStr);
				if (patientFromId2 != null && !string.IsNullOrEmpty(patientFromId2.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MOBILE,
								patientFromId2.Cellulare
							}
						},
						fullName = patientFromId2.Cognome + "_" + patientFromId2.Nome,
						idMw = patientFromId2.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Tutore?.IdEsa))
			{
				IPaziente patientFromId3 = adapter.GetPatientFromId(view.Tutore?.IdStr);
				if (patientFromId3 != null && !string.IsNullOrEmpty(patientFromId3.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MOBILE,
								patientFromId3.Cellulare
							}
						},
						fullName = patientFromId3.Cognome + "_" + patientFromId3.Nome,
						idMw = patientFromId3.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Tutore2?.IdEsa))
			{
				IPaziente patientFromId4 = adapter.GetPatientFromId(view.Tutore2?.IdStr);
				if (patientFromId4 != null && !string.IsNullOrEmpty(patientFromId4.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MOBILE,
								patientFromId4.Cellulare
							}
						},
						fullName = patientFromId4.Cognome + "_" + patientFromId4.Nome,
						idMw = patientFromId4.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.CareGiver?.IdEsa))
			{
				IPaziente patientFromId5 = adapter.GetPatientFromId(view.CareGiver?.IdStr);
				if (patientFromId5 != null && !string.IsNullOrEmpty(patientFromId5.Cellulare))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MOBILE,
								patientFromId5.Cellulare
							}
						},
						fullName = patientFromId5.Cognome + "_" + patientFromId5.Nome,
						idMw = patientFromId5.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			return list;
		}

		/// <summary>
		/// Built the same way as BuildMobileContacts, with the same order and conditions, but it
		/// uses email addresses under MAIL and tests ProprietarioEmail.
		/// </summary>
		private static List<Contact> BuildEmailContacts(IPatientAdapter<IPaziente> adapter, ContactsView view, Dictionary<ContactAddressType, string> addresses)
		{
			List<Contact> list = new List<Contact>();
			IPaziente paziente = adapter.GetPatientFromId(new IdMwPatient(view.PatientId).IdStr);
			List<Contact> list2 = list;
			Contact obj = new Contact();
			Dictionary<ContactAddressType, string> dictionary;
			if (!view.ProprietarioEmail.Equals("T"))
			{
				dictionary = new Dictionary<ContactAddressType, string>();
				dictionary.Add(ContactAddressType.MAIL, paziente.Email);
			}
			else
			{
				dictionary = addresses;
			}
			obj.contactAddresses = dictionary;
			obj.fullName = view.Nome;
			obj.idMw = view.PatientId;
			obj.isUnderage = GetAgeInYears(view.DataNascita) < 18;
			obj.role = "Self";
			list2.Add(obj);
			if (!string.IsNullOrEmpty(view.Padre?.IdEsa))
			{
				IPaziente patientFromId = adapter.GetPatientFromId(view.Padre?.IdStr);
				if (patientFromId != null && !string.IsNullOrEmpty(patientFromId.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MAIL,
								patientFromId.Email
							}
						},
						fullName = patientFromId.Cognome + "_" + patientFromId.Nome,
						idMw = patientFromId.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Madre?.IdEsa))
			{
				IPaziente patientFromId2 = adapter.GetPatientFromId(view.Madre?.IdStr);
				if (patientFromId2 != null && !string.IsNullOrEmpty(patientFromId2.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MAIL,
								patientFromId2.Email
							}
						},
						fullName = patientFromId2.Cognome + "_" + patientFromId2.Nome,
						idMw = patientFromId2.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Tutore?.IdEsa))
			{
				IPaziente patientFromId3 = adapter.GetPatientFromId(view.Tutore?.IdStr);
				if (patientFromId3 != null && !string.IsNullOrEmpty(patientFromId3.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MAIL,
								patientFromId3.Email
							}
						},
						fullName = patientFromId3.Cognome + "_" + patientFromId3.Nome,
						idMw = patientFromId3.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.Tutore2?.IdEsa))
			{
				IPaziente patientFromId4 = adapter.GetPatientFromId(view.Tutore2?.IdStr);
				if (patientFromId4 != null && !string.IsNullOrEmpty(patientFromId4.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MAIL,
								patientFromId4.Email
							}
						},
						fullName = patientFromId4.Cognome + "_" + patientFromId4.Nome,
						idMw = patientFromId4.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			if (!string.IsNullOrEmpty(view.CareGiver?.IdEsa))
			{
				IPaziente patientFromId5 = adapter.GetPatientFromId(view.CareGiver?.IdStr);
				if (patientFromId5 != null && !string.IsNullOrEmpty(patientFromId5.Email))
				{
					list.Add(new Contact
					{
						contactAddresses = new Dictionary<ContactAddressType, string>
						{
							{
								ContactAddressType.MAIL,
								patientFromId5.Email
							}
						},
						fullName = patientFromId5.Cognome + "_" + patientFromId5.Nome,
						idMw = patientFromId5.IdMw.IdEsa,
						isUnderage = false,
						role = "Parents"
					});
				}
			}
			return list;
		}

		/// <summary>
		/// The certificate's private key must be an RSACryptoServiceProvider. Another key type
		/// makes the cast throw, and a missing key throws here. The SHA-256 hash is signed with
		/// that provider's PKCS#1 v1.5 padding.
		/// </summary>
		public byte[] SignWithCertificate(byte[] bytesToSign, X509Certificate2 cert)
		{
			RSACryptoServiceProvider rSACryptoServiceProvider = (RSACryptoServiceProvider)cert.PrivateKey;
			if (rSACryptoServiceProvider == null)
			{
				throw new Exception("Private key not found");
			}
			byte[] rgbHash = new SHA256Managed().ComputeHash(bytesToSign);
			return rSACryptoServiceProvider.SignHash(rgbHash, CryptoConfig.MapNameToOID("SHA256"));
		}

		/// <summary>
		/// Subtracts the birth year from this year, then takes one off if the birthday has not come
		/// yet this year. Someone born on 29 February is not yet a year older on 28 February of a
		/// non-leap year.
		/// </summary>
		public static int GetAgeInYears(DateTime birthDate)
		{
			DateTime today = DateTime.Today;
			DateTime value = birthDate;
			int num = today.Year - value.Year;
			if (value.Month > today.Month)
			{
				num--;
			}
			else if (value.Month == today.Month && value.Day > today.Day)
			{
				num--;
			}
			return num;
		}

		/// <summary>
		/// After confirmation, stores the chosen patient on the form and runs extraction again, so
		/// ExtractAndShowData keeps only that patient's rows.
		/// </summary>
		private void FilterBySelectedPatient()
		{
			int rowIndex = form.dgvExtractedData.SelectedCells[0].RowIndex;
			ContactsView contactsView = (ContactsView)form.dgvExtractedData.Rows[rowIndex].DataBoundItem;
			if (TopMostMessageBox.Show("Filtrare gli screening solo per il paziente " + contactsView.Nome + "?", form.Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
			{
				form.idPatient = new IdMwPatient(contactsView.PatientId);
				form.radioButton2.Checked = true;
				form.radioButton2.Text = contactsView.Nome ?? "";
				form.btnEstrai_Click(null, null);
			}
		}

		/// <summary>
		/// Returns an Italian label and an English code. Unknown or null route codes fall to the
		/// default, which is intramuscular, the same result as "IM".
		/// </summary>
		private static Tuple<string, string> GetAdministrationRoute(Vaccino vaccino)
		{
			switch (vaccino.ViaDiSomministrazione)
			{
			case "IH":
				return new Tuple<string, string>("Respiratoria (inalatoria)", "RESPIRATORY_TRACT_INHALATION");
			case "OR":
			case "RE":
				return new Tuple<string, string>("Orale", "ORAL");
			case "IC":
			case "ID":
				return new Tuple<string, string>("Intradermica", "INTRADERMIC");
			case "IS":
			case "SC":
				return new Tuple<string, string>("Sottocutanea", "SUBCUTANEOUS");
			case "IV":
				return new Tuple<string, string>("Endovena", "INTRAVENOUS");
			case "IM":
				return new Tuple<string, string>("Intramuscolo", "INTRAMUSCULAR");
			default:
				return new Tuple<string, string>("Intramuscolo", "INTRAMUSCULAR");
			}
		}

		/// <summary>
		/// Tries the injection-site code first, then the vaccine code, and returns two empty
		/// strings when neither matches. For example, "BD" gives arm, "BT" gives thigh, and an
		/// unknown site with vaccine code "6" gives glute.
		/// </summary>
		private static Tuple<string, string> GetInjectionSite(Vaccino vaccino)
		{
			if (vaccino.SitoInoculo != null)
			{
				switch (vaccino.SitoInoculo.Length)
				{
				case 2:
					switch (vaccino.SitoInoculo[1])
					{
					case 'D':
						if (vaccino.SitoInoculo == "BD")
						{
							return new Tuple<string, string>("Braccio", "ARM");
						}
						if (vaccino.SitoInoculo == "LD")
						{
							return new Tuple<string, string>("Gluteo", "GLUTE");
						}
						break;
					case 'T':
						if (vaccino.SitoInoculo == "LT")
						{
							return new Tuple<string, string>("Gluteo", "GLUTE");
						}
						if (vaccino.SitoInoculo == "BT")
						{
							return new Tuple<string, string>("Coscia", "THIGH");
						}
						break;
					case 'G':
						if (vaccino.SitoInoculo == "LG")
						{
							return new Tuple<string, string>("Gluteo", "GLUTE");
						}
						if (vaccino.SitoInoculo == "BG")
						{
							return new Tuple<string, string>("Gluteo", "GLUTE");
						}
						break;
					}
					break;
				case 5:
					if (vaccino.SitoInoculo == "ADEST")
					{
						return new Tuple<string, string>("Braccio", "ARM");
					}
					break;
				}
			}
			// Reached only when the site code is null or matches none of the cases above.
			if (vaccino.CodiceVaccino == "4")
			{
				return new Tuple<string, string>("Braccio", "ARM");
			}
			if (vaccino.CodiceVaccino == "6")
			{
				return new Tuple<string, string>("Gluteo", "GLUTE");
			}
			if (vaccino.CodiceVaccino == "4")
			{
				return new Tuple<string, string>("Gluteo", "GLUTE");
			}
			return new Tuple<string, string>("", "");
		}

		/// <summary>
		/// The host asks this to choose its retrieval mode. This extractor always reports
		/// single-patient retrieval.
		/// </summary>
		public enRetrieveType GetRetrieveType()
		{
			return enRetrieveType.OnlySinglePAtient;
		}

		public void PostSend(bool doClose)
		{
		}

		public VaccineExtractor()
		{
			schede = new List<Scheda>();
			// Parameters are read from the program's DSN once per instance and reused for every
			// name lookup.
			dbParams = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
		}

		/// <summary>
		/// Runs once before first use of the type, so lookupTable is filled before any instance
		/// exists.
		/// </summary>
		static VaccineExtractor()
		{
			lookupTable = new Dictionary<string, string>
			{
				{ "01", "Influenza" },
				{ "02", "Polmonite Pneumococcica" },
				{ "03", "Covid-19" },
				{ "76", "Herpes Zoster" },
				{ "04", "Altro" },
				{ "05", "Altro" },
				{ "06", "Altro" },
				{ "07", "Altro" }
			};
		}
	}
}
