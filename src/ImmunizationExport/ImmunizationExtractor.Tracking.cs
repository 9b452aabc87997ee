/*
 * Keeps a per-patient JSON list of exported immunizations inside a CareAlert attachment. The
 * method reads that attachment, deserializes its text into a JsonReference, adds or updates the
 * entry for the current immunization, then serializes the whole list and stores it back, so each
 * call is one read-modify-write of the patient's record.
 */
using Beans;
using Beans.Interface;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ImmunizationExport
{
	internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
	{
		private void SaveImmunization(MilleExtractor.ImmunizationView view, Vaccino v, Tuple<string, string> name)
		{
			MilleExtractor.JsonReference jsonReference = null;
			IAllegatiAdapter<Allegato> val = new AllegatiAdapter(extractorForm._connectionParams);
			// Looks up the patient's CareAlert attachment on page 0; a null result means no record
			// exists yet and a fresh one is built below.
			Allegato val2 = val.GetAllegatoByID(view.Paziente.IdMw.IdStr, StringResolver.StringResolver.sRMGQ1pKmy(-2139225223 >> 5 ^ -66873899), 0, TipoAllegato.CareAlert);
			if (val2 != null)
			{
				JsonSerializerSettings settings = new JsonSerializerSettings
				{
					Error = (EventHandler<ErrorEventArgs>)delegate(object sender, ErrorEventArgs startEv)
					{
						// Marking every error handled makes bad JSON yield a null or partly filled
						// object instead of throwing; the null checks below cover both outcomes.
						startEv.ErrorContext.Handled = true;
					}
				};
				jsonReference = JsonConvert.DeserializeObject<MilleExtractor.JsonReference>(val2.Testo, settings);
			}
			if (jsonReference == null)
			{
				jsonReference = new MilleExtractor.JsonReference();
				jsonReference.Data = new List<MilleExtractor.JsonImmunization>();
			}
			else if (jsonReference.Data == null)
			{
				jsonReference.Data = new List<MilleExtractor.JsonImmunization>();
			}
			// Entries are matched on ImmunizationId equal to view.Id; with no match, a new entry
			// starts with Deleted and ToBeDeleted both false.
			if (jsonReference.Data.FindAll((MilleExtractor.JsonImmunization i) => i.ImmunizationId == view.Id).Count == 0)
			{
				jsonReference.Data.Add(new MilleExtractor.JsonImmunization
				{
					Deleted = false,
					ImmuCheckData = String.Format(StringResolver.StringResolver.sRMGQ1pKmy(947503721 ^ 947496425), new object[] { v.DataEsecuzione, v.CodiceCodifa, name.Item1, v.FornitoDaAsl, v.Lotto, v.SitoInoculo, v.ViaDiSomministrazione }),
					ImmunizationId = view.Id,
					ImmuDescription = v.Nome + StringResolver.StringResolver.sRMGQ1pKmy(unchecked(-928758273 + -1959724687) ^ 1406469758) + v.Descrizione,
					PatientId = v.IdPazienteMw.IdStr,
					MwId = v.Id,
					ToBeDeleted = false,
					Error = view.Errore
				});
			}
			else
			{
				// Every matching entry is updated, so duplicates with the same ImmunizationId all
				// change together.
				foreach (MilleExtractor.JsonImmunization item in jsonReference.Data.FindAll((MilleExtractor.JsonImmunization i) => i.ImmunizationId == view.Id))
				{
					try
					{
						item.Error = view.Errore;
						item.MwId = v.Id;
					}
					catch (Exception)
					{
					}
					// An entry flagged ToBeDeleted turns into Deleted only once the view is no
					// longer in error, and its check data is not refreshed.
					if (item.ToBeDeleted)
					{
						if (!view.InErrore)
						{
							item.ToBeDeleted = false;
							item.Deleted = true;
						}
					}
					else
					{
						// Uses the same seven fields, in the same order, as a newly added entry.
						item.ImmuCheckData = String.Format(StringResolver.StringResolver.sRMGQ1pKmy(~1049383713 ^ -1049375906), new object[] { v.DataEsecuzione, v.CodiceCodifa, name.Item1, v.FornitoDaAsl, v.Lotto, v.SitoInoculo, v.ViaDiSomministrazione });
					}
				}
			}
			// The full merged list, not just the changed entry, is written back as the attachment
			// text.
			List<Allegato> allegati = new List<Allegato>
			{
				new Allegato
				{
					IdPazienteMw = view.Paziente.IdMw,
					IdMedico = (IIdMw)currentUser.IdMw,
					Id = StringResolver.StringResolver.sRMGQ1pKmy(987957614 ^ 987983008),
					Testo = JsonConvert.SerializeObject((object)jsonReference),
					DataInserimento = DateTime.Now,
					DataAggiornamento = DateTime.Now,
					Tipo = TipoAllegato.CareAlert,
					Pagina = 0,
					Riferimento = StringResolver.StringResolver.sRMGQ1pKmy(327154757 ^ 327144173)
				}
			};
			val.Store(allegati, false);
		}
	}
}
