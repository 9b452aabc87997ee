/*
 * Sends pending immunization records and keeps a per-patient JSON attachment in step with the
 * results. Send reloads the list, then for each record due for sending, updating or deletion (or
 * flagged in error) it derives risk codes, lot and lot expiry from the database and the vaccine.
 * It fills temporary defaults for the injection site and route, dispatches to SendVaccination,
 * UpdateVaccination or TryMarkEliminated by state, and writes the outcome into the patient's
 * attachment through StoreImmunizationRecord. Each lookup helper creates its own storage object
 * and connection per call. After the loop, a sync row is queued for the current user when the
 * storage reports sync as enabled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.Data.Common;
using MilleBridge.Adapter;
using Beans;
using Eu.Dedalus.MilleCommons.Beans.Interface;
using MilleBridge.Adapter.Interface;
using MilleBridge;
using System.Data;
using System.Globalization;
using MilleBridge.QueueAdapter;
using Utility;
using MilleExtractor;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : IExtractor
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b. A null input gives null back.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Binds a string parameter on the given command. A null value is stored as an empty
        /// string, so the parameter always carries a value.
        /// </summary>
        private static void AddTextParameter(DbCommand command, string name, string value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.String;
            parameter.Value = value ?? string.Empty;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Keeps only the first row of the query, as a pair of its first two columns converted to
        /// strings. With no rows the riskCategory argument is returned unchanged, so callers pass
        /// in the default they want back.
        /// </summary>
        private Tuple<string, string> LoadRiskCategory(Vaccino vaccino, Tuple<string, string> riskCategory)
        {
            using (MilleDbStorage millDbStorage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory dbProviderFactory = millDbStorage.ProviderFactory;
                using (DbConnection dbConnection = extractorForm.CreateConnection(dbProviderFactory, extractorForm.DbParameters))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // The risk category code is spliced into the SQL text rather than bound,
                        // so it goes through EscapeSqlValue first.
                        dbCommand.CommandText = "SELECT codice_icd10, mauk9e4bif20rwcf8r0" + EscapeSqlValue(vaccino.CodiceCatRischio) + "kp6ij9q4pirf2aq0mrc";
                        using (System.Data.Common.DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                riskCategory = new Tuple<string, string>(dataReader[0].ToString(), dataReader[1].ToString());
                                break;
                            }
                        }
                    }
                }
            }
            return riskCategory;
        }

        /// <summary>
        /// Maps a code to its ministerial code through varie_corrispondenze. It first matches on
        /// both reference id and code, then falls back to the code alone, and returns an empty
        /// string when neither query finds a value.
        /// </summary>
        private string LookupDescription(string referenceId, string code)
        {
            string result = string.Empty;
            using (MilleDbStorage millDbStorage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory dbProviderFactory = millDbStorage.ProviderFactory;
                using (DbConnection Db = extractorForm.CreateConnection(dbProviderFactory, extractorForm.DbParameters))
                {
                    // Opened only if CreateConnection did not already hand back an open
                    // connection.
                    if (Db.State != ConnectionState.Open)
                    {
                        Db.Open();
                    }
                    using (DbCommand dbCommand = Db.CreateCommand())
                    {
                        dbCommand.CommandText = "SELECT codice_minsan FROM varie_corrispondenze WHERE id_referenza = @referenceId AND codice_altra_ass = @code";
                        AddTextParameter(dbCommand, "@referenceId", referenceId);
                        AddTextParameter(dbCommand, "@code", code);
                        using (System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader())
                        {
                            // Every row is read and the last value wins, so with several matches
                            // the result depends on the order the database returns them in.
                            while (reader.Read())
                                result = reader[0].ToString();
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            // The command still holds both earlier parameters, so they are cleared
                            // before the narrower query binds only @code.
                            dbCommand.Parameters.Clear();
                            dbCommand.CommandText = "SELECT codice_minsan FROM varie_corrispondenze WHERE codice_altra_ass = @code";
                            AddTextParameter(dbCommand, "@code", code);
                            using (System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                    result = reader[0].ToString();
                            }
                        }
                    }
                }
            }
            // Two fixed words are removed from whatever was found; an empty result stays empty.
            return result.Replace("click", "").Replace("dedalus", "");
        }

        /// <summary>
        /// Same two-step lookup as LookupDescription, but on the vaccini table: marketing plus
        /// description first, then description alone, with the last matching row winning and an
        /// empty string when nothing matches.
        /// </summary>
        private string LookupRawDescription(string marketing, string description)
        {
            string result = string.Empty;
            using (MilleDbStorage millDbStorage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory dbProviderFactory = millDbStorage.ProviderFactory;
                using (DbConnection Db = extractorForm.CreateConnection(dbProviderFactory, extractorForm.DbParameters))
                {
                    if (Db.State != ConnectionState.Open)
                    {
                        Db.Open();
                    }
                    using (DbCommand dbCommand = Db.CreateCommand())
                    {
                        dbCommand.CommandText = "SELECT codice_ministeriale FROM vaccini WHERE marketing = @marketing AND descrizione = @description";
                        AddTextParameter(dbCommand, "@marketing", marketing);
                        AddTextParameter(dbCommand, "@description", description);
                        using (System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader())
                        {
                            while (reader.Read())
                                result = reader[0].ToString();
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            dbCommand.Parameters.Clear();
                            dbCommand.CommandText = "SELECT codice_ministeriale FROM vaccini WHERE descrizione = @description";
                            AddTextParameter(dbCommand, "@description", description);
                            using (System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                    result = reader[0].ToString();
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the risk_factors column of the vaccination row with the vaccine's Id, or an
        /// empty string when no row exists. Send and StoreImmunizationRecord slice this string into
        /// risk codes.
        /// </summary>
        public string GetVaccineCode(Vaccino vaccino)
        {
            using (MilleDbStorage millDbStorage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory dbProviderFactory = millDbStorage.ProviderFactory;
                using (DbConnection dbConnection = extractorForm.CreateConnection(dbProviderFactory, extractorForm.DbParameters))
                {
                    using (DbCommand dbCommand = dbConnection.CreateCommand())
                    {
                        // The Id is concatenated into the SQL text rather than bound as a
                        // parameter.
                        dbCommand.CommandText = "SELECT risk_factors FROM vaccinazione WHERE id_vaccinazione = " + vaccino.Id + " LIMIT 1";
                        using (System.Data.Common.DbDataReader dataReader = dbCommand.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                return dataReader[0].ToString();
                            }
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Looks up the description of a risk code in uslcode under a code type chosen from the
        /// code's first letter. When no row matches it returns the fixed label RISCHIO; a null code
        /// throws before any query runs.
        /// </summary>
        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                // For example V012 is looked up as MEDCLASSIF, while U071 is looked up as RISKUSL.
                string codeType = (codice.StartsWith("V") || codice.StartsWith("Z")) ? "MEDCLASSIF" : "RISKUSL";
                using (MilleDbStorage millDbStorage = new MilleDbStorage(extractorForm.DbParameters))
                {
                    DbProviderFactory dbProviderFact = millDbStorage.ProviderFactory;
                    using (DbConnection Db = extractorForm.CreateConnection(dbProviderFact, extractorForm.DbParameters))
                    {
                        using (DbCommand dbCommand = Db.CreateCommand())
                        {
                            dbCommand.CommandText = "SELECT  kwje0a4b0tc6xke FROM uslcode WHERE bxu5hi98mg is null AND hda4cxkz0bw_uslc = @codeType AND codice=@codice";
                            AddTextParameter(dbCommand, "@codeType", codeType);
                            AddTextParameter(dbCommand, "@codice", codice);
                            using (System.Data.Common.DbDataReader reader = dbCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                    return reader[0].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The catch only rethrows, so callers see the original exception and stack.
                throw;
            }
            return "RISCHIO";
        }

        /// <summary>
        /// Completed years between the two dates: the year difference, minus one when the birthday
        /// has not yet come round in the reference year.
        /// </summary>
        private static int CalculateAge(DateTime birthDate, DateTime referenceDate)
        {
            int result = 0;
            result = referenceDate.Year - birthDate.Year;
            // Born on the 10th of March and measured on the 9th of March 65 years later, the
            // difference is 65 but the birthday is one day away, so the result is 64.
            if (referenceDate.Month < birthDate.Month || (referenceDate.Month == birthDate.Month && referenceDate.Day < birthDate.Day))
                result--;
            return result;
        }

        /// <summary>
        /// Returns true when at least one processed record ended in error, was not sent, or threw;
        /// false means every selected record went through.
        /// </summary>
        public bool Send()
        {
            try
            {
                // A failed reload is ignored, and sending then works on whatever the immunizations
                // list already holds.
                ExtractAndShowData(new DateTime?(extractorForm.dtpFrom.Value), new DateTime?(extractorForm.dtpTo.Value), forceAll: true);
            }
            catch (Exception)
            {

            }
            bool result = false;
            // isSending stays true for the whole loop and is reset only after the optional sync
            // row is queued.
            isSending = true;
            // FindAll takes a snapshot list, so records whose state changes during the loop are
            // not picked up again.
            foreach (ImmunizationView immunization in immunizations.FindAll((o) => { return o.StatoVaccino == enStati.Da_inviare || o.StatoVaccino == enStati.Da_aggiornare || o.StatoVaccino == enStati.Da_eliminare || o.InErrore; }))
            {
                try
                {
                    // Lets the form repaint and handle input between records, since each one makes
                    // several database calls.
                    Application.DoEvents();
                    Vaccino vaccino = null;
                    string firstRisk = string.Empty;
                    string secondRisk = string.Empty;
                    string femaleCode = string.Empty;
                    string vaccineCode = string.Empty;
                    string lotto = string.Empty;
                    string lottoScadenza = string.Empty;
                    IPaziente paziente = null;
                    // The risk category stays the empty pair here and is passed unchanged to
                    // StoreImmunizationRecord.
                    Tuple<string, string> riskCategory = new Tuple<string, string>("", "");
                    if (immunization.Vaccino != null)
                    {
                        vaccino = immunization.Vaccino;
                        vaccineCode = GetVaccineCode(vaccino);
                        try
                        {
                            if (vaccineCode.Length >= 2)
                            {
                                // The first risk code is the three characters after the first one,
                                // padded and trimmed; for AB12C34 it is B12 and the second code,
                                // from index 4, is C34. A code of AB gives just B.
                                string firstRiskCode = vaccineCode.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                firstRisk = LookupDescription(vaccino.CodiceVaccino, firstRiskCode);
                            }
                            if (vaccineCode.Length >= 5)
                            {
                                string secondRiskCode = vaccineCode.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                                secondRisk = LookupDescription(vaccino.CodiceVaccino, secondRiskCode);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        lotto = vaccino.Lotto;
                        if (!string.IsNullOrEmpty(lotto))
                        {
                            // Lots longer than 14 characters carry an expiry after the first 14:
                            // the lot is trimmed to those 14 and the remainder is taken as the
                            // expiry.
                            if (vaccino.Lotto.Length > 14)
                            {
                                lotto = vaccino.Lotto?.Substring(0, 14).Trim();
                                lottoScadenza = vaccino.Lotto?.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(lottoScadenza))
                                {
                                    // The expiry must be in dd/MM/yyyy form and is rewritten as
                                    // ddMMyyyy. A non-matching value throws into the outer catch,
                                    // so the record counts as failed and StoreImmunizationRecord
                                    // is not reached for it.
                                    lottoScadenza = DateTime.ParseExact(lottoScadenza, "dd/MM/yyyy", CultureInfo.InvariantCulture).ToString("ddMMyyyy");
                                }
                            }
                            else
                            {
                                lotto = vaccino.Lotto;
                            }
                        }
                        paziente = extractorForm.GetPatientAdapter().GetPatientFromId(vaccino.IdPazienteMw.IdStr);
                        // For female patients only, femaleCode is the first character of the
                        // risk_factors string; otherwise it stays empty.
                        if (paziente.Sesso == Eu.Dedalus.MilleCommons.Beans.Sesso.FEMMINA)
                        {
                            femaleCode = vaccineCode;
                            if (femaleCode.Length >= 1)
                            {
                                femaleCode = femaleCode.Substring(0, 1).Trim();
                            }
                        }
                    }
                    bool sent = false;
                    bool sendFlag = false;
                    bool siteDefaulted = false;
                    bool routeDefaulted = false;
                    // Empty site and route are filled with the extractor's defaults just for the
                    // send; the flags record this so the values can be emptied again before
                    // storing.
                    if (vaccino != null && string.IsNullOrEmpty(vaccino.SitoInoculo))
                    {
                        siteDefaulted = true;
                        vaccino.SitoInoculo = currentCode;
                    }
                    if (vaccino != null && string.IsNullOrEmpty(vaccino.ViaDiSomministrazione))
                    {
                        routeDefaulted = true;
                        vaccino.ViaDiSomministrazione = defaultAdministrationRoute;
                    }
                    // Inviato needs no action, so for a record that is in error but already
                    // Inviato, sent stays false and the record counts as failed.
                    switch (immunization.StatoVaccino)
                    {
                        case enStati.Da_inviare:
                            sent = SendVaccination(immunization, vaccino, firstRisk, secondRisk, lotto, lottoScadenza, paziente, sendFlag, femaleCode);
                            break;
                        case enStati.Da_aggiornare:
                            sent = UpdateVaccination(immunization, vaccino, firstRisk, secondRisk, lotto, lottoScadenza, paziente, sendFlag, femaleCode);
                            break;
                        case enStati.Da_eliminare:
                            sent = TryMarkEliminated(immunization);
                            break;
                        case enStati.Inviato:
                            break;
                    }
                    if (immunization.InErrore || !sent)
                    {
                        result = true;
                    }
                    // Restoring the empty values means the check data written by
                    // StoreImmunizationRecord reflects the vaccine as entered, not the defaults
                    // used for sending.
                    if (routeDefaulted)
                        vaccino.ViaDiSomministrazione = string.Empty;
                    if (siteDefaulted)
                        vaccino.SitoInoculo = string.Empty;
                    // markDeleted is false here, so deletion in the attachment happens only for
                    // entries already flagged ToBeDeleted.
                    StoreImmunizationRecord(immunization, vaccino, riskCategory, false, lotto);
                }
                catch (Exception)
                {
                    result = true;
                }
                // The pause property is read after every record, whether it succeeded or not. A
                // non-empty value is converted to a 16-bit number and used as milliseconds of
                // sleep.
                string sleepTime = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("RESET_QUERY_PAUSE", "true");

                if (!string.IsNullOrEmpty(sleepTime))
                    System.Threading.Thread.Sleep(Convert.ToInt16(sleepTime));
            }
            // The sync row is queued once per Send call, after all records, and only when
            // IsSyncRequired allows it.
            if (IsSyncRequired())
            {
                using (MilleBridge.QueueAdapter.SyncQueueDao syncQueueDao = new MilleBridge.QueueAdapter.SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncQueueDao.AddRowForNewSync(currentUser.IdMw);
                }
            }

            isSending = false;
            return result;
        }

        /// <summary>
        /// Reads the automatic sync property, treating any value that is not a valid boolean as
        /// false, and lets the storage decide from that flag and the current user's id.
        /// </summary>
        private bool IsSyncRequired()
        {
            using (MilleDbStorage millDbStorage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!bool.TryParse((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "MEDINFO_AUTOMATIC_SYNC_ENABLED"), out bool automaticSyncEnabled))
                {
                    automaticSyncEnabled = false;
                }
                return millDbStorage.IsSyncEnabled(currentUser.IdMw.IdStr, automaticSyncEnabled);
            }
        }

        /// <summary>
        /// Maps the vaccine's risk category to two risk codes, applies an age rule for Z007, then
        /// swaps both codes for their ministerial codes. Any exception is swallowed, so the ref
        /// arguments keep whatever was assigned before it.
        /// </summary>
        private void ResolveRiskLabels(Vaccino vaccino, ref string firstRisk, ref string secondRisk, IPaziente paziente)
        {
            try
            {
                if (codeLookup.ContainsKey(vaccino.CodiceCatRischio))
                {
                    firstRisk = codeLookup[vaccino.CodiceCatRischio].Item1;
                    secondRisk = codeLookup[vaccino.CodiceCatRischio].Item2;
                }
                // For Z007 and an age at vaccination of 60 to 64: the first code becomes V012, and
                // the second becomes U071 at exactly 60 or V012 from 61. At 62 both become V012;
                // ages outside that range keep the lookup values.
                if (vaccino.CodiceCatRischio == "Z007")
                {
                    if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) >= 60)
                    {
                        if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) < 65)
                        {
                            firstRisk = "V012";
                            if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) == 60)
                            {
                                secondRisk = "U071";
                            }
                            if (CalculateAge(paziente.DataNascita.Value, vaccino.DataEsecuzione.Value) > 60)
                            {
                                secondRisk = "V012";
                            }
                        }
                    }
                }
                // An empty reference id rarely matches in the first query, so these lookups
                // usually rely on the code-only fallback.
                firstRisk = LookupDescription("", firstRisk);
                secondRisk = LookupDescription("", secondRisk);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads the patient's JSON attachment, adds or updates the entries whose MwId equals the
        /// vaccine Id, and stores the whole document back as one attachment. Entries for other
        /// vaccines pass through untouched. A null vaccino throws at the MwId match, which is
        /// outside the try.
        /// </summary>
        private void StoreImmunizationRecord(ImmunizationView immunization, Vaccino vaccino, Tuple<string, string> riskCategory, bool markDeleted, string lotto)
        {
            MilleBridge.Adapter.Interface.IAllegatiAdapter<Beans.Allegato> allegatiAdapter = new AllegatiAdapter(extractorForm.DbParameters);
            Beans.Allegato allegato = allegatiAdapter.GetAllegatoByID(immunization.Paziente.IdMw.IdStr, "1", 0, Beans.TipoAllegato.DatiVaccinazioniEsterneXml);
            JsonReference jsonReference = null;
            if (allegato != null)
            {
                // Deserialization errors are ignored; an unreadable or empty text leaves
                // jsonReference null and a fresh document replaces it.
                jsonReference = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonReference>(allegato.Testo, new JsonSerializerSettings()
                {
                    Error = delegate { }

                });
            }
            if (jsonReference == null)
            {
                jsonReference = new JsonReference();
                jsonReference.Data = new List<JsonImmunization>();
            }

            string firstRiskDescription = string.Empty;
            string secondRiskDescription = string.Empty;
            string placeCode = string.Empty;
            try
            {
                // The risk codes are derived again here in the same way as in Send, so the stored
                // check data uses the database values, not the values passed in.
                string itemRiskFatcor = GetVaccineCode(vaccino);
                if (itemRiskFatcor.Length >= 2)
                {
                    string firstRiskCode = itemRiskFatcor.Substring(1).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    firstRiskDescription = LookupDescription(vaccino.CodiceVaccino, firstRiskCode);
                }
                if (itemRiskFatcor.Length >= 5)
                {
                    string secondRiskCode = itemRiskFatcor.Substring(4).PadRight(3, ' ').Substring(0, 3).TrimEnd();
                    secondRiskDescription = LookupDescription(vaccino.CodiceVaccino, secondRiskCode);
                }
                // Only vaccinations given outside the region get the code 5; any other or missing
                // place gives an empty string.
                placeCode = ((vaccino.Luogo.GetValueOrDefault() == LuogoEsecuzioneVaccino.EsternoRegione) ? "5" : "");

            }
            catch (Exception)
            {

            }
            if (jsonReference.Data.FindAll((o) => o.MwId == vaccino.Id.ToString()).Count == 0)
            {
                // The check data is every field concatenated with no separator, with a literal 01
                // after the second risk description; changing the order or the fixed part changes
                // every stored value.
                jsonReference.Data.Add(new JsonImmunization
                {
                    Deleted = false,
                    ImmuCheckData = string.Format("{0}{1}{2}{3}{4}{5}01{6}{7}{8}{9}{10}", vaccino.Gravidanza, placeCode, vaccino.ViaDiSomministrazione,
                    vaccino.SitoInoculo, firstRiskDescription, secondRiskDescription, lotto, vaccino.LottoScadenza, vaccino.CodiceCodifa,vaccino.PregressoCovid,vaccino.TamponeCovid),
                    ImmunizationId = immunization.Id,
                    ImmuDescription = vaccino.Nome + " - " + vaccino.Descrizione,
                    PatientId = vaccino.IdPazienteMw.IdStr,
                    MwId = vaccino.Id,
                    ToBeDeleted = false,
                    Error = immunization.Errore
                });
            }
            else
            {
                foreach (JsonImmunization jsonImmunization in jsonReference.Data.FindAll((k) => k.MwId == vaccino.Id.ToString()))
                {
                    try
                    {
                        jsonImmunization.Error = immunization.Errore;

                        // An id already stored is kept; only a missing one is filled from the
                        // record.
                        if (string.IsNullOrEmpty(jsonImmunization.ImmunizationId))
                            jsonImmunization.ImmunizationId = immunization.Id;

                        jsonImmunization.MwId = vaccino.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // Entries of a record in error keep their old check data and deletion state,
                    // and only the error text is refreshed.
                    if (!immunization.InErrore)
                    {
                        if (jsonImmunization.ToBeDeleted || markDeleted)
                        {
                            jsonImmunization.ToBeDeleted = false;
                            jsonImmunization.Deleted = true;
                            jsonImmunization.ImmunizationId = "";
                            // The trailing dash stops the entry from matching this vaccine's Id
                            // again, so an Id of 42 becomes 42- and a later store for 42 adds a
                            // new entry.
                            jsonImmunization.MwId = jsonImmunization.MwId + "-";
                        }
                        else
                        {
                            jsonImmunization.ImmuCheckData = string.Format("{0}{1}{2}{3}{4}{5}01{6}{7}{8}{9}{10}", vaccino.Gravidanza, placeCode, vaccino.ViaDiSomministrazione,
                   vaccino.SitoInoculo, firstRiskDescription, secondRiskDescription, lotto, vaccino.LottoScadenza, vaccino.CodiceCodifa, vaccino.PregressoCovid, vaccino.TamponeCovid);
                        }
                    }

                }
            }
            // The attachment is always written under id 1, page 0 and reference 0, with both
            // insert and update times set to now, for the patient and the current user.
            List<Beans.Allegato> allegati = new List<Allegato>() {
                new Allegato() {IdPazienteMw=immunization.Paziente.IdMw, IdMedico=currentUser.IdMw, Id="1", Testo=Newtonsoft.Json.JsonConvert.SerializeObject(jsonReference), DataInserimento=DateTime.Now, DataAggiornamento=DateTime.Now, Tipo= TipoAllegato.DatiVaccinazioniEsterneXml,  Pagina=0, Riferimento="0" }

            };
            allegatiAdapter.Store(allegati, false);
        }
    }
}
