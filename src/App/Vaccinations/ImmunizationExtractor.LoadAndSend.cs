/*
 * Builds the grid of vaccination rows for the vaccine categories the user checked, then sends the
 * pending rows. LoadViews reads Vaccino lists from a VaccineSource and keeps items whose
 * CodiceVaccino is in a code list built from the checkboxes. For each kept item it resolves the
 * patient, derives two dose labels through database lookups, and compares against a JSON
 * attachment of earlier results to pick a status. Send walks the shared immunizations list filled
 * by LoadViews, so LoadViews must run first. For every row not already Inviato, Send recomputes
 * the lookup values, dispatches by status, then saves the row.
 */
using Beans;
using Beans.Interface;
using DataAccess;
using Eu.Dedalus.MilleCommons.Beans;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleExtractor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace App.Vaccinations;

internal partial class ImmunizationExtractor : IExtractor
{
	private void LoadViews(VaccineSource source)
	{
		// The binding source and the backing list are emptied before reloading, so calling
		// LoadViews again replaces the rows instead of appending to them.
		extractorForm.immunizationBindingSource.Clear();
		extractorForm.immunizationBindingSource.ResumeBinding();
		immunizations.Clear();
		extractorForm.immunizationGrid.DataSource = extractorForm.immunizationBindingSource;
		// Holds the accepted vaccine codes; each checked box adds its codes, and with no box
		// checked the list stays empty and every item is skipped.
		List<string> list = new List<string>();
		if (extractorForm.chkInfluenza.Checked)
		{
			list.Add(StringTable.StringDecoder.Resolve(1812329480 ^ 1812296580));
		}
		if (extractorForm.chkPneumo.Checked)
		{
			list.Add(StringTable.StringDecoder.Resolve(-1811588109 ^ -1811555221));
			list.Add(StringTable.StringDecoder.Resolve(-1019912798 ^ -1019880954));
			list.Add(StringTable.StringDecoder.Resolve(434157608 ^ -692646615 ^ -816368975));
			list.Add(StringTable.StringDecoder.Resolve(unchecked(1665976978 - 2841293) ^ 1663166585));
			list.Add(StringTable.StringDecoder.Resolve(1486419247 ^ 1486385895));
			list.Add(StringTable.StringDecoder.Resolve(-2023452663 >> 3 ^ -252963371));
			list.Add(StringTable.StringDecoder.Resolve(unchecked(-688713460 - 2054406291) ^ 1551882181));
			list.Add(StringTable.StringDecoder.Resolve(~1200833343 ^ -1200866530));
			list.Add(StringTable.StringDecoder.Resolve(168584698 ^ 168616464));
		}
		if (extractorForm.chkCovid.Checked)
		{
			list.Add(StringTable.StringDecoder.Resolve(1936924145 ^ 1936954287));
			list.Add(StringTable.StringDecoder.Resolve(1757021809 ^ -1322521719 ^ -644781554));
			list.Add(StringTable.StringDecoder.Resolve(598966084 ^ 598996806));
			list.Add(StringTable.StringDecoder.Resolve(-403207453 ^ -403242259));
			list.Add(StringTable.StringDecoder.Resolve(523607601 << 3 ^ -106137198));
			list.Add(StringTable.StringDecoder.Resolve(1936924145 ^ 1936954839));
		}
		if (extractorForm.chkZoster.Checked)
		{
			list.Add(StringTable.StringDecoder.Resolve(676232014 ^ 676262780));
		}
		if (extractorForm.chkRSV.Checked)
		{
			list.Add(StringTable.StringDecoder.Resolve(-2146285818 ^ -2146252436));
		}
		// GetData yields plain objects; only elements that are List<Vaccino> are processed and
		// anything else is ignored.
		foreach (object item in source.GetData())
		{
			if (!(item is List<Vaccino>))
			{
				continue;
			}
			foreach (Vaccino vaccinoItem in (List<Vaccino>)item)
			{
				if (!list.Contains(vaccinoItem.CodiceVaccino))
				{
					continue;
				}
				// Any exception for one item, such as a missing patient or a null execution date,
				// drops only that row and moves on to the next item.
				try
				{
					IPaziente paziente = null;
					paziente = extractorForm.GetPatientAdapter().GetPatientFromId(vaccinoItem.IdPazienteMw.IdStr);
					string stringa = string.Empty;
					// Default rule with an empty first item; ReadVaccineRule hands it back
					// unchanged when its query finds no row.
					Tuple<string, string> tuple = new Tuple<string, string>("", StringTable.StringDecoder.Resolve(-711514183 ^ -711516909));
					stringa = GetRiskCategory(vaccinoItem);
					string s = string.Empty;
					string text = string.Empty;
					try
					{
						tuple = ReadVaccineRule(vaccinoItem, tuple);
						// Each label is either Item1 with its prefix removed, when Item1 starts
						// with that prefix, or a fixed default; if the lookup throws, both labels
						// stay empty.
						s = ((!tuple.Item1.StartsWith(StringTable.StringDecoder.Resolve(-2146285818 ^ -2146272774))) ? StringTable.StringDecoder.Resolve(unchecked(-(1610036175)) ^ -1610071481) : tuple.Item1.Replace(StringTable.StringDecoder.Resolve(386152969 << 3 ^ -1205735756), ""));
						text = ((!tuple.Item1.StartsWith(StringTable.StringDecoder.Resolve(unchecked(-1035936030 - 1969542889) ^ 1289500925))) ? StringTable.StringDecoder.Resolve(529959839 ^ 529972013) : tuple.Item1.Replace(StringTable.StringDecoder.Resolve(unchecked(-310585368 + -2078070017) ^ 1906327011), ""));
					}
					catch (Exception)
					{
					}
					try
					{
						// The risk category is read by position: characters 1–3 give the first id
						// and 4–6 the second. For "XAB CDE" the ids are "AB" and "CDE"; for "XA"
						// only "A" is looked up. These lookups override the rule-derived labels,
						// even with an empty result.
						if (stringa.Length >= 2)
						{
							string idvaccino = stringa.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
							s = LookupDoseCode(vaccinoItem.CodiceVaccino, idvaccino);
						}
						if (stringa.Length >= 5)
						{
							string idvaccino2 = stringa.Substring(4).PadRight(3, ' ').Substring(0, 3)
								.TrimEnd();
							text = LookupDoseCode(vaccinoItem.CodiceVaccino, idvaccino2);
						}
					}
					catch (Exception)
					{
					}
					bool flag = false;
					JsonReference jsonReference = null;
					IAllegatiAdapter<Allegato> allegatiAdapter = new AllegatiAdapter(extractorForm.databaseInfo);
					// Loads the patient's text attachment under a fixed key and index 0; its JSON
					// holds the entries of earlier sends for this patient.
					Allegato allegatoByID = allegatiAdapter.GetAllegatoByID(paziente.IdMw.IdStr, StringTable.StringDecoder.Resolve(-220604178 ^ 546601540 ^ -766693780), 0, TipoAllegato.Testo);
					if (allegatoByID != null)
					{
						jsonReference = JsonConvert.DeserializeObject<JsonReference>(allegatoByID.Testo, new JsonSerializerSettings
						{
							Error = delegate
							{
							}
						});
					}
					// Takes the last entry whose Id matches this vaccination; a non-empty
					// ImmunizationId on it marks the row as already sent.
					JsonImmunization jsonImmunization = jsonReference?.Data?.LastOrDefault((JsonImmunization e) => e.Id == vaccinoItem.Id);
					JsonImmunization jsonImmunization2 = null;
					enStati enStati = (string.IsNullOrEmpty(jsonImmunization?.ImmunizationId) ? enStati.Da_inviare : enStati.Inviato);
					if (enStati == enStati.Inviato)
					{
						// Looks up the first entry with the same ImmunizationId, which need not be
						// the same entry found above.
						jsonImmunization2 = jsonReference.Data.Find((JsonImmunization immunizationItem) => immunizationItem.ImmunizationId == jsonImmunization.ImmunizationId);
						if (allegatoByID != null)
						{
							// Formats the sent fields into one string; when it differs from the
							// stored ImmuCheckData, the vaccination changed after sending and the
							// row becomes Da_aggiornare.
							string b2 = string.Format(StringTable.StringDecoder.Resolve(unchecked(963490597 - 1758569519) ^ -795049848), vaccinoItem.DataEsecuzione, vaccinoItem.CodiceCodifa, tuple.Item1, vaccinoItem.FornitoDaAsl, vaccinoItem.Lotto, vaccinoItem.SitoInoculo, vaccinoItem.ViaDiSomministrazione);
							if (jsonImmunization2 != null && jsonImmunization2.ImmuCheckData != b2)
							{
								enStati = enStati.Da_aggiornare;
							}
						}
					}
					// True for rows never sent and for rows whose data changed since the send.
					bool daInviare = string.IsNullOrEmpty(jsonImmunization?.ImmunizationId) || enStati == enStati.Da_aggiornare;
					string errore = jsonImmunization?.Error;
					string stato = enStati.ToString();
					// The status image is index 0 for the enum value 0 and index 1 for every other
					// status; DataVaccino reads .Value, so a missing date throws and the row is
					// dropped.
					immunizations.Add(new ImmunizationView
					{
						StatoImg = ((enStati != 0) ? extractorForm.imageList1.Images[1] : extractorForm.imageList1.Images[0]),
						DataVaccino = vaccinoItem.DataEsecuzione.Value.ToShortDateString(),
						Dettaglio = extractorForm.imageList1.Images[4],
						Nome = paziente.Cognome + StringTable.StringDecoder.Resolve(434157608 ^ -692646615 ^ -816339019) + paziente.Nome,
						CodiceFiscale = paziente.CodiceFiscale,
						NomeVaccino = vaccinoItem.Nome + StringTable.StringDecoder.Resolve(5608043 << 1 ^ 11214532) + vaccinoItem.Descrizione + StringTable.StringDecoder.Resolve(-(-53890893) ^ 53900625) + vaccinoItem.Lotto,
						Dato = text + StringTable.StringDecoder.Resolve(unchecked(-(1610036175)) ^ -1610025437) + s,
						Id = jsonImmunization?.ImmunizationId,
						Stato = stato,
						DaInviare = daInviare,
						Elimina = extractorForm.imageList1.Images[14],
						InErrore = flag,
						Errore = errore,
						StatoVaccino = enStati,
						Vaccino = vaccinoItem,
						Paziente = paziente
					});
				}
				catch (Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// Returns one of two fixed codes, chosen by whether the current user's contract type is MMG.
	/// </summary>
	private string GetContractCode()
	{
		if (currentUser.Contratto == TipoContratto.MMG)
		{
			return StringTable.StringDecoder.Resolve(-689392860 ^ -689403408);
		}
		return StringTable.StringDecoder.Resolve(-1428744038 ^ -1428741568);
	}

	/// <summary>
	/// Doubles single quotes so the value can sit inside a single-quoted SQL literal; null stays
	/// null and concatenates as nothing.
	/// </summary>
	private static string QuoteSqlValue(string value)
	{
		return value?.Replace("'", "''");
	}

	/// <summary>
	/// Returns the first row's first two columns as a new tuple, or the caller's default unchanged
	/// when the query returns no rows.
	/// </summary>
	private Tuple<string, string> ReadVaccineRule(Vaccino e, Tuple<string, string> s)
	{
		using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.databaseInfo))
		{
			DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
			using DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.databaseInfo);
			using DbCommand dbCommand = dbConnection.CreateCommand();
			dbCommand.CommandText = StringTable.StringDecoder.Resolve(-833137530 << 5 ^ -890582694) + QuoteSqlValue(e.CodiceCatRischio) + StringTable.StringDecoder.Resolve(-64365316 ^ -64367796);
			using DbDataReader dbDataReader = dbCommand.ExecuteReader();
			while (dbDataReader.Read())
			{
				s = new Tuple<string, string>(dbDataReader[0].ToString(), dbDataReader[1].ToString());
				break;
			}
		}
		return s;
	}

	/// <summary>
	/// Two-step lookup: first by group and token, then by token alone if that gave nothing. The
	/// value from the last row read wins, and two fixed substrings are removed from the result.
	/// Returns an empty string when both queries find nothing.
	/// </summary>
	private string LookupCode(string idGruppo, string token)
	{
		string text = string.Empty;
		using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.databaseInfo))
		{
			DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
			using DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.databaseInfo);
			if (dbConnection.State != ConnectionState.Open)
			{
				dbConnection.Open();
			}
			using DbCommand dbCommand = dbConnection.CreateCommand();
			dbCommand.CommandText = StringTable.StringDecoder.Resolve(-(1502362448) ^ -1502372348) + QuoteSqlValue(idGruppo) + StringTable.StringDecoder.Resolve(-1259695838 - -157612572 ^ -1102071872) + QuoteSqlValue(token) + StringTable.StringDecoder.Resolve(417069747 - 1701965156 ^ -1284898049);
			using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
			{
				while (dbDataReader.Read())
				{
					text = dbDataReader[0].ToString();
				}
			}
			if (string.IsNullOrEmpty(text))
			{
				dbCommand.CommandText = StringTable.StringDecoder.Resolve(unchecked(836437807 + 1265994595) ^ 2102446118) + QuoteSqlValue(token) + StringTable.StringDecoder.Resolve(~-1819924588 ^ 1819924443);
				using DbDataReader dbDataReader2 = dbCommand.ExecuteReader();
				while (dbDataReader2.Read())
				{
					text = dbDataReader2[0].ToString();
				}
			}
		}
		return text.Replace(StringTable.StringDecoder.Resolve(386152969 << 3 ^ -1205735604), "").Replace(StringTable.StringDecoder.Resolve(167981495 ^ 167972683), "");
	}

	/// <summary>
	/// Same two-step query as LookupCode, but the value is returned as read without removing
	/// substrings. LoadViews uses this method while Send uses LookupCode, so displayed and sent
	/// labels can differ.
	/// </summary>
	private string LookupDoseCode(string idGruppo, string idVaccino)
	{
		string text = string.Empty;
		using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.databaseInfo))
		{
			DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
			using DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.databaseInfo);
			if (dbConnection.State != ConnectionState.Open)
			{
				dbConnection.Open();
			}
			using DbCommand dbCommand = dbConnection.CreateCommand();
			dbCommand.CommandText = StringTable.StringDecoder.Resolve(1486445217 ^ 1486422297) + QuoteSqlValue(idGruppo) + StringTable.StringDecoder.Resolve(836437807 + 1265994595 ^ 2102439532) + QuoteSqlValue(idVaccino) + StringTable.StringDecoder.Resolve(-(1952326053) ^ -1952329237);
			using (DbDataReader dbDataReader = dbCommand.ExecuteReader())
			{
				while (dbDataReader.Read())
				{
					text = dbDataReader[0].ToString();
				}
			}
			if (string.IsNullOrEmpty(text))
			{
				dbCommand.CommandText = StringTable.StringDecoder.Resolve(1486419247 ^ 1486401175) + QuoteSqlValue(idVaccino) + StringTable.StringDecoder.Resolve(787117825 ^ 787118257);
				using DbDataReader dbDataReader2 = dbCommand.ExecuteReader();
				while (dbDataReader2.Read())
				{
					text = dbDataReader2[0].ToString();
				}
			}
		}
		return text;
	}

	/// <summary>
	/// Returns the first column of the first row for the vaccination Id, or an empty string;
	/// callers skip the positional lookups when the result is shorter than two characters.
	/// </summary>
	public string GetRiskCategory(Vaccino a)
	{
		using (MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.databaseInfo))
		{
			DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
			using DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.databaseInfo);
			using DbCommand dbCommand = dbConnection.CreateCommand();
			dbCommand.CommandText = StringTable.StringDecoder.Resolve(unchecked(-(1610036175)) ^ -1610026449) + a.Id + StringTable.StringDecoder.Resolve(-1566197944 ^ -1566209654);
			using DbDataReader dbDataReader = dbCommand.ExecuteReader();
			while (dbDataReader.Read())
			{
				return dbDataReader[0].ToString();
			}
		}
		return "";
	}

	/// <summary>
	/// Chooses the group id from the prefix of codice, then returns the first matching description
	/// or a fixed fallback string. Errors, including a null codice, reach the caller.
	/// </summary>
	private string GetDescrizioneRischio(string codice)
	{
		try
		{
			string idGruppo = ((codice.StartsWith(StringTable.StringDecoder.Resolve(~-104199568 ^ 104188787)) || codice.StartsWith(StringTable.StringDecoder.Resolve(-1578322137 ^ -1578334173))) ? StringTable.StringDecoder.Resolve(-(1502362448) ^ -1502348372) : StringTable.StringDecoder.Resolve(unchecked(417069747 - 1701965156) ^ -1284885949));
			using MilleDbStorage milleDbStorage = new MilleDbStorage(extractorForm.databaseInfo);
			DbProviderFactory providerFactory = milleDbStorage.ProviderFactory;
			using DbConnection dbConnection = extractorForm.CreateConnection(providerFactory, extractorForm.databaseInfo);
			using DbCommand dbCommand = dbConnection.CreateCommand();
			dbCommand.CommandText = StringTable.StringDecoder.Resolve(-293459701 ^ -293427277) + QuoteSqlValue(idGruppo) + StringTable.StringDecoder.Resolve(-1013895045 ^ -1013878689) + QuoteSqlValue(codice) + StringTable.StringDecoder.Resolve(191497480 << 2 ^ 765991824);
			using DbDataReader dbDataReader = dbCommand.ExecuteReader();
			while (dbDataReader.Read())
			{
				return dbDataReader[0].ToString();
			}
		}
		catch (Exception)
		{
			throw;
		}
		return StringTable.StringDecoder.Resolve(-248439316 ^ -248422974);
	}

	/// <summary>
	/// The return value reports problems, not success: it is true when any processed row failed,
	/// was flagged in error or threw.
	/// </summary>
	public bool Send()
	{
		bool result = false;
		foreach (ImmunizationView item in immunizations.FindAll((ImmunizationView i) => i.StatoVaccino != enStati.Inviato))
		{
			try
			{
				// Lets the form handle pending UI messages between items, so the window stays
				// responsive during a long run.
				Application.DoEvents();
				Vaccino vaccino = null;
				string text = string.Empty;
				string text2 = string.Empty;
				string stringa = string.Empty;
				string text3 = string.Empty;
				string text4 = string.Empty;
				string value = string.Empty;
				IPaziente paziente = null;
				// Same default rule shape as in LoadViews, returned unchanged when no rule row
				// exists.
				Tuple<string, string> tag1tag2 = new Tuple<string, string>("", StringTable.StringDecoder.Resolve(-248439316 ^ -248436922));
				if (item.Vaccino != null)
				{
					vaccino = item.Vaccino;
					value = GetRiskCategory(vaccino);
					try
					{
						tag1tag2 = ReadVaccineRule(vaccino, tag1tag2);
						text = ((!tag1tag2.Item1.StartsWith(StringTable.StringDecoder.Resolve(18478378 ^ 18467798))) ? StringTable.StringDecoder.Resolve(-(1952326053) ^ -1952362451) : tag1tag2.Item1.Replace(StringTable.StringDecoder.Resolve(-758101182 ^ -758090306), ""));
						text2 = ((!tag1tag2.Item1.StartsWith(StringTable.StringDecoder.Resolve(1098947194 - -474277932 ^ 1573240226))) ? StringTable.StringDecoder.Resolve(-1428744038 ^ -1428740056) : tag1tag2.Item1.Replace(StringTable.StringDecoder.Resolve(-117413912 ^ -117417748), ""));
					}
					catch (Exception)
					{
					}
					try
					{
						// Same positional split of the risk category as in LoadViews, but resolved
						// through LookupCode; a failed lookup keeps the rule-derived labels.
						if (value.Length >= 2)
						{
							string idVaccino = value.Substring(1).PadRight(3, ' ').Substring(0, 3)
								.TrimEnd();
							text = LookupCode(vaccino.CodiceVaccino, idVaccino);
						}
						if (value.Length >= 5)
						{
							string idVaccino2 = value.Substring(4).PadRight(3, ' ').Substring(0, 3)
								.TrimEnd();
							text2 = LookupCode(vaccino.CodiceVaccino, idVaccino2);
						}
					}
					catch (Exception)
					{
					}
					// Lotto packs the lot number in its first 14 characters and an expiry date
					// after them. A 6-character value stays whole with no expiry; for a longer
					// value the tail is parsed with a fixed format and reformatted, and a parse
					// error fails the item.
					stringa = vaccino.Lotto;
					if (!string.IsNullOrEmpty(stringa) && vaccino.Lotto.Length > 14)
					{
						stringa = vaccino.Lotto?.Substring(0, 14).Trim();
					}
					text3 = (vaccino.Lotto?.Length > 14) ? vaccino.Lotto.Substring(14).Trim() : string.Empty;
					if (!string.IsNullOrEmpty(text3))
					{
						text3 = DateTime.ParseExact(text3, StringTable.StringDecoder.Resolve(~-1819924588 ^ 1819908191), CultureInfo.InvariantCulture).ToString(StringTable.StringDecoder.Resolve(unchecked(1665976978 - 2841293) ^ 1663138741));
					}
					paziente = extractorForm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
					// Only female patients get a value here: the first character of the risk
					// category, and empty otherwise.
					if (paziente.Sesso == Sesso.Femmina)
					{
						text4 = value;
						if (text4.Length >= 1)
						{
							text4 = text4.Substring(0, 1).Trim();
						}
					}
				}
				// Stays false for any status not handled by the switch, which counts as a failure
				// below.
				bool flag = false;
				bool flag2 = false;
				switch (item.StatoVaccino)
				{
				case enStati.Da_inviare:
					// New rows are flagged when a record already exists or the vaccination is
					// marked Oscurato, with null treated as false. A row without a Vaccino throws
					// here and is counted as failed.
					flag2 = HasExistingRecord(item, flag2) || vaccino.Oscurato.GetValueOrDefault();
					flag = SendVaccination(item, vaccino, text, text2, stringa, text3, paziente, flag2, text4);
					break;
				case enStati.Da_aggiornare:
					// Updates check only for an existing record; Oscurato is not considered on
					// this path.
					flag2 = HasExistingRecord(item, flag2);
					flag = TrySendVaccination(item, vaccino, text, text2, stringa, text3, paziente, flag2, text4);
					break;
				case enStati.Da_eliminare:
					flag = DeleteVaccination(item);
					break;
				}
				if (item.InErrore || !flag)
				{
					result = true;
				}
				// Saving runs after every dispatch, successful or not, and stores the rule tuple
				// with the row.
				SaveImmunization(item, vaccino, tag1tag2);
			}
			catch (Exception)
			{
				// An exception marks the run as failed and skips SaveImmunization for this item;
				// the loop continues with the next row.
				result = true;
			}
		}
		return result;
	}
}
