/*
 * Sends pending vaccination records and keeps each patient's JSON list of them up to date. Send
 * refreshes the views. For each view waiting to be sent, updated or deleted, it derives the
 * translated vaccine codes, lot, lot expiry and female flag, applies temporary injection-site and
 * route defaults, dispatches by state and then calls SaveImmunizationReport. The codes come from
 * the flag string that GetVaccineCodeById reads from aics_tb03_rischi: characters 1-3 and 4-6 name
 * the tables in which TranslateCode looks up the vaccine code. Every lookup opens its own storage
 * and connection and builds its SQL from literals passed through EscapeSql. After the loop, one
 * sync row is queued for the current user when sync is enabled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Resources;
using System.Windows.Forms;
using Beans;
using Beans.Interface;
using DAO.Millewin;
using Eu.Dedalus.MilleCommons.Beans;
using Eu.Dedalus.MilleCommons.Beans.Segretezza;
using Eu.Dedalus.MilleCommons.Utility;
using MilleBridge;
using MilleBridge.Adapter;
using MilleBridge.Adapter.Interface;
using MilleBridge.QueueAdapter;
using Millewin.Contract.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;
using Utility;

namespace VaccinationLotLookup
{
    internal partial class VaccinationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Doubles each single quote so the value cannot end the quoted SQL literal it is placed
        /// in; a null comes back as null, which string concatenation turns into an empty literal
        /// ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Reads the flag and group description for the vaccine's risk category code and returns
        /// them as a pair taken from the first row. When no row matches, the caller's category
        /// comes back unchanged. Because of the left join, a category with no group yields an empty
        /// description, since DBNull converts to an empty string.
        /// </summary>
        private Tuple<string, string> LoadRiskCategory(Vaccino vaccine, Tuple<string, string> category)
        {
            using (MilleDbStorage storage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory factory = storage.ProviderFactory;
                using (DbConnection connection = extractorForm.CreateConnection(factory, extractorForm.DbParameters))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "select distinct aics_tb03_rischi.flag, aics_tb03_gruppi_rischio.descrizione from aics_tb03_rischi Left Join aics_tb03_gruppi_rischio on aics_tb03_gruppi_rischio.gruppo_rischio=aics_tb03_rischi.gruppo_rischio where aics_tb03_rischi.cd_categoria_rischio = '" + EscapeSql(vaccine.CodiceCatRischio) + "'";
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                category = new Tuple<string, string>(reader[0].ToString(), reader[1].ToString());
                            }
                        }
                    }
                }
            }

            return category;
        }

        /// <summary>
        /// Translates valueFrom within table tableCode of the latest section, which is the highest
        /// id_sez among the rows with the most recent dt_from. Each loop keeps the last row read,
        /// so when several distinct values match, the result depends on the database's row order.
        /// When the translation table gives nothing or only empty text, it falls back to the
        /// vaccine description whose sc_cod equals tableCode, ignoring valueFrom. Returns an empty
        /// string when both miss.
        /// </summary>
        private string TranslateCode(string valueFrom, string tableCode)
        {
            string result = string.Empty;
            using (MilleDbStorage storage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory factory = storage.ProviderFactory;
                using (DbConnection connection = extractorForm.CreateConnection(factory, extractorForm.DbParameters))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "select distinct amico_translation.value_to from amico_translation Left Join amico_translation_strlist on amico_translation.value_to=amico_translation_strlist.code Left Join amico_sez on amico_sez.id_sez = (select max(id_sez) from amico_sez where dt_from=(select max(dt_from) from amico_sez)) where amico_translation.value_from = '" + EscapeSql(valueFrom) + "' and amico_sez.table_code = '" + EscapeSql(tableCode) + "'";
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result = reader[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            command.CommandText = "select distinct amico_vaccine.sc_descr from amico_vaccine Left Join amico_sez on amico_sez.id_sez = (select max(id_sez) from amico_sez where dt_from=(select max(dt_from) from amico_sez)) where amico_vaccine.sc_cod = '" + EscapeSql(tableCode) + "'";
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            // Removes every U+000F NUL pair and then any remaining NUL characters from the text
            // before returning it.
            return result.Replace("\u000f\0", "").Replace("\0", "");
        }

        /// <summary>
        /// Returns the flag of a risk that matches both the id and the group. If there is none, it
        /// falls back to the flag of any risk in that group, keeping the last row read when there
        /// are several, and returns an empty string when the group has none either.
        /// </summary>
        private string FindVaccineCode(string riskId, string riskGroup)
        {
            string result = string.Empty;
            using (MilleDbStorage storage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory factory = storage.ProviderFactory;
                using (DbConnection connection = extractorForm.CreateConnection(factory, extractorForm.DbParameters))
                {
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "select distinct aics_tb03_rischi.flag from aics_tb03_rischi Left Join aics_tb03_gruppi_rischio on aics_tb03_gruppi_rischio.gruppo_rischio = aics_tb03_rischi.gruppo_rischio where aics_tb03_rischi.id_rischio='" + EscapeSql(riskId) + "' and aics_tb03_gruppi_rischio.gruppo_rischio = '" + EscapeSql(riskGroup) + "'";
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result = reader[0].ToString();
                            }
                        }

                        if (string.IsNullOrEmpty(result))
                        {
                            command.CommandText = "select distinct aics_tb03_rischi.flag from aics_tb03_rischi Left Join aics_tb03_gruppi_rischio on aics_tb03_gruppi_rischio.gruppo_rischio = aics_tb03_rischi.gruppo_rischio where aics_tb03_gruppi_rischio.gruppo_rischio='" + EscapeSql(riskGroup) + "'";
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result = reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first flag found for the risk whose id equals the vaccine's Id, or an empty
        /// string when there is none. Send and SaveImmunizationReport slice this string: position 0
        /// is the female flag, and positions 1-3 and 4-6 are table codes for TranslateCode.
        /// </summary>
        public string GetVaccineCodeById(Vaccino vaccine)
        {
            using (MilleDbStorage storage = new MilleDbStorage(extractorForm.DbParameters))
            {
                DbProviderFactory factory = storage.ProviderFactory;
                using (DbConnection connection = extractorForm.CreateConnection(factory, extractorForm.DbParameters))
                {
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "select distinct aics_tb03_rischi.flag from aics_tb03_rischi where id_rischio='" + EscapeSql(vaccine.Id) + "'";
                        using (DbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return reader[0].ToString();
                            }
                        }
                    }
                }
            }

            return "";
        }

        private string GetDescrizioneRischio(string codice)
        {
            try
            {
                string column = ((codice.StartsWith("i") || codice.StartsWith("I")) ? " lower(flag)" : " flag");
                using (MilleDbStorage storage = new MilleDbStorage(extractorForm.DbParameters))
                {
                    DbProviderFactory factory = storage.ProviderFactory;
                    using (DbConnection connection = extractorForm.CreateConnection(factory, extractorForm.DbParameters))
                    {
                        using (DbCommand command = connection.CreateCommand())
                        {
                            // The literal is lowercased exactly when the column expression is
                            // lower(flag), so both sides of the comparison agree.
                            command.CommandText = "select distinct descrizione from aics_tb03_gruppi_rischio where " + column + " = '" + EscapeSql(column == " lower(flag)" ? codice.ToLowerInvariant() : codice) + "'";
                            using (DbDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    return reader[0].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return "MANCANTE";
        }

        /// <summary>
        /// Counts whole years from birthDate to referenceDate, dropping one when the birthday has
        /// not yet come in the reference year. Example: born on the 15th of month 6, with a
        /// reference date on the 14th of month 6 forty years later, gives 40 - 1 = 39; on the 15th
        /// it gives 40. A birthday on 29 February counts only from 1 March in non-leap years.
        /// </summary>
        private static int CalculateAge(DateTime birthDate, DateTime referenceDate)
        {
            int age = 0;
            age = referenceDate.Year - birthDate.Year;
            if (referenceDate.Month < birthDate.Month || (referenceDate.Month == birthDate.Month && referenceDate.Day < birthDate.Day))
            {
                age--;
            }

            return age;
        }

        /// <summary>
        /// Returns true when any record failed, not when the send succeeded; isSending is raised
        /// for the duration of the loop.
        /// </summary>
        public bool Send()
        {
            try
            {
                // Refreshes immunizationViews for the form's date range first; a failure here is
                // ignored, and the loop works on whatever list then exists.
                ExtractAndShowData(extractorForm.dtpFrom.Value, extractorForm.dtpTo.Value, bFromEvent: true);
            }
            catch (Exception)
            {
            }

            bool hasErrors = false;
            isSending = true;
            // Only views waiting to be sent, updated or deleted are processed; FindAll returns a
            // new list, so the loop iterates that copy.
            foreach (MilleExtractor.ImmunizationView view in immunizationViews.FindAll((MilleExtractor.ImmunizationView item) => item.StatoVaccino == MilleExtractor.enStati.Da_inviare || item.StatoVaccino == MilleExtractor.enStati.Da_aggiornare || item.StatoVaccino == MilleExtractor.enStati.Da_eliminare))
            {
                string sleepingTime;
                try
                {
                    // Pumps the window message queue so the form stays responsive between records.
                    Application.DoEvents();
                    Vaccino vaccine = null;
                    string firstCode = string.Empty;
                    string secondCode = string.Empty;
                    string femaleFlag = string.Empty;
                    string lot = string.Empty;
                    string lotExpiry = string.Empty;
                    string riskFlags = string.Empty;
                    IPaziente patient = null;
                    Tuple<string, string> riskCategory = new Tuple<string, string>("", "");
                    if (view.Vaccino != null)
                    {
                        vaccine = view.Vaccino;
                        riskFlags = GetVaccineCodeById(vaccine);
                        // A failed lookup or translation leaves the codes empty and does not stop
                        // the send.
                        try
                        {
                            // Worked example: flags "FABCDEF" give first table "ABC" from
                            // positions 1-3 and second table "DEF" from positions 4-6. Shorter
                            // strings are padded with spaces and trimmed, so "FAB" gives "AB" and
                            // no second table, and "FABCD" gives "ABC" and "D".
                            if (riskFlags.Length >= 2)
                            {
                                string firstTable = riskFlags.Substring(1).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd(Array.Empty<char>());
                                // The vaccine's own code is looked up inside each table named by
                                // the flags.
                                firstCode = TranslateCode(vaccine.CodiceVaccino, firstTable);
                            }

                            if (riskFlags.Length >= 5)
                            {
                                string secondTable = riskFlags.Substring(4).PadRight(3, ' ').Substring(0, 3)
                                    .TrimEnd(Array.Empty<char>());
                                secondCode = TranslateCode(vaccine.CodiceVaccino, secondTable);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // The lot field can carry its expiry. Beyond 14 characters, the first 14,
                        // trimmed, are the lot, and the rest, trimmed, is an expiry in yyyyMMdd
                        // order that is rewritten as ddMMyyyy. A field of 14 characters or fewer
                        // is the lot alone. For example, a 22-character field gives a 14-character
                        // lot and an 8-character expiry.
                        lot = vaccine.Lotto;
                        if (!string.IsNullOrEmpty(lot))
                        {
                            if (vaccine.Lotto.Length > 14)
                            {
                                lot = vaccine.Lotto?.Substring(0, 14).Trim();
                                lotExpiry = vaccine.Lotto?.Substring(14).Trim();
                                if (!string.IsNullOrEmpty(lotExpiry))
                                {
                                    // ParseExact throws on any other layout; the outer catch then
                                    // marks an error, and the record is neither sent nor saved to
                                    // the report.
                                    lotExpiry = DateTime.ParseExact(lotExpiry, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("ddMMyyyy");
                                }
                            }
                            else
                            {
                                lot = vaccine.Lotto;
                            }
                        }

                        patient = extractorForm.GetPatientManager().GetPatientFromId(vaccine.IdPazienteMw.IdStr);
                        // Only female patients get a female flag, which is the first character of
                        // the risk flags, trimmed; for other patients it stays empty.
                        if (((IPazienteBase)patient).Sesso == Sesso.Femmina)
                        {
                            femaleFlag = riskFlags;
                            if (femaleFlag.Length >= 1)
                            {
                                femaleFlag = femaleFlag.Substring(0, 1).Trim();
                            }
                        }
                    }

                    bool sent = false;
                    bool sendOption = false;
                    bool siteDefaulted = false;
                    bool routeDefaulted = false;
                    // Defaults are applied only for the duration of the send and reset afterwards,
                    // so they are never written back into the vaccine. A view with no vaccine
                    // attached, as one queued for deletion, needs none.
                    if (vaccine != null && string.IsNullOrEmpty(vaccine.SitoInoculo))
                    {
                        siteDefaulted = true;
                        vaccine.SitoInoculo = defaultInjectionSite;
                    }

                    if (vaccine != null && string.IsNullOrEmpty(vaccine.ViaDiSomministrazione))
                    {
                        routeDefaulted = true;
                        vaccine.ViaDiSomministrazione = defaultAdministrationRoute;
                    }

                    // Dispatches by state: new records go through SendVaccination, updated ones
                    // through SubmitVaccination, and deletions through ProcessRecord, which
                    // receives the view alone and so needs no vaccine, codes or patient.
                    switch (view.StatoVaccino)
                    {
                        case MilleExtractor.enStati.Da_inviare:
                            sent = SendVaccination(view, vaccine, firstCode, secondCode, lot, lotExpiry, patient, sendOption, femaleFlag);
                            break;
                        case MilleExtractor.enStati.Da_aggiornare:
                            sent = SubmitVaccination(view, vaccine, firstCode, secondCode, lot, lotExpiry, patient, sendOption, femaleFlag);
                            break;
                        case MilleExtractor.enStati.Da_eliminare:
                            sent = ProcessRecord(view);
                            break;
                    }

                    // A record counts as failed when the view reports an error or the call
                    // returned false.
                    if (view.InErrore || !sent)
                    {
                        hasErrors = true;
                    }

                    // Defaults are undone before SaveImmunizationReport runs, so the check data
                    // written there holds the vaccine's own empty site and route rather than the
                    // defaults.
                    if (routeDefaulted)
                    {
                        vaccine.ViaDiSomministrazione = string.Empty;
                    }

                    if (siteDefaulted)
                    {
                        vaccine.SitoInoculo = string.Empty;
                    }

                    // With bJsonToBeDeleted false, a report entry is marked deleted only when it
                    // was already flagged ToBeDeleted.
                    SaveImmunizationReport(view, vaccine, riskCategory, bJsonToBeDeleted: false, lot);
                }
                catch (Exception)
                {
                    // An exception in one record marks an error and moves on to the next record;
                    // that record's report entry is not written.
                    hasErrors = true;
                }

                // An optional pause between records, read from the general settings and passed to
                // Thread.Sleep as milliseconds. Convert.ToInt16 throws on text that is not a whole
                // number in the Int16 range, and this call sits outside the per-record try.
                sleepingTime = ManagerProxy.getInstance().PropertiesManager.getResourceForNation(enResurceType.GENERAL_SETTINGS, "DataEntry.SleepingTime");
                if (!string.IsNullOrEmpty(sleepingTime))
                {
                    System.Threading.Thread.Sleep(Convert.ToInt16(sleepingTime));
                }
            }

            // One sync row is queued after the whole batch, not per record, and only for users
            // with sync enabled.
            if (IsSyncEnabledForUser())
            {
                using (SyncQueueDao syncQueue = new SyncQueueDao(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
                {
                    syncQueue.AddRowForNewSync(currentUser.IdMw);
                }
            }

            isSending = false;
            return hasErrors;
        }

        /// <summary>
        /// Reads VaccinationReport.EnableLiveSync as a boolean, taking false when it is missing or
        /// not a boolean, and passes it with the user's id to the storage's per-user check.
        /// </summary>
        private bool IsSyncEnabledForUser()
        {
            using (MilleDbStorage storage = new MilleDbStorage(GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString())))
            {
                if (!bool.TryParse(ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "VaccinationReport.EnableLiveSync"), out var result))
                {
                    result = false;
                }

                return storage.IsSyncEnabled(currentUser.IdMw.IdStr, result);
            }
        }

        /// <summary>
        /// Sets the two category codes for a vaccine. A codeMap entry for its risk category
        /// replaces both; then, for category "SA", a patient aged 60 to 64 on the administration
        /// date gets first category "SA65" and an empty second one. Example: a patient aged 62 gets
        /// "SA65" and "", while at 65 the map values stay. Both results are then passed through
        /// TranslateCode with an empty valueFrom. Any exception, including a missing birth or
        /// administration date at .Value, is swallowed, keeping whatever had already been assigned
        /// to the ref parameters.
        /// </summary>
        private void ApplyCategoryRules(Vaccino vaccine, ref string firstCategory, ref string secondCategory, IPaziente patient)
        {
            try
            {
                if (codeMap.ContainsKey(vaccine.CodiceCatRischio))
                {
                    firstCategory = codeMap[vaccine.CodiceCatRischio].Item1;
                    secondCategory = codeMap[vaccine.CodiceCatRischio].Item2;
                }

                if (vaccine.CodiceCatRischio == "SA")
                {
                    if (CalculateAge(((IPazienteBase)patient).DataNascita.Value, vaccine.DataEsecuzione.Value) >= 60 && CalculateAge(((IPazienteBase)patient).DataNascita.Value, vaccine.DataEsecuzione.Value) < 65)
                    {
                        firstCategory = "SA65";
                        if (CalculateAge(((IPazienteBase)patient).DataNascita.Value, vaccine.DataEsecuzione.Value) == 60)
                        {
                            secondCategory = "";
                        }

                        if (CalculateAge(((IPazienteBase)patient).DataNascita.Value, vaccine.DataEsecuzione.Value) > 60)
                        {
                            secondCategory = "";
                        }
                    }
                }

                firstCategory = TranslateCode("", firstCategory);
                secondCategory = TranslateCode("", secondCategory);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps the patient's JSON list of immunizations, stored as a text attachment, in step
        /// with the latest send. The list is read, a missing one is replaced by an empty list, and
        /// the entry for this vaccine is added or updated. The whole list is then written back
        /// under the same attachment id and page.
        /// </summary>
        private void SaveImmunizationReport(MilleExtractor.ImmunizationView view, Vaccino vaccine, Tuple<string, string> riskCategory, bool bJsonToBeDeleted, string lot)
        {
            VaccinationState state = new VaccinationState();
            state.MatchingVaccine = vaccine;
            MilleExtractor.JsonReference reference = null;
            IAllegatiAdapter<Allegato> adapter = new AllegatiAdapter(extractorForm.DbParameters);
            Allegato attachment = adapter.GetAllegatoByID(((IPazienteBase)view.Paziente).IdMw.IdStr, "5108C8A7", 0, TipoAllegato.Testo);
            if (attachment != null)
            {
                // Deserialization errors are suppressed, so malformed text does not throw; a null
                // result is replaced below.
                reference = JsonConvert.DeserializeObject<MilleExtractor.JsonReference>(attachment.Testo, new JsonSerializerSettings
                {
                    Error = CallbackCache.Instance.SuppressError
                });
            }

            if (reference == null)
            {
                reference = new MilleExtractor.JsonReference();
                reference.Data = new List<MilleExtractor.JsonImmunization>();
            }

            string firstCode = string.Empty;
            string secondCode = string.Empty;
            string place = string.Empty;
            List<Allegato> attachments;
            // Recomputes the two translated codes the same way Send does and marks home
            // administrations with place "USCITE"; a lookup failure leaves them empty, and the
            // report is still written.
            try
            {
                string riskFlags = GetVaccineCodeById(vaccine);
                if (riskFlags.Length >= 2)
                {
                    string firstTable = riskFlags.Substring(1).PadRight(3, ' ').Substring(0, 3)
                        .TrimEnd(Array.Empty<char>());
                    firstCode = TranslateCode(vaccine.CodiceVaccino, firstTable);
                }

                if (riskFlags.Length >= 5)
                {
                    string secondTable = riskFlags.Substring(4).PadRight(3, ' ').Substring(0, 3)
                        .TrimEnd(Array.Empty<char>());
                    secondCode = TranslateCode(vaccine.CodiceVaccino, secondTable);
                }

                place = ((vaccine.Luogo == LuogoEsecuzioneVaccino.Domicilio) ? "USCITE" : "");
            }
            catch (Exception)
            {
            }

            // When no entry matches this vaccine, a new one is appended; otherwise every entry
            // matched by IsSameVaccineCopy is updated in place.
            if (reference.Data.FindAll(state.IsSameVaccine).Count == 0)
            {
                List<MilleExtractor.JsonImmunization> data = reference.Data;
                MilleExtractor.JsonImmunization immunization = new MilleExtractor.JsonImmunization();
                immunization.Deleted = false;
                // The check data joins eleven vaccine values with '|' in a fixed order; empty
                // values keep their slot, so every field stays at the same position.
                immunization.ImmuCheckData = $"{vaccine.Gravidanza}|{place}|{vaccine.ViaDiSomministrazione}|{vaccine.SitoInoculo}|{firstCode}|{secondCode}|{lot}|{vaccine.LottoScadenza}|{vaccine.CodiceCodifa}|{vaccine.PregressoCovid}|{vaccine.TamponeCovid}";
                immunization.ImmunizationId = view.Id;
                immunization.ImmuDescription = vaccine.Nome + " -> " + vaccine.Descrizione;
                immunization.PatientId = vaccine.IdPazienteMw.IdStr;
                immunization.MwId = vaccine.Id;
                immunization.ToBeDeleted = false;
                immunization.Error = view.Errore;
                data.Add(immunization);
            }
            else
            {
                foreach (MilleExtractor.JsonImmunization immunization in reference.Data.FindAll(state.IsSameVaccineCopy))
                {
                    try
                    {
                        immunization.Error = view.Errore;
                        // An existing id is kept; only an empty one takes the view's id.
                        if (string.IsNullOrEmpty(immunization.ImmunizationId))
                        {
                            immunization.ImmunizationId = view.Id;
                        }

                        immunization.MwId = vaccine.Id;
                    }
                    catch (Exception)
                    {
                    }

                    // For views in error, only the error text and ids are recorded; deletion and
                    // the check-data refresh happen only when the view is not in error.
                    if (!view.InErrore)
                    {
                        // A deleted entry stays in the list, flagged Deleted, with its
                        // ImmunizationId cleared and "_D" appended to its MwId.
                        if (immunization.ToBeDeleted | bJsonToBeDeleted)
                        {
                            immunization.ToBeDeleted = false;
                            immunization.Deleted = true;
                            immunization.ImmunizationId = "";
                            immunization.MwId = immunization.MwId + "_D";
                        }
                        else
                        {
                            immunization.ImmuCheckData = $"{vaccine.Gravidanza}|{place}|{vaccine.ViaDiSomministrazione}|{vaccine.SitoInoculo}|{firstCode}|{secondCode}|{lot}|{vaccine.LottoScadenza}|{vaccine.CodiceCodifa}|{vaccine.PregressoCovid}|{vaccine.TamponeCovid}";
                        }
                    }
                }
            }

            // The whole list is serialized into one attachment with the id, page and text type it
            // was read from, with both timestamps set to now and IdMedico set to the current user.
            attachments = new List<Allegato> { new Allegato
                {
                    IdPazienteMw = (IIdMw)((IPazienteBase)view.Paziente).IdMw,
                    IdMedico = (IIdMw)currentUser.IdMw,
                    Id = "5108C8A7",
                    Testo = JsonConvert.SerializeObject(reference),
                    DataInserimento = DateTime.Now,
                    DataAggiornamento = DateTime.Now,
                    Tipo = TipoAllegato.Testo,
                    Pagina = 0,
                    Riferimento = "Vaccinations"
                }
            };
            adapter.Store(attachments, false);
        }
    }
}
