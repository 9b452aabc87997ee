/*
 * Builds the immunization grid in one of two modes, chosen by the form's chkEstrai box. Init must
 * run first: it stores the practitioner and form and creates, by reflection on SistTelbelia.dll,
 * the dynamic service object that registry mode calls. SetGUI adds grid columns whose
 * DataPropertyName values match ImmunizationView properties. ExtractAndShowData fills the shared
 * list either from local vaccine data plus stored deletion requests, or from the registry records
 * of the selected patient. It then sorts the list and binds it to the form's source.
 */
using Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleExtractor.DataExtractors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MilleExtractor
{
	internal partial class TelbeliaImmunizations : IExtractor
	{
		/// <summary>
		/// Dynamic instance of SistTelbelia.Main. It stays null if the assembly or type cannot be
		/// loaded, because LoadServiceAssembly swallows the exception.
		/// </summary>
		private dynamic sist;

		private frmExtractor mainFrm;

		/// <summary>
		/// Recreated on every local extraction and handed to ShowData.
		/// </summary>
		private IMillewinExtractor dataExtractor;

		private Beans.IUser practitioner;


		/// <summary>
		/// Any failure while loading or initialising the service is swallowed, so Init returns
		/// normally whether or not the service is ready.
		/// </summary>
		public void Init(Beans.IUser practitionerUser, frmExtractor mainForm)
		{
			practitioner = practitionerUser;
			mainFrm = mainForm;
			try
			{
				LoadServiceAssembly();
				sist.InizializzaSistTelbelia(practitioner.CodiceFiscale, practitioner.CodiceRegionale, practitioner.CodiceAsl);
			}
			catch (Exception)
			{
			}
		}

		private void LoadServiceAssembly()
		{
			try
			{
				// The type is found by name at run time, so every later call on sist is resolved
				// by the dynamic binder.
				Type type = Assembly.LoadFrom("SistTelbelia.dll").GetType("SistTelbelia.Main");
				sist = Activator.CreateInstance(type);
			}
			catch (Exception)
			{
			}
		}

		public void SetGUI()
		{
			// Each column's Name is its header text, and DataPropertyName picks the
			// ImmunizationView property it shows. This first image column has an empty header.
			DataGridViewColumn column = new DataGridViewImageColumn
			{
				DataPropertyName = "StatoImg",
				Name = "",
				Width = 50
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "DataVaccino",
				Name = "Data",
				Width = 70
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewLinkColumn
			{
				DataPropertyName = "Nome",
				Name = "Cognome Nome",
				Width = 160
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "CodiceFiscale",
				Name = "Codice Fiscale",
				Width = 120
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "NomeVaccino",
				Name = "Vaccino",
				Width = 430
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "Dato",
				Name = "Rischio",
				Width = 200,
				Visible = true
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewImageColumn
			{
				DataPropertyName = "Dettaglio",
				Name = "Dettaglio",
				Width = 50
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DataPropertyName = "Stato",
				Name = "Stato",
				Width = 70
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewLinkColumn
			{
				DataPropertyName = "Id",
				Name = "Id",
				Width = 70
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewCheckBoxColumn
			{
				DataPropertyName = "DaInviare",
				Name = "Da Inviare",
				Width = 70
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			column = new DataGridViewTextBoxColumn
			{
				DefaultCellStyle = 
				{
					ForeColor = System.Drawing.Color.Red
				},
				DataPropertyName = "Errore",
				Name = "Errore",
				Width = 300
			};
			mainFrm.dgvExtractedData.Columns.Add(column);
			// The default range runs from day 1 of the current month up to now.
			mainFrm.dpDataDa.Value = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			mainFrm.dpDataA.Value = DateTime.Now;
			mainFrm.chkRSV.Visible = true;
		}

		public void ExtractAndShowData(DateTime? dpDataDa, DateTime? dpDataA, bool showMessage = true)
		{
			// Unchecked selects local extraction and checked selects a registry read. Both
			// branches feed the same list, which is sorted and rebound at the end.
			if (!mainFrm.chkEstrai.Checked)
			{
				// The time of day is dropped so the range covers whole days. A From value of 15:30
				// becomes midnight of the same day.
				DateTime dateTime = new DateTime(dpDataDa.Value.Year, dpDataDa.Value.Month, dpDataDa.Value.Day);
				DateTime dateTime2 = new DateTime(dpDataA.Value.Year, dpDataA.Value.Month, dpDataA.Value.Day);
				dataExtractor = new VacciniExtractor();
				dataExtractor.LoadData(mainFrm.idPatient, practitioner, dateTime, dateTime2);
				ShowData(dataExtractor);
				using (MilleDbStorage milleDbStorage = new MilleDbStorage(mainFrm._connectionParams))
				{
					System.Data.Common.DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
					using (System.Data.Common.DbConnection dbConnection = mainFrm.CreateConnection(providerFactory, mainFrm._connectionParams))
					{
						using (System.Data.Common.DbCommand dbCommand = dbConnection.CreateCommand())
						{
							// Single quotes are doubled because the id is joined into the SQL
							// text. A null id becomes an empty string.
							string userId = (practitioner.IdMw.IdStr ?? string.Empty).Replace("'", "''");
							dbCommand.CommandText = "select codice from cart_immagini where userid = '" + userId + "' and rowid= 'vacpugl'";
							using (System.Data.Common.DbDataReader dbDataReader = dbCommand.ExecuteReader())
							{
								while (dbDataReader.Read())
								{
									JsonReference jsonReference = null;
									// Each codice read here serves both as the attachment key and
									// as the patient id looked up further down.
									Allegato allegatoByID = new AllegatiAdapter(mainFrm._connectionParams).GetAllegatoByID(dbDataReader[0].ToString(), "vacpugl");
									if (allegatoByID != null)
									{
										// The handler marks every JSON error as handled, so
										// malformed text gives a partial or null object instead of
										// an exception. The null check that follows then skips it.
										jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
										{
											Error = delegate(object se, Newtonsoft.Json.Serialization.ErrorEventArgs ev)
											{
												ev.ErrorContext.Handled = true;
											}
										});
									}
									if (jsonReference == null || jsonReference.Data == null)
									{
										continue;
									}
									// Only entries flagged for deletion that carry a registry id
									// become rows. They are shown as Da Eliminare, already ticked
									// for sending.
									List<JsonImmunization> list = jsonReference.Data.FindAll((JsonImmunization d) => d.ToBeDeleted && !string.IsNullOrEmpty(d.ImmunizationId));
									foreach (JsonImmunization item in list)
									{
										Beans.IPaziente patientFromId = mainFrm.patientAdapter.GetPatientFromId(dbDataReader[0].ToString());
										this.list.Add(new ImmunizationView
										{
											StatoImg = mainFrm.imageList1.Images[3],
											DataVaccino = "",
											Dettaglio = null,
											Nome = patientFromId.Cognome + " " + patientFromId.Nome,
											CodiceFiscale = patientFromId.CodiceFiscale,
											NomeVaccino = item.ImmuDescription,
											Id = item.ImmunizationId,
											Stato = "Da Eliminare",
											DaInviare = true,
											Elimina = mainFrm.imageList1.Images[14],
											InErrore = false,
											StatoVaccino = enStati.Da_eliminare,
											Paziente = patientFromId
										});
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// The registry is read one patient at a time: with none picked there is nothing to ask for.
				if (mainFrm.idPatient == null)
				{
					Eu.Teltaza.MilleCommons.Utility.TopMostMessageBox.Show("Selezionare un assistito per leggere le sue vaccinazioni dal registro.", "Vaccinazioni");
					return;
				}
				// Clearing both the binding source and the list drops earlier results before the
				// registry rows are added.
				mainFrm.source.Clear();
				mainFrm.source.ResumeBinding();
				list.Clear();
				mainFrm.dgvExtractedData.DataSource = mainFrm.source;
				Beans.IPaziente paz = mainFrm.patientAdapter.GetPatientFromId(mainFrm.idPatient.IdStr);
				// The call is dispatched dynamically, and its successo member is enumerated as a
				// plain IEnumerable.
				dynamic val = sist.Servizi.GetVaccinazioni(paz.CodiceFiscale, practitioner.CodiceFiscale, GetTipoErogatore());
				foreach (dynamic item2 in (System.Collections.IEnumerable)val.successo)
				{
					try
					{
						// Lets the form repaint while the entries are mapped.
						Application.DoEvents();
						bool inErrore = false;
						// If mapping one entry throws, the empty catch skips that entry and the
						// loop goes on. The risk text joins two descriptions, looked up with the
						// CR and CS prefixes.
						list.Add(new ImmunizationView
						{
							StatoImg = mainFrm.imageList1.Images[1],
							DataVaccino = item2.dataSomministrazione,
							Dettaglio = mainFrm.imageList1.Images[4],
							Nome = paz.Cognome + " " + paz.Nome,
							CodiceFiscale = paz.CodiceFiscale,
							NomeVaccino = string.Format("{0} Lotto {1}", item2.nomeFarmaco, item2.numeroLotto),
							Dato = $"{GetDescrizioneRischio("CR" + item2.categoriaRischio)} - {GetDescrizioneRischio("CS" + item2.condizioneRischio)}",
							Id = item2.idVaccinazione,
							Stato = "Inviato",
							DaInviare = false,
							Elimina = mainFrm.imageList1.Images[14],
							InErrore = inErrore,
							Paziente = paz
						});
					}
					catch (Exception)
					{
					}
				}
			}
			// Rows in error come first, then rows to send, then the rest by name. So pending
			// deletions appear ahead of rows with DaInviare false.
			list = (from ord in list
				orderby ord.InErrore descending, ord.DaInviare descending, ord.Nome
				select ord).ToList();
			mainFrm.source.DataSource = list;
			// Send and print stay disabled while the grid has no rows.
			mainFrm.btnSend.Enabled = list.Count > 0;
			mainFrm.lblTotali.Text = "Totale Vaccini: " + list.Count().ToString();
			mainFrm.btnStampa.Enabled = list.Count > 0;
		}
	}
}
